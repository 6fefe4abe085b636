/*
 * Builds a standalone reader window for the selected message, exports messages to files, and
 * provides QA hooks that drive the main window through scripted checks. OpenMessageWindow loads
 * the message from the store on a background task. It then stacks a sender header, receipt and
 * spam notices, the body view and attachment cards under a toolbar. The toolbar is made of
 * ReaderToolButton buttons plus those MessageTools collects through a ReaderTools object. Exports
 * go through ExportMessageAs, which asks for a path and then saves on a background task.
 * QaCombinedInbox seeds extra accounts, folders and samples, then throws as soon as a
 * combined-inbox check fails.
 */
using MimeKit;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Win32;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The localized title doubles as tooltip and accessible name. Icon buttons are fixed 40×40
    /// squares with a 17 px icon and no visible fill or border. Every other kind gets a template
    /// that pairs an icon with a text label.
    /// </summary>
    private static Button ReaderToolButton(string title, Action action, string icon, ReaderButtonKind kind = ReaderButtonKind.Icon, string? format = null)
    {
        title = Localization.T(title);
        var button = Ui.Button(title, action);
        button.Classes.Add("reader-command");
        button.MinHeight = 40;
        button.CornerRadius = new CornerRadius(7);
        button.FontSize = 12.5;
        button.FontWeight = FontWeight.Medium;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Padding = new Thickness(11, 0);
        if (kind == ReaderButtonKind.Icon)
        {
            button.Width = 40;
            // Padding is reset because the fixed 40 px width would otherwise leave the icon
            // off-centre under the 11 px side padding.
            button.Padding = new Thickness(0);
            button.Background = Brushes.Transparent;
            button.BorderBrush = Brushes.Transparent;
            button.Content = Ui.Icon(icon, 17, Ui.Ink);
        }
        else
        {
            // Only the Copy kind draws white on a filled background; every other labelled kind
            // uses the normal ink colour.
            IBrush labelBrush = kind == ReaderButtonKind.Copy ? Brushes.White : Ui.Ink;
            if (kind == ReaderButtonKind.Copy)
            {
                button.Classes.Add("reader-copy"); button.BorderBrush = button.Background =  Brush.Parse("#126876"); button.Foreground = labelBrush; button.FontWeight = FontWeight.SemiBold;
            }
            // HTML rounds its left corners and any other format rounds its right corners.
            // MessageTools places HTML directly before JSON, so the two read as one split control.
            if (kind == ReaderButtonKind.Export) { button.Background = Ui.Pale; button.FontSize = 12; button.CornerRadius = format == "HTML" ? new CornerRadius(7, 3, 3, 7) : new CornerRadius(3, 7, 7, 3); }
            // The label shows format when one is given, so export buttons read just "HTML" or
            // "JSON" while the tooltip keeps the full localized title.
            button.ContentTemplate = new FuncDataTemplate<string>((value, _) => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                Ui.Icon(icon, kind == ReaderButtonKind.Export ? 14 : 16, labelBrush),
                new TextBlock { Text = format ?? value, Foreground = labelBrush, VerticalAlignment = VerticalAlignment.Center }
            }});
        }
        ToolTip.SetTip(button, title);
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// The ReaderTools object carries the reader window, owner, message and body, and
    /// reader.buttons collects each button AddButton creates, in order. The order is copy, select,
    /// an optional formatting toggle, then the HTML and JSON export pair. The returned list is
    /// appended after the caller's own toolbar buttons.
    /// </summary>
    private IReadOnlyList<Button> MessageTools(Window owner, MimeMessage message, ReceivedMessageBody body)
    {
        var reader = new ReaderTools
        {
            buttons = new List<Button>(), window = this, owner = owner, body = body, message = message,
            wholeLabel = Localization.T("Copy all text"), passageLabel = Localization.T("Copy selection")
        };
        // Both copy labels are localized once and stored on the reader, and the button is created
        // with the whole-text label.
        reader.copy = reader.AddButton("Copy all text", "copy", reader.CopySelection, ReaderButtonKind.Copy);
        reader.copy.Margin = new Thickness(6, 0, 0, 0);
        // SizeCopyButton is deferred until the button joins the visual tree, the first point at
        // which it is part of a laid-out window.
        reader.copy.AttachedToVisualTree += reader.SizeCopyButton;
        reader.AttachSelection();
        reader.AddButton("Select text", "text-select", reader.SelectAll);
        // The toggle exists only when the message has a formatted body.
        if (body.Formatted != null)
        {
            var formatting = new FormattingToggle { reader = reader };
            formatting.toggle = reader.AddButton("Plain text", "text-lines", formatting.Toggle);
        }
        // The left margin separates the export pair from the preceding buttons; JSON follows with
        // no margin so the split corners meet.
        reader.AddButton("Save HTML…", "download", reader.ExportHtml, ReaderButtonKind.Export, "HTML").Margin = new Thickness(6, 0, 0, 0);
        reader.AddButton("Save JSON…", "download", reader.ExportJson, ReaderButtonKind.Export, "JSON");
        return reader.buttons;
    }

    /// <summary>
    /// Icon is the default and the only kind given a fixed width. Text gets the icon-and-label
    /// template with no extra colouring.
    /// </summary>
    private enum ReaderButtonKind { Icon, Text, Copy, Export }

    // The complete message, not only the text shown in the reader, is archived.
    private async Task ExportMessageAs(MimeMessage message, string format, Window owner)
    {
        // Any format other than "html" or "json", such as the "eml" used by the reader, gets the
        // "Save complete message" dialog title. A null path means the dialog was cancelled and
        // ends quietly. Dialog, save and cache errors all surface in one info dialog.
        try
        {
            var path = await chooseExportFile(owner, Localization.T(format == "html" ? "Save email as HTML" : format == "json" ? "Save email as JSON" : "Save complete message"), format);
            if (path == null) return;
            // The file write runs off the UI thread, with a fresh image cache for the current
            // profile.
            await Task.Run(() =>
                MessageExport.Save(path, message, format, new MailImageCache(profile)));
            status.Text = Localization.T("Email saved.");
        }
        catch (Exception error) { await Info(Localization.T("Save email"), error.Message); }
    }

    private async Task ExportSelectedAs(string format)
    {
        // Nothing happens without a selected mail row, or while the local mailbox is showing.
        if (table.SelectedItem is not MailRow row || LocalMailboxSelected) return;
        var message = await Task.Run(() => store.Message(row.Id));
        // The loaded message is owned here and disposed once the export finishes or fails; the
        // null-conditional covers a store that returns null.
        try { await ExportMessageAs(message, format, this); }
        finally { message?.Dispose(); }
    }

    private async Task OpenMessageWindow()
    {
        if (table.SelectedItem is not MailRow source) return;
        try
        {
            var message = await Task.Run(() => store.Message(source.Id));
            // The subject titles the dialog, with a localized fallback when it is null.
            var window = Dialog(message.Subject ?? Localization.T("(No subject)"), 900, 740, true);
            var panel = Ui.Column();
            panel.Margin = new Thickness(0, 10, 0, 0);
            // The Cc line is inserted only when Cc is non-empty. The date is converted to local
            // time and printed with the culture's "f" pattern, a long date with a short time.
            var header = Ui.Text(Localization.Format("{0}\nTo: {1}{2}\n{3}", message.From, message.To, message.Cc.Count > 0 ? Localization.Format("\nCc: {0}", message.Cc) : "", message.Date.LocalDateTime.ToString("f", Localization.Culture)), 12, Ui.Muted);
            header.TextWrapping = TextWrapping.Wrap;
            // The fixed 48 px first column holds the 36 px sender button, and the header text
            // fills the rest.
            var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*"), ColumnSpacing = 8 };
            heading.Children.Add(BuddyButton(source.From, source.SenderName, 36));
            Grid.SetColumn(header, 1);
            heading.Children.Add(header);
            panel.Children.Add(heading);
            // Opening the message is reading it; the backend receipt reconciliation would
            // otherwise reset this flag after every sync until the next read.
            if (ReadReceipts.Kind(message) > 0 && source.ReceiptKind == 0)
            {
                // The receipt is indexed before rows reload, so the list picks up the new receipt
                // state.
                await Task.Run(() => store.IndexReadReceipt(source.Id, message));
                ReloadRows();
            }
            // ReceiptPanel may return null, in which case no notice is added.
            if (ReceiptPanel(source, message, window) is { } notice) panel.Children.Add(notice);
            // Messages in the AI spam folder get a warning tag, a restore-and-trust action and a
            // note about blocked pictures.
            if (source.Folder == "__ai_spam")
            {
                panel.Children.Add(Ui.Column(
                    SpamTag(Localization.T("AI DETECTED SPAM")),
                    Ui.Button(Localization.T("Not spam · restore & trust"),
                        () => RestoreAiSpamSelected(source)),
                    Ui.Text(Localization.T("External pictures stay blocked here unless you choose Show images."), 11, Ui.Muted)));
            }
            // The online check is passed as a lambda so the body can read the offline setting
            // later rather than a copy taken now. Automatic images stay off for the AI spam folder
            // even when enabled in settings.
            var body = new ReceivedMessageBody(message, new MailImageCache(profile), () => !settings.Offline, settings.AutomaticImages && source.Folder != "__ai_spam");
            // Every daily function in one quiet strip.
            var actions = new WrapPanel { ItemSpacing = 4, LineSpacing = 4, Margin = new Thickness(6, 4) };
            actions.Children.Add(ReaderToolButton("Reply", () => Compose(true, false, null, false, source, null, null), "reply"));
            actions.Children.Add(ReaderToolButton("Reply all", () => Compose(true, false, null, true, source, null, null), "reply-all"));
            actions.Children.Add(ReaderToolButton("Forward", () => Compose(false, true, null, false, source, null, null), "forward"));
            actions.Children.Add(ReaderToolButton("Clean up this sender…", () => SenderCleanupDialog(source, window), "clean"));
            // The save is fire-and-forget; ExportMessageAs reports its own errors against the
            // reader window.
            actions.Children.Add(ReaderToolButton("Save message…", () => _ = ExportMessageAs(message, "eml", window), "download"));
            actions.Children.Add(ReaderToolButton("Print", () =>
            {
                try
                {
                    // Printing sends the header text plus the plain body. When there is no plain
                    // body, the HTML is converted to text, or an empty string is used if there is
                    // no HTML either.
                    NativePrinting.Print(window, message.Subject ?? "TORTERIX message", header.Text + "\n\n" +
                        (message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? "")));
                }
                catch (Exception error) { _ = Info(Localization.T("Printing"), error.Message); }
            }, "print"));
            foreach (var button in MessageTools(window, message, body)) actions.Children.Add(button);
            // The star column lets the action strip wrap while Close keeps an auto-sized column
            // pinned top-right.
            var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            toolbar.Children.Add(actions);
            var close = ReaderToolButton("Close", () => window.Close(), "close");
            close.Margin = new Thickness(2, 4, 6, 4);
            close.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(close, 1);
            toolbar.Children.Add(close);
            // The body goes below the heading and notices, and attachment cards follow it.
            panel.Children.Add(body);
            foreach (var attachment in message.Attachments)
            {
                // The display name falls back from the disposition file name to the content-type
                // name, then to "attachment".
                var name = attachment.ContentDisposition?.FileName
                    ?? attachment.ContentType.Name ?? "attachment";
                // The picture list for previews is recomputed from the whole message for each
                // attachment card.
                panel.Children.Add(AttachmentCard(attachment, name, window, ImageAttachmentPreview.Pictures(message)));
            }
            var messageFrame = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            messageFrame.Children.Add(Ui.LineBorder(toolbar, Ui.Pale));
            var messageScroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(messageScroll, 1);
            messageFrame.Children.Add(messageScroll);
            window.Content = messageFrame;
            // The formatted body lives as long as the window and is disposed on close. Toggling
            // formatting only switches views and never frees it.
            window.Closed += (_, _) => body.Formatted?.Dispose();
            window.Show(this);
            // Auto-mark-read runs only after the window is shown, and only for unread rows when
            // the setting is on.
            if (!source.Read && settings.AutoMarkRead) await ReadSelected(true, source);
        }
        catch (Exception error) { await Info(Localization.T("Could not open message"), error.Message); }
    }

    internal Task QaOpenMessage() => OpenMessageWindow();

    internal async Task QaCombinedInbox()
    {
        // Waits up to about 4 seconds; the checks after each wait decide whether the state was
        // reached.
        async Task Wait(Func<bool> ready) { for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25); }
        // Requires at least one configured account; the first one is made the default.
        var primary = accounts[0];
        primary.Default = true;
        var work = new MailAccount { Id = "work-inbox-fixture", Email = "work@example.invalid", Name = "Jamie at work", Provider = "microsoft" };
        // This account is local-only and does not receive. Its email must still appear in the
        // combined card list in the final check.
        var archive = new MailAccount { Id = "retired-inbox-fixture", Email = "retired@example.invalid", LocalOnly = true, Receive = false };
        // Adds an Archive-kind folder at "Personal archive" to the primary account, so archiving
        // primary rows has a per-account target distinct from "Work archive".
        var primaryFolders = store.Folders(primary.Id);
        primaryFolders.Add(new MailFolder(primary.Id, "Personal archive", "Archive", "archive"));
        store.SaveFolders(primary.Id, primaryFolders);
        store.SaveFolders(work.Id,
        [
            new MailFolder(work.Id, "Provider inbox", "Inbox", "inbox"),
            new MailFolder(work.Id, "Work archive", "Archive", "archive"),
            new MailFolder(work.Id, "Sent", "Sent mail", "sent")
        ]);
        store.SaveFolders(archive.Id, [new MailFolder(archive.Id, "INBOX", "Inbox", "inbox")]);
        var fixture = new CombinedInboxChecks { window = this, primary = primary, work = work, archive = archive };
        fixture.SaveSample(work, "Provider inbox", 1, "Combined work letter one");
        fixture.SaveSample(work, "Provider inbox", 2, "Combined work letter two");
        // Both work inbox samples match the search phrase used later; the Sent and retired-account
        // samples do not.
        fixture.SaveSample(work, "Sent", 3, "Sent must stay out of the combined inbox");
        fixture.SaveSample(archive, "INBOX", 1, "Retired account must stay separate");
        accounts = [primary, work, archive];
        vault.Save(accounts);
        // Offline mode is set and stored so the checks run against stored data only.
        settings.Offline = true;
        store.Settings = settings;
        ShowWorkspace();
        accountPicker.SelectedItem = allAccountsChoice;
        await Wait(() => UnifiedInboxSelected);
        // The unified view must be active, the All count must equal the expected total in the
        // culture's N0 format, and an Account column must exist. No row may carry the virtual
        // all-accounts id.
        if (!UnifiedInboxSelected || allCount.Text != 1202.ToString("N0", Localization.Culture) || !table.Columns.Any(c => Equals(c.Header, Localization.T("Account"))) || rows.Any(row => row.AccountId == AllAccountsId))
            throw new Exception("Combined Inbox scope, count or owning-account column failed.");
        if (vault.Load().Any(account => account.Id == AllAccountsId))
            throw new Exception("Virtual All accounts selector was saved as a real account.");
        // The resize is followed by a short delay so layout settles before the capture.
        Width = 1510; Height = 950;
        await Task.Delay(150);
        await NativeQa.Capture(this, profile, "combined-inbox");

        // The search must narrow the list to the two work inbox samples, and clearing it must
        // bring back at least three rows.
        search.Text = "Combined work letter"; await Wait(() => rows.Count == 2);
        search.Text = ""; await Wait(() => rows.Count >= 3);
        var workRow = rows.First(row => row.AccountId == work.Id && row.Subject.Contains("Combined work"));
        table.SelectedItem = workRow;
        // Three flag combinations are checked, and each must resolve to the work account for the
        // selected work row.
        await fixture.CheckSendingAccount(true, false, work.Id);
        await fixture.CheckSendingAccount(false, true, work.Id);
        await fixture.CheckSendingAccount(false, false, work.Id);
        // The picker is started without awaiting so its dialog can be inspected. After 100 ms the
        // newest owned window is taken as the picker. Its only ListBox must list the work
        // account's folders alone, including "Work archive".
        var moveTask = PickDestination(false);
        await Task.Delay(100);
        var choice = OwnedWindows.Last();
        var moveFolders = choice.GetVisualDescendants().OfType<ListBox>().Single().ItemsSource as IEnumerable<MailFolder>;
        if (moveFolders!.Any(folder => folder.AccountId != work.Id) || !moveFolders!.Any(folder => folder.Path == "Work archive"))
            throw new Exception("Move offered a different account’s folders.");
        choice.Close(); await moveTask;
        var primaryRow = rows.First(row => row.AccountId == primary.Id);
        // The selection spans two accounts, and archiving must queue a move per row to that row's
        // own Archive path.
        table.SelectedItems.Clear(); table.SelectedItems.Add(workRow); table.SelectedItems.Add(primaryRow);
        await SpecialMove("archive");
        foreach (var (row, destination) in new[] { (workRow, "Work archive"), (primaryRow, "Personal archive") })
            if (!store.Actions.Any(a => a.MessageId == row.Id && a.AccountId == row.AccountId && a.Action == "move" && a.Destination == destination))
                throw new Exception("Combined Archive targeted the wrong host folder.");
        // Trash must likewise be queued once per row under the row's owning account.
        await QueueAction("trash");
        foreach (var row in new[] { workRow, primaryRow })
            if (!store.Actions.Any(a => a.MessageId == row.Id && a.AccountId == row.AccountId && a.Action == "trash"))
                throw new Exception("Combined Trash lost the owning account.");
        QaView("right", "modern", "dark");
        await Wait(() => rows.Any(row => row.AccountId == work.Id));
        await NativeQa.Capture(this, profile, "combined-inbox-dark-cards");
        QaView("bottom", "classic", "light");
        await Wait(() => rows.Any(row => row.AccountId == primary.Id));
        // At each width the picker, table and Subject column must stay above minimum sizes before
        // a capture.
        foreach (var width in new[] { 760, 1000, 1510 })
        {
            Width = width;
            await Task.Delay(120);
            if (accountPicker.Bounds.Width < 65 || table.Bounds.Height < 80 || table.Bounds.Width < 100 ||
                table.Columns.Single(c => Equals(c.Header, "Subject")).ActualWidth < 120)
                throw new Exception("Combined inbox layout collapsed at " + width);
            await NativeQa.Capture(this, profile, "combined-inbox-" + width);
        }

        // Picking the work account alone must show only its rows and its own folders.
        accountPicker.SelectedItem = work;
        await Wait(() => rows.Any(row => row.AccountId == work.Id));
        if (rows.Any(row => row.AccountId != work.Id) || !((IEnumerable<MailFolder>?)folders.ItemsSource)!.Any(f => f.Path == "Work archive"))
            throw new Exception("Individual account folders no longer work.");
        // Exactly one folder entry has kind "unified". Selecting it must persist the all-accounts
        // id as the mailbox account.
        var unified = ((IEnumerable<MailFolder>?)folders.ItemsSource)!.Single(folder => folder.Kind == "unified");
        folders.SelectedItem = unified;
        await Wait(() => store.Settings.MailboxAccountId == AllAccountsId);
        if (store.Settings.MailboxAccountId != AllAccountsId)
            throw new Exception("Combined view selection was not saved.");
        // This account has no saved folders, and the account list is replaced in memory without
        // saving to the vault. The card list must still show the retired account's email after
        // switching back to all accounts.
        var connectedEmpty = new MailAccount { Id = "empty-connected-fixture", Email = "empty@example.invalid" };
        accounts = [primary, connectedEmpty];
        ShowWorkspace(); accountPicker.SelectedItem = primary;
        QaView("bottom", "modern", "light");
        await Wait(() => ((IEnumerable<MailFolder>?)folders.ItemsSource)!.Any(f => f.Path == "Inbox" && f.Unread == 3));
        accountPicker.SelectedItem = allAccountsChoice;
        await Wait(() => UnifiedInboxSelected);
        await Task.Delay(120);
        if (!cardList.GetVisualDescendants().OfType<TextBlock>().Any(text => (text.Text ?? "").Contains
            (archive.Email, StringComparison.OrdinalIgnoreCase)))
            throw new Exception("Account labels were not refreshed when other inboxes were empty.");
        // Restores the three-account list in the vault, the classic light view and the unified
        // selection.
        accounts = [primary, work, archive];
        vault.Save(accounts);
        QaView("bottom", "classic", "light");
        await Wait(() => UnifiedInboxSelected);
    }

    internal void QaShowWelcome() => ShowWelcome();

    /// <summary>
    /// Accounts and settings are reread from storage, and the notifier selection is normalized
    /// against them before the workspace is rebuilt.
    /// </summary>
    internal void QaReload()
    {
        accounts = vault.Load();
        settings = store.Settings;
        NormalizeNotifierSelection();
        ShowWorkspace();
    }
}
