/*
 * Two mailbox helpers on MainWindow. SpecialMoveOlder snapshots the selected rows, then inside
 * PriorityMailboxAction applies kind to each row through the store, collects the ids of actions
 * that are not yet complete and passes them to ApplyPriorityActions. NewFolderOlder sets the
 * dialog content to a button that creates the folder, adds it to the sidebar paths, saves
 * settings, refreshes and selects it.
 */
using Avalonia.Controls;
using Torterix.Core;

namespace Torterix.Desktop;

// Older bodies of SpecialMove and of NewFolder's create action (store.ApplyAction, store.CreateFolder,
// MailAccount.Folders, Selected and settings.SidebarFolderPaths, none of which exists); MainWindow.MessageCommands.cs
// runs MoveToKindWork and CreateHostFolder (moved from MainWindow.RulesAndReaderQa.older.cs) instead.
public sealed partial class MainWindow
{
    async Task SpecialMoveOlder(string kind)
    {
        // The selection is copied first, so later selection changes do not alter which rows are
        // moved; an empty selection does nothing.
        var captured = SelectedRows().ToList();
        if (captured.Count == 0) return;
        await PriorityMailboxAction(Localization.T("Moving emails"), async work =>
        {
            var ids = new HashSet<string>();
            foreach (var row in captured)
            {
                // StopRequested is checked before and after each store call, so a stop leaves the
                // remaining rows untouched; the ids gathered so far still reach
                // ApplyPriorityActions.
                if (work.StopRequested) break;
                if (Program.IsQa) await Task.Delay(10, work.Cancellation);
                var queued = store.ApplyAction(row.Id, kind, row.Path);
                // Actions already reported as "complete" need no follow-up and stay out of ids.
                if (queued.Status == "complete") continue;
                if (Program.IsQa) await Task.Delay(10, work.Cancellation);
                if (work.StopRequested) break;
                ids.Add(queued.Id);
            }
            await ApplyPriorityActions(work, ids);
            // After an archive that was not stopped, the selection moves to the active account's
            // archive folder, or to null if it has none.
            if (kind == "archive" && !work.StopRequested) Selected = Active?.Folders.FirstOrDefault(f => f.Kind == "archive");
        });
    }


    async Task NewFolderOlder(MailAccount account, Window dialog, TextBox name, TextBlock error)
    {
        dialog.Content = Ui.Column(name, error, Ui.Button(Localization.T("Create folder"), () =>
        {
            try
            {
                var folder = store.CreateFolder(account, name.Text ?? "");
                // The sidebar key is the account Id and the folder path joined by a colon. A throw
                // here or in CreateFolder is shown in error, and the dialog stays open.
                settings.SidebarFolderPaths.Add($"{account.Id}:{folder.Path}"); store.Settings = settings;
                RefreshFolders(); Selected = account.Folders.First(f => f.Path == folder.Path); dialog.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; }
        }, true));
    }
}
