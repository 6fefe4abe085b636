/*
 * Reloads the message list for the active account and selected folder, then applies the result to
 * the grid, the folder counts and the reader pane. The rows are loaded by a MailListLoader on the
 * thread pool. Each call takes a new queryVersion token, and a result is dropped if a later
 * reload, a profile change (profileGeneration) or window closing has happened since. On refresh
 * the grid's selection is carried over by message id. Rows are updated in place when the id
 * sequence has not changed.
 */
using System.Data;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    async void ReloadRows()
    {
        ResetSelectionIfScopeChanged();
        if (emptyTrashFolderButton != null) emptyTrashFolderButton.IsVisible = IsTrashFolder(folders.SelectedItem as MailFolder);
        var active = Active;
        if (active == null || selectedFolder == null) return;
        // The local mailbox branch still bumps queryVersion, so any remote load already in flight
        // discards its result.
        if (LocalMailboxSelected) { queryVersion++; await ShowLocalMailbox(); return; } localLoadVersion++;
        if (mailSurface != null && inboxSurface != null && mailSurface.Child != inboxSurface)
        {
            ClearMessagePreview();
            mailSurface.Child = inboxSurface; rows.Clear(); foreach (var button in filterButtons.Values) { button.IsEnabled = true; button.IsVisible = true; }
            search.PlaceholderText = Localization.T("Search downloaded mail…");
        }
        // This token is compared after the await; only the newest call may touch the UI.
        var token = ++queryVersion;
        var profileToken = profileGeneration;
        var folder = selectedFolder; var unified = UnifiedInboxSelected;
        var unifiedSpam = AllAccountsSelected && folder == "__ai_spam";
        var inboxAccounts = accounts.Where(a => !a.LocalOnly).Select(a => a.Id).ToArray();
        var query = mailQuery with { Text = search.Text ?? "", Sort = settings.Sort };
        if (folder == "__starred") query = query with { Filter = "flagged", AllFolders = true };
        // The limit grows with paging: page 0 asks for 500 rows, page 2 for 1500.
        var limit = (page + 1) * 500;
        // LoadRows runs off the UI thread with values copied into the loader here; every step
        // after the await runs back on the calling context.
        try { using var timing = DiagnosticLog.Measure("ui.load-message-list"); var loader = new MailListLoader { Owner = this, unifiedSpam = unifiedSpam, unified = unified, inboxAccounts = inboxAccounts, query = query, limit = limit, account = active, folder = folder! }; var result = await Task.Run(loader.LoadRows);
        // A stale or cancelled load returns here without changing anything.
        if (token != queryVersion || profileToken != profileGeneration || closing) return;
        loadedQueryVersion = token;
        var selected = (table.SelectedItem as MailRow)?.Id;
        // Checked messages that appear in the new result get their stored row replaced with the
        // fresh copy.
        foreach (var row in result.rows) if (checkedMessages.Contains(row.Id)) checkedRows[row.Id] = row;
        // The counts are compared sorted by key, so a different dictionary order alone does not
        // count as a change; the new template makes the folder list redraw with the new numbers.
        if (!folderCounts.OrderBy(p => p.Key).SequenceEqual(result.counts.OrderBy(p => p.Key))) { folderCounts = result.counts; folders.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MailFolder>(loader.CreateFolderRow); }
        var counts = folderCounts.GetValueOrDefault(folder); allCount.Text = counts.Total.ToString("N0", Localization.Culture); unreadCount.Text = counts.Unread.ToString("N0", Localization.Culture);
        // A full page (for example 500 rows at page 0) suggests more mail exists, so the "more"
        // control is shown.
        moreMail.IsVisible = result.rows.Count >= limit;
        // Do not replace an unchanged row collection. Reassigning ItemsSource resets
        // the DataGrid's virtualization state and requires a second scroll to reveal
        // emails that are already present in Avalonia's internal row model.
        if (rows.SequenceEqual(result.rows))
        {
            if (reader.Children.Count == 0 && table.SelectedItem is MailRow)
                await ShowSelected();
            return;
        }
        // The ids are captured before the collection changes, because replacing rows clears the
        // grid's own selection.
        var selection = table.SelectedItems.OfType<MailRow>().Select(r => r.Id).ToHashSet();
        // The flag stays set while rows and selection are rewritten, and the finally block clears
        // it even if a step throws.
        refreshingRows = true;
        try
        {
            // With identical ids in identical order, only changed items are swapped, which keeps
            // the grid's existing row objects.
            if (rows.Select(r => r.Id).SequenceEqual(result.rows.Select(r => r.Id)))
            {
                for (var i = 0; i < result.rows.Count; i++)
                    if (rows[i] != result.rows[i]) rows[i] = result.rows[i];
            }
            else rows.ReplaceAll(result.rows);
            table.SelectedItems.Clear();
            // The focused message is added first so that it stays the grid's selected item.
            foreach (var item in rows.Where(r => selection.Contains(r.Id)).OrderBy(r => r.Id != selected)) table.SelectedItems.Add(item);
            // Unless several rows were restored, keep the previously focused message if it
            // survived the refresh, else fall back to the first row.
            if (table.SelectedItems.Count <= 1) table.SelectedItem = rows.FirstOrDefault(r => r.Id == selected) ?? rows.FirstOrDefault();
        }
        finally { refreshingRows = false; }
        // The preview is redrawn only when the focused message changed or the reader is empty.
        if (table.SelectedItem is MailRow selectedRow && (selectedRow.Id != selected || reader.Children.Count == 0))
            await ShowSelected();
        // An empty result shows a placeholder chosen by sync state, search text and offline mode.
        if (rows.Count == 0)
        {
            ClearMessagePreview();
            reader.Children.Add(Ui.Text(syncCancel != null ? Localization.T("Checking your mailbox…") : string.IsNullOrWhiteSpace(query.Text) ? Localization.T("No messages in this folder.") : Localization.T("No downloaded messages match your search."), 18));
            reader.Children.Add(Ui.Text(settings.Offline ? Localization.T("You are offline. Downloaded messages remain available.") : Localization.T("New messages will appear here when they arrive."), 12, Ui.Muted));
        }
        } catch (Exception error) { DiagnosticLog.Event("ui.load-message-list.failed", exception: error); if (token == queryVersion)
            {
                // Errors from an outdated load are logged but not shown in the status bar.
                status.Text = Localization.Format("Could not read downloaded mail: {0}", error.Message);
            } }
    }
}
