/*
 * Builds and shows the window's local Drafts and Outbox views, and handles resuming, deleting and
 * returning drafts. ShowLocalMailbox captures the folder, account, profile generation and search
 * text, loads rows off the UI thread through LoadLocalMail, and drops the result if a newer load,
 * a profile change, a folder switch or quiescing happened in the meantime. LoadLocalMail reads
 * drafts, queued folder actions and empty-folder jobs, or delivery records from the store, then
 * applies the attachment, account and text filters and the configured sort. ReturnOutgoingToDrafts
 * runs under the shared operation semaphore, rebuilds a draft from the queued MIME, and keeps it
 * only if the delivery can still be cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MimeKit;
using CoreDraft = Torterix.Core.Draft;

namespace Torterix.Desktop;

/// <summary>
/// The native shell keeps real IMAP mail and local unsent work visible at every speed.
/// Incoming mail never waits behind Drafts or Outbox work: each set is loaded separately and
/// old responses are ignored as soon as the selected folder changes.
/// </summary>
public sealed partial class MainWindow
{
    // File-backed drafts/outbox are small and local; fetching them on the UI thread started the
    // expensive base64 attachment check before Avalonia could paint an otherwise cheap mailbox.
    private List<LocalMailEntry> LoadLocalMail(bool drafts, string? account, string text)
    {
        // The row source is chosen by the drafts flag first and then by localOutboxTab: drafts,
        // the "actions" tab (folder actions plus empty-folder jobs), or delivery records split
        // between the pending tab and every other tab.
        var rows = new List<LocalMailEntry>();
        if (drafts)
            foreach (var item in store.Drafts())
            {
                // UpdatedAt is Unix milliseconds; zero or less means no timestamp, so the date
                // becomes MinValue and the row shows "Saved on this PC" instead of a time.
                var updated = item.UpdatedAt > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(item.UpdatedAt) : DateTimeOffset.MinValue;
                // The last two arguments mark the row kind ("draft") and whether it has
                // attachments, which the attachment filter below relies on.
                rows.Add(new LocalMailEntry(item.Id, item.AccountId, MailboxLabel(item.AccountId),
                    string.IsNullOrWhiteSpace(item.To) ? Localization.T("No recipient yet") : item.To,
                    DraftTitle(item), Snippet(item.Body), item.UpdatedAt > 0
                        ? updated.LocalDateTime.ToString("g", Localization.Culture) : Localization.T("Saved on this PC"),
                    Localization.T("Draft"), "", updated, item, "draft", item.Attachments.Count > 0));
            }
        else if (localOutboxTab == "actions")
        {
            // Mark/move/copy/delete work is deliberately separate from message delivery. It has
            // its own file-backed retry queue, so a damaged lock or alert mailbox cannot strand
            // a reply or reserve a serial IMAP drain timed for actual mail transmission.
            foreach (var action in store.Actions.Where(a => a.Status is "queued" or "held" or "uncertain" or "running"))
                rows.Add(new LocalMailEntry(action.Id, action.AccountId, MailboxLabel(action.AccountId),
                    action.Destination ?? "", action.Action + " · folder change", action.Error,
                    action.Created.LocalDateTime.ToString("g", Localization.Culture),
                    action.Status, action.Error, action.Created, null, "action"));
            // Jobs in review, running and paused all get the same "Needs review" state label,
            // whatever their actual status.
            foreach (var job in store.FolderEmptyJobs().Where(j => j.Status is "review" or "running" or "paused"))
                rows.Add(new LocalMailEntry(job.Plan.Id, job.Plan.AccountId, MailboxLabel(job.Plan.AccountId),
                    job.Plan.Folder.Name, Localization.T(job.Plan.Folder.Kind == "junk"
                        ? "Empty Junk Mail" : "Empty Trash"),
                    job.Error, job.Plan.Created.LocalDateTime.ToString("g", Localization.Culture),
                    Localization.T("Needs review"), job.Error, job.Plan.Created, null,
                    "folder-empty"));
        }
        else
            foreach (var record in store.DeliveryRecords())
            {
                // Any status other than accepted or cancelled counts as pending, including failed,
                // held and uncertain.
                var pending = record.Status is not ("accepted" or "cancelled");
                // Parsed as (localOutboxTab == "pending") != pending: the pending tab keeps only
                // pending records, and any other tab keeps only accepted or cancelled ones.
                if (localOutboxTab == "pending" != pending) continue;
                // Delivery details live in separate state keyed "delivery:" plus the record id;
                // when that state or its draft is missing, the caption falls back to
                // "delivery-caption:" state and then to a generic label.
                var state = store.GetState<DeliveryInfo>("delivery:" + record.Id);
                var draft = state?.Draft;
                // A missing due time becomes MinValue and is displayed as a dash.
                var due = state?.Due ?? DateTimeOffset.MinValue;
                rows.Add(new LocalMailEntry(record.Id, record.AccountId,
                    MailboxLabel(record.AccountId), draft?.To ?? "",
                    draft is null ? store.GetState<string>("delivery-caption:" + record.Id) ?? Localization.T("Outgoing message") : DraftTitle(draft),
                    Snippet(draft?.Body ?? record.Detail),
                    due == DateTimeOffset.MinValue ? "—" : due.LocalDateTime.ToString("g", Localization.Culture),
                    DeliveryLabel(record.Status), record.Detail, due, draft,
                    "outgoing", draft?.Attachments.Count > 0));
            }
        // An empty or whitespace-only search disables text matching; otherwise the trimmed text is
        // searched case-insensitively across subject, recipient, account, preview and state, so
        // "ali" matches a row addressed to "Alice".
        var words = text.Trim();
        // The attachment filter is virtual (ordinary visible folders never have an \Attachment
        // marker), so it is evaluated here for local rows instead of becoming an IMAP bug.
        var filtered = rows.Where(r => (mailQuery.Filter != "attachments" || r.HasAttachments)
            && (account is null || r.AccountId == account)
            && (words.Length == 0
                || $"{r.Subject} {r.To} {r.Account} {r.Preview} {r.State}"
                    .Contains(words, StringComparison.OrdinalIgnoreCase)));
        // Unknown sort settings fall back to newest first; MinValue dates therefore sink to the
        // bottom.
        return [.. (settings.Sort == "oldest" ? filtered.OrderBy(r => r.Date)
            : settings.Sort == "subject" ? filtered.OrderBy(r => r.Subject)
            : settings.Sort == "sender" ? filtered.OrderBy(r => r.To)
            : filtered.OrderByDescending(r => r.Date))];
    }

    /// <summary>
    /// Statuses without a mapping are passed to the translator unchanged, so an unexpected status
    /// still shows as its raw text.
    /// </summary>
    private static string DeliveryLabel(string state) => Localization.T(state switch
    {
        "queued" => "Waiting to send", "connecting" => "Connecting", "submitting" => "Sending",
        "accepted" => "Sent", "cancelled" => "Returned to Drafts",
        "failed" => "Needs attention", "held" => "On hold", "uncertain" => "Check Sent folder",
        _ => state });

    /// <summary>Show protected outgoing work separately from real server mailboxes.</summary>
    private async Task ShowLocalMailbox()
    {
        // Without the mail surface there is nowhere to render, so nothing is loaded.
        if (mailSurface is null) return;
        RefreshDraftCounts();
        // Each call takes a new version number; only the load that still holds the latest number
        // may draw, so quick repeated clicks keep just the last result.
        var version = ++localLoadVersion;
        // Folder and profile generation are captured before the await so they can be compared with
        // the live values afterwards.
        var folder = selectedFolder; var generation = profileGeneration;
        // A null account means all accounts, which disables the account filter in LoadLocalMail.
        var drafts = folder == "__drafts"; var account = AllAccountsSelected ? null : Active?.Id;
        var text = search.Text ?? "";
        try
        {
            // The loader runs on the thread pool so file reads and attachment checks happen
            // before, not instead of, painting the window.
            var entries = await Task.Run(() => LoadLocalMail(drafts, account, text));
            // A long-running/fake-test process must not let removed profile rows or old account
            // identifiers from a slower task repopulate the selected virtual mailbox.
            if (version != localLoadVersion || generation != profileGeneration || selectedFolder != folder || quiescing) return;
            // The previous selection id is read before the table is replaced, so the same item can
            // be reselected after the refresh.
            var selected = (localMailTable?.SelectedItem as LocalMailEntry)?.Id;
            readerVersion++;
            // The server reader's HTML view is disposed and the reader emptied so no server
            // message stays visible next to the local list.
            htmlView?.Dispose(); htmlView = null;
            reader.Children.Clear();
            // refreshingRows is raised only while the server table's selection is cleared.
            refreshingRows = true; table.SelectedItems.Clear(); table.SelectedItem = null; refreshingRows = false;
            var surface = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Background = Ui.Canvas };
            var confirmation = new Border();
            Grid.SetRow(confirmation, 1); surface.Children.Add(confirmation);
            var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 9), ColumnSpacing = 12 };
            // The title combines the view name (drafts, history, actions or outbox) with the
            // filtered row count.
            var title = Ui.Text(Localization.T(drafts ? "Drafts" : localOutboxTab == "history" ? "Delivery history" : localOutboxTab == "actions" ? "Pending folder changes" : "Outbox")
                + " · " + entries.Count.ToString("N0", Localization.Culture), 17);
            title.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(title);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            if (!drafts)
            {
                // A real item state, not a permanent fourth header vying with the inbox.
                foreach (var (labelText, key) in new[] { ("Outgoing mail", "pending"),
                    ("Sent & history", "history"), ("Folder changes", "actions") })
                {
                    // Tab clicks set the tab and force the outbox folder before reloading, and the
                    // returned task is deliberately not awaited.
                    var tab = Ui.Flat(Localization.T(labelText), () => { localOutboxTab = key; selectedFolder = "__outbox"; _ = ShowLocalMailbox(); });
                    tab.Foreground = localOutboxTab == key ? Ui.Coral : Ui.Muted;
                    actions.Children.Add(tab);
                }
            }
            else
            {
                actions.Children.Add(Ui.Button(Localization.T("New message"), () => Compose(), true));
                var deleteAll = Ui.Button(Localization.T("Delete all drafts…"), ConfirmDeleteAllDrafts, false);
                // Counts are summed only for the key equal to the current account value, which is
                // null when all accounts are selected.
                deleteAll.IsEnabled = store.DraftCounts().Where(p => p.Key == account).Sum(p => p.Value) > 0;
                actions.Children.Add(deleteAll);
            }
            // Refresh goes through RunBackground rather than calling the reload directly.
            actions.Children.Add(Ui.Button(Localization.T("Refresh"), () => RunBackground(ShowLocalMailbox), false));
            Grid.SetColumn(actions, 1); toolbar.Children.Add(actions);
            surface.Children.Add(Ui.LineBorder(toolbar));
            var list = new DataGrid { ItemsSource = entries, AutoGenerateColumns = false, IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderThickness = new Thickness(0),
                SelectionMode = DataGridSelectionMode.Single, RowHeight = 34, Background = Ui.Canvas };
            localMailTable = list;
            // A negative width marks the star-sized Subject column; the others get fixed pixel
            // widths with a 60 minimum.
            foreach (var (header, path, width) in new[] { ("To","To",210.0), ("Subject","Subject",-1),
                ("Account","Account",180), (drafts ? "Saved" : "Queued","Saved",155), ("Status","State",145) })
                list.Columns.Add(new DataGridTextColumn { Header = Localization.T(header), Binding = new Avalonia.Data.Binding(path),
                    Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width), MinWidth = 60 });
            var preview = new StackPanel { Spacing = 14, Margin = new Thickness(20) }; localPreviewPanel = preview;
            var panel = new ScrollViewer { Content = preview };
            // Same folder-list ↔ reader geometry as the server pane, here between the
            // local queue and a selected job / draft preview.
            var layout = new Grid();
            // The preview percentage is clamped to 20–80 before becoming a share; the list gets 1
            // minus the share and the preview gets the share as star weights.
            var share = Math.Clamp(settings.PreviewPercent, 20, 80) / 100;
            if (settings.ReadingPane == "right")
            {
                // The placeholder definitions are overwritten just below; only the middle 3-pixel
                // splitter column keeps its value.
                layout.ColumnDefinitions = new ColumnDefinitions("* ,3,*");
                layout.ColumnDefinitions[0].Width = new GridLength(1 - share, GridUnitType.Star);
                layout.ColumnDefinitions[2].Width = new GridLength(share, GridUnitType.Star);
                layout.Children.Add(list);
                var splitter = new GridSplitter { Width = 3, Background = Ui.Line, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns };
                Grid.SetColumn(splitter, 1); layout.Children.Add(splitter);
                Grid.SetColumn(panel, 2); layout.Children.Add(panel);
            }
            else if (settings.ReadingPane == "hidden")
            {
                // With the reading pane hidden, only the list is added and the preview panel is
                // never placed.
                layout.Children.Add(list);
            }
            else
            {
                layout.RowDefinitions = new RowDefinitions("*,3,*");
                layout.RowDefinitions[0].Height = new GridLength(1 - share, GridUnitType.Star);
                layout.RowDefinitions[2].Height = new GridLength(share, GridUnitType.Star);
                layout.Children.Add(list);
                var splitter = new GridSplitter { Height = 3, Background = Ui.Line, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows };
                Grid.SetRow(splitter, 1); layout.Children.Add(splitter);
                Grid.SetRow(panel, 2); layout.Children.Add(panel);
            }
            Grid.SetRow(layout, 2);
            surface.Children.Add(layout);
            mailSurface.Child = surface;
            // In this mode the top chips belong to server mailboxes. Hide all but the general and
            // attachment chips instead of presenting a draft/outbox search as an inbox filter.
            allCount.Text = entries.Count.ToString("N0", Localization.Culture); unreadCount.Text = "0";
            // All filter chips are re-enabled first, so only visibility decides which ones are
            // usable in this view.
            foreach (var (key, button) in filterButtons)
            {
                button.IsEnabled = true;
                button.IsVisible = key is "all" or "attachments";
            }
            search.PlaceholderText = drafts ? Localization.T("Search saved drafts…") : Localization.T("Search outgoing mail…");
            // Handlers are attached before the selection is restored below, so restoring it also
            // fills the preview.
            list.SelectionChanged += (_, _) => ShowLocalPreview(list.SelectedItem as LocalMailEntry);
            list.DoubleTapped += (_, _) => { if (list.SelectedItem is LocalMailEntry entry) OpenLocalMail(entry); };
            list.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && list.SelectedItem is LocalMailEntry entry) OpenLocalMail(entry); };
            // The previously selected id wins if it is still present; otherwise the first row, or
            // null for an empty list.
            list.SelectedItem = entries.FirstOrDefault(e => e.Id == selected) ?? entries.FirstOrDefault();
            // An empty list sets no selection, so the preview has to be cleared explicitly.
            if (entries.Count == 0) await ClearPreview();
        }
        catch (Exception exception)
        {
            // Failures are logged and reported in the status bar; the old surface stays as it was.
            DiagnosticLog.Event("local-mailbox.load", exception: exception); status.Text = Localization.Format("Could not open this folder: {0}", Friendly(exception)); }
    }
    /// <summary>Open a saved draft directly in the composer; sent mail is informational.</summary>
    private void ResumeDraft(CoreDraft draft)
    {
        // A draft already open in a composer is brought forward rather than opened twice.
        if (draftEditors.TryGetValue(draft.Id, out var active)) { active.Activate(); return; }
        // The draft's account must exist and not be local-only before it can be edited for
        // sending.
        if (accounts.FirstOrDefault(a => a.Id == draft.AccountId && !a.LocalOnly) is null)
        {
            status.Text = Localization.T("Connect this draft’s sending account before continuing."); return;
        }
        Compose(discardDraft: false, editDraft: draft);
    }

    private void ConfirmDraftDelete(CoreDraft draft, StackPanel preview)
    {
        // Deleting while a composer holds the draft is refused, since the composer still owns it.
        if (draftEditors.ContainsKey(draft.Id)) { status.Text = Localization.T("Close this draft’s composer before deleting it."); return; }
        var prompt = Ui.Column(Ui.Text(Localization.T("Delete this saved draft?")), Ui.Text(Localization.T("The draft and its saved attachments will be removed from this PC."), 12, Ui.Muted));
        var actions = new WrapPanel();
        var card = new Border { Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(14), Child = prompt };
        // Keeping the draft only removes the confirmation card; nothing in the store changes.
        actions.Children.Add(Ui.Button(Localization.T("Keep draft"), () => preview.Children.Remove(card)));
        // The open-composer check is repeated at click time because a composer may have opened
        // after the card appeared.
        actions.Children.Add(Ui.Button(Localization.T("Delete saved draft"), () => { if (draftEditors.ContainsKey(draft.Id)) return; store.RemoveDraft(draft.Id); _ = ShowLocalMailbox(); }, true));
        prompt.Children.Add(actions);
        // The card is inserted at index 0 so it appears above the existing preview content.
        preview.Children.Insert(0, card);
    }

    /// <summary>
    /// Take a queued/held local message out of the serial delivery order and return it to Drafts.
    /// Accepted mail is deliberately ineligible: the SMTP server already owns that message.
    /// </summary>
    private async Task ReturnOutgoingToDrafts(string id)
    {
        // The operation semaphore serializes this with other store operations using it; it is
        // released in finally even on early return or error.
        await operation.WaitAsync(); try
        {
            var outgoing = store.GetOutgoing(id);
            if (outgoing is null) return;
            // The drain deletes the message from the durable limbo queue just before an SMTP
            // worker starts it; nothing can resurrect or double-save the same operation.
            var mime = MimeMessage.Load(new MemoryStream(outgoing.Mime));
            // A draft saved with the delivery state is preferred; otherwise one is rebuilt from
            // the MIME recipients, subject and text body, using the HTML body converted to text
            // when no text part exists.
            var resumed = store.GetState<DeliveryInfo>("delivery:" + id)?.Draft ?? new CoreDraft(
                Guid.NewGuid().ToString("N"), outgoing.AccountId, mime.To.ToString(), mime.Subject ?? "",
                mime.TextBody ?? MailText.FromHtml(mime.HtmlBody ?? ""), []);
            var files = new List<string>();
            foreach (var part in mime.Attachments.OfType<MimePart>())
            {
                // Each attachment gets its own random folder so two parts with the same file name
                // cannot overwrite each other; GetFileName keeps only the name part.
                var target = Path.Combine(profile, "outbox-draft", Guid.NewGuid().ToString("N"), Path.GetFileName(part.FileName ?? "attachment"));
                using var data = new MemoryStream();
                part.Content.DecodeTo(data);
                AttachmentFiles.Write(target, data.ToArray());
                files.Add(target);
            }
            // A new id is assigned even to a reused draft, and the attachments are always replaced
            // by the files just extracted.
            var returned = resumed with { Id = Guid.NewGuid().ToString("N"), Attachments = files };
            // The draft is saved before the delivery is cancelled, so a failure between the two
            // steps cannot leave the message in neither place.
            store.SaveDraft(returned);
            // If cancellation fails, sending has already begun, so the just-saved copy is removed
            // to avoid a duplicate of mail that will be sent.
            if (!store.CancelDelivery(id))
            {
                store.RemoveDraft(returned.Id);
                status.Text = Localization.T("Sending has already started. This message cannot be returned to Drafts."); return;
            }
            status.Text = Localization.T("Message returned to Drafts.");
        }
        catch (Exception exception) { status.Text = Localization.Format("Return to Drafts: {0}", Friendly(exception)); }
        finally { operation.Release(); }
        // Reached only after success or a caught exception; the early returns above skip this
        // refresh.
        await ShowLocalMailbox();
    }
}
