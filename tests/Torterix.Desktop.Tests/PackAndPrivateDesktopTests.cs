using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The paid character packs against the membership stand-in (HeadlessDesktop.GrantThroughStandIn), and what the program shows only on a private (unlocked) desktop.
[Collection("Desktop")]
public sealed class PackAndPrivateDesktopTests
{
    [Fact]
    public void AnActivationCelebrationStaysOnThisDesktop()
    {
        var profile = HeadlessDesktop.NewProfile("private-desktop");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            // What "Preview activation celebration" opens; its tick closes it when the desktop is not private.
            var celebration = window.ShowActivationCelebration(new ActivationNotice("vip", DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds()), true);
            Assert.False(HeadlessDesktop.Until(() => !celebration.IsVisible, 2), "the desktop answer closed the celebration");
            celebration.Close();
        });
    }

    [Fact]
    public void SigningInInsideThePackDialogKeepsMembershipAndAGrantedPackActivates()
    {
        var profile = HeadlessDesktop.NewProfile("pack");
        string email = $"pack.{Guid.NewGuid():N}@torterix.test";
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            object? Field(string name) => HeadlessDesktop.Field(window, name);
            var membership = (MembershipClient)Field("membership")!; var hollywood = (AfterDarkClient)Field("hollywood")!;
            // Only the test's own call with the fixture key grants the licence and the pack.
            HeadlessDesktop.GrantThroughStandIn(membership, email, "customer-licence", "hollywood-scandals");
            Assert.True(membership.Paid);

            // Tools → Character packs → Hollywood Scandals pack…, signed in again there with the same account.
            typeof(MainWindow).GetMethod("AfterDarkSettings", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [false, true]);
            Assert.True(HeadlessDesktop.Until(() => Field("afterDarkDialog") is Window));
            var dialog = (Window)Field("afterDarkDialog")!;
            Button Find(string label) => dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, label));
            void Click(string label) => HeadlessDesktop.Click(dialog, label);
            TextBox Input(string placeholder) => dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == placeholder);
            Input("Your TORTERIX account email").Text = email;
            Click("Send sign-in code");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(dialog, "A fresh verification code has been sent.")));
            Input("Six-digit sign-in code").Text = HeadlessDesktop.SignInCode(email);
            Click("Verify account sign-in");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(dialog, "Account verified and device key linked.")));
            Assert.True(membership.Paid, "signing in inside the pack dialog signed the program out of membership");

            // The grant follows the consent that "Activate" sends.
            Assert.False(hollywood.Allowed);
            dialog.GetVisualDescendants().OfType<CheckBox>().Single(c => AutomationProperties.GetName(c) == "After Dark activation consent").IsChecked = true;
            Assert.True(Find("Activate private collection").IsEffectivelyEnabled, "Activate stays disabled for a granted pack");
            Click("Activate private collection");
            Assert.True(HeadlessDesktop.Until(() => hollywood.Allowed && HeadlessDesktop.Shows(dialog, "Collection active. Clear each catalogue line or sign out before uninstalling to fully remove it.")));
            dialog.Close();
        });
    }
}
