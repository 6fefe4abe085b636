/*
 * Connects the main window to the desktop. It sets up a tray icon and menu, takes activation
 * arguments from other launches (stationery packs, .eml files and mailto links), and hides the
 * window to the tray or minimizes it to the taskbar. It also hosts the diagnostics, add-account
 * and backup/restore dialogs, plus an inline panel that confirms deleting drafts in bulk. These
 * methods share the tray, the operation gate, the lifetime token, the store, the engine and the
 * status line. AddAccount stops syncing and listening before its dialog opens and restarts
 * listening only after the dialog closes.
 */
using Torterix.Core;
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Input;
using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using Avalonia.Threading;
using Avalonia.Interactivity;
using System.Globalization;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
void InitializeDesktop()
{
    // The guard makes initialization run once; a second pass would add a second tray icon and a
    // second activation listener.
    if (desktopInitialized) return; desktopInitialized = true;
    DiagnosticLog.Event("desktop.initialize");
    // Local helper that builds a menu entry whose click runs the given action.
    NativeMenuItem Item(string title, Action action) { var item = new NativeMenuItem(title); item.Click += (_,_) => action(); return item; }
    var menu = new NativeMenu();
    menu.Items.Add(Item(Localization.T("Open TORTERIX"), Reveal));
    menu.Items.Add(Item(Localization.T("Get mail"), () => CheckMail()));
    menu.Items.Add(Item(Localization.T("Write a message"), () => { Reveal(); Compose(); }));
    menu.Items.Add(Item(Localization.T("Preview notifier"), () => ShowNotifier(1)));
    menu.Items.Add(Item(Localization.T("Windows startup & tray…"), () => { Reveal(); Options("Windows & tray"); }));
    // Exit starts CloseSafely and discards its task, so the menu click handler does not wait for
    // shutdown.
    menu.Items.Add(new NativeMenuItemSeparator()); menu.Items.Add(Item(Localization.T("Exit TORTERIX"), () => _ = CloseSafely()));
    tray = new TrayIcon { Icon = Icon, ToolTipText = Localization.T("TORTERIX — Your mail, on this PC"), Menu = menu, IsVisible = true };
    tray.Clicked += (_,_) => Reveal();
    // Registers the icon with the application; DisposeTray later removes it from this same list.
    TrayIcon.SetIcons(Application.Current!, [tray]);
    // Logs 1 when the tray has a native menu exporter and 0 otherwise; MinimizeToTray uses the
    // same check to decide whether hiding is allowed.
    DiagnosticLog.Event("desktop.tray.attached", value: tray.NativeMenuExporter is null ? 0 : 1);
    // Each activation is posted to the UI thread because the handler touches window controls and
    // the status text.
    activation = NativeActivation.Listen(profile, args => Dispatcher.UIThread.Post(async () =>
    {
        // Activations are ignored while quiescing; --uninstall-close closes without showing the
        // window; anything else reveals the window before the arguments are handled. Errors land
        // in the status line instead of escaping the posted delegate.
        try { if (quiescing) return; if (args.Contains("--uninstall-close")) { await CloseSafely(); return; } Reveal(); await HandleActivation(args); }
        catch (Exception ex) { status.Text = Localization.Format("Could not open mail link: {0}", ex.Message); }
    }), lifetime.Token);
}

/// <summary>
/// Undoes both minimize paths: it restores the taskbar entry, shows a hidden window, leaves the
/// minimized state and brings the window to the front.
/// </summary>
void Reveal() { DiagnosticLog.Event("window.reveal"); ShowInTaskbar = true; if (!IsVisible) Show(); WindowState = WindowState.Normal; Activate(); }

/// <summary>
/// Can be called repeatedly, because after the first call tray is null and the method returns at
/// once.
/// </summary>
void DisposeTray() { if (tray is null) return; TrayIcon.GetIcons(Application.Current!)?.Remove(tray); tray.Dispose(); tray = null; }

void MinimizeToTaskbar()
{
    DiagnosticLog.Event("window.minimize");
    ShowInTaskbar = true;
    WindowState = WindowState.Minimized;
}

