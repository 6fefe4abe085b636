/*
 * Builds the message-rule editor dialog, the rules and blocked-senders screens, and the message
 * reader, all drawing on the window's shared `store`, `screen` and `refreshAll`. The rules and
 * blocked-sender screens never edit a stored list in place. They assign a whole new list back to
 * the store and then rebuild the view. The reader tracks the open row in `currentRow` so that a
 * slow message load cannot overwrite a newer selection. Two nested helper classes let QA runs seed
 * fixture messages, poll window state and record the name of each passed check in a shared list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Lc = Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passing null creates a rule with a new 32-digit hex Guid that starts enabled. Passing a rule
    /// keeps its Id and Enabled flag and replaces it in the stored list.
    /// </summary>
    async Task OpenRule(MailRule? existing)
    {
        var editor = Dialog(Lc.T("Message rule"), 510, 540);
        var name = Ui.Input(Lc.T("Rule name"), existing?.Name ?? "");
        var field = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "sender", "subject", "body" }, SelectedItem = existing?.Field ?? "subject" };
        var contains = Ui.Input(Lc.T("Contains"), existing?.Contains ?? "");
        var action = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "move", "archive", "junk", "trash", "read", "flag" }, SelectedItem = existing?.Action ?? "move" };
        // Destinations are the active account's folders except those of kind "local", and the list
        // is empty when no account is active. SelectedIndex 0 preselects the first folder.
        var destination = new ComboBox { ItemsSource = Active is { } a ? store.Folders(a.Id).Where(f => f.Kind != "local").ToList() : new(), SelectedIndex = 0 };
        // The existing destination is matched by Path. If no folder matches, the selection becomes
        // null, and a move rule then cannot be saved until a folder is picked.
        if (existing != null) destination.SelectedItem = (destination.ItemsSource as IEnumerable<MailFolder>)?.FirstOrDefault(f => f.Path == existing.Destination);
        // The first entry is a placeholder account with an empty Id that stands for all mailboxes.
        // Local-only accounts are left out.
        var scope = new ComboBox { ItemsSource = new[] { new MailAccount { Id = "", Email = Lc.T("All mailboxes") } }.Concat(accounts.Where(a => !a.LocalOnly)).ToList() };
        // A new rule has a null existing, which falls back to "" and selects the placeholder.
        scope.SelectedItem = (scope.ItemsSource as IEnumerable<MailAccount>)?.FirstOrDefault(a => a.Id == (existing?.AccountId ?? ""));
        var error = Ui.Text("", 12, Ui.Coral);
        editor.Content = new ScrollViewer { Content = Ui.Column(name, Ui.Text(Lc.T("Match field")), field, contains, Ui.Text(Lc.T("Action")), action, destination, Ui.Text(Lc.T("For account")), scope, error, Ui.Button(Lc.T("Save rule"), () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(contains.Text)) { error.Text = Lc.T("Give the rule a name and a non-empty matching phrase."); return; }
            if (action.SelectedItem as string == "move" && destination.SelectedItem == null) { error.Text = Lc.T("Choose a destination folder."); return; }
            // A new rule has a null `existing?.Id`, so only rules with a null Id are removed. An
            // edited rule is removed and re-added, so it moves to the end of the list.
            var rules = store.Rules; rules.RemoveAll(r => r.Id == existing?.Id);
            // A destination path is stored whenever a folder is selected, even for actions other
            // than move. Null selections fall back to "subject" and "read".
            rules.Add(new MailRule(existing?.Id ?? Guid.NewGuid().ToString("N"), name.Text, field.SelectedItem as string ?? "subject", contains.Text, action.SelectedItem as string ?? "read", (destination.SelectedItem as MailFolder)?.Path ?? "", existing?.Enabled ?? true) { AccountId = (scope.SelectedItem as MailAccount)?.Id ?? "" });
            store.Rules = rules; editor.Close(); refreshAll();
        }, true)) };
        await editor.ShowDialog(dialog);
    }

    void Rules()
    {
        var box = Ui.Column();
        if (store.Rules.Count == 0) box.Children.Add(Ui.Text(Lc.T("No rules yet. Create one for newsletters, receipts or alerts."), 14, Ui.Quiet));
        foreach (var rule in store.Rules)
        {
            var check = new CheckBox { IsChecked = rule.Enabled };
            // The toggle rewrites only the matching rule through a record `with` copy and does not
            // call refreshAll, so the screen is not rebuilt.
            check.IsCheckedChanged += (_, _) => { store.Rules = store.Rules.Select(r => r.Id == rule.Id ? r with { Enabled = check.IsChecked.GetValueOrDefault() } : r).ToList(); };
            // Edit looks the rule up again by Id so that toggles made after this screen was built
            // are included. It falls back to the captured copy if the rule is gone.
            var actions = Ui.Row(true, check, Ui.Button(Lc.T("Edit"), () => _ = OpenRule(store.Rules.FirstOrDefault(r => r.Id == rule.Id) ?? rule)), Ui.Button(Lc.T("Delete"), () => { store.Rules = store.Rules.Where(r => r.Id != rule.Id).ToList(); refreshAll(); }));
            Grid.SetColumn(actions, 1);
            // The summary reads field — phrase → target, where the target is the destination path
            // for move rules and the localized action name otherwise.
            box.Children.Add(Card(new Grid { ColumnDefinitions = new("*,Auto"), Children = { new StackPanel { Children = { Ui.Text(rule.Name), Ui.Text($"{Lc.T(rule.Field)} — {Lc.T(rule.Contains)} → {(rule.Action == "move" ? rule.Destination : Lc.T(rule.Action))}", 12, Ui.Quiet), Ui.Text(RuleScopeText(rule), 12, Ui.Quiet) } }, actions } }));
        }
        screen.Content = Shell(Lc.T("Rules"), Ui.Button(Lc.T("New rule"), () => _ = OpenRule(null), true), box);
    }

    /// <summary>
    /// Blocked senders are plain strings, and removing one filters out every equal entry.
    /// </summary>
    void Blocked()
    {
        var box = Ui.Column();
        if (!store.Blocked.Any()) box.Children.Add(Ui.Text(Lc.T("No blocked senders."), 14, Ui.Quiet));
        foreach (var sender in store.Blocked) box.Children.Add(Card(Ui.Row(true, Ui.Text(sender), Ui.Button(Lc.T("Remove"), () => { store.Blocked = store.Blocked.Where(s => s != sender).ToList(); refreshAll(); }))));
        screen.Content = Shell(Lc.T("Blocked senders"), Ui.Button(Lc.T("Back"), () => Mail()), box);
    }

    /// <summary>
    /// `currentRow` is set before the await so that a later call can detect that this load has gone
    /// stale.
    /// </summary>
    async void Reader(MailRow row)
    {
        currentRow = row;
        htmlView?.Dispose(); htmlView = null;
        // The local row is replaced with a copy marked read, so the controls built below see the
        // updated state.
        if (!row.Read) { store.SetRead(row.Id, true); row = row with { Read = true }; currentRow = row; }
        var message = await Task.Run(() => store.Message(row.Id));
        // If another message was opened while this one loaded, the result is dropped.
        if (currentRow?.Id != row.Id) return;
        readerMessage = message;
        var bodyHost = new Border();

        void UseText()
        {
            htmlView?.Dispose();
            htmlView = null;
            bodyHost.Child = SelectableMailText(MessageExport.Text(message));
            bodyHost.Child.Focus();
        }
        void UseHtml()
        {
            htmlView?.Dispose();
            htmlView = null;
            // A message without an HTML body is shown as text.
            if (message.HtmlBody is null) { UseText(); return; }
            try
            {
                // The offline check is passed as a delegate, so it is read when the view asks for
                // it rather than fixed now. Automatic images are also turned off for rows in
                // "__ai_spam".
                htmlView = new NativeHtmlView(message, new MailImageCache(profile, null), () => !settings.Offline, settings.AutomaticImages && row.Folder != "__ai_spam", null);
                bodyHost.Child = htmlView;
            }
            catch { UseText(); }
        }
        UseHtml();
        void Reply(bool all) => Compose(true, false, row, all, null, null, null, null);
        // The "Not spam" button appears only for rows in "__ai_spam". Other rows get a hidden
        // ToggleButton in its place.
        screen.Content = Shell(Lc.T("Message"), null, Card(new StackPanel { Spacing = 12,
            Children =
            {
                Ui.Text(message.Subject ?? Lc.T("(no subject)"), 22, null, FontWeight.SemiBold),
                Ui.Text($"{message.From}\n{Lc.T("To")}: {message.To}\n{message.Date}", 13, Ui.Quiet),
                ListPriorityExplanation(row),
                readerNotices, bodyHost,
                new WrapPanel { Children = { Ui.Button(Lc.T("Reply"), () => Reply(false)), Ui.Button(Lc.T("Reply all"), () => Reply(true)), Ui.Button(Lc.T("Forward"), () => Compose(false, true)), row is { Folder: "__ai_spam" } ? Ui.Button(Lc.T("Not spam"), () => RestoreAiSpamSelected(row), ghost: false) : new ToggleButton { IsVisible = false }, Ui.Button(Lc.T("Back to mail"), () => Mail(), true) } }
            } }));
    }

    /// <summary>
    /// Reader QA helpers that read the window's private state. Each passed check is appended to
    /// `checks`, and a failed check throws with the step's name.
    /// </summary>
    sealed class ReaderQaSteps
    {
        readonly MainWindow owner;
        readonly List<string> checks;

        public ReaderQaSteps(MainWindow owner, List<string> checks)
        {
            this.owner = owner;
            this.checks = checks;
        }

        internal void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitFor(Func<bool> pass, string name)
        {
            // Polls up to 100 times at 40 ms, about 4 seconds in total, then checks once more.
            for (var i = 0; i < 100 && !pass(); i++) await Task.Delay(40);
            Check(pass(), name);
        }

        internal string SaveReaderMessage(MailAccount account, uint uid, string body)
        {
            // Registers a single INBOX folder of kind "inbox" before saving, so the saved message
            // has a folder to belong to.
            owner.store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0L)]);
            using var message = new MimeMessage { Subject = "Selectable mail · café ไทย", Date = DateTimeOffset.Now, MessageId = $"reader-{account.Id}-{uid}@example.invalid" };
            message.From.Add(new MailboxAddress("Taylor", "taylor@example.invalid"));
            message.To.Add(MailboxAddress.Parse(account.Email));
            message.Body = new TextPart("html") { Text = body };
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // The message is stored with validity "1", and the method returns whatever SaveMessage
            // returns for it.
            return owner.store.SaveMessage(account, "INBOX", uid, "1", message, stream.ToArray(), false, false);
        }

        internal bool TwoRowsListed() => owner.rows.Count == 2;

        /// <summary>
        /// Passes only when the HTML view exists and holds exactly three SelectableTextBlock
        /// descendants.
        /// </summary>
        internal bool HtmlTextSelectable() => owner.htmlView != null && owner.htmlView.GetVisualDescendants().OfType<SelectableTextBlock>().Count() == 3;

        internal bool HtmlViewShown() => owner.htmlView != null;

        internal bool LearningNoticeShown() => owner.aiLearningNotice != null;

        internal bool NoRowsListed() => owner.rows.Count == 0;

        /// <summary>
        /// Makes the same count test as TwoRowsListed, named for the step after rows are restored.
        /// </summary>
        internal bool TwoRowsRestored() => owner.rows.Count == 2;
    }

    /// <summary>
    /// Cleanup QA helpers. They also collect the file name of each captured screenshot in `images`.
    /// </summary>
    sealed class CleanupQaSteps
    {
        readonly MainWindow owner;
        readonly List<string> checks;
        readonly List<string> images;

        public CleanupQaSteps(MainWindow owner, List<string> checks, List<string> images)
        {
            this.owner = owner;
            this.checks = checks;
            this.images = images;
        }

        internal void Check(bool value, string name)
        {
            // Unlike the reader helper, this one throws InvalidOperationException.
            if (!value) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        /// <summary>
        /// Polls every 30 ms until the deadline, 6000 ms by default, and then checks once more.
        /// </summary>
        internal async Task WaitFor(Func<bool> done, string name, int milliseconds = 6000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds) await Task.Delay(30);
            Check(done(), name);
        }

        internal async Task Capture(Window window, string name)
        {
            // Waits briefly before capturing, then records the name with a ".png" suffix.
            await Task.Delay(150);
            await NativeQa.Capture(window, owner.profile, name, 1);
            images.Add(name + ".png");
        }

        internal string SaveCleanupMessage(MailAccount account, uint uid, string folder = "INBOX", bool star = false, string from = "newsletter@post.example", string validity = "local")
        {
            using var message = new MimeMessage
            {
                Subject = new[] { "A small update, a little too often", "Your weekly reading list", "Something new in the neighbourhood", "This week’s little discoveries" }[(int)(uid % 4)],
                Date = DateTimeOffset.Now.AddDays(-(long)uid),
                MessageId = $"cleanup-{account.Id}-{uid}@fixture.invalid",
                Body = new TextPart("plain") { Text = "This is a fictional message used only for native cleanup QA." }
            };
            message.From.Add(new MailboxAddress("The Daily Post", from));
            message.To.Add(new MailboxAddress("Fictional owner", account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // Defaults to validity "local" and passes the star flag on to the store.
            return owner.store.SaveMessage(account, folder, uid, validity, message, stream.ToArray(), false, star);
        }

        internal bool CleanupWindowShown() => owner.senderCleanupWindow != null;

        /// <summary>
        /// SingleOrDefault throws if more than one cleanup job exists. The check passes only when
        /// the single job reports Done equal to 6.
        /// </summary>
        internal bool CleanupJobDone() => owner.store.SenderCleanupJobs().SingleOrDefault()?.Done == 6;
    }
}
