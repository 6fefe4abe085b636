/*
 * Drives the headless desktop through a new profile's welcome. It fills in the account dialog,
 * waits for the settings step, connects, and accepts the notifier picker as offered. It then
 * checks that the first mailbox check ended and that the saved settings record setup as complete
 * with ButlerBobId as the notifier. Finally it sets the window offline and closes every other open
 * window.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The welcome on a new, Free profile: "Connect your email", then its second step, the notifier picker.
[Collection("Desktop")]
public sealed class WelcomeNotifierTests
{
    [Fact]
    public void ANewProfilesNotifierStepTakesButlerBobAndTheWelcomeGoesOn()
    {
        var profile = HeadlessDesktop.NewProfile("welcome");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            _ = window.AddAccount();
            var dialog = HeadlessDesktop.Dialog("Connect your email");
            // Only effectively visible boxes count, so a box with the same placeholder on a hidden
            // step is passed over.
            TextBox Box(string placeholder) => dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == placeholder && t.IsEffectivelyVisible);
            Box("you@example.com").Text = "alice@torterix.test";
            HeadlessDesktop.Click(dialog, "Find settings");
            // Waits for a Connect securely button before the password is entered, allowing a 30 to
            // Until.
            Assert.True(HeadlessDesktop.Until(() => dialog.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Connect securely"), 30));
            Box("Password or app password").Text = "alice-password";
            HeadlessDesktop.Click(dialog, "Connect securely");
            var picker = HeadlessDesktop.Dialog("TORTERIX Notifier Character");
            HeadlessDesktop.Click(picker, "Use this notifier");
            Assert.True(HeadlessDesktop.Until(() => !picker.IsVisible), "the picker stays open");
            // The welcome goes on to its first check of the mailbox.
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shown(window).Any(t => t.Text?.Contains("account(s) checked") == true) && HeadlessDesktop.Field(window, "syncCancel") == null, 30), "the welcome does not go on");
            var settings = new MailStore(profile).Settings;
            // The three settings are compared as one tuple, so a failure shows all of them
            // together.
            Assert.Equal((true, RetroCollection.Edition, CreativeAccess.ButlerBobId), (settings.SetupComplete, settings.NotifierEdition, settings.Animal));
            // Offline, so that this window's notifier does not answer the other tests' mail to alice.
            HeadlessDesktop.Pick(window, "Work offline / online");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Offline · ")));
            foreach (var w in HeadlessDesktop.Windows().Where(w => w != window).ToList()) w.Close();
        });
    }
}
