/*
 * Builds the main window's mail-list chrome: the account avatar, the folder sidebar rows, the
 * filter tab highlight and the message grid's columns, plus a delayed background pass that indexes
 * attachments. ConfigureColumns rebuilds every grid column from the current settings,
 * checked-message set and unified-inbox state, then hands sizing to FitMessageColumns.
 * WarmAttachmentIndex and StopAttachmentIndex share attachmentIndexCancel and attachmentIndexTask.
 * Stop cancels the running pass and awaits it before disposing the token source, so a new pass
 * should only start after that. A captured profileGeneration lets a pass that outlives a profile
 * switch quietly drop its results.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a fixed label when every account is selected; otherwise it builds initials from the
    /// active account's name.
    /// </summary>
    private void UpdateAvatar()
    {
        accountLabel.Text = AllAccountsSelected ? Localization.T("ALL ACCOUNTS") : Localization.T("YOUR MAILBOX");
        if (AllAccountsSelected) avatarName.Text = Localization.T("ALL");
        else
        {
            var name = Active?.Name ?? "";
            // Takes the first letter of at most the first two words and uppercases it, so "ada
            // lovelace king" gives "AL". RemoveEmptyEntries keeps repeated spaces from producing
            // empty words, which would break w[0].
            avatarName.Text = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
            // An empty or missing name leaves no initials, so a single "A" is shown instead of a
            // blank avatar.
            if (avatarName.Text.Length == 0) avatarName.Text = "A";
        }
    }

    /// <summary>
    /// Returns an empty TextBlock for null and a bordered caption for headings. Any other folder
    /// becomes a grid of icon, name and optional count badge, with the trash context menu attached.
    /// </summary>
    private Control FolderRow(MailFolder f)
    {
        if (f is null) return new TextBlock();
        if (f.Kind == "heading") return new Border
        {
            BorderBrush = Ui.Line, BorderThickness=new(0,1,0,0), Margin=new(0,12,0,5), Padding=new(0,12,0,3),
            Child = Ui.Text("⌄  "+f.Name, 10, Ui.Muted)
        };
        // The "__ai_spam" path gets the shield icon whatever its Kind; all other folders are
        // mapped by Kind, falling back to a plain folder icon.
        string icon = f.Path == "__ai_spam" ? "shield"
            : f.Kind switch { "inbox" or "unified" => "inbox", "sent" or "outbox" => "send", "trash" => "trash", "junk" => "shield", "drafts" or "local-drafts" => "file", "archive" => "archive", "starred" => "star", _ => "folder"};
        var grid = new Grid { ColumnDefinitions = new("22,*,Auto"), Margin=new(0,2), Background=Brushes.Transparent,
            HorizontalAlignment=HorizontalAlignment.Stretch};
        // Only the built-in folder kinds are passed through Localization; user-created folder
        // names are shown exactly as stored.
        grid.Children.Add(Ui.Icon(icon,14,Brush.Parse("#799CB7"))); var label=Ui.Text(f.Kind is
            "inbox" or "trash" or "unified" or "archive" or "starred" or "sent" or "junk" or "drafts" or "outbox" or "local-drafts"
        ? Localization.T(f.Name) : f.Name,12); label.TextTrimming=TextTrimming.CharacterEllipsis;
        Grid.SetColumn(label,1); grid.Children.Add(label);
        // The "__drafts" pseudo-folder counts scoped drafts. Other folders read Item2 of their
        // folderCounts entry, and a path with no entry yields the default tuple, so no badge.
        int unread = f.Path == "__drafts" ? ScopedDraftCount : folderCounts.GetValueOrDefault(f.Path).Item2;
        // The drafts badge appears even at zero, while other folders show one only when the count
        // is positive.
        if (unread > 0 || f.Path == "__drafts")
        {
            // N0 formats with group separators in the UI culture; for example, 1234 becomes
            // "1,234" under an English culture.
            var badge = new Border { Background=Brush.Parse("#DDEBF7"), CornerRadius=new(3), Padding=new(5,1),
                Child=Ui.Text(unread.ToString("N0",Localization.Culture),9,Ui.Blue)
            };
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }
        grid.ContextMenu = TrashFolderMenu(f); return grid;
    }

    private void UpdateFilterStyles()
    {
        foreach (var (filter, button) in filterButtons)
        {
            var active = mailQuery.Filter == filter;
            button.Classes.Set("active", active);
            // The bottom border keeps the same thickness on every button, and only its brush
            // changes, so switching the active filter does not shift the tab layout.
            button.BorderThickness = new(0,0,0,2);
            button.BorderBrush = active ? Ui.Coral : Brushes.Transparent;
            // Keep the inactive icon/label grey, not the default black.
            if (button.Content is StackPanel row && row.Children[0] is TextBlock text)
                text.Foreground = active ? Ui.Coral : Ui.Muted;
        }
    }

    /// <summary>
    /// Clears and recreates every column, so it can be called again whenever the column settings,
    /// the unified-inbox state or the window size change.
    /// </summary>
    private void ConfigureColumns()
    {
        // Preserve the single row the user selected and every selected row:
        // the column rebuild below loses the grid's selection, so both are
        // captured here and restored afterwards.
        var selectedMailRow = table.SelectedItem;
        var selectedMailRows = table.SelectedItems.OfType<MailRow>().ToArray();
        // The earlier refreshingRows value is saved and restored in finally, so a call made while
        // rows are already refreshing leaves the flag set afterwards.
        bool navigatingRows = refreshingRows;
        refreshingRows = true;
        try
        {
        buddyPeople = store.Contacts;
        table.Columns.Clear();
        // Tri-state header box: true when all matching messages are selected, false when nothing
        // is checked, and null (indeterminate) for a partial selection.
        var select = new CheckBox { IsChecked= allMatchingSelected ? true : checkedMessages.Count == 0 ? false : null };
        selectAllMessages = select;
        select.Classes.Add("messagecheck");
        AutomationProperties.SetName(select, Localization.T("Select all downloaded messages in this view"));
        ToolTip.SetTip(select, Localization.T("Select all downloaded messages in this view"));
        // The updatingChecks guard stops programmatic check updates from re-running select-all or
        // clear.
        select.IsCheckedChanged += (_, _) => { if (updatingChecks) return; if (select.IsChecked == true) SelectAllMatchingMessages(); else ClearCheckedSelection(); };
        var checkColumn = new DataGridTemplateColumn
        {
            Header = select,
            Width=new(32),
            CellTemplate=new FuncDataTemplate<MailRow>((r, _) => {
                // Each cell's check state comes from checkedMessages by row Id, so it survives
                // rows being recycled or rebuilt.
                var check = new CheckBox { IsChecked=r is not null && checkedMessages.Contains(r.Id), Tag=r };
                check.Classes.Add("messagecheck");
                AutomationProperties.SetAutomationId(check, "MailRowSelection");
                check.IsCheckedChanged += (_, _) => { if (r is not null) SetCheckedMessage(r, check.IsChecked == true); };
                return check;
            })
        };
        table.Columns.Add(checkColumn);
        // The account column exists only in the unified inbox, where rows come from several
        // mailboxes.
        if (UnifiedInboxSelected)
            table.Columns.Add(new DataGridTemplateColumn
            {
                Header=Localization.T("Account"),
                Width=new(165),
                CellTemplate=new FuncDataTemplate<MailRow>((r,_) => {
                    var text=Ui.Text(r is null ? "" : MailboxLabel(r.AccountId),11,Ui.Muted);
                    text.TextTrimming=TextTrimming.CharacterEllipsis;
                    text.VerticalAlignment=VerticalAlignment.Center;
                    text.Margin=new(6,0);
                    ToolTip.SetTip(text,text.Text);
                    return text;
                })
            });
        // Each tuple holds a header text, a MailRow property and a pixel width; a negative width
        // marks the Subject column, which takes the remaining space as a star width.
        var columns = new[] { ("","Status",26d), ("","Attachment",52d), ("","Buddy",34d), ("From","From",230d), ("Subject","Subject",-1d), ("Received","Received",128d), ("", "Flagged",36d) };
        foreach (var (header, property, width) in columns)
        {
            // Buddy cannot be sorted, and Received sorts on Date rather than on its display text;
            // columns listed in settings.HiddenColumns are still created but hidden.
            var column = new DataGridTemplateColumn
            {
                Header=Localization.T(header), CanUserSort=property!="Buddy", SortMemberPath=property == "Received" ? "Date" : property,
                Width=width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width), IsVisible=!settings.HiddenColumns.Contains(property),
                CellTemplate=new FuncDataTemplate<MailRow>((r, _) => {
                    if (r is null) return new TextBlock();
                    if (property == "Status") return Ui.Icon(r.Read ? "mail" : "inbox", 12, r.Read ? Ui.Muted : Ui.Coral);
                    if (property == "Attachment") return r.HasAttachments ? AttachmentIndicators(r) : new Border();
                    if (property == "Buddy") return BuddyButton(CorrespondentAddress(r), CorrespondentName(r), 24);
                    if (property == "Flagged")
                    {
                        var flag = Ui.Flat("", () => { table.SelectedItem = r; FlagSelected(); });
                        flag.Content = Ui.Icon("star", 12, r.Flagged ? Brush.Parse("#C2A051") : Brush.Parse("#C7CEC9"));
                        flag.MinHeight = 20; flag.Padding = new(3); ToolTip.SetTip(flag, r.Flagged ? Localization.T("Unflag") : Localization.T("Flag"));
                        return flag;
                    }
                    // Received shows ShortReceived when the ShortDate setting is on; unread rows
                    // set From and Subject in semibold.
                    var text = Ui.Text(property == "From" ? CorrespondentName(r) : property == "Subject" ? r.Subject : settings.ShortDate ? r.ShortReceived : r.Received, 12);
                    text.TextTrimming=TextTrimming.CharacterEllipsis;
                    text.VerticalAlignment=VerticalAlignment.Center;
                    text.Margin=new(6,0);
                    if (!r.Read && property is "From" or "Subject") text.FontWeight=FontWeight.SemiBold;
                    // The tooltip reveals what the cell may trim: the correspondent's address for
                    // From, the full subject, or the full local date in the "f" pattern for
                    // Received.
                    ToolTip.SetTip(text, property == "From" ? CorrespondentAddress(r) : property == "Subject" ? r.Subject : r.Date.LocalDateTime.ToString("f", Localization.Culture));
                    if (property == "Subject" && r.ReceiptKind > 0)
                    {
                        var subject = new DockPanel { LastChildFill=true };
                        var badge = ReceiptBadge(r.ReceiptKind); DockPanel.SetDock(badge, Dock.Left);
                        subject.Children.Add(badge); subject.Children.Add(text); return subject;
                    }
                    return text;
                })
            };
            // These three columns have empty header text, so an icon with a tooltip replaces it.
            if (property is "Attachment" or "Buddy" or "Status")
            {
                var headerIcon = Ui.Icon(property == "Attachment" ? "attach" : property == "Buddy" ? "contacts" : "mail", 13, Ui.Muted);
                ToolTip.SetTip(headerIcon, property == "Buddy" ? Localization.T("Buddy icons — choose a contact’s icon")
                    : property == "Attachment" ? Localization.T("Attachment file types") : Localization.T("Read / unread"));
                column.Header = headerIcon;
            }
            table.Columns.Add(column);
        }
        // Sizing never uses less than the window's MinWidth, even before layout has produced real
        // bounds.
        FitMessageColumns(Math.Max(MinWidth, Bounds.Width));
        }
        finally
        {
            // Multiple selected rows are restored only in Extended mode; the single selected item
            // is restored in every mode.
            if (table.SelectionMode == DataGridSelectionMode.Extended)
            {
                table.SelectedItems.Clear();
                foreach (var row in selectedMailRows) table.SelectedItems.Add(row);
            }
            table.SelectedItem = selectedMailRow;
            refreshingRows = navigatingRows;
        }
    }

    /// <summary>
    /// Matches columns by their localized header text, so the icon-header columns are never resized
    /// here. For example, a 900-pixel unified inbox gets Account 95, From 90 and Received 76; at
    /// 1000 or wider it gets 165, 180 and 128.
    /// </summary>
    private void FitMessageColumns(double width)
    {
        foreach (var column in table.Columns)
        {
            if (Equals(column.Header, Localization.T("Account")))
                column.Width=new(width < 1000 ? 95 : 165);
            else if (Equals(column.Header, Localization.T("From")))
                column.Width=new(UnifiedInboxSelected ? width < 1000 ? 90 : 180 : width < 1000 ? 155 : 230);
            else if (Equals(column.Header, Localization.T("Received")))
                column.Width=new(width < 1000 ? UnifiedInboxSelected ? 76 : 92 : 128);
            else if (Equals(column.Header, Localization.T("Subject")))
                column.MinWidth=120;
        }
    }

    private void WarmAttachmentIndex()
    {
        // The token is linked to the window lifetime, so closing the window also cancels indexing.
        attachmentIndexCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = attachmentIndexCancel.Token;
        // The profile generation is captured now, so a pass that finishes after a profile switch
        // neither touches nor reloads the new profile's list.
        var generation = profileGeneration;
        attachmentIndexTask = WarmAsync();

        async Task WarmAsync()
        {
            try
            {
                // The two-second delay defers indexing past startup work, and it is cancellable
                // like the rest.
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                if (generation != profileGeneration || token.IsCancellationRequested) return;
                await Task.Run(() => store.IndexMissing(token), token).ConfigureAwait(false);
                // The awaits above resume off the UI thread, so the list is reloaded on it.
                if (generation == profileGeneration && !token.IsCancellationRequested)
                    Avalonia.Threading.Dispatcher.UIThread.Post(ReloadRows);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Trace.WriteLine(ex); }
        }
    }
    /// <summary>
    /// Cancels the pass and waits for it to finish before disposing the source, so the running task
    /// never sees a disposed token. WarmAsync catches cancellation, so the await does not throw.
    /// </summary>
    private async Task StopAttachmentIndex()
    {
        attachmentIndexCancel?.Cancel();
        if (attachmentIndexTask is not null) await attachmentIndexTask.ConfigureAwait(true);
        attachmentIndexCancel?.Dispose();
        attachmentIndexCancel = null;
        attachmentIndexTask = null;
    }
}
