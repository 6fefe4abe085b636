using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The paid character packs against the membership stand-in (scripts/stubs.sh; its fixture key and sign-in codes are
// read from its state folder, as root), and what the program shows only on a private (unlocked) desktop.
[Collection("Desktop")]
public sealed class PackAndPrivateDesktopTests
{
    static readonly string State = Environment.GetEnvironmentVariable("TORTERIX_STUBS_DIR") ?? "/var/lib/torterix-stubs";

    static T Wait<T>(Task<T> task) { HeadlessDesktop.Until(() => task.IsCompleted, 30); return task.GetAwaiter().GetResult(); }
    static void Wait(Task task) { HeadlessDesktop.Until(() => task.IsCompleted, 30); task.GetAwaiter().GetResult(); }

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
        string Code() => File.ReadAllText(Path.Combine(State, "codes", email)).Trim();
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            object? Field(string name) => typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window);
            var membership = (MembershipClient)Field("membership")!; var hollywood = (AfterDarkClient)Field("hollywood")!;
            Wait(membership.VerifyCode(Wait(membership.RequestCode(email, default)), Code(), false, default));
            // Only the test's own call with the fixture key grants the licence and the pack.
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json")!;
            using var admin = new HttpClient { BaseAddress = new Uri(Json.Read<AfterDarkOptions>(new StreamReader(stream).ReadToEnd()).Endpoint) };
            admin.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(Path.Combine(State, "fixture-key")).Trim());
            long until = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
            foreach (var product in new[] { "customer-licence", "hollywood-scandals" })
                Wait(admin.PostAsJsonAsync("/v1/admin/" + product, new { action = "grant", subject = membership.AccountSubject, until })).EnsureSuccessStatusCode();
            Wait(membership.Refresh(default));
            Assert.True(membership.Paid);

            // Tools → Character packs → Hollywood Scandals pack…, signed in again there with the same account.
            typeof(MainWindow).GetMethod("AfterDarkSettings", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [false, true]);
            Assert.True(HeadlessDesktop.Until(() => Field("afterDarkDialog") is Window));
            var dialog = (Window)Field("afterDarkDialog")!;
            Button Find(string label) => dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, label));
            void Click(string label) => Find(label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            TextBox Input(string placeholder) => dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == placeholder);
            Input("Your TORTERIX account email").Text = email;
            Click("Send sign-in code");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(dialog, "A fresh verification code has been sent.")));
            Input("Six-digit sign-in code").Text = Code();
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
