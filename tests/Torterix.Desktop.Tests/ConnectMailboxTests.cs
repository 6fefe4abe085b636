using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Connecting mailboxes through the built setup dialog (AddAccount → "Connect your email") against the local mail servers.
[Collection("Desktop")]
public sealed class ConnectMailboxTests
{
    static TextBox Box(Window w, string placeholder) => w.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == placeholder && t.IsEffectivelyVisible);
    static bool Has(Window w, string caption) => w.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == caption);
    static string Error(Window w) => string.Join(" | ", HeadlessDesktop.Shown(w).Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    // Name and address, then either "Find settings" or the manual server form; then the password and "Connect securely".
    static void Connect(MainWindow window, string name, string email, string password, bool manual)
    {
        var setup = window.AddAccount();
        var dialog = HeadlessDesktop.Dialog("Connect your email");
        Box(dialog, "Your display name").Text = name;
        Box(dialog, "you@example.com").Text = email;
        if (manual)
        {
            HeadlessDesktop.Click(dialog, "Enter server settings manually…");
            var form = HeadlessDesktop.Dialog("Secure server settings");
            Box(form, "imap.example.com").Text = "mail.torterix.test";
            Box(form, "smtp.example.com").Text = "mail.torterix.test";
            HeadlessDesktop.Click(form, "Use these settings");
            Assert.True(HeadlessDesktop.Until(() => Has(dialog, "Use server settings")));
            HeadlessDesktop.Click(dialog, "Use server settings");
        }
        else HeadlessDesktop.Click(dialog, "Find settings");
        Assert.True(HeadlessDesktop.Until(() => Has(dialog, "Connect securely"), 30), Error(dialog));
        Box(dialog, "Password or app password").Text = password;
        HeadlessDesktop.Click(dialog, "Connect securely");
        Assert.True(HeadlessDesktop.Until(() => setup.IsCompleted, 30), Error(dialog));
        // The notifier step that follows a first mailbox may leave its picker open.
        foreach (var w in HeadlessDesktop.Windows().Where(w => w != window).ToList()) w.Close();
    }

    [Fact]
    public void TwoMailboxesConnectThroughTheSetupDialogAndStaySaved()
    {
        var profile = HeadlessDesktop.NewProfile("connect");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            Connect(window, "Alice", "alice@torterix.test", "alice-password", manual: false);
            Assert.Equal(["alice@torterix.test"], new AccountVault(profile).Load().Select(a => a.Email));

            // A second mailbox needs a licence: the membership signs in and the stand-in's test route grants one.
            HeadlessDesktop.GrantThroughStandIn((MembershipClient)HeadlessDesktop.Field(window, "membership")!, $"h13.{Guid.NewGuid():N}@torterix.test", "customer-licence");
            Assert.True(window.HasSubscriptionFeatures);

            Connect(window, "Bob", "bob@torterix.test", "bob-password", manual: true);
            var saved = new AccountVault(profile).Load();
            Assert.Equal(["alice@torterix.test", "bob@torterix.test"], saved.Select(a => a.Email));
            Assert.Equal(2, saved.Select(a => a.Id).Where(id => id.Length > 0).Distinct().Count());
        });
    }
}
