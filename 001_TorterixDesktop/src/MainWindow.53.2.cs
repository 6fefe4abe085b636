using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    sealed partial class AccountsDialogScope
    {
        /// <summary>Asks how to remove an account: keep its downloaded mail as an offline archive or delete it locally, optionally revoking Google access.</summary>
        public async Task RemoveAccount(MailAccount account)
        {
            var keep = new CheckBox { Content = Localization.T("Keep downloaded mail as an offline archive"), IsChecked = true };
            // Revocation is offered, and ticked by default, only for Google accounts that are not
            // already local-only.
            var revoke = new CheckBox { Content = Localization.T("Also revoke TORTERIX access at Google"), IsChecked = account.Provider == "google", IsVisible = account.Provider == "google" && !account.LocalOnly };
            var result = Ui.Text("", 12, Ui.Coral); result.TextWrapping = TextWrapping.Wrap;
            var consent = Ui.Text(Localization.T("Untick Keep downloaded mail to remove this account's local messages, drafts, queued mail and learned examples. Shared remote-image cache is cleared. Your saved backups and exports are separate copies. Nothing is deleted from the email host."), 12, Ui.Muted); consent.TextWrapping = TextWrapping.Wrap;
            // The dialog is widened for non-English languages.
            var confirm = owner.Dialog(Localization.T("Remove email account"), Localization.Language == "en" ? 600 : 740, 550, true);
            async void Confirm()
            {
                // Sync is cancelled, the listener stopped and the operation lock taken, in that
                // order, before connections close. No background work can use the account while it
                // is changed or deleted.
                owner.syncCancel?.Cancel();
                await owner.StopListening();
                await owner.operation.WaitAsync(default, "AccountsDialog");
                try
                {
                    owner.engine.CloseConnections();
                    // The box's visibility is checked as well as its tick. A local-only Google
                    // account starts ticked but hidden, and must not be revoked.
                    if (revoke.IsVisible && revoke.IsChecked == true)
                    {
                        // Revocation needs the network, so offline mode throws here. The dialog
                        // stays open with the message, and nothing has been archived or deleted
                        // yet.
                        if (owner.settings.Offline) throw new InvalidOperationException(Localization.T("Go online to revoke Google access, or untick revocation and remove it manually from your Google Account connections page."));
                        await owner.google.Revoke(account, owner.lifetime.Token);
                    }
                    // Keeping the mail turns the account into a local-only archive. It stops
                    // receiving, loses default status and has every stored credential blanked. The
                    // suffix is appended, so removing an archive again adds a second suffix.
                    if (keep.IsChecked == true) { account.LocalOnly = true; account.Receive = false; account.Default = false; account.Password = account.RefreshToken = account.AccessToken = account.MicrosoftCache = ""; account.Name += " (offline archive)"; }
                    else { await Task.Run(() => owner.store.DeleteAccountData(account.Id), owner.lifetime.Token); owner.accounts.Remove(account); }
                    // The vault is saved after either branch. The selected folder is cleared
                    // because it may belong to the removed or archived account.
                    owner.vault.Save(owner.accounts); owner.selectedFolder = null; confirm.Close(); RefreshAccountStrip(); owner.ShowWorkspace();
                }
                catch (Exception error) { result.Text = error.Message; }
                finally { owner.operation.Release(); owner.watchPaused = false; owner.StartListening(); }
            }
            var confirmButton = Ui.Button(Localization.T("Remove account"), Confirm, true);
            confirm.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.Format("Remove {0} from receiving?", account.Email), 17),
                keep, revoke, consent, Ui.Button(Localization.T("Google Account connections"), () => WindowsDesktop.Open("https://myaccount.google.com/connections")), result,
                confirmButton, Ui.Button(Localization.T("Cancel"), confirm.Close)) };
            await confirm.ShowDialog(dialog!);
        }
    }

    sealed class AccountEditor
    {
        public TextBox reply;
        public MailAccount account;
        public TextBox name;
        public TextBox incoming;
        public TextBox outgoing;
        public NumericUpDown ip;
        public NumericUpDown sp;
        public CheckBox tls;
        public CheckBox stls;
        public TextBox user;
        public TextBox smtpUser;
        public ComboBox copyMode;
        public TextBox password;
        public Window editor;
        public TextBlock error;
        public AccountsDialogScope scope;

        /// <summary>Validates the reply address, then stores the edited settings while listening is paused and refreshes the account list.</summary>
        internal async void Save()
        {
            try
            {
                // An invalid reply address throws here, before sync is stopped or the lock taken.
                // Nothing needs undoing on that path, and an empty field skips the check.
                if (!string.IsNullOrWhiteSpace(reply.Text)) _ = MailboxAddress.Parse(reply.Text);
                scope.owner.syncCancel?.Cancel();
                await scope.owner.StopListening();
                // Same pause order as account removal: cancel sync, stop listening, take the lock,
                // then close connections.
                await scope.owner.operation.WaitAsync(default, "AccountsDialog");
                try
                {
                    scope.owner.engine.CloseConnections();
                    account.Name = name.Text ?? "";
                    account.ReplyAddress = reply.Text ?? "";
                    account.ImapHost = incoming.Text?.Trim() ?? "";
                    account.SmtpHost = outgoing.Text?.Trim() ?? "";
                    // An empty numeric box yields null, which falls back to 993 for IMAP and 465
                    // for SMTP.
                    account.ImapPort = (int)(ip.Value ?? 993);
                    account.SmtpPort = (int)(sp.Value ?? 465);
                    account.ImapStartTls = tls.IsChecked == true;
                    account.SmtpStartTls = stls.IsChecked == true;
                    // The email is used only when Text is null. An empty string is stored as is.
                    account.Username = user.Text ?? account.Email;
                    account.SmtpUsername = smtpUser.Text?.Trim() ?? "";
                    // Index 1 maps to "server" and 2 to "client". Anything else, including -1 for
                    // no selection, maps to "auto".
                    account.SentCopyMode = copyMode.SelectedIndex == 1 ? "server" : copyMode.SelectedIndex == 2 ? "client" : "auto";
                    // An empty password field keeps the stored password rather than clearing it.
                    if (!string.IsNullOrEmpty(password.Text)) account.Password = password.Text;
                    scope.owner.vault.Save(scope.owner.accounts);
                }
                finally { scope.owner.operation.Release(); scope.owner.watchPaused = false; scope.owner.StartListening(); }
                // Reached only if saving succeeded. The finally block has already released the
                // lock and resumed listening, and any failure leaves the editor open with the
                // message shown.
                editor.Close();
                scope.RefreshAccountStrip();
            }
            catch (Exception failure) { error.Text = failure.Message; }
        }
    }

    sealed class AccountRow
    {
        public MailAccount account;
        public AccountsDialogScope scope;

        internal void Edit() => scope.EditAccount(account);

        /// <summary>Makes this account the default one; offline archives cannot be the default.</summary>
        internal void MakeDefault()
        {
            if (account.LocalOnly) return;
            // Exactly one account ends up flagged as default.
            foreach (var other in scope.owner.accounts) other.Default = other == account;
            scope.owner.vault.Save(scope.owner.accounts);
            scope.RefreshAccountStrip();
        }

        internal void MoveUp()
        {
            int index = scope.owner.accounts.IndexOf(account);
            // Index 0 is already at the top, and -1 means the account is no longer listed. Both
            // are no-ops.
            if (index > 0) { scope.owner.accounts.RemoveAt(index); scope.owner.accounts.Insert(index - 1, account); scope.owner.vault.Save(scope.owner.accounts); scope.RefreshAccountStrip(); }
        }

        internal void Remove() { scope.RemoveAccount(account); }
    }



    sealed class DemoQa
    {
        public List<string> checks;
        public Window demo;
        public PackAct act;

        internal void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks.Add(label); }

        /// <summary>Hashes a PNG rendering of the demo window at its current size.</summary>
        internal string DemoHash()
        {
            // Bounds are truncated to whole pixels and rendered at 96 DPI, so the hash follows the
            // window's current size.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)demo.Bounds.Width, (int)demo.Bounds.Height), new Vector(96, 96));
            bitmap.Render(demo);
            using var stream = new System.IO.MemoryStream(); bitmap.Save(stream, new PngBitmapEncoderOptions());
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
        }

        internal bool ShowsFirstLine(TextBlock text) => text.Text == act.Lines[0];
    }

    sealed class PreviewWindow
    {
        public Window window;
        public AfterDarkSprite sprite;
        public MainWindow owner;

        internal void Close() => window.Close();

        internal void Closed(object? sender, EventArgs e)
        {
            sprite.Dispose();
            // The field is cleared only if it still points at this window, so a newer preview
            // opened meanwhile stays registered.
            if (owner.packPreviewWindow == window) owner.packPreviewWindow = null;
        }
    }

    sealed class FixtureClient
    {
        public MainWindow owner;
        public HttpClient helper;
        public LocalPackFixture fixture;

        internal async Task Fixture(string route, object data)
        {
            using var response = await helper.PostAsJsonAsync(fixture.Endpoint + "/fixture/" + route, data, owner.lifetime.Token);
            response.EnsureSuccessStatusCode();
        }
    }

    sealed class AdminQa
    {
        public List<string> checks;
        public LocalPackFixture fixture;

        internal void Check(bool value, string caption) { if (!value) throw new InvalidOperationException(caption); checks.Add(caption); }
    }

    sealed class AdminGuard
    {
        public string guardFile;
        public Dictionary<string, string> fields;
        public HttpClient admin;
        public AdminQa scope;

        internal void WriteCounts() => File.WriteAllText(guardFile, Json.Write(fields));

        /// <summary>Posts a superhero request to the fixture's admin endpoint.</summary>
        internal async Task Superhero(object data)
        {
            using var response = await admin.PostAsJsonAsync(scope.fixture.AdminEndpoint + "/v1/admin/superheroes", data);
            response.EnsureSuccessStatusCode();
        }
    }

    sealed partial class DialogQa
    {
        public List<string> checks;
        public MainWindow owner;
        public List<string> images;

        internal void Check(bool value, string text) { if (!value) throw new InvalidOperationException(text); checks.Add(text); }

        internal async Task Wait(Func<bool> done, string text)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 8000L) await Task.Delay(30);
            Check(done(), text);
        }

        internal async Task Capture(Window? window, string name)
        {
            await Task.Delay(120);
            await NativeQa.Capture(window!, owner.profile, name, 1);
            images.Add(name + ".png");
        }

        internal bool OverlayExists() => owner.afterDarkDialog is not null;
        internal bool OverlayStillOpen() => owner.afterDarkDialog is not null;
        internal bool HeadersReady() => owner.settings.AfterDarkEnabled && owner.afterDark.Characters.Count == 5;
        internal bool NoticeSettled() => owner.afterDarkNotice is null;
        internal bool DialogPlayed() => owner.afterDarkDialog is not null;
    }
}