void MinimizeToTray()
{
    // With no tray, or a tray without a native menu exporter, the window keeps its taskbar entry
    // instead of being hidden.
    if (tray?.NativeMenuExporter is null) { MinimizeToTaskbar(); return; }
    // The window is minimized before it is removed from the taskbar and hidden; Reveal reverses
    // all three steps.
    WindowState = WindowState.Minimized;
    ShowInTaskbar = false;
    Hide();
    DiagnosticLog.Event("window.minimize.tray");
}

async Task HandleActivation(string[] args)
{
    // Arguments are handled in order and independently; one that matches no case is skipped.
    // Stationery and .eml paths must exist as files, and .eml and mailto also need an active
    // account.
    foreach (var value in args)
    {
        if (value.EndsWith(".torterixstationery", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
            await InstallStationeryPack(Path.GetFullPath(value));
        else if (value.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) && File.Exists(value) && Active is { } account)
        {
            // The import runs on a worker thread; afterwards the view switches to the Local
            // imports folder and the folder list is rebuilt.
            await Task.Run(() => store.ImportEml(account, Path.GetFullPath(value)));
            selectedFolder = "Local imports"; RefreshFolders();
        }
        else if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && Active is { } sender)
        {
            // Builds the query map: the leading '?' is trimmed, the query is split on '&' with
            // empty pieces dropped, and each piece is cut at its first '=' only. Keys and values
            // are unescaped, and a key without '=' gets an empty value. Keys ignore case and the
            // last repeat wins, so "?Subject=Hi&subject=Yo&cc" yields subject "Yo" and cc "".
            var uri = new Uri(value); var pairs = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).GroupBy(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            Compose(draft: new(Guid.NewGuid().ToString("N"), sender.Id, Uri.UnescapeDataString(value[7..].Split('?')[0]), pairs.GetValueOrDefault("subject", ""), pairs.GetValueOrDefault("body", ""), []) { Cc = pairs.GetValueOrDefault("cc", ""), Bcc = pairs.GetValueOrDefault("bcc", "") });
        }
    }
}

async Task DiagnosticsDialog()
{
    var log = DiagnosticLog.Current;
    var dialog = Dialog(Localization.T("TORTERIX diagnostics"), 570, 400, true);
    // The result line starts empty when logging is available and otherwise explains why it is not.
    var result = Ui.Text(log?.Available == true ? "" : Localization.T("Logging is unavailable. Check free disk space and permission to write to the log folder."), 12, Ui.Muted);
    result.TextWrapping = TextWrapping.Wrap;
    var detail = Ui.Text(Localization.T("TORTERIX automatically records startup, connection stages, operation timings, errors and window stalls. Logs stay on this computer and rotate to limit their size.\n\nMessage contents, addresses, passwords and sign-in tokens are excluded. A diagnostic export contains only these logs."), 13);
    detail.TextWrapping = TextWrapping.Wrap;
    // Falls back to a diagnostics folder under the profile when there is no current log; the field
    // is read-only.
    var location = Ui.Input(Localization.T("Log folder"), log?.DirectoryPath ?? Path.Combine(profile, "diagnostics")); location.IsReadOnly = true;
    dialog.Content = new ScrollViewer { Content = Ui.Column(
        Ui.Text(Localization.T("Find out what happened"), 23), detail, location,
        Ui.Button(Localization.T("Open log folder"), () =>
        {
            // UseShellExecute hands the folder path to the operating system shell to open; a
            // failure is logged and shown in the result line.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(location.Text) { UseShellExecute = true }); }
            catch (Exception ex) { DiagnosticLog.Event("diagnostics.open.failed", ex: ex); result.Text = Localization.Format("Could not open the log folder: {0}", ex.Message); }
        }, false),
        Ui.Button(Localization.T("Save diagnostic logs…"), async () =>
        {
            // The suggested name carries a local timestamp to the second, so repeated exports get
            // distinct names.
            var file = await dialog.StorageProvider.SaveFilePickerAsync(new() { Title = Localization.T("Save TORTERIX diagnostics"), SuggestedFileName = "TORTERIX-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" });
            // A cancelled picker returns null and nothing is written.
            if (file is null) return;
            try
            {
                DiagnosticLog.Event("diagnostics.export");
                // Throwing inside the try sends a missing log through the same error display as a
                // failed write.
                if (log is null) throw new IOException(Localization.T("Diagnostic logging is unavailable."));
                await using var output = await file.OpenWriteAsync();
                // Export writes into the picked stream on a worker thread; await using disposes
                // the stream only after the export finishes.
                await Task.Run(() => log.Export(output));
                result.Text = Localization.T("Diagnostic logs saved.");
            }
            catch (Exception ex) { DiagnosticLog.Event("diagnostics.export.failed", ex: ex); result.Text = Localization.Format("Could not save diagnostics: {0}", ex.Message); }
        }),
        result,
        Ui.Button(Localization.T("Close"), dialog.Close, false)) };
    await dialog.ShowDialog(this);
}

