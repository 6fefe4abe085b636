/*
 * Drives the desktop MainWindow headlessly through workspace jobs and asserts what the user would
 * see or what lands in the profile. Most tests first write a profile through AccountVault and
 * MailStore with accounts, letters, drafts, settings or contacts, then open the window inside
 * HeadlessDesktop.Run. There they reach private members by reflection, either to call handlers
 * directly or to put test delegates in place of file pickers and server workers. Each test waits
 * with HeadlessDesktop.Until for the UI to settle, then checks results against the visual tree or
 * against a MailStore read from the same profile.
 */
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using MimeKit;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Jobs of the workspace as a user reaches them: the composer, the code courier, advanced search and the address book
// (HeadlessDesktop: the program's window behind the installation check, on a profile made beforehand).
[Collection("Desktop")]
public sealed class WorkspaceJobTests
{
    /// <summary>
    /// A server account with hosts under example.invalid and a placeholder password; its Id is
    /// "acct-" plus the user, which the sync panel later uses as a switch Tag.
    /// </summary>
    static MailAccount Box(string user) => new()
    {
        Id = "acct-" + user, Name = user, Email = user + "@example.invalid", Username = user, Password = "-",
        ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid"
    };

    /// <summary>
    /// Builds a plain-text MIME letter from the given sender to the account, serializes it, and
    /// saves both the parsed and raw forms under the given UID.
    /// </summary>
    static string Letter(MailStore store, MailAccount account, uint uid, string subject, string body,
        string folder = "INBOX", string from = "service@example.net", bool starred = false)
    {
        var message = new MimeMessage { Subject = subject, Date = DateTimeOffset.Now, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId() };
        message.From.Add(new MailboxAddress("Service", from));
        message.To.Add(new MailboxAddress(account.Name, account.Email));
        message.Body = new TextPart("plain") { Text = body };
        using var raw = new MemoryStream();
        message.WriteTo(raw);
        // The id that SaveMessage returns is what tests later use to find rows, select them or
        // compare folders.
        return store.SaveMessage(account, folder, uid, "1", message, raw.ToArray(), false, starred);
    }

    /// <summary>
    /// Opens the program's window on the profile and takes it past the installation check, so tests
    /// start at the workspace.
    /// </summary>
    static MainWindow Open(string profile)
    {
        var window = HeadlessDesktop.Open(profile);
        HeadlessDesktop.BehindTheCheck(window);
        return window;
    }

