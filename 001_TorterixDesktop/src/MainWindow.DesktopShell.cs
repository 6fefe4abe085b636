/*
 * Connects the main window to the desktop through a tray icon with a native menu, activation
 * requests from other launches, minimizing to the tray or taskbar, and several modal dialogs.
 * InitializeDesktop builds the tray and registers an activation listener. The listener's callbacks
 * are posted to the UI thread and do nothing once quiescing is set. Activation arguments are
 * routed by file suffix or URI scheme to a stationery install, an EML import or a prefilled mailto
 * draft. Account setup stops listening and closes engine connections before its dialog opens, then
 * restarts listening when the dialog ends.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Later calls return at once, so the tray icon and the activation listener are created no more
    /// than once per window.
    /// </summary>
    private void InitializeDesktop()
    {
        if (desktopInitialized)
        {
            return;
        }

        // The flag is set before any work, so if a later step throws, later calls still return
        // early instead of retrying.
        desktopInitialized = true;
        DiagnosticLog.Event("desktop.initialize");
        // Local helper that wraps an Action in a menu item's Click handler, so each menu entry
        // below is a single line.
        NativeMenuItem Item(string title, Action action)
        {
            NativeMenuItem item = new(title);
            item.Click += (_, _) => action();
            return item;
        }

        NativeMenu menu = new();
        menu.Items.Add(Item(Localization.T("Open TORTERIX"), Reveal));
        // The task from CheckMail is discarded so the click handler stays synchronous, and its
        // exceptions are not observed here.
        menu.Items.Add(Item(Localization.T("Get mail"), () => _ = CheckMail()));
        menu.Items.Add(Item(Localization.T("Write a message"), () => { Reveal(); Compose(); }));
        menu.Items.Add(Item(Localization.T("Preview notifier"), () => ShowNotifier(1, true)));
        menu.Items.Add(Item(Localization.T("Windows startup & tray…"), () => { Reveal(); Options("Windows & tray"); }));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item(Localization.T("Exit TORTERIX"), () => _ = CloseSafely()));
        tray = new TrayIcon
        {
            Icon = Icon,
            ToolTipText = Localization.T("TORTERIX — Your mail, on this PC"),
            Menu = menu,
            IsVisible = true
        };
        tray.Clicked += (_, _) => Reveal();
        // Sets the application's tray collection to one that holds only this icon.
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { tray });
        // Logs 1 when the tray has a native menu exporter and 0 otherwise. MinimizeToTray uses the
        // same null check to decide whether hiding to the tray is possible.
        DiagnosticLog.Event("desktop.tray.attached", count: tray.NativeMenuExporter is null ? 0 : 1);
        // Each request is posted to the UI thread before it touches controls. The listener is tied
        // to lifetime.Token, so it ends with the window's lifetime.
        activation = NativeActivation.Listen(profile, args => Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Once the window is quiescing, incoming requests are dropped, so a closing window
                // is not revealed again.
                if (quiescing) { return; }
                // Checked before Reveal, so an uninstall close request shuts down without first
                // showing the window.
                if (args.Contains("--uninstall-close"))
                {
                    await CloseSafely();
                    return;
                }
                Reveal();
                await HandleActivation(args);
            }
            catch (Exception ex)
            {
                // Any failure in a posted request ends up here and is shown in the status bar
                // instead of escaping the dispatcher callback.
                status.Text = Localization.Format("Could not open mail link: {0}", ex.Message);
            }
        }), lifetime.Token);
    }

    /// <summary>
    /// Brings the window back from the tray or from a minimized state. The taskbar entry is
    /// restored first because MinimizeToTray turns it off, and Show is called only when the window
    /// is hidden.
    /// </summary>
    private void Reveal()
    {
        DiagnosticLog.Event("window.reveal");
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The icon is removed from the application's collection before it is disposed. Setting tray to
    /// null makes a second call do nothing and makes MinimizeToTray fall back to the taskbar.
    /// </summary>
    private void DisposeTray()
    {
        if (tray is null) { return; }

        TrayIcon.GetIcons(Application.Current!)?.Remove(tray);
        tray.Dispose();
        tray = null;
    }

    private void MinimizeToTaskbar()
    {
        DiagnosticLog.Event("window.minimize");
        ShowInTaskbar = true;
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// If there is no tray, or it has no native menu exporter, the window is minimized to the
    /// taskbar instead of hidden, so it keeps a visible entry.
    /// </summary>
    private void MinimizeToTray()
    {
        if (tray?.NativeMenuExporter is null)
        {
            MinimizeToTaskbar();
            return;
        }

        // On macOS the window is hidden without first being minimized. On other systems it is
        // minimized and then hidden.
        if (!OperatingSystem.IsMacOS())
        {
            WindowState = WindowState.Minimized;
        }
        ShowInTaskbar = false;
        Hide();
        DiagnosticLog.Event("window.minimize.tray");
    }

    /// <summary>
    /// Arguments are handled one by one, in order, and any argument that matches no branch is
    /// ignored. File arguments must exist on disk. EML files and mailto links are skipped when
    /// there is no active account.
    /// </summary>
    private async Task HandleActivation(string[] args)
    {
        foreach (string value in args)
        {
            if (value.EndsWith(".torterixstationery", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
            {
                await InstallStationeryPack(Path.GetFullPath(value));
            }
            else if (value.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) && File.Exists(value) && Active is { } account)
            {
                // The import runs on the thread pool. Afterwards the view switches to the "Local
                // imports" folder and the folder list is refreshed.
                await Task.Run(() => store.ImportEml(account, Path.GetFullPath(value)));
                selectedFolder = "Local imports";
                RefreshFolders();
            }
            else if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && Active is { } defaultAccount)
            {
                Uri uri = new(value);
                // Splits the query on '&' and each pair only at its first '=', so values may
                // contain '='. Keys are matched case-insensitively and the last duplicate wins,
                // and a key with no '=' maps to "". For example,
                // "?Subject=Hi&subject=Hello%20there&body" yields subject "Hello there" and body
                // "".
                Dictionary<string, string> query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                    .GroupBy(p => Uri.UnescapeDataString(p[0]), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Length > 1 ? Uri.UnescapeDataString(g.Last()[1]) : "", StringComparer.OrdinalIgnoreCase);
                // The recipient is the text after the 7-character "mailto:" prefix up to the first
                // '?', unescaped, so "mailto:x%20y?subject=z" gives "x y". The draft gets a fresh
                // 32-hex-digit id and no attachments.
                Compose(false, saved: new Draft(Guid.NewGuid().ToString("N"), defaultAccount.Id, Uri.UnescapeDataString(value[7..].Split('?', 2)[0]), query.GetValueOrDefault("subject") ?? "", query.GetValueOrDefault("body") ?? "", []) { Cc = query.GetValueOrDefault("cc") ?? "", Bcc = query.GetValueOrDefault("bcc") ?? "" });
            }
        }
    }

    /// <summary>
    /// When logging is unavailable, the result line explains why from the start. The folder box
    /// falls back to a diagnostics folder under the profile when there is no log.
    /// </summary>
    private async Task DiagnosticsDialog()
    {
        DiagnosticLog? log = DiagnosticLog.Current;
        Window dialog = Dialog(Localization.T("TORTERIX diagnostics"), 570, 400, true);
        TextBlock result = Ui.Text(log?.Available == true ? "" : Localization.T("Logging is unavailable. Check free disk space and permission to write to the log folder."), 12, Ui.Muted);
        result.TextWrapping = TextWrapping.Wrap;
        TextBlock intro = Ui.Text(Localization.T("TORTERIX automatically records startup, connection stages, operation timings, errors and window stalls. Logs stay on this computer and rotate to limit their size.\n\nMessage contents, addresses, passwords and sign-in tokens are excluded. A diagnostic export contains only these logs."), 13);
        intro.TextWrapping = TextWrapping.Wrap;
        TextBox location = Ui.Input(Localization.T("Log folder"), log?.DirectoryPath ?? Path.Combine(profile, "diagnostics"));
        location.IsReadOnly = true;
        // The open-folder button hands the path to the system shell. A failure is logged and shown
        // in the result line instead of being thrown.
        dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Find out what happened"), 23),
            intro,
            location,
            Ui.Button(Localization.T("Open log folder"), () => { try { Process.Start(new ProcessStartInfo(location.Text) { UseShellExecute = true }); } catch (Exception ex) { DiagnosticLog.Event("diagnostics.open.failed", exception: ex); result.Text = Localization.Format("Could not open the log folder: {0}", ex.Message); } }, false),
            Ui.Button(Localization.T("Save diagnostic logs…"), async () =>
            {
                // The suggested file name carries a local-time stamp, such as
                // TORTERIX-diagnostics-20240105-093000.zip. A cancelled picker returns null, and
                // nothing is written.
                IStorageFile? file = await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = Localization.T("Save TORTERIX diagnostics"), SuggestedFileName = $"TORTERIX-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip" });
                if (file is null) { return; }
                try
                {
                    DiagnosticLog.Event("diagnostics.export");
                    // A missing log is turned into an exception so that the catch below shows the
                    // same failure message.
                    if (log is null) { throw new IOException(Localization.T("Diagnostic logging is unavailable.")); }
                    // The output stream stays open until the thread-pool export finishes and is
                    // disposed when the try block ends.
                    await using Stream output = await file.OpenWriteAsync();
                    await Task.Run(() => log.Export(output));
                    result.Text = Localization.T("Diagnostic logs saved.");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Event("diagnostics.export.failed", exception: ex);
                    result.Text = Localization.Format("Could not save diagnostics: {0}", ex.Message);
                }
            }),
            result,
            Ui.Button(Localization.T("Close"), dialog.Close, false)) };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The checks run in this order: an installation problem, then the mailbox plan, then the
    /// single-dialog guard. Passing an existing account reopens setup for it. The finally resets
    /// the setup state and restarts listening even when connecting throws or is cancelled.
    /// </summary>
    internal async Task AddAccount(MailAccount? reconnect = null)
    {
        if (InstallationProblem is not null)
        {
            await InstallationDialog();
            return;
        }
        RefreshMailboxPlan();
        if (!CanSetUpMailbox(reconnect))
        {
            await OfferUpgrade("Additional mailboxes");
            return;
        }
        // A second request while setup is open returns here, before the try, so it does not
        // restart listening.
        if (accountSetupOpen) { return; }
        accountSetupOpen = true;
        try
        {
            await ConnectMailbox(reconnect);
        }
        finally
        {
            accountSetupOpen = false;
            accountSetupCancellation = null;
            verifyingMailboxId = null;
            watchPaused = false;
            StartListening();
        }
    }

    /// <summary>
    /// Mail activity is stopped before the dialog opens: sync is cancelled, listening stops and the
    /// mailbox operation is awaited. The engine's connections are then closed, and the finally
    /// releases operation even if closing throws.
    /// </summary>
    private async Task ConnectMailbox(MailAccount? reconnect)
    {
        syncCancel?.Cancel();
        await StopListening();
        await WaitForMailboxOperation(lifetime.Token);
        try
        {
            engine.CloseConnections();
        }
        finally
        {
            operation.Release();
        }
        Window dialog = Dialog(Localization.T("Connect your email"), 640, 590, true);
        // On reconnect, the name and address are prefilled and the address is read-only, so the
        // account being repaired keeps its identity. The password always starts empty.
        TextBox name = Ui.Input(Localization.T("Your display name"), reconnect?.Name ?? ""), email = Ui.Input("you@example.com", reconnect?.Email ?? ""), password = Ui.Input(Localization.T("Password or app password"), "", true);
        email.IsReadOnly = reconnect is not null;
        TextBlock explanation = Ui.Text(Localization.T("Enter your address. TORTERIX will find the secure settings."), 14, Ui.Muted);
        explanation.TextWrapping = TextWrapping.Wrap;
        StackPanel fields = Ui.Column(Ui.Text(Localization.T("1 · Your email account"), 25), explanation,
            Ui.Text(Localization.T("Your name"), 13), name, Ui.Text(Localization.T("Email address"), 13), email);
        fields.Spacing = 8;
        StackPanel panel = new() { Spacing = 6 };
        TextBlock error = Ui.Text("", 12, Brush.Parse("#B03D30"));
        error.TextWrapping = TextWrapping.Wrap;
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountSetupCancellation = cancel;
        // Closing the dialog by any means cancels setup. The catch ignores a cancel that arrives
        // after the source has been disposed.
        dialog.Closed += (_, _) => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } };
        // Discovery, the manual server form and the secure sign-in, verification and save run in
        // the setup's LoginFlow (MainWindow.FiltersAndLoginFlow.cs), which holds this dialog's controls: the first
        // press finds the settings and shows the password box, a later press signs in.
        LoginFlow flow = new() { owner = this, dialog = dialog, cancel = cancel, name = name, email = email, password = password, explanation = explanation, panel = panel, error = error };
        Button next = Ui.Button(Localization.T("Find settings"), flow.Advance);
        flow.next = next;
        Button manualButton = Ui.Button(Localization.T("Enter server settings manually…"), flow.ShowAdvanced, false);
        fields.Children.Add(panel);
        WrapPanel footer = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        next!.Margin = new Thickness(0, 0, 8, 4);
        manualButton.Margin = new Thickness(0, 0, 8, 4);
        footer.Children.Add(next);
        footer.Children.Add(manualButton);
        Button cancelSetup = Ui.Button(Localization.T("Cancel"), () => { cancel.Cancel(); dialog.Close(); }, false);
        cancelSetup.Margin = new Thickness(0, 0, 8, 4);
        footer.Children.Add(cancelSetup);
        // The fields scroll in the star row, while the error line and the buttons stay fixed in
        // the two Auto rows below.
        Grid layout = new() { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        layout.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        error.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(error, 1);
        layout.Children.Add(error);
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);
        dialog.Content = layout;
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Create and restore share one password box, one result line and one buttons panel. Only
    /// create receives the confirmation box.
    /// </summary>
    internal async Task BackupDialog()
    {
        if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
        Window dialog = Dialog(Localization.T("Backup & restore"), 630, 550, true);
        TextBox password = Ui.Input(Localization.T("At least 12 characters"), "", true), confirm = Ui.Input(Localization.T("Repeat the password for a new backup"), "", true);
        TextBlock result = Ui.Text("", 12, Ui.Muted);
        result.TextWrapping = TextWrapping.Wrap;
        StackPanel buttons = new() { Spacing = 10 };
        Button create = Ui.Button(Localization.T("Create complete backup…"), () => _ = CreateBackup(dialog!, password!, confirm!, result!, buttons));
        Button restore = Ui.Button(Localization.T("Review a backup to restore…"), () => _ = RestoreBackup(dialog, password, result, buttons), false);
        buttons.Children.Add(create);
        buttons.Children.Add(restore);
        dialog.Content = new ScrollViewer { Content = Ui.Column(Ui.Text(Localization.T("Your mail, ready to move."), 25),
            Ui.Text(Localization.T("Complete downloaded emails, attachments, accounts, saved sign-ins,\ndrafts and settings in one password-protected file."), 13, Ui.Muted),
            Ui.Text(Localization.T("Backup password"), 13), password, confirm, buttons, result,
            Ui.Text(Localization.T("Finish Get mail before backing up if you want every server message.\nAn incomplete download cannot be included until it is saved locally."), 12, Ui.Muted),
            Ui.Button(Localization.T("Close"), dialog.Close, false)) };
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Drafts and the outbox open as local folders under reserved names, and both methods finish
    /// synchronously.
    /// </summary>
    private Task DraftsDialog()
    {
        OpenLocalFolder("__drafts");
        return Task.CompletedTask;
    }
    private Task OutboxDialog()
    {
        OpenLocalFolder("__outbox");
        return Task.CompletedTask;
    }

    /// <summary>
    /// With all accounts selected, the cached counts are summed. Otherwise this is the active
    /// account's count, which is 0 when there is no active account or nothing is cached. It reads
    /// the cache that RefreshDraftCounts fills, not the store.
    /// </summary>
    private int ScopedDraftCount => AllAccountsSelected ? draftCounts.Values.Sum() : draftCounts.GetValueOrDefault(Active?.Id ?? "");

    /// <summary>
    /// Drafts are read on the thread pool and counted into a new dictionary, which then replaces
    /// draftCounts in one assignment. For example, drafts for accounts A, A and B give {A: 2, B:
    /// 1}.
    /// </summary>
    private async Task RefreshDraftCounts()
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (Draft draft in await Task.Run(store.Drafts))
        {
            counts[draft.AccountId] = counts.GetValueOrDefault(draft.AccountId) + 1;
        }
        draftCounts = counts;
    }

    /// <summary>
    /// Shows an inline confirmation inside host. A null account means every account. The ids are
    /// captured now, so drafts saved after the panel appears are not deleted. When nothing matches,
    /// no panel is shown.
    /// </summary>
    private void ConfirmAllDraftsDelete(Border host, string? account)
    {
        string[] ids = [.. store.Drafts().Where(d => account is null || d.AccountId == account).Select(d => d.Id)];
        if (ids.Length == 0) { return; }
        string scope = account is null ? Localization.T("All accounts") : MailboxLabel(account);
        // The singular or plural text is chosen by count, and N0 adds group separators, so 1234
        // reads "1,234" under an English culture.
        TextBlock question = Ui.Text(Localization.Format(ids.Length == 1
            ? "Delete all {0:N0} saved draft from {1}?"
            : "Delete all {0:N0} saved drafts from {1}?", ids.Length, scope), 16);
        question.TextWrapping = TextWrapping.Wrap;
        TextBlock caution = Ui.Text(Localization.T("This cannot be undone. Saved draft attachments are included. Server drafts and sent emails are kept."), 12, Ui.Muted);
        caution.TextWrapping = TextWrapping.Wrap;
        TextBlock warning = Ui.Text("", 12, Ui.Coral);
        warning.IsVisible = false;
        warning.TextWrapping = TextWrapping.Wrap;
        Button keep = Ui.Button(Localization.T("Keep drafts"), () => host.Child = null, false);
        Button confirm = Ui.Button(Localization.Format(ids.Length == 1 ? "Delete {0:N0} draft" : "Delete {0:N0} drafts", ids.Length), () =>
        {
            // The click re-checks the state, so it does nothing if the window is closing, another
            // folder is selected, or the account scope has changed since the panel was built. The
            // scope comparison treats null as all accounts, matching the account parameter.
            if (quiescing || selectedFolder != "__drafts" || (AllAccountsSelected ? null : Active?.Id) != account) { return; }
            // Repeats the open-editor check at click time, because a writing window may have
            // opened after the panel appeared.
            if (ids.Any(draftEditors.ContainsKey))
            {
                warning.IsVisible = true;
                warning.Text = Localization.T("Close the writing windows for these drafts first, then choose Delete all drafts again. Your open work is kept.");
                return;
            }
            try
            {
                // The status line reports the count the store returns rather than the number of
                // captured ids.
                int removed = store.RemoveDrafts(ids);
                host.Child = null;
                status.Text = Localization.F($"Deleted {removed:N0} saved drafts.");
                ShowLocalMailbox();
            }
            catch (Exception questionFailure)
            {
                DiagnosticLog.Event("drafts.delete.failed", exception: questionFailure);
                warning.IsVisible = true;
                warning.Text = Localization.T("Could not delete the drafts. Please try again.");
            }
        });
        // Drafts already open in an editor disable the button when the panel is built. The click
        // handler still checks again.
        if (ids.Any(draftEditors.ContainsKey))
        {
            confirm.IsEnabled = false;
            warning.IsVisible = true;
            warning.Text = Localization.T("Close the writing windows for these drafts first, then choose Delete all drafts again. Your open work is kept.");
        }
        StackPanel choices = new() { Orientation = Orientation.Horizontal, Spacing = 7 };
        choices.Children.Add(keep);
        choices.Children.Add(confirm);
        StackPanel details = Ui.Column(question, caution, warning, choices);
        // Deletion covers every stored draft in the scope, not just the visible list, so a note is
        // inserted after the caution whenever a search or the attachments filter may be hiding
        // some drafts.
        if (!string.IsNullOrWhiteSpace(search.Text) || mailQuery.Filter == "attachments")
        {
            details.Children.Insert(2, Ui.Text(Localization.T("Includes drafts hidden by your current search or filter."), 12, Ui.Muted));
        }
        // The panel replaces whatever host held. The keep button clears host.Child to dismiss it.
        host.Child = new Border { Margin = new Thickness(14, 0, 14, 10), Padding = new Thickness(14), Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Child = details };
    }
}