/// <summary>
/// Runs the add-account dialog: the first click of the main button discovers settings, and later
/// clicks test the connection, save the account and start a mail check.
/// </summary>
internal async Task AddAccount()
{
    // An outstanding installation problem opens the installation dialog instead of adding an
    // account.
    if (InstallationProblem is { } installIssue) { await InstallationDialog(); return; }
    syncCancel?.Cancel();
    await StopListening();
    // Waiting for the shared gate avoids closing connections that a running
    // operation still owns.
    await operation.WaitAsync();
    engine.CloseConnections();
    // The gate is released right away, so it is not held while the user types; the test and the
    // save each take it again later.
    operation.Release();
    var dialog = Dialog(Localization.T("Connect your email"), 640, 590, true);
    var name = Ui.Input(Localization.T("Your display name"));
    var email = Ui.Input("you@example.com"); var password = Ui.Input(Localization.T("Password or app password"), secret: true);
    var explanation = Ui.Text(Localization.T("Enter your address. TORTERIX will find the secure settings."), 14, Ui.Muted); explanation.TextWrapping = TextWrapping.Wrap;
    var column = Ui.Column(Ui.Text(Localization.T("1 · Your email account"), 25), explanation, Ui.Text(Localization.T("Your name"), 13), name, Ui.Text(Localization.T("Email address"), 13), email);
    var panel = new StackPanel { Spacing = 10 };
    var error = Ui.Text("", 12, Brush.Parse("#B03D30")); error.TextWrapping = TextWrapping.Wrap;
    // found and manual record the mode: both null means the main button still discovers settings.
    // The token is linked to the app lifetime, so either shutdown or closing the dialog cancels
    // work.
    MailProvider? found = null; (TextBox Incoming, TextBox IncomingPort, ComboBox IncomingSecurity, TextBox Outgoing, TextBox OutgoingPort, ComboBox OutgoingSecurity)? manual = null; CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    try
    {
    // The address is locked while a discovered provider is shown, so it cannot drift from the
    // address the provider was resolved for.
    void Editable(bool value) => email.IsReadOnly = !value;
    void Trusted(MailProvider provider)
    {
        Editable(false); found = provider; manual = null; error.Text = "";
        // A verified autoconfiguration result selects the learning texts; any other provider gets
        // the bundled-provider texts.
        bool learning = provider.Kind == "autoconfiguration" && provider.Verified;
        explanation.Text = learning ? Localization.T("Read this mailbox's trusted sign-in service. Sign in once and TORTERIX will save the settings for future visits.") : Localization.T("Yahoo detected. Its sign-in services are included for readable, searchable messages:");
        panel.Children.Clear();
        panel.Children.Add(Ui.Text(Localization.Format("Sign in as {0}", email.Text ?? ""), 13)); panel.Children.Add(password);
        panel.Children.Add(Ui.Text(learning ? Localization.T("This name and password icon identify the official mailbox provider.") : Localization.Format("TORTERIX will connect to {0} and {1}.", provider.Imap ?? "IMAP.mail.yahoo.com", provider.Smtp ?? "SMTP.mail.yahoo.com"), 12, Ui.Muted)); panel.Children.Add(Ui.Text(learning ? Localization.T("Save can't discover an incoming download service." ) : Localization.T("This bundled provider is checked before it is used."), 12, Ui.Muted));
    }
    void Manual()
    {
        Editable(true); found = null; error.Text = ""; explanation.Text = Localization.T("You'll only need to type the address of each server. Sending will use the security method your provider requires."); panel.Children.Clear();
        var ia = Ui.Input(Localization.T("Incoming server address"), string.IsNullOrEmpty(email.Text) ? "" : "imap." + email.Text.Split('@').Last()); var ip = Ui.Input(Localization.T("Incoming service"), "993"); var ic = new ComboBox { ItemsSource = Localization.Strings(["SSL / TLS", "STARTTLS", "STARTTLS (no certificate check)", "None"]), SelectedIndex = 0, Height = 40, FontSize = 13 };
        var sa = Ui.Input(Localization.T("Outgoing email server address"), string.IsNullOrEmpty(email.Text) ? "" : "smtp." + email.Text.Split('@').Last()); var sp = Ui.Input(Localization.T("Outgoing email service"), "587"); var sc = new ComboBox { ItemsSource = Localization.Strings(["STARTTLS", "SSL / TLS", "STARTTLS (no certificate check)", "None"]), SelectedIndex = 0, Height = 40, FontSize = 13 };
        manual = (ia, ip, ic, sa, sp, sc);
        panel.Children.Add(password);
        panel.Children.Add(Ui.Card(Ui.Column(Ui.Text(Localization.T("Incoming email"), 20), ia, ip, Ui.Text(Localization.T("Incoming method"), 13), ic, Ui.Text(Localization.T("Outgoing email"), 20), sa, sp, Ui.Text(Localization.T("Outgoing method"), 13), sc)));
    }
    async Task FindAsync()
    {
        // Both modes are cleared before the lookup, so a failure leaves the button in discovery
        // mode.
        error.Foreground = Ui.Muted; error.Text = Localization.T("Looking for reliable settings…"); found = null; manual = null;
        try
        {
            // Control values are read on the UI thread before the work moves to a worker thread.
            var address = email.Text; var secret = password.Text;
            // An address already present in the store, compared without regard to case, throws;
            // the catch below shows that message.
            var discovered = await Task.Run(() => KnownProviders.UniqueAccounts(new MailStore(profile)) is var accounts && accounts.Any(existing => existing.Email.Equals(address, StringComparison.OrdinalIgnoreCase))
                ? throw new ArgumentException(Localization.T("That email address is already in TORTERIX.")) : KnownProviders.Resolve(address, secret));
            // If the dialog closed during the lookup, this stops before the panel is rebuilt.
            cancel.Token.ThrowIfCancellationRequested();
            // A "no-secure-discovery" result switches to manual server entry.
            if (discovered.Kind == "no-secure-discovery") { Manual(); return; }
            Trusted(discovered);
            error.Foreground = Ui.Muted; error.Text = discovered.Kind == "autoconfiguration" && discovered.Verified ? Localization.T("Found the mailbox's official sign-in service.") : Localization.T("Yahoo sign-in detected.");
        }
        catch (Exception ex) { Editable(true); found = null; manual = null; error.Foreground = Brush.Parse("#B03D30"); error.Text = ex.Message; }
    }

    dialog.Closed += (_, _) => cancel.Cancel();
    Button? next = null;
    next = Ui.Button(Localization.T("Find settings"), async () =>
    {
        if (found is null && manual is null)
        {
            // The button is disabled during a lookup to prevent overlapping lookups; finally
            // enables it again even when the lookup fails.
            next!.IsEnabled = false;
            try { await FindAsync(); }
            finally { next.IsEnabled = true; }
            return;
        }
        if (cancel.IsCancellationRequested) return;
        try
        {
            // Reaching this point with found null means manual is set, because the case with both
            // null returned above.
            var servers = manual.GetValueOrDefault();
            // Manual ports are parsed with the invariant culture; a non-number throws
            // FormatException and is shown by the general catch. Each security index maps through
            // its own list, so index 0 is "ssl" for incoming and "starttls" for outgoing.
            var provider = found is null
                ? new("manual", "Custom IMAP/SMTP", "Custom", email.Text!, KnownProviders.DisplayName(name.Text!), new(servers.Incoming.Text!, int.Parse(servers.IncomingPort.Text!, CultureInfo.InvariantCulture), servers.IncomingSecurity.SelectedIndex switch { 0 => "ssl", 1 => "starttls", 2 => "starttls-no-certificate-verification", _ => "none" }), new(servers.Outgoing.Text!, int.Parse(servers.OutgoingPort.Text!, CultureInfo.InvariantCulture), servers.OutgoingSecurity.SelectedIndex switch { 0 => "starttls", 1 => "ssl", 2 => "starttls-no-certificate-verification", _ => "none" }), Verified: false)
                : KnownProviders.Webmail(found,
                    (found is null ? email.Text : found.Email)!,
                    KnownProviders.DisplayName(name.Text!));
            // Validation errors become user messages. ArgumentOutOfRangeException is caught before
            // the general ArgumentException it derives from, so port errors get their own text.
            try { provider.ValidateSecure(); }
            catch (ArgumentException ex) when (string.Equals(ex.Message, "Server address cannot be empty.", StringComparison.Ordinal)) { throw new ArgumentException(Localization.T("Enter both server addresses.")); }
            catch (ArgumentOutOfRangeException) { throw new ArgumentException(Localization.T("Enter valid server service numbers.")); }
            catch (ArgumentException) { throw new ArgumentException(Localization.T("Enter regular server addresses, not paths, sites or spaces.")); }
            // The new account gets a fresh store id and starts with local sent, drafts and trash
            // folders, each with a count of 0; it keeps the discovered provider when there is one.
            var candidate = new MailAccount(new MailStore(profile).CreateId(), KnownProviders.DisplayName(name.Text!), email.Text!, [new MailFolder("sent", "Sent", AccountRules.Sent, 0), new MailFolder("drafts", "Drafts", AccountRules.Drafts, 0), new MailFolder("trash", "Trash", AccountRules.Trash, 0)], [], found ?? provider);
            cancel.Token.ThrowIfCancellationRequested();
            // The gate is held only for the connection test and is released in finally, even when
            // the test fails or is cancelled.
            await operation.WaitAsync(cancel.Token, "AddAccount");
            try
            {
                await engine.TestAsync(candidate, provider, password.Text!, cancel.Token);
            }
            finally { operation.Release(); }
            cancel.Token.ThrowIfCancellationRequested();
            // The gate is taken again for the save; the password is copied first so the worker
            // thread does not read the control.
            await operation.WaitAsync(cancel.Token, "AddAccount");
            var passwordText = password.Text!;
            try { await Task.Run(() => store.Save(candidate, passwordText, provider), cancel.Token); }
            finally { operation.Release(); }
            // The dialog closes only after a successful save, then a mail check for the new
            // account starts without being awaited.
            dialog.Close();
            _ = CheckMail(candidate.Id);
        }
        catch (OperationCanceledException) { if (cancel.IsCancellationRequested) error.Text = Localization.T("Mailbox canceled. Nothing was saved."); }
        catch (Exception ex) { error.Foreground = Brush.Parse("#B03D30"); error.Text = ex.Message; }
    }, true);
    var details = Ui.Button(Localization.T("Enter server settings manually…"), Manual, false);
    column.Children.Add(panel); column.Children.Add(error); column.Children.Add(next); column.Children.Add(details);
    dialog.Content = new ScrollViewer { Content = column };
    await dialog.ShowDialog(this);
    // Runs after the dialog closes, whatever the outcome, and reverses the stop done before the
    // dialog opened.
    watchPaused = false; StartListening();
    }
    finally { cancel.Dispose(); }
}

