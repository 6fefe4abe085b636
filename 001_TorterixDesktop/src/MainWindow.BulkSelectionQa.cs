using System.Net.NetworkInformation;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit;
using Microsoft.Data.Sqlite;
using MimeKit;
using SkiaSharp;
using Border = Avalonia.Controls.Border;
using Button = Avalonia.Controls.Button;
using MailFolder = Torterix.Core.MailFolder;
using MailStore = Torterix.Core.MailStore;
using CheckBox = Avalonia.Controls.CheckBox;
using ComboBox = Avalonia.Controls.ComboBox;
using Control = Avalonia.Controls.Control;
using DockPanel = Avalonia.Controls.DockPanel;
using Grid = Avalonia.Controls.Grid;
using GridLength = Avalonia.Controls.GridLength;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Image = Avalonia.Controls.Image;
using MenuItem = Avalonia.Controls.MenuItem;
using Panel = Avalonia.Controls.Panel;
using RadioButton = Avalonia.Controls.RadioButton;
using ScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility;
using TextBlock = Avalonia.Controls.TextBlock;
using TextBox = Avalonia.Controls.TextBox;
using TextWrapping = Avalonia.Media.TextWrapping;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Self-test for bulk selection, run with no mail server. Each step depends on the state left
    /// by the steps before it, so the order cannot change. The first failed check ends the run, and
    /// every path writes the report and then exits the process.
    /// </summary>
    private async Task RunBulkSelectionQa()
    {
        var checks = new List<string>();
        var networkAttempts = 0;

        // Records the check before throwing, so the report lists the failing check as its last
        // entry.
        void Expect(bool condition, string label)
        {
            checks.Add((condition ? "PASS " : "FAIL ") + label);
            if (!condition)
                throw new InvalidOperationException(label);
        }

        // Polls every 50 ms, up to 20 seconds, for UI state that settles after async loads. It
        // then checks once more through Expect, so a timeout is reported as a failed check under
        // the same label.
        async Task WaitAsync(Func<bool> condition, string label)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < until)
                await Task.Delay(50);
            Expect(condition(), label);
        }

        try
        {
            settings = new UserSettings
            {
                Offline = true,
                AutoCheck = false,
                CheckOnStartup = false,
                LiveListening = false,
                AutomaticUpdates = false,
                AutoMarkRead = false,
                Sound = false,
                SetupComplete = true
            };
            store.Settings = settings;
            // Every network request is counted and refused. The networkAttempts == 0 checks
            // further down rely on this counter.
            engine.NetworkAccessPolicy = () => { networkAttempts++; return "Bulk selection QA is local-only."; };
            var account = new MailAccount { Id = "bulk-fixture", Name = "Fixture", Email = "bulk@example.invalid", Provider = "imap", Default = true };
            accounts = [account];
            vault.Save(accounts);
            store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, "INBOX", "Inbox", "inbox"), new MailFolder(account.Id, "Archive", "Archive", "archive"), new MailFolder(account.Id, "Trash", "Trash", "trash"), new MailFolder(account.Id, "Notification", "Notification", "folder") });
            using var message = new MimeMessage { Subject = "Fictional bulk selection", Date = DateTimeOffset.UtcNow, Body = new TextPart("plain") { Text = "Synthetic messages only." } };
            message.From.Add(MailboxAddress.Parse("sender@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            var raw = stream.ToArray();
            // The store holds 705 copies of one message under UIDs 1 to 705. That is more than the
            // 500 rows the list first shows, so select-all has to reach rows that were never
            // displayed.
            var batch = Enumerable.Range(1, 705).Select(uid => new MailStore.Download((uint)uid, message, raw, false, false)).ToArray();
            store.SaveBatch(account, "INBOX", "1", batch);
            // A message in Archive at UID 900 must stay untouched by every Inbox bulk action.
            var other = store.SaveMessage(account, "Archive", 900, "1", message, raw, false, false);
            ShowWorkspace();

            // Only 500 of the 705 rows are shown, so the select-all checks below prove that
            // selection goes beyond the loaded page.
            await WaitAsync(() => table.ItemsSource is System.Collections.ICollection { Count: 500 }, "The list initially loads 500 of 705 messages");
            await QaNotificationListAnchorAsync(account, WaitAsync, Expect);
            ((CheckBox)table.Columns[0].Header!).IsChecked = true;
            await WaitAsync(() => checkedMessages.Count == 705, "The header selects all 705 downloaded messages, including those beyond the first page");
            Expect(SelectedRows().Count() == 705 && allMatchingSelected && status.Text.Contains("705"), "Bulk actions see the full selection and its size is visible");
            Expect(table.GetVisualDescendants().OfType<CheckBox>().Where(c => AutomationProperties.GetAutomationId(c) == "MailRowSelection").Any(c => c.IsChecked == true), "The visible checkboxes reflect the selected snapshot");
            var menu = table.ContextMenu!;
            var items = menu.Items.OfType<MenuItem>().Select(m => m.Header?.ToString()).ToList();
            Expect(items.Contains(Localization.T("Mark as read")) && items.Contains(Localization.T("Mark as unread")), "The context menu has separate read and unread commands");
            await NativeQa.Capture(this, profile, "bulk-select-all", 1.0);
            await ReadSelected(true);
            // The action count must equal the selection size exactly. A duplicate entry or a
            // missed message makes the count differ from 705.
            await WaitAsync(() => store.Actions.Count(a => a.Action == "read" && a.Status == "queued" && a.Value) == 705, "Mark read queues every selected message while offline");
            Expect(store.Query(account.Id, "INBOX", new MailQuery(), 0, 1000).All(r => r.Read) && store.Row(other)?.Read == false && checkedMessages.Count == 0, "Mark read updates only the selected Inbox messages and clears their selection");
            Expect(store.Actions.All(a => a.Status == "queued") && networkAttempts == 0, "Offline marking never claims a server confirmation");

            // The action queue is reset here so the next counts only cover the next operation.
            store.Actions = new List<PendingAction>();
            ((CheckBox)table.Columns[0].Header!).IsChecked = true;
            await WaitAsync(() => checkedMessages.Count == 705, "All messages can be selected again");
            await ReadSelected(false);
            await WaitAsync(() => store.Actions.Count(a => a.Action == "read" && a.Status == "queued" && !a.Value) == 705, "Mark unread queues all 705 messages");
            Expect(store.Query(account.Id, "INBOX", new MailQuery(), 0, 1000).All(r => !r.Read) && store.Row(other) is { Read: false }, "Mark unread applies to the same selected messages");

            store.Actions = new List<PendingAction>();
            ((CheckBox)table.Columns[0].Header!).IsChecked = true;
            await WaitAsync(() => checkedMessages.Count == 705, "The full view can be selected for deletion");
            // This message arrives after the selection was taken. The delete must follow that
            // snapshot and leave the new message alone.
            var late = store.SaveMessage(account, "INBOX", 999, "1", message, raw, false, false);
            await DeleteSelected();
            await WaitAsync(() => store.Actions.Count(a => a.Action == "move" && a.Status == "queued" && a.Destination == "Trash") == 705, "Delete queues exactly the 705 selected messages");
            // The message ID's last ':'-separated segment is unescaped and compared with the UID.
            // Neither 999 (the late arrival) nor 900 (Archive) may show up in the queued deletion.
            Expect(store.Actions.All(a => Uri.UnescapeDataString(a.MessageId.Split(':')[^1]) is not ("999" or "900")) && store.Row(late) is not null && store.Row(other) is not null, "A later arrival and another folder are excluded from the deletion snapshot");
            Expect(networkAttempts == 0, "No external mail service or owner profile was used");

            store.Actions = new List<PendingAction>();
            ClearCheckedSelection();
            ReloadRows();
            await WaitAsync(() => table.GetVisualDescendants().OfType<CheckBox>().Any(c => AutomationProperties.GetAutomationId(c) == "MailRowSelection"), "The first page is visible for individual selection");
            var visibleChecks = table.GetVisualDescendants().OfType<CheckBox>().Where(c => AutomationProperties.GetAutomationId(c) == "MailRowSelection" && c.Tag is MailRow).Take(2).ToList();
            Expect(visibleChecks.Count == 2, "Individual message checkboxes are available");
            visibleChecks[0].IsChecked = true;
            visibleChecks[1].IsChecked = true;
            var chosen = visibleChecks.Select(c => ((MailRow)c.Tag!).Id).ToHashSet();
            Expect(SelectedRows().Select(row => row.Id).ToHashSet().SetEquals(chosen), "Individually checked messages remain the action selection");
            var ctrlA = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.A, KeyModifiers = KeyModifiers.Control };
            table.RaiseEvent(ctrlA);
            // The expected count comes from the store, not from a constant, because the delete
            // step above changed which rows the Inbox still holds.
            await WaitAsync(() => checkedMessages.Count == store.Query(account.Id, "INBOX", new MailQuery(), 0, 10000).Count(), "Ctrl+A selects every downloaded message in the current view");
            Expect(ctrlA.Handled, "Ctrl+A is handled by the message list");

            // The late message is flagged as read so the unread filter excludes it. That gives the
            // check below a row that must stay unselected.
            store.Flags(late, true, false);
            filterButtons["unread"].RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await WaitAsync(() => checkedMessages.Count == 0, "Changing the filter clears the previous selection");
            ((CheckBox)table.Columns[0].Header!).IsChecked = true;
            await WaitAsync(() => checkedMessages.Count == store.Query(account.Id, "INBOX", new MailQuery { Filter = "unread" }, 0, 10000).Count(), "Select all respects the active unread filter");
            Expect(!checkedMessages.Contains(late), "Messages excluded by the filter are not selected");
            folders.SelectedItem = ((IEnumerable<MailFolder>)folders.ItemsSource!).First(f => f.Path == "Archive");
            await WaitAsync(() => checkedMessages.Count == 0, "Changing folders clears checked selection");

            var second = new MailAccount { Id = "bulk-second", Name = "Other fixture", Email = "other@example.invalid", Provider = "imap" };
            accounts.Add(second);
            vault.Save(accounts);
            store.SaveFolders(second.Id, new[] { new MailFolder(second.Id, "INBOX", "Inbox", "inbox") });
            store.SaveBatch(second, "INBOX", "1", Enumerable.Range(1, 3).Select(uid => new MailStore.Download((uint)uid, message, raw, false, false)).ToArray());
            settings.Layout = "modern";
            store.Settings = settings;
            ShowWorkspace();
            accountPicker.SelectedItem = allAccountsChoice;
            // There are at least 6 checkboxes because the combined inbox shows rows of both
            // accounts: the offline delete only queued its Trash actions, so the first account's
            // Inbox still holds 706 messages beside the second account's 3.
            await WaitAsync(() => cardList.GetVisualDescendants().OfType<CheckBox>().Count(c => AutomationProperties.GetAutomationId(c) == "MailRowSelection") >= 6, "The modern combined inbox loads both fictional accounts");
            var modernCtrlA = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.A, KeyModifiers = KeyModifiers.Control };
            cardList.RaiseEvent(modernCtrlA);
            await WaitAsync(() => checkedMessages.Count == 709, "Ctrl+A selects all messages across both accounts in the modern layout");
            Expect(SelectedRows().Select(r => r.AccountId).Distinct().Count() == 2 && modernCtrlA.Handled, "Modern bulk selection preserves each message's owning account");
            await ReadSelected(true);
            // The total of 709 is one read action for each message that Ctrl+A selected: 706 in
            // the first account's Inbox and 3 in the second's.
            Expect(store.Actions.Count(a => a.Action == "read" && a.Value) == 709 && store.Actions.Select(a => a.AccountId).Distinct().Count() == 2, "Bulk read queues messages for both correct accounts");

            // This separate store in its own directory keeps the trigger away from the main
            // fixture's database.
            var atomicStore = new MailStore(Path.Combine(profile, "atomic"));
            atomicStore.SaveBatch(account, "INBOX", "1", new[] { new MailStore.Download(1, message, raw, false, false), new MailStore.Download(2, message, raw, false, false) });
            var atomicOne = MailStore.Identity(account.Id, "INBOX", "1", 1);
            var atomicTwo = MailStore.Identity(account.Id, "INBOX", "1", 2);
            // The trigger aborts any update of seen on UID 2. The bulk read then fails after UID 1
            // may already be marked, which tests that the whole operation rolls back.
            using (var atomicDb = MailDatabase.Open(atomicStore.FilePath))
            using (var trigger = atomicDb.CreateCommand()) { trigger.CommandText = "CREATE TRIGGER reject_second_read BEFORE UPDATE OF seen ON native_messages WHEN OLD.uid=2 BEGIN SELECT RAISE(ABORT,'fixture rollback'); END"; trigger.ExecuteNonQuery(); }
            try
            {
                // Reaching the next line means the abort did not happen, so this throw fails the
                // test through the outer catch.
                atomicStore.QueueReadActionsAndMark([new PendingAction("atomic-one", account.Id, atomicOne, "read", null, true, DateTimeOffset.UtcNow, "queued")], [atomicOne, atomicTwo], true);
                throw new Exception("Expected the fixture to abort.");
            }
            catch (SqliteException)
            {
                // The fixture's trigger must abort the whole bulk operation.
            }
            // The rollback must undo both rows' read flags and the queued server action together.
            Expect(!atomicStore.Row(atomicOne)!.Read && !atomicStore.Row(atomicTwo)!.Read && atomicStore.Actions.Count == 0, "A failed bulk read rolls back both local flags and its server queue");

            // The mailbox worker is closed before the process exits.
            mailboxWork?.Close();
            File.WriteAllText(Path.Combine(profile, "bulk-selection-report.json"), Json.Write(new { success = true, checks, offlineOnly = false, networkAttempts, ownerDataImported = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(profile, "bulk-selection-report.json"), Json.Write(new { success = false, checks, error = ex.ToString(), offlineOnly = false, networkAttempts, ownerDataImported = false }));
            Environment.Exit(1);
        }
    }
}
