/*
 * Runs the modal dialog that adds a new mailbox or reconnects an existing one, using one "next"
 * button that acts in two passes. The first press checks the address and fills `found`, either
 * from manual settings or from automatic discovery, then shows a password field unless the account
 * signs in with OAuth. The second press signs in or takes the password, verifies both connections
 * off the UI thread and saves the updated account list. The manual-settings sub-dialog shares
 * `found` and `manual` with that handler, and one CancellationTokenSource links the Cancel button,
 * dialog closing and each awaited step.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Mail;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null `reconnect` means a brand-new mailbox; when it is given, the verified account must
    /// match it by Id on the second press, and choosing a notifier is skipped.
    /// </summary>
    async void ConnectNew(MailAccount? reconnect = null)
    {
        var dialog = Dialog(Localization.Language == "ja" ? "まず接続を確認します" : "Verify the mailbox first");
        var email = Ui.Input(Localization.Language == "ja" ? "メールアドレス" : "Email address", "");
        var name = Ui.Input(Ui.L("DisplayName"), "");
        var password = Ui.Input(Localization.Language == "ja" ? "パスワード" : "Password / app password"); password.PasswordChar = '●';
        var panel = new StackPanel();
        var cancel = new CancellationTokenSource();
        // These are shared by both button handlers: `found` being null means the next press runs
        // the discovery pass, and `manual` keeps the last accepted manual settings.
        Discovery? found = null; MailAccount? manual = null;
        var error = Ui.Text("", 12, Ui.Coral);
        var explanation = Ui.Text(Ui.L("StepCheck"), 13, Ui.Muted);
        // Declared before assignment because the manual save handler and the next button's own
        // handler both refer to it.
        Button? next = null;
        var manualButton = Ui.Button(Ui.L("ManualSettings"), async () =>
        {
            // The form is prefilled from discovered settings when present, otherwise from earlier
            // manual settings, otherwise left empty.
            var current = found?.Account ?? manual;
            var manualDialog = Dialog(Localization.T("Secure server settings"), 520, 570, true);
            var incoming = Ui.Input(Localization.T("imap.example.com"), current?.ImapHost ?? ""); var outgoing = Ui.Input(Localization.T("smtp.example.com"), current?.SmtpHost ?? "");
            // A blank stored username falls back to whatever is currently typed as the email
            // address.
            var username = Ui.Input(Localization.T("Username"), string.IsNullOrWhiteSpace(current?.Username) ? email.Text ?? "" : current.Username);
            var ip = Ui.Input("993", (current?.ImapPort ?? 993).ToString());
            var sp = Ui.Input(Localization.T("465 or 587"), (current?.SmtpPort ?? 465).ToString());
            var start = new CheckBox { Content = Localization.T("Incoming uses mandatory STARTTLS (port 143)"), IsChecked = current?.ImapStartTls ?? false };
            var msg = Ui.Text("", 12, Ui.Coral);
            var save = Ui.Button(Localization.T("Use these settings"), () =>
            {
                try
                {
                    // Only the standard port pairs are accepted; for example 993 with 587 passes,
                    // while 995 or an unparsable entry throws, and the catch below shows the
                    // message while keeping the form open.
                    if (!int.TryParse(ip.Text, out var imap) || (imap != 143 && imap != 993) || !int.TryParse(sp.Text, out var smtp) || (smtp != 465 && smtp != 587)) throw new ArgumentException(Localization.T("Use IMAP 993/143 and SMTP 465/587."));
                    // Uri.CheckHostName returns Unknown for empty or malformed names, so a blank
                    // server field is rejected here too.
                    foreach (var host in new[] { incoming.Text, outgoing.Text }) if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException(Localization.T("Enter valid server names."));
                    // SMTP STARTTLS follows the port, with 587 meaning STARTTLS and 465 implicit
                    // TLS, and the provider stays "zoho" only if the prefilled account was Zoho.
                    manual = new MailAccount { Email = email.Text!.Trim(), Username = username.Text ?? email.Text, Provider = current?.Provider == "zoho" ? "zoho" : "imap", ImapHost = incoming.Text!.Trim(), SmtpHost = outgoing.Text!.Trim(), ImapPort = imap, ImapStartTls = start.IsChecked == true, SmtpPort = smtp, SmtpStartTls = smtp == 587 };
                    // Clearing `found` sends the next main-button press back through the discovery
                    // pass, which then builds its Discovery from `manual` without a network
                    // lookup.
                    found = null;
                    next!.Content = Localization.T("Use server settings");
                    manualDialog.Close();
                }
                catch (Exception ex) { msg.Text = ex.Message; }
            }, true);
            var fields = Ui.Column(Ui.Text(Localization.T("Incoming IMAP"), 13), incoming, ip, start, Ui.Text(Localization.T("Outgoing SMTP"), 13), outgoing, sp, Ui.Text(Localization.T("Server username"), 13), username);
            // The region selector appears only for a Zoho account whose IMAP host yields a region;
            // a null region leaves the plain form.
            var zohoRegion = current?.Provider == "zoho" ? Autoconfig.ZohoRegion(current.ImapHost) : null;
            if (zohoRegion is not null)
            {
                // Index 0 (paid) is chosen when the host starts with "imappro.", and any other
                // host selects index 1.
                var zohoType = new ComboBox { ItemsSource = new[] { Localization.T("Paid organization"), Localization.T("Personal or free organization") }, SelectedIndex = !current!.ImapHost.StartsWith("imappro.", StringComparison.OrdinalIgnoreCase) ? 1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch };
                zohoType.SelectionChanged += (_, _) =>
                {
                    // Index 1 is passed as the flag for a personal or free organization; this only
                    // rewrites the two host fields and connects nothing.
                    var suggested = Autoconfig.Zoho(email.Text!.Trim(), zohoRegion, zohoType.SelectedIndex == 1).Account;
                    incoming.Text = suggested.ImapHost; outgoing.Text = suggested.SmtpHost;
                };
                var zohoNote = Ui.Text(Localization.T("Choose the account type shown in Zoho Mail. Check the exact server names below; changing the type does not connect."), 12, Ui.Muted);
                zohoNote.TextWrapping = TextWrapping.Wrap;
                // Each insert goes to position 0, so inserting in reverse leaves the order label,
                // selector, note above the server fields.
                fields.Children.Insert(0, zohoNote);
                fields.Children.Insert(0, zohoType);
                fields.Children.Insert(0, Ui.Text(Localization.T("Zoho account type"), 13));
            }
            var manualButtons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            save.Margin = new Avalonia.Thickness(0, 0, 8, 4); manualButtons.Children.Add(save);
            var formCancel = Ui.Button(Localization.T("Cancel"), () => manualDialog.Close(), false);
            formCancel.Margin = new Avalonia.Thickness(0, 0, 8, 4); manualButtons.Children.Add(formCancel);
            // Rows are the scrolling fields, then the message line, then the buttons, so errors
            // and buttons stay in view however long the form gets.
            var manualLayout = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
            manualLayout.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
            msg.Margin = new Avalonia.Thickness(0, 8, 0, 0); Grid.SetRow(msg, 1); manualLayout.Children.Add(msg);
            Grid.SetRow(manualButtons, 2); manualLayout.Children.Add(manualButtons);
            manualDialog.Content = manualLayout;
            // Owned by the setup dialog, so it stays above it until closed.
            await manualDialog.ShowDialog(dialog);
        });
        manualButton.Margin = new Avalonia.Thickness(0, 0, 8, 4);
        WrapPanel buttons;
        next = Ui.Button(Ui.L("CheckAutoSettings"), async () =>
        {
            if (next is null) return;
            // Disabled for the whole attempt so a second click cannot start a parallel run; the
            // finally below re-enables it.
            next.IsEnabled = false; error.Text = "";
            try
            {
                if (found is null)
                {
                    if (!CanSetUpMailbox(reconnect)) throw new InactiveMailboxException();
                    // The MailAddress constructor throws on a malformed address; the object is
                    // discarded, and the general catch turns the exception into a friendly
                    // message.
                    _ = new MailAddress(email.Text?.Trim() ?? "");
                    explanation.Text = Localization.T("Finding secure incoming and outgoing settings…");
                    // Manual settings skip discovery entirely; otherwise the QA override is used
                    // when set, instead of Autoconfig.Find.
                    var discover = manual is { } manualSettings
                        ? new Discovery(manualSettings, manualSettings.Provider == "zoho" ? "Zoho Mail" : "Manual settings", manualSettings.Provider == "zoho" ? "If Zoho two-factor authentication is enabled, use a Zoho app password. Check the server details shown in Zoho Mail." : "Use your provider's password or app password.", false)
                        : await (qaAccountDiscovery ?? Autoconfig.Find)(email.Text!.Trim(), cancel.Token);
                    found = discover;
                    // With nothing found the dialog stays in the discovery pass, so the user can
                    // open manual settings and press again.
                    if (found is null)
                    {
                        explanation.Text = Localization.T("Automatic settings were not found. Choose manual settings below.");
                        return;
                    }
                    if (found.Microsoft) explanation.Text = Localization.T("Microsoft 365 / Outlook uses secure browser sign-in. Your organization may require administrator consent.");
                    found.Account.Name = name.Text?.Trim() ?? "";
                    explanation.Text = $"{found.Provider}\n{Localization.T(found.Note)}"; panel.Children.Clear();
                    if (!found.Account.OAuth) { panel.Children.Add(Ui.Text(Localization.T("Password / app password"), 13)); panel.Children.Add(password); }
                    // The address is locked once settings are found, so the second pass verifies
                    // the same mailbox the settings were found for.
                    next.Content = found.Account.OAuth ? (found.Microsoft ? Localization.T("Sign in with Microsoft") : Localization.T("Sign in with Google")) : Localization.T("Connect securely"); email.IsReadOnly = true; return;
                }
                // Compare addresses case-insensitively; a reconnect must target the same mailbox.
                var checkedAccount = found.Account; var existing = accounts.FirstOrDefault(a => a.Email.Equals(checkedAccount.Email, StringComparison.OrdinalIgnoreCase));
                // With a reconnect target, a verified address that matches no saved account gives
                // a null existing Id, which differs from the target Id and is rejected.
                if ((reconnect is not null && existing?.Id != reconnect.Id) || !CanSetUpMailbox(existing)) throw new InactiveMailboxException();
                if (existing is not null)
                {
                    // Preserve identity, status and settings across credential changes.
                    checkedAccount = checkedAccount with { Id = existing.Id, Default = existing.Default, Receive = existing.LocalOnly || existing.Receive, SyncPaused = !existing.LocalOnly && existing.SyncPaused, ReplyAddress = existing.ReplyAddress, SentCopyMode = existing.SentCopyMode };
                }
                checkedAccount.Name = name.Text?.Trim() ?? "";
                // Set for the whole attempt and cleared in the outer finally, whether the attempt
                // succeeds or fails.
                verifyingMailboxId = checkedAccount.Id;
                if (checkedAccount.OAuth)
                {
                    explanation.Text = Localization.T("Complete sign-in in your browser, then return here.");
                    if (found.Microsoft)
                    {
                        // The client file is read from the application folder, and the callback
                        // lets sign-in persist the current account list.
                        var clientFile = Path.Combine(AppContext.BaseDirectory, "oauth-clients.json");
                        await new MicrosoftSignIn(clientFile, () => vault.Save(accounts)).SignIn(checkedAccount, cancel.Token);
                    }
                    else if (await GoogleDataDisclosure()) { cancel.Token.ThrowIfCancellationRequested(); if (!CanSetUpMailbox(existing)) throw new InactiveMailboxException(); await google.SignIn(checkedAccount, cancel.Token); }
                    else return;
                }
                else
                {
                    // Only password accounts need this field, and a blank or whitespace value
                    // stops before any connection is tried.
                    if (string.IsNullOrWhiteSpace(password.Text)) throw new ArgumentException(Localization.T("Enter your mailbox password or app password.")); checkedAccount.Password = password.Text;
                }
                // The finally below calls operation.Release(), which pairs with this wait, so
                // listening is stopped before verification touches the server.
                await StopListening(); await WaitForMailboxOperation(cancel.Token);
                try
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    if (!CanSetUpMailbox(existing)) throw new InactiveMailboxException();
                    explanation.Text = Localization.T("Verifying incoming and outgoing connections…");
                    // Keep the Avalonia UI responsive even when a network connection stalls.
                    await Task.Run(() => (qaAccountVerification ?? engine.Verify)(checkedAccount, cancel.Token));
                    cancel.Token.ThrowIfCancellationRequested();
                    if (!CanSetUpMailbox(existing)) throw new InactiveMailboxException();
                    // Working on a copy leaves `accounts` unchanged until the vault save has
                    // returned.
                    var accountsAfterVerification = accounts.ToList();
                    var existingIndex = existing is null ? -1 : accountsAfterVerification.FindIndex(a => a.Id == existing.Id);
                    // The account becomes default only when no other account already is; the very
                    // first mailbox added is therefore always the default.
                    if (!accountsAfterVerification.Any(a => a.Id != checkedAccount.Id && a.Default)) checkedAccount.Default = true;
                    // A reconnected account keeps its place in the list, and a new one is appended
                    // at the end.
                    if (existingIndex >= 0) accountsAfterVerification[existingIndex] = checkedAccount;
                    else accountsAfterVerification.Add(checkedAccount);
                    // Commit only fully verified settings; a failed attempt leaves the saved settings untouched.
                    vault.Save(accountsAfterVerification);
                    accounts = accountsAfterVerification;
                }
                finally { operation.Release(); }
                // Runs after the operation lock is released, so the refreshed plan and resumed
                // watching see the saved list.
                RefreshMailboxPlan(); watchPaused = false;
                dialog.Close(); ShowWorkspace();
                // Only new setups pick a notifier; a reconnect keeps the existing choice.
                if (reconnect is null) await ChooseNotifier();
                settings.SetupComplete = true; store.Settings = settings;
                // An immediate check of the new mailbox, run after the dialog has closed and the
                // workspace is shown.
                await CheckMail(checkedAccount.Id, false);
            }
            catch (OperationCanceledException) { error.Text = Localization.T("Connection cancelled. No account was saved."); }
            catch (Exception ex) { if (found is not null) explanation.Text = $"{found.Provider}\n{Localization.T(found.Note)}"; error.Text = Friendly(ex); }
            finally { verifyingMailboxId = null; if (next is not null) next.IsEnabled = true; }
        }, true);
        // The token is cancelled before closing; the Closed handler cancels again, which
        // CancellationTokenSource allows without error.
        var cancelButton = Ui.Button(Ui.L("Cancel"), () => { cancel.Cancel(); dialog.Close(); }, false);
        cancelButton.Margin = new Avalonia.Thickness(0, 0, 8, 4);
        next.Margin = new Avalonia.Thickness(0, 0, 8, 4);
        buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        buttons.Children.Add(next); buttons.Children.Add(manualButton); buttons.Children.Add(cancelButton);
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        // The manual-settings warning is always shown, whichever way the settings were obtained.
        var content = new StackPanel(); content.Children.Add(Ui.Logo()); content.Children.Add(explanation); content.Children.Add(Ui.Text(Ui.L("Email"), 14)); content.Children.Add(email); content.Children.Add(Ui.Text(Ui.L("DisplayName"), 14)); content.Children.Add(name); content.Children.Add(panel); content.Children.Add(ManualWarning());
        layout.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        // Keep an error message visible below the scrollable explanation instead of hiding it far above the fixed buttons.
        error.Margin = new Avalonia.Thickness(0, 8, 0, 0); Grid.SetRow(error, 1); layout.Children.Add(error);
        Grid.SetRow(buttons, 2); layout.Children.Add(buttons);
        // Closing the dialog any other way still cancels any discovery, sign-in or verification in
        // progress.
        dialog.Closed += (_, _) => cancel.Cancel();
        dialog.Content = layout; await dialog.ShowDialog(this);
        // Disposed only after the modal dialog has returned.
        cancel.Dispose();
    }

    /// <summary>
    /// The note under the setup form: manual settings are used exactly as they are entered.
    /// </summary>
    private static TextBlock ManualWarning()
    {
        var warning = Ui.Text(Localization.T("Manual settings connect only to the servers you enter. Check them with your email provider."), 12, Ui.Muted);
        // Wrapping lets the long warning fit the dialog width instead of stretching the window.
        warning.TextWrapping = TextWrapping.Wrap;
        return warning;
    }
}