/// <summary>
/// One password field serves both creating and reading backups; the confirmation field is checked
/// only when creating.
/// </summary>
internal async Task BackupDialog()
{
    var dialog = Dialog(Localization.T("Backup & restore"), 630, 550);
    var password = Ui.Input(Localization.T("At least 12 characters"), secret: true);
    var confirm = Ui.Input(Localization.T("Repeat the password for a new backup"), secret: true);
    var result = Ui.Text("", 12, Ui.Muted); result.TextWrapping = TextWrapping.Wrap;
    var buttons = new StackPanel { Spacing = 10 };
    var create = Ui.Button(Localization.T("Create complete backup…"), async () =>
    {
        // A non-null validation result is the rejection message and stops the export.
        var valid = new BackupService(profile, AppVersion.String).ValidatePassword(password.Text);
        if (valid is not null) { result.Text = valid; return; }
        if (password.Text != confirm.Text) { result.Text = Localization.T("The two passwords do not match."); return; }
        var file = await dialog.StorageProvider.SaveFilePickerAsync(new() { Title = Localization.T("Save TORTERIX backup"), SuggestedFileName = "TORTERIX-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".torterixbackup", DefaultExtension = ".torterixbackup", FileTypeChoices = [new("TORTERIX backup") { Patterns = ["*.torterixbackup"] }] });
        if (file is null) return;
        try
        {
            result.Text = Localization.T("Checking backup safety…");
            // The export needs a local file path; without one, an IOException is reported in the
            // result line.
            var path = file.TryGetLocalPath() ?? throw new IOException(Localization.T("Choose a local folder for the backup."));
            var secret = password.Text!;
            // replaceExisting is true, so a file chosen in the save picker is overwritten; the
            // returned list counts the items that could not be copied.
            var warnings = await Task.Run(() => new BackupService(profile, AppVersion.String).Export(path, secret, replaceExisting: true));
            result.Text = warnings.Count == 0 ? Localization.T("Backup created safely on this PC.") : Localization.Format("Backup created. {0:N0} item could not be copied.", warnings.Count);
        }
        catch (Exception ex) { result.Text = Localization.Format("Could not create the backup: {0}", ex.Message); }
    });
    var restore = Ui.Button(Localization.T("Review a backup to restore…"), async () =>
    {
        var files = await dialog.StorageProvider.OpenFilePickerAsync(new() { Title = Localization.T("Choose an TORTERIX backup"), AllowMultiple = false, FileTypeFilter = [new("TORTERIX backup") { Patterns = ["*.torterixbackup"] }] });
        var local = files.FirstOrDefault()?.TryGetLocalPath(); if (local is null) return;
        // The preview is read with the current password, then the restore dialog runs, and this
        // dialog closes only after that dialog returns.
        try { var secret = password.Text!; var preview = await Task.Run(() => new BackupService(profile, AppVersion.String).Preview(local, secret)); await RestorePreviewDialog(preview, local); dialog.Close(); }
        catch (Exception ex) { result.Text = Localization.Format("Could not read the backup: {0}", ex.Message); }
    }, false);
    buttons.Children.Add(create); buttons.Children.Add(restore);
    dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Your mail, ready to move."), 25), Ui.Text(Localization.T("Complete downloaded emails, attachments, accounts, saved sign-ins,\ndrafts and settings in one password-protected file."), 13, Ui.Muted), Ui.Text(Localization.T("Backup password"), 13), password, confirm, buttons, result, Ui.Text(Localization.T("Finish Get mail before backing up if you want every server message.\nAn incomplete download cannot be included until it is saved locally."), 12, Ui.Muted), Ui.Button(Localization.T("Close"), dialog.Close, false)) };
    await dialog.ShowDialog(this);
}

/// <summary>
/// Drafts and outbox open local pseudo-folders by key and return a completed task for callers that
/// await.
/// </summary>
Task DraftsDialog() { OpenLocalFolder("__drafts"); return Task.CompletedTask; }
Task OutboxDialog() { OpenLocalFolder("__outbox"); return Task.CompletedTask; }

/// <summary>
/// All-accounts mode sums every count; otherwise it looks up the active account, and the default
/// value is used when the account or its entry is absent.
/// </summary>
int ScopedDraftCount => AllAccountsSelected ? draftCounts.Values.Sum() : draftCounts.GetValueOrDefault(Active?.Id ?? "");

void ConfirmAllDraftsDelete(Border host, string? account)
{
    // The ids are captured when the panel opens, and Delete acts on exactly that set; a null
    // account means all accounts.
    string[] ids = [.. store.Drafts().Where(d => account is null || d.AccountId == account).Select(d => d.Id)];
    if (ids.Length == 0) return;
    string label = account is null ? Localization.T("All accounts") : MailboxLabel(account);
    var title = Ui.Text(Localization.Format(ids.Length == 1 ? "Delete all {0:N0} saved draft from {1}?" : "Delete all {0:N0} saved drafts from {1}?", ids.Length, label), 16);
    title.TextWrapping = TextWrapping.Wrap;
    var detail = Ui.Text(Localization.T("This cannot be undone. Saved draft attachments are included. Server drafts and sent emails are kept."), 12, Ui.Muted);
    detail.TextWrapping = TextWrapping.Wrap;
    var warning = Ui.Text("", 12, Ui.Coral); warning.IsVisible = false; warning.TextWrapping = TextWrapping.Wrap;
    var keep = Ui.Button(Localization.T("Keep drafts"), () => host.Child = null, false);
    var remove = Ui.Button(Localization.Format(ids.Length == 1 ? "Delete {0:N0} draft" : "Delete {0:N0} drafts", ids.Length), () =>
    {
        // The click is ignored when shutdown is quiescing, the view has left drafts, or the
        // account scope differs from the one the panel was built for, so a stale panel cannot
        // delete another scope's drafts.
        if (quiescing || selectedFolder != "__drafts" || (AllAccountsSelected ? null : Active?.Id) != account) return;
        // Open editors are checked again at click time, because a draft may have been opened after
        // the panel appeared.
        if (ids.Any(draftEditors.ContainsKey))
        {
            warning.IsVisible = true;
            warning.Text = Localization.T("Close the writing windows for these drafts first, then choose Delete all drafts again. Your open work is kept.");
            return;
        }
        try
        {
            // The status reports the count the store actually removed, then the local mailbox view
            // is refreshed.
            int removed = store.RemoveDrafts(ids);
            host.Child = null;
            status.Text = Localization.F($"Deleted {removed:N0} saved drafts."); ShowLocalMailbox();
        }
        catch (Exception ex)
        {
            // On failure the panel stays open with a retry message, and the error is logged.
            DiagnosticLog.Event("drafts.delete.failed", ex: ex);
            warning.IsVisible = true; warning.Text = Localization.T("Could not delete the drafts. Please try again.");
        }
    });
    // If an editor is already open when the panel is built, Delete starts disabled and the warning
    // shows.
    if (ids.Any(draftEditors.ContainsKey))
    {
        remove.IsEnabled = false;
        warning.IsVisible = true;
        warning.Text = Localization.T("Close the writing windows for these drafts first, then choose Delete all drafts again. Your open work is kept.");
    }
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
    buttons.Children.Add(keep); buttons.Children.Add(remove);
    var panel = Ui.Column(title, detail, warning, buttons);
    // Inserted at index 2, between the detail and the warning, because the captured ids ignore the
    // current search and filter.
    if (!string.IsNullOrWhiteSpace(search.Text) || mailQuery.Filter == "attachments")
        panel.Children.Insert(2, Ui.Text(Localization.T("Includes drafts hidden by your current search or filter."), 12, Ui.Muted));
    // The card replaces whatever the host held; Keep and a successful delete clear it again.
    host.Child = new Border { Margin = new(14, 0, 14, 10), Padding = new(14), Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new(1), CornerRadius = new(7), Child = panel };
}
}