    /// <summary>
    /// Reflection on a non-public instance method by name; if the method is not found the
    /// null-forgiving access throws, and exceptions from inside it arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    static object? Call(MainWindow window, string name, params object[] args) =>
        typeof(MainWindow).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, args);

    [Fact]
    public void AComposerStaysOpenWhenTheMailboxPlanChanges()
    {
        var profile = HeadlessDesktop.NewProfile("plan");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([Box("ann"), Box("ben")]);
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            window.ComposeNewMail();
            // The composer is found by its window title, which every composer and draft editor in
            // this file shares.
            var composer = HeadlessDesktop.Dialog("Write a little joy");
            // "Use on Free" on the second mailbox changes the plan, as a membership change does; the composer's sender
            // list is built again.
            Call(window, "UseFreeMailbox", window.GetAccounts()[1]);
            // The condition is never true, so this only runs the UI loop for the short limit and
            // lets queued rebuilds finish before the asserts.
            HeadlessDesktop.Until(() => false, 1);
            Assert.True(composer.IsVisible);
            // The rebuilt sender list must still show ann's address, so the composer keeps its
            // current sender.
            Assert.True(HeadlessDesktop.Shows(composer, "ann@example.invalid"));
            composer.Close();
        });
    }

    [Fact]
    public void OnTheFreePlanTheSyncPanelOffersTheOtherMailboxInsteadOfItsSwitch()
    {
        var profile = HeadlessDesktop.NewProfile("sync-panel");
        Directory.CreateDirectory(profile);
        // Ann is watched with rest days and was last checked long ago; receiving stays on.
        var ann = Box("ann"); ann.RestDays = 3; ann.Syncs = 4; ann.LastSynced = DateTimeOffset.UtcNow.AddDays(-10);
        new AccountVault(profile).Save([ann, Box("ben")]);
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            // The click is raised as a routed ClickEvent on the button found by its automation
            // name, as a user's click would.
            window.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Sync accounts")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The flyout is a private field read by reflection; the wait ends once it reports
            // IsOpen.
            Assert.True(HeadlessDesktop.Until(() => (HeadlessDesktop.Field(window, "accountSyncFlyout") as Flyout)?.IsOpen == true));
            var panel = (Control)((Flyout)HeadlessDesktop.Field(window, "accountSyncFlyout")!).Content!;
            Assert.True(HeadlessDesktop.Until(() => panel.IsEffectivelyVisible));
            var use = panel.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Use ben@example.invalid on Free");
            // Each mailbox's receive switch is tagged with its account Id, which is how ben's
            // switch is told apart from ann's.
            var toggle = panel.GetVisualDescendants().OfType<ToggleSwitch>().Single(t => Equals(t.Tag, "acct-ben"));
            Assert.True(use.IsEffectivelyVisible);
            // On the Free plan ben's row shows the Use on Free button over its switch, so the
            // switch must not be effectively visible.
            Assert.False(toggle.IsEffectivelyVisible, "the switch lies under the Use on Free button");
            Assert.False(HeadlessDesktop.Shows(panel, "Receiving paused for this account. Send-only works; watching resumes when you switch receive on."), "a receiving mailbox is called paused");
        });
    }

    // A profile whose one mailbox has a saved draft, "Half a letter".
    static MailStore ProfileWithAHalfLetter(string profile, MailAccount account)
    {
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([account]);
        var store = new MailStore(profile);
        // One draft with id "half-letter", addressed to a friend, subject "Half a letter", a
        // one-line body and no attachments.
        store.SaveDraft(new Draft("half-letter", account.Id, "friend@example.invalid", "Half a letter", "Dear friend,", []));
        return store;
    }

    [Fact]
    public void ContinuingADraftThatIsAlreadyOpenBringsBackItsWindow()
    {
        var profile = HeadlessDesktop.NewProfile("resume");
        var store = ProfileWithAHalfLetter(profile, Box("dora"));
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            var draft = store.Drafts().Single();
            // ResumeDraft is private; calling it opens the editor for the saved draft.
            Call(window, "ResumeDraft", draft);
            var editor = HeadlessDesktop.Dialog("Write a little joy");
            // Minimizing the editor makes the second ResumeDraft show that it restores the
            // existing window rather than merely finding it.
            editor.WindowState = WindowState.Minimized;
            // "Continue writing" again, while its window is still open.
            Call(window, "ResumeDraft", draft);
            HeadlessDesktop.Until(() => false, 1);
            // Resuming a draft whose editor is open must not raise the "Draft needs attention"
            // window.
            Assert.False(HeadlessDesktop.Windows().Any(w => w.Title == "Draft needs attention" && w.IsVisible), "continuing the open draft failed");
            Assert.Equal(WindowState.Normal, editor.WindowState);
            editor.Close();
        });
    }

    [Fact]
    public void LeavingAContinuedDraftWithoutSavingKeepsTheSavedDraft()
    {
        var profile = HeadlessDesktop.NewProfile("leave");
        var store = ProfileWithAHalfLetter(profile, Box("lena"));
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            Call(window, "ResumeDraft", store.Drafts().Single());
            var editor = HeadlessDesktop.Dialog("Write a little joy");
            // The subject box is found by its current text and changed, so the editor holds
            // unsaved edits when it is closed.
            editor.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "Half a letter").Text = "Changed my mind";
            HeadlessDesktop.Until(() => false, 1);
            editor.Close();
            // Closing with changes asks "Leave this draft?", and this picks the choice that
            // discards them.
            HeadlessDesktop.Click(HeadlessDesktop.Dialog("Leave this draft?"), "Leave without saving");
            Assert.True(HeadlessDesktop.Until(() => !editor.IsVisible));
            HeadlessDesktop.Until(() => false, 1);
            // The stored draft keeps its original subject, so leaving without saving did not
            // overwrite it.
            Assert.Equal("Half a letter", store.Drafts().Single().Subject);
        });
    }

    [Fact]
    public void AVerificationCodeThatArrivesShowsTheCourierWhichCopiesIt()
    {
        var profile = HeadlessDesktop.NewProfile("courier");
        var account = Box("cora");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([account]);
        // The mailbox has been checked before (a first check shows no codes), and a displayed letter stays unread.
        var store = new MailStore(profile);
        // Marks the mailbox as synced before, since a first check shows no codes.
        store.SetState("synced:" + account.Id, true);
        var settings = store.Settings;
        // With AutoMarkRead off, showing the letter leaves it unread; the changed settings take
        // effect when assigned back to store.Settings.
        settings.AutoMarkRead = false;
        store.Settings = settings;
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            // The letter arrives while the program runs: the engine stores it and tells the window (InboxDownloaded).
            var id = Letter(store, account, 1, "Your sign-in", "Your verification code is 482913");
            // Passes the new letter's id as the engine's InboxDownloaded notice would, which is
            // what opens the courier.
            Call(window, "VerificationInboxDownloaded", account, new[] { id });
            var courier = HeadlessDesktop.Dialog("Verification courier — TORTERIX");
            Assert.True(HeadlessDesktop.Shows(courier, "482913"));
            HeadlessDesktop.Click(courier, "Copy code");
            // The button's label changes to "Copied ✓" once the copy has gone through.
            Assert.True(HeadlessDesktop.Until(() => courier.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Copied ✓")));
            // Reading the clipboard is asynchronous; the wait below lets the task finish so Result
            // does not block the UI thread.
            var copied = courier.Clipboard!.TryGetTextAsync();
            Assert.True(HeadlessDesktop.Until(() => copied.IsCompleted));
            Assert.Equal("482913", copied.Result);
            courier.Close();
        });
    }

    [Fact]
    public void ACodeInTextSmallerThanOneEmIsFound()
    {
        var message = new MimeMessage { Subject = "Your sign-in" };
        message.From.Add(new MailboxAddress("Service", "service@example.net"));
        // The code sits in HTML text at 0.875em, smaller than the surrounding text, and Detect
        // must still return it.
        message.Body = new TextPart("html") { Text = "<p style=\"font-size:0.875em\">Your verification code is 482913</p>" };
        Assert.Equal("482913", VerificationCodeDetector.Detect(message));
    }

    [Fact]
    public void AdvancedSearchFindsTheWords()
    {
        var profile = HeadlessDesktop.NewProfile("search");
        var account = Box("sam");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([account]);
        var store = new MailStore(profile);
        Letter(store, account, 1, "Garden party", "Bring the lemon tart.");
        Letter(store, account, 2, "Book club", "We read on Tuesday.");
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            // The list shows the second letter before searching, so the later disappearance is
            // caused by the search.
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Book club")));
            _ = Call(window, "AdvancedSearch");
            var dialog = HeadlessDesktop.Dialog("Search downloaded mail");
            // The query box is found by its placeholder; "lemon" appears only in the Garden party
            // body.
            dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Words in subject, sender or body").Text = "lemon";
            HeadlessDesktop.Click(dialog, "Search");
            // After the search the main list must drop Book club, whose subject and body lack the
            // word, while Garden party stays.
            Assert.True(HeadlessDesktop.Until(() => !HeadlessDesktop.Shows(window, "Book club")), "a letter without the words is still listed");
            Assert.True(HeadlessDesktop.Shows(window, "Garden party"));
        });
    }

    [Fact]
    public void DeletingOneSavedDesignKeepsTheOthers()
    {
        var profile = HeadlessDesktop.NewProfile("designs");
        Directory.CreateDirectory(profile);
        var store = new MailStore(profile);
        var settings = store.Settings;
        // Three saved designs with ids d1, d2 and d3, written through Settings before the window
        // opens.
        settings.CustomStationery = [new("d1", "Cedar", "<p>{{message}}</p>"), new("d2", "Harbour", "<p>{{message}}</p>"), new("d3", "Meadow", "<p>{{message}}</p>")];
        store.Settings = settings;
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            // My stationery is a member's studio: the stand-in's test route grants the licence.
            HeadlessDesktop.GrantThroughStandIn((MembershipClient)HeadlessDesktop.Field(window, "membership")!, $"designs.{Guid.NewGuid():N}@torterix.test", "customer-licence");
            // The studio opens with d2 selected, so the delete acts on the middle design.
            _ = window.StationeryDialog(selectedId: "d2");
            var studio = HeadlessDesktop.Dialog("My stationery");
            HeadlessDesktop.Click(studio, "Delete design…");
            HeadlessDesktop.Click(HeadlessDesktop.Dialog("Delete this design?"), "Delete design");
            // A new MailStore reads the profile again, so the check sees what was saved, not the
            // window's copy.
            Assert.True(HeadlessDesktop.Until(() => new MailStore(profile).Settings.CustomStationery.Count < 3), "nothing was deleted");
            // Only d2 is gone and d1 and d3 keep their order.
            Assert.Equal(["d1", "d3"], new MailStore(profile).Settings.CustomStationery.Select(d => d.Id));
            studio.Close();
        });
    }

    [Fact]
    public void SavingAMessageWhereWritingFailsSaysSo()
    {
        var profile = HeadlessDesktop.NewProfile("save-eml");
        var account = Box("sue");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([account]);
        Letter(new MailStore(profile), account, 1, "Garden party", "Bring the lemon tart.");
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Garden party")));
            var table = (DataGrid)HeadlessDesktop.Field(window, "table")!;
            // The profile holds one letter, so Single picks the row to be saved.
            table.SelectedItem = table.ItemsSource!.Cast<MailRow>().Single();
            // The user picks a place that cannot be written: a folder that is not there.
            Func<Window, string, string, Task<string?>> choose = (_, _, _) => Task.FromResult<string?>(Path.Combine(profile, "gone", "letter.eml"));
            // Replaces the private export-file chooser with this delegate, so no native dialog
            // opens.
            HeadlessDesktop.FieldOf("chooseExportFile").SetValue(window, choose);
            HeadlessDesktop.Pick(window, "Save message as…");
            // The failure must be reported in a dialog with this title, which the test then
            // closes.
            HeadlessDesktop.Dialog("Save complete message").Close();
        });
    }

    [Fact]
    public void SeveralSelectedLettersStaySelectedWhenTheListRefreshes()
    {
        var profile = HeadlessDesktop.NewProfile("selection");
        var account = Box("tia");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([account]);
        var store = new MailStore(profile);
        var settings = store.Settings;
        // Offline keeps syncing from reloading the list on its own, and AutoMarkRead off stops
        // selection from changing read state, so the only change is the one the test makes.
        settings.Offline = true;
        settings.AutoMarkRead = false;
        store.Settings = settings;
        var first = Letter(store, account, 1, "Garden party", "Bring the lemon tart.");
        var second = Letter(store, account, 2, "Book club", "We read on Tuesday.");
        Letter(store, account, 3, "Choir", "Practice moves to Friday.");
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Choir")));
            var table = (DataGrid)HeadlessDesktop.Field(window, "table")!;
            var rows = table.ItemsSource!.OfType<MailRow>().ToList();
            // Clears any automatic selection before choosing exactly the first two letters.
            table.SelectedItems.Clear();
            table.SelectedItems.Add(rows.Single(r => r.Id == first));
            table.SelectedItems.Add(rows.Single(r => r.Id == second));
            HeadlessDesktop.Until(() => false, 1);
            Assert.Equal([first, second], table.SelectedItems.OfType<MailRow>().Select(r => r.Id).Order());
            // The focused row is recorded so it can be compared after the reload.
            var focused = (table.SelectedItem as MailRow)?.Id;
            // A letter changes on disk (read elsewhere); the list loads again with that row changed.
            store.ReadBatch([second], true);
            Call(window, "ReloadRows");
            // Waits until the reloaded row for the second letter shows Read, proving the list was
            // rebuilt from disk.
            Assert.True(HeadlessDesktop.Until(() => table.ItemsSource!.OfType<MailRow>().Single(r => r.Id == second).Read));
            HeadlessDesktop.Until(() => false, 1);
            // Selection is compared by Id because the list has been reloaded; both letters and the
            // focused row must survive.
            Assert.Equal([first, second], table.SelectedItems.OfType<MailRow>().Select(r => r.Id).Order());
            Assert.Equal(focused, (table.SelectedItem as MailRow)?.Id);
        });
    }

    [Fact]
    public void TheAddressBookListsPeopleByName()
    {
        var profile = HeadlessDesktop.NewProfile("people");
        // Two contacts, only Ann with a company, written before the window opens.
        new MailStore(profile).Contacts = [new Contact("1", "Ann Smith", "ann@example.net") { Company = "Acme" }, new Contact("2", "Bob Brown", "bob@example.net")];
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            window.OpenContacts();
            var people = HeadlessDesktop.Dialog("Your people — address book");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(people, "Ann Smith")), "the list does not show the name");
            // A person's second line joins company and address with two spaces and a bullet on
            // each side.
            Assert.True(HeadlessDesktop.Shows(people, "Acme  •  ann@example.net"));
            // Finding a person lists the matches again.
            people.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Find a person…").Text = "bob";
            Assert.True(HeadlessDesktop.Until(() => !HeadlessDesktop.Shows(people, "Ann Smith")), "the list is not filtered");
            Assert.True(HeadlessDesktop.Shows(people, "Bob Brown"));
            people.Close();
        });
    }

    [Fact]
    public void SenderCleanupClearsReceivedMailAndHandsTheServerCopiesToTheWorker()
    {
        var profile = HeadlessDesktop.NewProfile("sender-cleanup");
        Directory.CreateDirectory(profile);
        // The program's --qa-cleanup fixture, with the second mailbox on a server.
        var home = new MailAccount { Id = "cleanup-home", Email = "jamie@home.example", Name = "Jamie", LocalOnly = true, Default = true };
        var studio = Box("jamie");
        new AccountVault(profile).Save([home, studio]);
        var store = new MailStore(profile);
        // Both accounts get the same five folders with their roles, which cleanup uses to tell
        // Inbox, Archive, Junk and Sent apart.
        foreach (var account in new[] { home, studio })
            store.SaveFolders(account.Id, [new(account.Id, "INBOX", "Inbox", "inbox"), new(account.Id, "Trash", "Trash", "trash"),
                new(account.Id, "Archive", "Archive", "archive"), new(account.Id, "Junk", "Junk mail", "junk"), new(account.Id, "Sent", "Sent mail", "sent")]);
        var first = Letter(store, home, 1, "Weekly reading 1", "A newsletter.");
        Letter(store, home, 2, "Weekly reading 2", "A newsletter.");
        var archived = Letter(store, home, 3, "Weekly reading 3", "A newsletter.", "Archive");
        Letter(store, home, 4, "Weekly reading 4", "A newsletter.", "Junk");
        Letter(store, home, 5, "Weekly reading 5", "A newsletter.", starred: true);
        var sent = Letter(store, home, 6, "Weekly reading 6", "A newsletter.", "Sent");
        Letter(store, home, 7, "Weekly reading 7", "A newsletter.", from: "another@example.net");
        // The server mailbox's two letters from the same sender; only these should reach the trash
        // worker.
        string[] server = [Letter(store, studio, 1, "Weekly reading", "A newsletter."), Letter(store, studio, 2, "Weekly reading", "A newsletter.")];
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Weekly reading 1")));
            var moved = new List<string>();
            // Records each server row handed to the worker; the lock guards the list in case the
            // worker is called from other threads.
            Func<MailAccount, MailRow, CancellationToken, Task> trash = (_, row, _) => { lock (moved) moved.Add(row.Id); return Task.CompletedTask; };
            HeadlessDesktop.FieldOf("senderCleanupQaTrash").SetValue(window, trash);
            // Opens cleanup for the sender of the first letter; the second argument is passed as
            // null.
            _ = typeof(MainWindow).GetMethod("SenderCleanupDialog", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, [store.Row(first), null]);
            var dialog = HeadlessDesktop.Dialog("A little less clutter — sender cleanup");
            // The dialog settles its first layout before the user reads it.
            HeadlessDesktop.Until(() => false, 1);
            // Finds a dialog control by its automation name, taking the first match.
            T Named<T>(string name) where T : Control => dialog.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetName(c) == name);
            string? Count() => dialog.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => AutomationProperties.GetName(t) == "Cleanup preview count")?.Text;
            // Presses Preview and waits for the count text to read the expected value, reporting
            // the current text if it never does.
            void Preview(string expected)
            {
                Named<Button>("Preview sender cleanup").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Assert.True(HeadlessDesktop.Until(() => Count() == expected), Count());
            }
            // Inbox, Inbox, Archive and Junk; starred, Sent and another sender's mail are not counted.
            Preview("4 emails ready to clear");
            Named<CheckBox>("Cleanup all accounts").IsChecked = true;
            // With all accounts the two server letters are added: 4 + 2 = 6.
            Preview("6 emails ready to clear");
            Named<CheckBox>("Cleanup Inbox only").IsChecked = true;
            // Inbox only across all accounts keeps home's letters 1 and 2 plus the two server
            // letters: 2 + 2 = 4.
            Preview("4 emails ready to clear");
            Named<Button>("Move sender emails to Trash").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The cleanup runs as a stored job; the wait ends when the first job reports complete,
            // and its summary is shown if it never does.
            Assert.True(HeadlessDesktop.Until(() => store.SenderCleanupJobs().FirstOrDefault()?.Status == "complete"), store.SenderCleanupJobs().FirstOrDefault()?.Summary);
            // The worker received exactly the two server rows, in any order.
            Assert.Equal(server.Order(), moved.Order());
            // The local letter from Inbox goes to the store's local trash folder rather than to a
            // server.
            Assert.Equal(SenderCleanup.LocalTrash, store.Row(first)!.Folder);
            // The archived letter stays because the final scope was Inbox only, and the Sent
            // letter stays because sent mail is never counted.
            Assert.Equal(["Archive", "Sent"], [store.Row(archived)!.Folder, store.Row(sent)!.Folder]);
            dialog.Close();
        });
    }

    // The file picker's answer: one chosen file, as the desktop's open dialog gives it.
    public class PickedFile : DispatchProxy
    {
        /// <summary>
        /// The path every proxy made by Picker answers with.
        /// </summary>
        internal string file = "";
        /// <summary>
        /// Only the members the restore flow uses are answered: the file picker returns a one-item
        /// list holding another proxy for the same path, and that proxy gives the path as a Uri;
        /// anything else throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<Avalonia.Platform.Storage.IStorageFile>>([Picker<Avalonia.Platform.Storage.IStorageFile>(file)]),
            "get_Path" => new Uri(file),
            _ => throw new NotSupportedException(method.Name)
        };
        /// <summary>
        /// Creates a DispatchProxy that implements T with PickedFile behind it, then stores the
        /// path on it.
        /// </summary>
        internal static T Picker<T>(string file) where T : class { var picker = Create<T, PickedFile>(); ((PickedFile)(object)picker).file = file; return picker; }
    }

    [Fact]
    public void RestoreCannotBeClickedAgainWhileTheFirstRestoreWaitsForTheMailWork()
    {
        var profile = HeadlessDesktop.NewProfile("restore");
        // The backup file sits beside the profile folder, not inside it.
        var backup = Path.Combine(Path.GetDirectoryName(profile)!, "complete.torterixbackup");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([Box("ann")]);
        // Writes a real backup of the profile's account with the password the dialog is later
        // given.
        BackupService.Create(new MailStore(profile), [Box("ann")], backup, "a long backup password");
        HeadlessDesktop.Run(() =>
        {
            var window = Open(profile);
            // Sets the private subscription flag so the backup dialog offers restore.
            HeadlessDesktop.FieldOf("fixtureSubscription").SetValue(window, true);
            var backupDialog = window.BackupDialog();
            var dialog = HeadlessDesktop.Dialog("Backup & restore");
            // Puts the proxy in place of the dialog's storage provider through TopLevel's private
            // field, so opening a file returns the backup path.
            typeof(Avalonia.Controls.TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(dialog, PickedFile.Picker<Avalonia.Platform.Storage.IStorageProvider>(backup));
            // The password box is found by its placeholder and given the backup's password.
            dialog.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "At least 12 characters").Text = "a long backup password";
            HeadlessDesktop.Click(dialog, "Review a backup to restore…");
            var review = HeadlessDesktop.Dialog("Review restore");
            // The review screen has one checkbox, and it must be ticked before restore is offered.
            review.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
            // A mail job holds the operation while the restore is asked for; the restore waits for it.
            var operation = (DiagnosticGate)HeadlessDesktop.Field(window, "operation")!;
            // Takes the window's operation gate first, so the restore asked for next has to wait
            // behind it.
            HeadlessDesktop.Wait(operation.WaitAsync(CancellationToken.None, "test"));
            HeadlessDesktop.Click(review, "Restore on this PC");
            HeadlessDesktop.Until(() => false, 1);
            var restore = review.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Restore on this PC"));
            // Reads whether the restore button can be pressed while the first restore is still
            // waiting for the gate.
            var again = restore.IsEffectivelyEnabled;
            // Frees the gate so the waiting restore can finish and show its completion dialog.
            operation.Release();
            HeadlessDesktop.Dialog("Restore complete").Close();
            // Waits for the backup dialog's task to end before the assertion, so the test does not
            // leave it running.
            HeadlessDesktop.Wait(backupDialog);
            Assert.False(again, "a second restore could be started while the first waited");
        });
    }
}
