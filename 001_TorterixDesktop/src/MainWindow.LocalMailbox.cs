/*
 * Lists drafts, outgoing mail, delivery history and pending folder changes kept in the local
 * store, and lets the user reopen or delete drafts. OpenLocalFolder saves open drafts, resets
 * search and paging, and selects the folder in the sidebar. ShowLocalMailbox calls LoadLocalMail
 * on a worker thread, then rebuilds the toolbar, list and preview layout on the UI thread. The
 * localOutboxTab field chooses which rows LoadLocalMail reads. The localLoadVersion counter,
 * together with profileGeneration, lets a slow load be dropped once a newer request has started.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Torterix.Core;
using Loc = Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    void OpenLocalFolder(string path)
    {
        // Each flusher runs first, so text still open in a draft editor is written to the store
        // before the list reloads. ToList takes a copy of the values, so the loop stays valid even
        // if a flush changes the dictionary.
        foreach (var flush in draftFlushers.Values.ToList()) flush();
        selectedFolder = path; page = 0; search.Text = "";
        // Puts the query back to filter "all" and sort "newest", so an attachments filter from the
        // previous folder cannot hide rows here.
        mailQuery = new("", "all", "newest", null, null, null, null, false);
        RefreshFolders();
        var match = (folders.ItemsSource as IEnumerable<MailFolder>)?.FirstOrDefault(f => f.Path == path);
        // The switching flag is raised only while the selection is assigned in code. Afterwards it
        // is set back to its earlier value rather than to false, so a caller that had already
        // raised it keeps it raised.
        if (match is not null) { var previous = switching; switching = true; folders.SelectedItem = match; switching = previous; }
    }

    /// <summary>
    /// Runs off the UI thread and only reads the store. It builds one row per draft, pending action
    /// or delivery record from the source the caller chose, then filters the rows by attachments,
    /// account and search text and sorts them.
    /// </summary>
    List<LocalMailEntry> LoadLocalMail(bool drafts, string? account, string text)
    {
        var rows = new List<LocalMailEntry>();
        if (drafts)
        {
            foreach (var draft in store.Drafts())
            {
                // UpdatedAt holds Unix milliseconds. A value of zero or below counts as never
                // stamped: the date becomes MinValue, so the draft sorts as oldest, and the Saved
                // column shows a fixed note instead of a time.
                var updated = draft.UpdatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(draft.UpdatedAt) : DateTimeOffset.MinValue;
                rows.Add(new(draft.Id, draft.AccountId, MailboxLabel(draft.AccountId),
                    string.IsNullOrWhiteSpace(draft.To) ? Loc.T("No recipient yet") : draft.To, DraftTitle(draft),
                    Snippet(Signatures.PlainBody(draft)),
                    draft.UpdatedAt > 0 ? updated.LocalDateTime.ToString("g", Loc.Culture) : Loc.T("Saved on this PC"),
                    Loc.T("Draft"), "", updated, draft, "draft", draft.Attachments.Count > 0));
            }
        }
        else if (localOutboxTab == "actions")
        {
            // Only actions that are still in flight or stuck are listed; any other status is left
            // out of this tab.
            foreach (var action in store.Actions.Where(a => a.Status is "queued" or "held" or "uncertain" or "running"))
                rows.Add(new(action.Id, action.AccountId, MailboxLabel(action.AccountId), action.Destination ?? "", action.Action + " · folder change", action.Error,
                    action.Created.LocalDateTime.ToString("g", Loc.Culture),
                    action.Status, action.Error, action.Created, null, "action", false));
            // Jobs that are running or paused are also listed here, and every one of them shows
            // "Needs review" in the State column, whatever its real status.
            foreach (var job in store.FolderEmptyJobs().Where(j => j.Status is "review" or "running" or "paused"))
                rows.Add(new(job.Plan.Id, job.Plan.AccountId, MailboxLabel(job.Plan.AccountId), job.Plan.Folder.Name,
                    Loc.T(job.Plan.Folder.Kind == "junk" ? "Empty Junk Mail" : "Empty Trash"), job.Error,
                    job.Plan.Created.LocalDateTime.ToString("g", Loc.Culture), Loc.T("Needs review"), job.Error,
                    job.Plan.Created, null, "folder-empty", false));
        }
        else
        {
            foreach (var record in store.DeliveryRecords(null))
            {
                // Accepted and cancelled records are finished. Every other status counts as live.
                var live = record.Status is not ("accepted" or "cancelled");
                // The pending tab keeps only live records, and every other tab keeps only finished
                // ones. A "queued" record shows under pending, while an "accepted" record shows
                // under history.
                if ((localOutboxTab == "pending") != live) continue;
                // The stored delivery info, or the draft inside it, may be missing. The row then
                // has an empty recipient, takes its title from the caption entry or a generic
                // label, and shows record.Detail as its preview and "—" in the Queued column.
                var info = store.GetState<DeliveryInfo>("delivery:" + record.Id);
                var draft = info?.Draft;
                var due = info?.Due ?? DateTimeOffset.MinValue;
                rows.Add(new(record.Id, record.AccountId, MailboxLabel(record.AccountId), draft?.To ?? "",
                    draft is null
                        ? store.GetState<string>("delivery-caption:" + record.Id) ?? Loc.T("Outgoing message")
                        : DraftTitle(draft),
                    Snippet(draft is null ? record.Detail : Signatures.PlainBody(draft)),
                    due == DateTimeOffset.MinValue ? "—" : due.LocalDateTime.ToString("g", Loc.Culture),
                    record.Id.StartsWith("read-receipt:", StringComparison.Ordinal)
                        ? ReceiptDeliveryLabel(record.Status) : DeliveryLabel(record.Status), record.Detail, due, draft, "outgoing", draft?.Attachments.Count > 0));
            }
        }
        // Search text is trimmed, and an empty result matches every row. The match is a
        // case-insensitive substring test over Subject, To, Account, Preview and State joined with
        // spaces, so a phrase can match across two of these fields.
        var words = text.Trim();
        var filtered = rows.Where(r => (mailQuery.Filter != "attachments" || r.HasAttachments) && (account is null || r.AccountId == account)
            && (words.Length == 0 || (r.Subject + " " + r.To + " " + r.Account + " " + r.Preview + " " + r.State).Contains(words, StringComparison.OrdinalIgnoreCase)));
        // Any Sort value that is not "oldest", "subject" or "sender" falls back to newest first.
        // The "sender" sort orders rows by the To column.
        return (settings.Sort == "oldest" ? filtered.OrderBy(r => r.Date) : settings.Sort == "subject" ? filtered.OrderBy(r => r.Subject) : settings.Sort == "sender" ? filtered.OrderBy(r => r.To) : filtered.OrderByDescending(r => r.Date)).ToList();
    }

    /// <summary>
    /// A state not covered here is shown under its own name, still passed through localization.
    /// </summary>
    static string DeliveryLabel(string state) => Loc.T(state switch { "queued" => "Waiting to send", "connecting" => "Connecting", "submitting" => "Sending", "accepted" => "Sent", "cancelled" => "Returned to Drafts", "failed" => "Needs attention", "held" => "On hold", "uncertain" => "Check Sent folder", _ => state });

    async Task ShowLocalMailbox()
    {
        if (mailSurface is null) return;
        RefreshDraftCounts();
        // Each call takes a new number. The check after the await drops the result if a later call
        // has started in the meantime.
        var version = ++localLoadVersion;
        var folder = selectedFolder;
        var generation = profileGeneration;
        var drafts = folder == "__drafts";
        var account = AllAccountsSelected ? null : Active?.Id;
        var text = search.Text ?? "";
        try
        {
            var entries = await Task.Run(() => LoadLocalMail(drafts, account, text));
            // The result is also dropped if the profile or the selected folder changed during the
            // load, or if the window is quiescing, so rows are never drawn for a view the user has
            // left.
            if (version != localLoadVersion || generation != profileGeneration || selectedFolder != folder || quiescing) return;
            // The Id of the row selected in the previous local list is kept, so the same item can
            // be selected again after the rebuild.
            var selected = (localMailTable?.SelectedItem as LocalMailEntry)?.Id;
            ClearMessagePreview(); refreshingRows = true; table.SelectedItems.Clear(); table.SelectedItem = null; refreshingRows = false;
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Background = Ui.Canvas };
            // This row stays empty until ConfirmDeleteAllDrafts places its confirmation panel in
            // it.
            var confirmation = new Border(); Grid.SetRow(confirmation, 1); layout.Children.Add(confirmation);
            var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 9), ColumnSpacing = 12 };
            var title = Ui.Text(Loc.T(drafts ? "Drafts" : localOutboxTab == "history" ? "Delivery history" : localOutboxTab == "actions" ? "Pending folder changes" : "Outbox") + " · " + entries.Count.ToString("N0", Loc.Culture), 17, null);
            title.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(title);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            if (!drafts)
            {
                foreach (var (label, key) in new[] { ("Outgoing mail", "pending"), ("Sent & history", "history"), ("Folder changes", "actions") })
                {
                    // Each tab stores its key and reloads. The returned task is discarded, but
                    // ShowLocalMailbox catches its own errors and reports them in the status bar.
                    var tab = Ui.Flat(Loc.T(label), () => { localOutboxTab = key; _ = ShowLocalMailbox(); });
                    tab.Foreground = localOutboxTab == key ? Ui.Coral : Ui.Muted; actions.Children.Add(tab);
                }
            }
            else
            {
                actions.Children.Add(Ui.Button(Loc.T("New message"), StartMessage, primary: true));
                var emptyDrafts = Ui.Button(Loc.T("Delete all drafts…"), () => ConfirmDeleteAllDrafts(confirmation, account));
                // The button is only enabled when the drafts in the current account scope number
                // more than zero. Deleting is still confirmed in the panel above the list, which
                // removes only the drafts it counted.
                emptyDrafts.IsEnabled = store.DraftCounts().Where(p => AllAccountsSelected || p.Key == account).Sum(p => p.Value) > 0;
                actions.Children.Add(emptyDrafts);
            }
            actions.Children.Add(Ui.Button(Loc.T("Refresh"), () => _ = ShowLocalMailbox()));
            Grid.SetColumn(actions, 1); bar.Children.Add(actions); layout.Children.Add(Ui.LineBorder(bar));
            var list = new DataGrid { ItemsSource = entries, AutoGenerateColumns = false, IsReadOnly = true, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Single, RowHeight = 34, Background = Ui.Canvas };
            localMailTable = list;
            // A width of -1 makes the Subject column a star column that takes the remaining space.
            // The Saved and Queued headers both bind to the same Saved property.
            foreach (var (label, bind, width) in new[] { ("To", "To", 210), ("Subject", "Subject", -1), ("Account", "Account", 180), (drafts ? "Saved" : "Queued", "Saved", 155), ("Status", "State", 145) })
                list.Columns.Add(new DataGridTextColumn { Header = Loc.T(label), Binding = new Avalonia.Data.Binding(bind), Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width), MinWidth = 60 });
            var preview = new StackPanel { Spacing = 14, Margin = new Thickness(20) }; localPreviewPanel = preview;
            var previewScroll = new ScrollViewer { Content = preview };
            var split = new Grid();
            // The setting is clamped to the range 20 to 80. A value of 30 gives the list 0.7 of
            // the space and the preview 0.3, and a value of 95 is treated as 80.
            var previewFraction = Math.Clamp(settings.PreviewPercent, 20, 80) / 100.0;
            // "right" places the preview beside the list and "hidden" leaves it out. Any other
            // value stacks the preview below the list.
            if (settings.ReadingPane == "right")
            {
                split.ColumnDefinitions = new ColumnDefinitions("* ,3,*"); split.ColumnDefinitions[0].Width = new GridLength(1 - previewFraction, GridUnitType.Star); split.ColumnDefinitions[2].Width = new GridLength(previewFraction, GridUnitType.Star);
                split.Children.Add(list);
                var divider = new GridSplitter { Width = 3, Background = Ui.Line, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns }; Grid.SetColumn(divider, 1); split.Children.Add(divider);
                Grid.SetColumn(previewScroll, 2); split.Children.Add(previewScroll);
            }
            else if (settings.ReadingPane == "hidden") split.Children.Add(list);
            else
            {
                split.RowDefinitions = new RowDefinitions("*,3,*"); split.RowDefinitions[0].Height = new GridLength(1 - previewFraction, GridUnitType.Star); split.RowDefinitions[2].Height = new GridLength(previewFraction, GridUnitType.Star);
                split.Children.Add(list);
                var divider = new GridSplitter { Height = 3, Background = Ui.Line, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows }; Grid.SetRow(divider, 1); split.Children.Add(divider);
                Grid.SetRow(previewScroll, 2); split.Children.Add(previewScroll);
            }
            Grid.SetRow(split, 2); layout.Children.Add(split);
            mailSurface.Child = layout;
            allCount.Text = entries.Count.ToString("N0", Loc.Culture);
            // Local items have no unread state, so this count is always zero.
            unreadCount.Text = "0";
            foreach (var (key, button) in filterButtons)
            {
                button.IsEnabled = true;
                // Only the "all" and "attachments" filter buttons stay visible, because
                // LoadLocalMail applies only the attachments filter.
                button.IsVisible = key is "all" or "attachments";
            }
            search.PlaceholderText = drafts ? Loc.T("Search saved drafts…") : Loc.T("Search outgoing mail…");
            // Handlers are attached before the selection is set below, so the first selection
            // already fills the preview.
            list.SelectionChanged += (_, _) => PreviewSelection(list, preview, entries, drafts, folder);
            list.DoubleTapped += (_, _) => { if (list.SelectedItem is LocalMailEntry row) OpenSelectedDraft(list); };
            list.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && list.SelectedItem is LocalMailEntry row) { OpenSelectedDraft(list); e.Handled = true; } }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // The previously selected Id is preferred, with the first row as the fallback. When
            // the list is empty, nothing is selected.
            list.SelectedItem = entries.FirstOrDefault(r => r.Id == selected) ?? entries.FirstOrDefault();
            // With no rows nothing is selected, so the preview shows its empty-folder note.
            if (entries.Count == 0) await PreviewLocalMail(list, preview, entries, drafts, folder);
        }
        catch (Exception exception) { DiagnosticLog.Event("local-mailbox.load", exception: exception); status.Text = Loc.Format("Could not open this folder: {0}", Friendly(exception)); }
    }

    void ResumeDraft(Draft draft)
    {
        if (quiescing) return;
        // A draft that is already open in an editor skips the check. Any other draft needs a
        // matching account that is not local-only before the composer opens.
        if (!draftEditors.ContainsKey(draft.Id) && !accounts.Any(a => a.Id == draft.AccountId && !a.LocalOnly))
        {
            Info(Loc.T("Draft needs attention"), Loc.T("Connect this draft’s sending account before continuing."));
            return;
        }
        try { Compose(false, false, draft); }
        catch (Exception exception) { DiagnosticLog.Event("draft.resume.failed", exception: exception); Info(Loc.T("Draft needs attention"), Friendly(exception)); }
    }

    void ConfirmDraftDelete(Draft draft, StackPanel preview)
    {
        // An open composer could write the draft back to the store after it was deleted, so
        // deleting is refused while one is open.
        if (draftEditors.ContainsKey(draft.Id)) { status.Text = Loc.T("Close this draft’s composer before deleting it."); return; }
        var panel = Ui.Column(new Control[] { Ui.Text(Loc.T("Delete this saved draft?"), 15, null), Ui.Text(Loc.T("The draft and its saved attachments will be removed from this PC."), 12, Ui.Muted) });
        var actions = new WrapPanel();
        var ask = new Border { Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(14), Child = panel };
        actions.Children.Add(Ui.Button(Loc.T("Keep draft"), () => preview.Children.Remove(ask)));
        // The check is made again on click, because a composer may have been opened after the
        // panel appeared. After the delete, the whole list is rebuilt.
        actions.Children.Add(Ui.Button(Loc.T("Delete saved draft"), () => { if (draftEditors.ContainsKey(draft.Id)) return; store.RemoveDraft(draft.Id); _ = ShowLocalMailbox(); }, primary: true));
        panel.Children.Add(actions);
        // The question is placed at the top of the preview. "Keep draft" removes only this panel
        // and leaves the rest of the preview as it is.
        preview.Children.Insert(0, ask);
    }
}
