using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Connecting mailboxes through the built setup dialog (AddAccount → "Connect your email") against the local mail servers.
[Collection("Desktop")]
public sealed class ConnectMailboxTests
{
    static Window Shown(string title) => HeadlessDesktop.Windows().Last(w => w.Title == title && w.IsVisible);
    static TextBox Box(Window w, string placeholder) => w.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == placeholder && t.IsEffectivelyVisible);
    static void Press(Window w, string caption) => w.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static bool Has(Window w, string caption) => w.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == caption);
    static string Error(Window w) => string.Join(" | ", HeadlessDesktop.Shown(w).Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    // Name and address, then either "Find settings" or the manual server form; then the password and "Connect securely".
    static void Connect(MainWindow window, string name, string email, string password, bool manual)
    {
        var setup = window.AddAccount();
        Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Windows().Any(w => w.Title == "Connect your email" && w.IsVisible)), "the setup dialog did not open");
        var dialog = Shown("Connect your email");
        Box(dialog, "Your display name").Text = name;
        Box(dialog, "you@example.com").Text = email;
        if (manual)
        {
            Press(dialog, "Enter server settings manually…");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Windows().Any(w => w.Title == "Secure server settings" && w.IsVisible)));
            var form = Shown("Secure server settings");
            Box(form, "imap.example.com").Text = "mail.torterix.test";
            Box(form, "smtp.example.com").Text = "mail.torterix.test";
            Press(form, "Use these settings");
            Assert.True(HeadlessDesktop.Until(() => Has(dialog, "Use server settings")));
            Press(dialog, "Use server settings");
        }
        else Press(dialog, "Find settings");
        Assert.True(HeadlessDesktop.Until(() => Has(dialog, "Connect securely"), 30), Error(dialog));
        Box(dialog, "Password or app password").Text = password;
        Press(dialog, "Connect securely");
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
            var membership = (MembershipClient)typeof(MainWindow).GetField("membership", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
            var state = Environment.GetEnvironmentVariable("TORTERIX_STUBS_DIR") ?? "/var/lib/torterix-stubs";
            var member = $"h13.{Guid.NewGuid():N}@torterix.test";
            var challenge = membership.RequestCode(member, CancellationToken.None);
            Assert.True(HeadlessDesktop.Until(() => challenge.IsCompleted, 30));
            var verified = membership.VerifyCode(challenge.Result, File.ReadAllText(Path.Combine(state, "codes", member)).Trim(), false, CancellationToken.None);
            Assert.True(HeadlessDesktop.Until(() => verified.IsCompleted, 30));
            using var endpoint = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json")!);
            using var admin = new HttpClient { BaseAddress = new Uri(Json.Read<AfterDarkOptions>(endpoint.ReadToEnd()).Endpoint) };
            admin.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(Path.Combine(state, "fixture-key")).Trim());
            admin.PostAsJsonAsync("/v1/admin/customer-licence", new { action = "grant", subject = membership.AccountSubject, until = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds() }).Result.EnsureSuccessStatusCode();
            var refreshed = membership.Refresh(CancellationToken.None);
            Assert.True(HeadlessDesktop.Until(() => refreshed.IsCompleted, 30) && window.HasSubscriptionFeatures);

            Connect(window, "Bob", "bob@torterix.test", "bob-password", manual: true);
            var saved = new AccountVault(profile).Load();
            Assert.Equal(["alice@torterix.test", "bob@torterix.test"], saved.Select(a => a.Email));
            Assert.Equal(2, saved.Select(a => a.Id).Where(id => id.Length > 0).Distinct().Count());
        });
    }
}
