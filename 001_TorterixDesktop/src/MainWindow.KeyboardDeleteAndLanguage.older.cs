/*
 * Runs a scripted keyboard-delete check on fictional accounts, routes the Delete key on mail lists
 * to the selection delete, tracks the running mail download so a delete can cancel it, and offers
 * a language picker with an optional restart. The check seeds accounts, folders and messages into
 * the store, then presses Delete on the table and the card list. Its replacement for
 * immediateMailActionsQa counts calls and waits on a TaskCompletionSource, so the check can
 * inspect the store halfway through a delete. The key handler and the check share deleteKeyHeld,
 * and the check clears it between scenarios. The outcome is written as a JSON report in the
 * profile folder, and the process exits with 0 or 1.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Net.Mail;
using System.Net.Http.Headers;
using MimeKit;
using Avalonia.VisualTree;
using System.Globalization;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
    internal async Task RunKeyboardDeleteQa() {
        var checks = new List<string>();
        // A failed check throws, so the outer catch writes the failure report. Passed descriptions
        // build up in checks, and that list goes into both reports.
        void Check(bool passed, string description) {
            if (!passed) throw new InvalidOperationException("Keyboard delete QA check failed: " + description);
            checks.Add(description);
        }
        // Polls the condition every 10 ms and throws a timeout after the given number of seconds,
        // 20 by default.
        async Task CompleteOperation(Func<bool> completed, string description, int seconds = 20) {
            var started = Stopwatch.StartNew();
            while (!completed()) {
                if (started.Elapsed > TimeSpan.FromSeconds(seconds)) throw new InvalidOperationException("QA timed out: " + description);
                await Task.Delay(10);
            }
        }
        try {
            // The same settings object is then given to store.Settings, and later steps change it
            // in place and assign it again.
            settings = new UserSettings { Offline = false, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutoMarkRead = false, AutomaticUpdates = false, Sound = false, Animations = false, SetupComplete = true };
            store.Settings = settings;
            // The network policy hands back a refusal message for any access the engine tries.
            engine.NetworkAccessPolicy = () => "External network forbidden in keyboard QA.";
            accounts = new() {
                new MailAccount { Id = "keyboard-google", Provider = "google", Email = "google@fixture.invalid", Name = "Fictional Gmail", Default = true },
                new MailAccount { Id = "keyboard-microsoft", Provider = "microsoft", Email = "microsoft@fixture.invalid", Name = "Fictional Microsoft" }
            };
            vault.Save(accounts);
            // Each account gets an Inbox and a Trash folder, because the Trash counts are asserted
            // after the acknowledged delete.
            foreach (var account in accounts) store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, "INBOX", "Inbox", "inbox"), new MailFolder(account.Id, "Trash", "Trash", "trash") });
            // Three Gmail messages and one Microsoft message, so the combined view must show four
            // rows.
            var one = SaveMail(accounts[0], "11");
            var two = SaveMail(accounts[0], "12");
            var keep = SaveMail(accounts[0], "13");
            var work = SaveMail(accounts[1], "21");
            QaReload();
            accountPicker.SelectedItem = allAccountsChoice;
            await CompleteOperation(() => rows.Count == 4, "Combined message list loads all four fictional emails");
            var calls = 0;
            var selectedIds = new List<string>();
            // RunContinuationsAsynchronously keeps SetResult from running the waiting delete
            // inline on the check's own path.
            var acknowledgement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stands in for the provider call: it counts calls, records the ids it was given, and
            // blocks until acknowledgement is set.
            immediateMailActionsQa = async ids => { calls++; selectedIds = ids.ToList(); await acknowledgement.Task; };
            await operation.WaitAsync();
            var download = new CancellationTokenSource();
            try {
            activeMailDownload = download;
            // This task finishes only when the download token is cancelled, so reading.IsCompleted
            // shows that Delete cancelled activeMailDownload.
            var reading = Task.Run(() => Task.Delay(Timeout.Infinite, download.Token));
            table.SelectedItems.Clear();
            // The selection spans both accounts, with two Gmail ids and one Microsoft id.
            foreach (var id in new[] { one, two, work }) table.SelectedItems.Add(rows.Single(r => r.Id == id));
            table.Focus();
            var pressed = SendDeleteKey(table, KeyModifiers.None);
            await CompleteOperation(() => calls == 1, "Keyboard Delete obtains the command lane while a download is in progress");
            Check(pressed.Handled && download.IsCancellationRequested && reading.IsCompleted, "Delete handles the key and cancels only the synthetic read operation before applying server changes");
            Check(selectedIds.ToHashSet().SetEquals(new[] { one, two, work }), "Keyboard Delete captures every selected message and its owning account across mailboxes");
            // Four more presses arrive while deleteKeyHeld is still set and the acknowledgement is
            // pending. Calls must stay at 1, with exactly three queued actions.
            for (var repeat = 0; repeat < 4; repeat++) SendDeleteKey(table, KeyModifiers.None);
            Check(calls == 1 && store.Actions.Count == 3, "Held-key repeats and repeated clicks do not submit duplicate deletion batches");
            Check(store.Row(one) is not null && store.Row(work) is not null, "Selected emails stay cached until the server acknowledgement");
            await NativeQa.Capture(this, profile, "keyboard-delete-applying", 1);
            acknowledgement.SetResult();
            await CompleteOperation(() => operation.IsIdle, "The message list refreshes immediately after acknowledged deletion");
            // Worked result: keep stays in the Gmail inbox and one is gone, the Gmail Trash holds
            // 2 rows and the Microsoft Trash holds 1.
            Check(store.Row(keep) is not null && store.Row(one) is null && store.Rows(accounts[0].Id, "Trash", "", 0, 500).Count == 2 && store.Rows(accounts[1].Id, "Trash", "", 0, 500).Count == 1, "Only selected emails leave Inbox and remain readable in their own Trash folders");
            // No key release is sent, so deleteKeyHeld is still true and this press is swallowed
            // by the handler.
            SendDeleteKey(table, KeyModifiers.None);
            Check(calls == 1, "A held Delete key cannot consume the next email after the list refreshes");
            // Cleared by hand because each scripted press leaves the flag set, which the previous
            // check relies on.
            deleteKeyHeld = false;
            activeMailDownload = null;
            search.Focus();
            // The handler ignores events whose source is a TextBox or sits inside one.
            SendDeleteKey(search, KeyModifiers.None);
            Check(calls == 1 && store.Row(keep) is not null, "Delete in the search text field never deletes a message");
            table.Focus();
            // Ctrl+Delete fails the KeyModifiers.None test in the handler.
            SendDeleteKey(table, KeyModifiers.Control);
            Check(calls == 1, "Modified text-deletion shortcuts do not trigger mailbox Delete");
            deleteKeyHeld = false;
            settings.Offline = true;
            store.Settings = settings;
            accountPicker.SelectedItem = accounts[0];
            await CompleteOperation(() => rows.Count == 1, "The single Gmail mailbox is available for offline testing");
            table.SelectedItem = rows.Single();
            table.Focus();
            SendDeleteKey(table, KeyModifiers.None);
            await CompleteOperation(() => operation.IsIdle, "Offline Delete finishes queuing without waiting on a provider");
            // Offline, the delete must show up as a queued "delete" action for keep with a folder
            // set, and the row must stay in the store.
            Check(calls == 1 && store.Actions.Any(a => a.Type == "delete" && a.Mail == keep && !string.IsNullOrEmpty(a.Folder)) && store.Row(keep) is not null, "Offline Delete remains visibly queued and never claims a server acknowledgement");
            deleteKeyHeld = false;
            // Actions are cleared so the local-only scenario can assert that nothing was queued.
            store.Actions = new();
            var local = new MailAccount { Id = "keyboard-local", Email = "local@fixture.invalid", Name = "Local letters", LocalOnly = true };
            accounts.Add(local);
            vault.Save(accounts);
            store.SaveFolders(local.Id, new[] { new MailFolder(local.Id, "INBOX", "Inbox", "inbox") });
            var localId = SaveMail(local, "1");
            QaReload();
            accountPicker.SelectedItem = accounts.Single(a => a.LocalOnly);
            await CompleteOperation(() => rows.Count == 1, "Local-only mailbox loads its fictional letter");
            table.SelectedItem = rows.Single();
            table.Focus();
            SendDeleteKey(table, KeyModifiers.None);
            // Waits until the durable message file is gone. The next check then reads the message
            // back through store.Message to confirm it survived.
            await CompleteOperation(() => !File.Exists(Path.Combine(store.Durable, "message-" + localId)), "Local Delete moves the message to recoverable Local Trash");
            Check(calls == 1 && store.Message(localId).TextBody.Contains("synthetic") && store.Actions.Count == 0, "Local Delete preserves complete mail and submits no provider command");
            deleteKeyHeld = false;
            settings.Offline = false;
            settings.Layout = "modern";
            store.Settings = settings;
            SaveMail(accounts[0], "31");
            SaveMail(accounts[0], "32");
            QaReload();
            accountPicker.SelectedItem = accounts[0];
            await CompleteOperation(() => rows.Count == 2, "Modern layout loads the remaining Gmail messages");
            cardList.SelectedItems.Clear();
            // Selects every Google row in the card list.
            foreach (var row in rows.Where(r => r.Provider == "google")) cardList.SelectedItems.Add(row);
            cardList.Focus();
            SendDeleteKey(cardList, KeyModifiers.None);
            await CompleteOperation(() => selectedIds.Count == 2 && store.Row(keep) is not null, "Modern card-list Delete handles multiple selected emails");
            Check(selectedIds.Count == 2 && store.Row(keep) is not null, "Modern layout preserves its unselected email");
            deleteKeyHeld = false;
            // The progress popup is closed before OwnedWindows is counted, so only unexpected
            // windows remain.
            mailboxWork?.Close();
            Check(OwnedWindows.Count == 0, "Keyboard deletion opens only the intended progress popup, without unrelated dialogs or a runtime-install window");
            File.WriteAllText(Path.Combine(profile, "keyboard-delete-ui-report.json"), Json.Write(new { ok = true, checks, fictionalData = true, network = false, requests = false, dialogs = false }));
            Environment.Exit(0);
            } finally {
                download.Dispose();
            }
        } catch (Exception ex) {
            // The failure report keeps the checks that passed before the exception, plus its full
            // text.
            File.WriteAllText(Path.Combine(profile, "keyboard-delete-ui-report.json"), Json.Write(new { ok = false, checks, error = ex.ToString(), fictionalData = true, network = false }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// Tunnel routing lets the list see Delete before a focused child handles it.
    /// </summary>
    void ConnectMailDeleteKey(Control list) {
        list.AddHandler(KeyDownEvent, (_, e) => {
            // Any other key, any modifier, or a selected local mailbox leaves the event untouched.
            if (e.Key != Key.Delete || e.KeyModifiers != KeyModifiers.None || LocalMailboxSelected) return;
            if (e.Source is Control sourceControl && (sourceControl is TextBox || sourceControl.FindAncestorOfType<TextBox>() is not null)) return;
            // Handled is set before the held test, so auto-repeat presses are consumed as well as
            // ignored.
            e.Handled = true;
            if (deleteKeyHeld) return;
            deleteKeyHeld = true;
            // Fire-and-forget: the delete runs on its own while the handler returns at once.
            _ = DeleteSelected();
        }, RoutingStrategies.Tunnel);
    }
    async Task<SyncProgress> DownloadMail(MailAccount account, IProgress<SyncProgress> progress, CancellationToken ct, bool inboxOnly, bool force) {
        // The linked source stops the sync both when the caller's token is cancelled and when
        // something cancels activeMailDownload directly.
        using var download = CancellationTokenSource.CreateLinkedTokenSource(ct);
        activeMailDownload = download;
        // The field is cleared only if it still points at this source, so a newer download's
        // registration is not wiped.
        try { return await Task.Run(() => engine.Sync(account, progress, download.Token, inboxOnly, force), download.Token); } finally { if (activeMailDownload == download) activeMailDownload = null; }
    }
    ComboBox LanguagePicker() {
        var picker = new ComboBox { ItemsSource = Localization.Languages };
        // Falls back to the first language when the saved code matches none.
        picker.SelectedItem = Localization.Languages.FirstOrDefault(l => l.Code == settings.Language) ?? Localization.Languages[0];
        picker.MinWidth = 240; picker.HorizontalAlignment = HorizontalAlignment.Left;
        return picker;
    }
    async Task LanguageDialog() {
        var dialog = Dialog(Localization.T("Language"), 560, 360, true); var choice = LanguagePicker();
        void Save() {
            // No choice, or the same language as before, closes the dialog without saving or
            // offering a restart.
            var chosen = choice.SelectedItem as AppLanguage; if (chosen is null || chosen.Code == settings.Language) { dialog.Close(); return; }
            settings.Language = chosen.Code; store.Settings = settings; dialog.Close();
            // Not awaited, so Save returns and the language dialog finishes closing before the
            // restart offer opens.
            _ = OfferLanguageRestart();
        }
        var hint = Ui.Text(Localization.T("Choose the language for menus, settings and buttons. Your emails and personal folder names stay unchanged."), 14, Ui.Muted);
        hint.TextWrapping = TextWrapping.Wrap;
        dialog.Content = Ui.Column(Ui.Text(Localization.T("Make yourself at home."), size: 25), hint, choice, Ui.Button(Localization.T("Save language"), Save, true));
        await dialog.ShowDialog(this);
    }
    async Task OfferLanguageRestart() {
        var dialog = Dialog(Localization.T("Restart to change language"), 550, 290, true);
        var message = Ui.Text(Localization.T("Your language is saved. Restart TORTERIX to apply it. Open drafts will be saved before restarting."), 14, Ui.Muted);
        message.TextWrapping = TextWrapping.Wrap;
        var error = Ui.Text("", 12, Ui.Coral);
        error.TextWrapping = TextWrapping.Wrap;
        var actions = new WrapPanel{Children={
            Ui.Button(Localization.T("Later"), () => dialog.Close()),
            Ui.Button(Localization.T("Save drafts & restart"), async () => {
                try {
                    // ProcessPath can be null. The thrown message is localized and shown in the
                    // error text by the catch below.
                    var executable = Environment.ProcessPath ?? throw new InvalidOperationException(Localization.T("Please close and reopen TORTERIX to apply your language."));
                    // The new instance is started first and is given this process id and the
                    // profile. Only then does this window close through CloseSafely.
                    Process.Start(new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,ArgumentList={"--restart-after",Environment.ProcessId.ToString(CultureInfo.InvariantCulture),"--profile",profile}});
                    dialog.Close(); await CloseSafely();
                } catch (Exception ex) { error.Text=Friendly(ex); }
            }, true)}
        };
        dialog.Content = Ui.Column(message, error, actions);
        await dialog.ShowDialog(this);
    }
}
