/*
 * Runs a scripted end-to-end check of local draft handling in the main window, and switches which
 * paid features the window exposes. The draft check seeds two accounts, three local drafts and one
 * server draft into the store. It then drives the UI, waiting for and asserting each visible
 * outcome, and writes a JSON report before exiting the process. Edition state comes from a test
 * override or from the membership, and RefreshEdition acts only when that state or the account
 * subject changes. OfferUpgrade keeps at most one upgrade dialog open, and both QA helpers refuse
 * to run outside an isolated test profile.
 */
using System.Text;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally: success and failure both end in Environment.Exit. The steps build on
    /// each other, so every expected count below assumes the exact drafts seeded and deleted
    /// earlier. Inserting or removing a step shifts the numbers that later checks wait for.
    /// </summary>
    private async Task RunDraftsQa()
    {
        var checks = new List<string>();
        // A failed check throws with its own name as the message, so the report's error names the
        // failing step. Only passed names are added, so checks lists the successes in order.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        async Task WaitFor(Func<bool> ready, string name)
        {
            // Polls up to 160 times at 25 ms, about four seconds, then evaluates the condition
            // once more through Check. A condition that turns true only after the last poll still
            // passes.
            for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
            Check(ready(), name);
        }
        // Yields an empty list while the table or its source is null, so counts read 0 during a
        // view rebuild instead of throwing.
        List<LocalMailEntry> LocalMessages() => localMailTable?.ItemsSource?.Cast<LocalMailEntry>().ToList() ?? new List<LocalMailEntry>();
        // Single throws when no button, or more than one, carries the automation name, and the
        // catch turns that into a failed run.
        Button FindAction(Control root, string name) => root.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == name);
        try
        {
            var first = new MailAccount { Id = "draft-first", Email = "first@example.invalid" };
            var second = new MailAccount { Id = "draft-second", Email = "second@example.invalid" };
            // Offline makes Send queue into the outbox without network traffic, and the
            // all-accounts mailbox makes the draft list span both accounts.
            accounts = [first, second];
            vault.Save(accounts);
            settings.Offline = true;
            settings.Sound = false;
            settings.MailboxAccountId = AllAccountsId;
            store.Settings = settings;
            // Each account gets an Inbox and a server Drafts folder, so the local __drafts view is
            // separate from the server folder.
            foreach (var account in accounts)
                store.SaveFolders(account.Id, new[]
                {
                    new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0),
                    new MailFolder(account.Id, "Drafts", "Server drafts", "drafts", 0)
                });
            // This user file is attached to two drafts. Later checks read it back to show that
            // draft deletion removes only the stored copies.
            var attachment = Path.Combine(profile, "original.txt");
            File.WriteAllText(attachment, "Original user file must remain.");
            // Drafts a and b belong to the first account and c to the second, giving counts of 2
            // and 1 and 3 in total.
            store.SaveDraft(new Draft("a", first.Id, "friend@example.invalid", "Weekend plans",
                "Draft one", new List<string> { attachment }));
            store.SaveDraft(new Draft("b", first.Id, "", "Birthday card", "Draft two", []));
            var reply = new Draft("c", second.Id, "A Friend <friend@example.invalid>", "Re: Weekend plans",
                "My reply.\n\n— A Friend wrote —\nShall we meet?", new List<string> { attachment })
            {
                Cc = "team@example.invalid",
                InReplyTo = "original@example.invalid",
                References = ["original@example.invalid"]
            };
            store.SaveDraft(reply);
            // The server draft is stored as message uid 1 in the Drafts folder. It is the single
            // message that store.Count must still report at the end.
            var server = MailEngine.Compose(first, "friend@example.invalid", "A server draft",
                "Keep this server mail");
            using (var bytes = new MemoryStream())
            {
                server.WriteTo(bytes);
                store.SaveMessage(first, "Drafts", 1, "1", server, bytes.ToArray(), false, false);
            }

            ShowWorkspace();
            OpenLocalFolder("__drafts");
            // Three means a, b and c; the server draft message is not counted as a local draft.
            await WaitFor(() => LocalMessages().Count == 3,
                "All accounts shows three drafts in both sidebar count and File menu");
            var folder = folders.ItemsSource!.OfType<MailFolder>().Single(f => f.Path == "__drafts");
            Check(FolderRow(folder).GetVisualDescendants().OfType<TextBlock>()
                    .Any(t => t.Text == "3"),
                "The sidebar renders a numeric Drafts badge");
            // Selecting the reply and continuing it registers its editor in draftEditors under the
            // draft id, which the later lookups rely on.
            localMailTable.SelectedItem = LocalMessages().Single(m => m.Draft?.Id == reply.Id);
            Click(localPreviewPanel, "Continue writing");
            await WaitFor(() => draftEditors.TryGetValue(reply.Id, out _), "Continue writing in All accounts opens the saved reply window");
            var replyEditor = draftEditors[reply.Id];
            var writing = replyEditor.GetVisualDescendants().OfType<LetterTextBox>()
                .Single(t => Avalonia.Automation.AutomationProperties.GetAccessKey(t) == "Writing area");
            // The account picker must hold the second account and the recipient box the saved To
            // text, showing the draft reopened with its own sender.
            Check(replyEditor.GetVisualDescendants().OfType<ComboBox>()
                      .Any(c => Avalonia.Automation.AutomationProperties.GetAccessKey(c) == "Email account" && Equals(c.SelectedItem, second))
                  && replyEditor.GetVisualDescendants().OfType<TextBox>()
                      .Any(t => t.PlaceholderText == "Recipient" && t.Text == reply.To),
                "The saved sender and recipient open with the quoted reply");
            // This edit is never saved explicitly. Later checks expect the same editor to keep it
            // and the store to hold it once the window closes.
            var edited = "An unsaved addition.\n" + reply.Body;
            writing.Text = edited;
            replyEditor.WindowState = WindowState.Minimized;
            await WaitFor(() => replyEditor.WindowState == WindowState.Minimized,
                "The existing writing window is minimized");
            Click(localPreviewPanel, "Continue writing");
            await WaitFor(() => replyEditor.IsVisible && replyEditor.WindowState == WindowState.Normal,
                "Continue writing restores the minimized writing window");
            replyEditor.Hide();
            await WaitFor(() => !replyEditor.IsVisible, "The existing writing window is hidden");
            Click(localPreviewPanel, "Continue writing");
            await WaitFor(() => replyEditor.IsVisible && replyEditor.WindowState == WindowState.Normal,
                "Continue writing shows a hidden writing window again");
            // Opening draft b creates a second editor, so the later checks can prove that
            // restoring the reply leaves b alone.
            ResumeDraft(store.Drafts().Single(d => d.Id == "b"));
            var otherEditor = draftEditors["b"];
            // Hides the owned windows at the native level. Avalonia still reports the reply as
            // visible, so the wait compares IsVisible against the native visibility of the handle.
            Check(QaShowOwnedWindows(TryGetPlatformHandle()!.Handle, false), "Windows hides both owned writing windows");
            await WaitFor(() => replyEditor.IsVisible && !IsDraftWindowVisible(replyEditor.TryGetPlatformHandle()!.Handle),
                "The owned window can be hidden by Windows while Avalonia still considers it visible");
            Click(localPreviewPanel, "Continue writing");
            await WaitFor(() => replyEditor.IsVisible && replyEditor.WindowState == WindowState.Normal,
                "Continue writing restores a writing window hidden natively by Windows");
            await WaitFor(() => accounts.Count == 2 && replyEditor.TryGetPlatformHandle() is not null,
                "The selected reply becomes the active writing window");
            Check(IsDraftWindowVisible(otherEditor.TryGetPlatformHandle()!.Handle),
                "Resuming the reply leaves the other hidden draft alone");
            replyEditor.WindowState = WindowState.Minimized;
            await WaitFor(() => replyEditor.WindowState == WindowState.Minimized,
                "The keyboard test starts with a minimized reply");
            // Enter raised on the table with the reply selected must take the same restore path as
            // the Continue writing button.
            var enter = new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = localMailTable
            };
            localMailTable.RaiseEvent(enter);
            await WaitFor(() => replyEditor.IsVisible && replyEditor.WindowState == WindowState.Normal,
                "Enter on the selected draft restores the same editor");
            // With b closed, exactly one editor should remain registered, and it must be the same
            // object holding the unsaved text.
            otherEditor.Close();
            Check(Equals(replyEditor, draftEditors[reply.Id]) && draftEditors.Count == 1
                  && OwnedWindows.Contains(replyEditor) && writing.Text == edited,
                "Repeated clicks preserve the same editor and its unsaved text");
            // Closing the editor saves it. The stored record is compared field by field, including
            // the attachment bytes materialized from storage.
            replyEditor.Close();
            await WaitFor(() => !draftEditors.ContainsKey(reply.Id),
                "Closing the restored window releases it for the next edit");
            var stored = store.Drafts().Single(d => d.Id == reply.Id);
            Check(stored.Body == edited && stored.AccountId == second.Id
                  && stored.To == reply.To && stored.Cc == reply.Cc
                  && stored.Subject == reply.Subject && stored.InReplyTo == reply.InReplyTo
                  && stored.References.SequenceEqual(reply.References)
                  && Encoding.UTF8.GetString(AttachmentFiles.Read(store.MaterializeDraftFiles(stored).Attachments.Single())) == "Original user file must remain.",
                "The reopened reply saves its changes, thread, sender, recipients and attachment");
            // A copy pointing at an account id absent from accounts cannot open. Single then
            // requires exactly one notice window with that title.
            ResumeDraft(stored with { AccountId = "removed-fixture-account" });
            var notice = OwnedWindows.Single(w => w.Title == "Draft needs attention");
            await WaitFor(() => notice.IsVisible,
                "A disconnected sending account gives a visible explanation");
            Click(notice, "OK");
            // Saves a draft whose letter artwork uses test identifiers, making the composer fail
            // to open. The editor registration must still be released.
            var unsupported = stored with
            {
                Letter = new LetterArtwork("test-paper", "Test paper", [1], [2], [3],
                    "#ffffff", "#111111")
            };
            store.SaveDraft(unsupported);
            ResumeDraft(unsupported);
            notice = OwnedWindows.Single(w => w.Title == "Draft needs attention");
            await WaitFor(() => notice.IsVisible && !draftEditors.ContainsKey(reply.Id),
                "A composer that fails to open leaves the saved draft intact and releases its editor registration");
            Click(notice, "OK");
            // Restores the good version in the store so that the reopen after the failure can
            // succeed.
            store.SaveDraft(stored);
            ResumeDraft(stored);
            await WaitFor(() => draftEditors.TryGetValue(reply.Id, out var reopened) && reopened.IsVisible,
                "The same draft can be reopened after an opening failure");
            draftEditors[reply.Id].Close();

            // Filtering to the first account leaves drafts a and b, so both the list and the
            // sidebar badge should show 2.
            accountPicker.SelectedItem = first;
            OpenLocalFolder("__drafts");
            await WaitFor(() => LocalMessages().Count(m => m.Draft?.Id is not null) == 2
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "2"),
                "Account selection changes the draft count and list together");
            // The search matches only draft b, so the list drops to 1 while the badge keeps the
            // account total of 2.
            search.Text = "Birthday";
            await WaitFor(() => LocalMessages().Count(m => m.Draft?.Id is not null) == 1
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "2"),
                "Searching keeps the full account draft counter");
            // Opening the confirmation must delete nothing: all three drafts stay in the store.
            Click(mailSurface, "Delete all drafts…");
            Check(store.Drafts().Count == 3
                  && mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t =>
                      (t.Text ?? "").Contains("Delete all 2 saved drafts from first@example.invalid")),
                "Bulk delete first shows the exact count and account without deleting anything");
            Check(mailSurface.GetVisualDescendants().OfType<TextBlock>().Any(t =>
                    (t.Text ?? "").Contains("hidden by your current search")),
                "Confirmation explains that hidden search results are included");
            Click(mailSurface, "Keep drafts");
            Check(store.Drafts().Count == 3, "Cancelling keeps all drafts and attachments");
            ResumeDraft(store.Drafts().Single(d => d.Id == "a"));
            // A fixed pause lets the composer for draft a open; the disabled delete button then
            // proves that an open draft blocks bulk deletion.
            await Task.Delay(150);
            Click(mailSurface, "Delete all drafts…");
            Check(!FindAction(mailSurface, "Delete 2 drafts").IsEnabled
                  && store.Drafts().Count == 3,
                "An open draft blocks bulk deletion so autosave cannot recreate removed work");
            Click(mailSurface, "Keep drafts");
            // Keeps the current table instance, so the check after closing can require the same
            // table rather than a rebuilt one.
            var beforeClose = localMailTable;
            draftEditors["a"].Close();
            await WaitFor(() => !draftEditors.ContainsKey("a"), "Closing the composer safely keeps its draft");
            await WaitFor(() => ReferenceEquals(localMailTable, beforeClose) && LocalMessages().Count == 1,
                "The filtered draft list returns after closing its writing window");
            Click(mailSurface, "Delete all drafts…");
            // This draft is saved after the confirmation opened. Confirming must delete only the
            // two drafts reviewed, so later survives.
            store.SaveDraft(new Draft("later", first.Id, "", "Created after confirmation",
                "Keep the new draft", []));
            await NativeQa.Capture(this, profile, "drafts-bulk-confirmation");
            Click(mailSurface, "Delete 2 drafts");
            // Three picker items are all accounts plus the two seeded accounts. The search must
            // also be cleared after deletion, leaving only later in the list.
            await WaitFor(() => LocalMessages().Count(m => m.Draft?.Id is not null) == 1
                                && accountPicker.ItemCount == 3 && search.Text == ""
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "1"),
                "Bulk deletion removes only the reviewed account snapshot and updates both counters");
            Check(store.Drafts().Any(d => d.Id == "c") && store.Drafts().Any(d => d.Id == "later"),
                "Another account and a newly created draft are preserved");
            // Reads the database directly to confirm that no attachment rows remain for draft a.
            using (var connection = MailDatabase.Open(store.FilePath))
            using (var fileCount = connection.CreateCommand())
            {
                fileCount.CommandText = "SELECT COUNT(*) FROM native_draft_files WHERE draft='a'";
                Check(Convert.ToInt32(fileCount.ExecuteScalar()) == 0,
                    "Deleted draft attachment bytes are removed from local storage");
            }
            // store.Count of 1 is the server draft seeded earlier, showing that server mail is
            // untouched.
            Check(File.ReadAllText(attachment) == "Original user file must remain."
                  && store.Count == 1,
                "Bulk deletion preserves original files and server drafts");
            search.Text = "";
            await WaitFor(() => LocalMessages().Count == 1, "The remaining new draft stays available");
            // The first click opens the single-draft confirmation and the second confirms it.
            Click(localPreviewPanel, "Delete draft");
            Click(localPreviewPanel, "Delete saved draft");
            await WaitFor(() => LocalMessages().Count == 0
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "0"),
                "Single draft deletion also refreshes both counters to zero");
            Check(!FindAction(mailSurface, "Delete all drafts…").IsEnabled,
                "Delete all is disabled when the selected account has no drafts");
            Compose();
            await Task.Delay(150);
            // Assumes the newest owned window is the composer just opened after the fixed pause.
            var composer = OwnedWindows[^1];
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "A new saved letter";
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Recipient").Text = "friend@example.invalid";
            Click(composer, "Save draft");
            await WaitFor(() => LocalMessages().Count == 1
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "1"),
                "Saving in the composer immediately updates the sidebar and menu");
            // Raises Click directly on Send. Because settings are offline, the letter goes to the
            // outbox and its draft leaves the list.
            composer.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Send")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            await WaitFor(() => LocalMessages().Count == 0 && store.Outbox().Count == 1,
                "Sending to the offline queue removes the draft count without sending real mail");
            // Switching back to all accounts brings draft c from the second account into view.
            accountPicker.SelectedItem = allAccountsChoice;
            OpenLocalFolder("__drafts");
            await WaitFor(() => LocalMessages().Count == 1, "All accounts includes the remaining second-account draft");
            Click(mailSurface, "Delete all drafts…");
            Click(mailSurface, "Delete 1 draft");
            await WaitFor(() => LocalMessages().Count == 0
                                && FolderRow(folder).GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "0"),
                "All-account bulk deletion clears remaining local drafts and counters");
            await NativeQa.Capture(this, profile, "drafts-empty-counter");
            // An empty action list means no server deletions were queued. The outbox holds exactly
            // the queued letter, and the server draft remains.
            Check(store.Actions.Count == 0 && store.Outbox().Single().Status == "queued" && store.Count == 1,
                "Draft management queues no server deletions and leaves existing mail intact");
            // The success report lists passed checks and screenshot file names and records that
            // nothing was sent; exit code 0 marks success.
            File.WriteAllText(Path.Combine(profile, "drafts-report.json"),
                Json.Write(new { success = true, checks,
                    screenshots = new[] { "drafts-bulk-confirmation.png", "drafts-empty-counter.png" },
                    messageSent = false, networkChanged = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The failure report keeps the checks passed so far plus the exception text; exit code
            // 1 marks failure.
            File.WriteAllText(Path.Combine(profile, "drafts-report.json"),
                Json.Write(new { success = false, checks, error = ex.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// A non-null fixtureSubscription overrides the membership. Otherwise features need a
    /// membership whose Paid is true, so a null membership means false.
    /// </summary>
    internal bool HasSubscriptionFeatures => fixtureSubscription ?? membership?.Paid == true;

    private void RefreshEdition()
    {
        var full = HasSubscriptionFeatures;
        var subject = membership?.AccountSubject ?? "";
        // Returns early when neither the edition flag nor the account subject changed. A new
        // subject with the same flag still refreshes the plan, shelves and badge.
        if (previousEdition == full && editionSubject == subject) return;
        previousEdition = full;
        editionSubject = subject;
        RefreshMailboxPlan();
        RefreshStationeryShelves();
        // Gaining features closes any open upgrade prompt. Losing them closes the Guardian windows
        // and pauses the store's Guardian work.
        if (full) upgradeDialog?.Close();
        else
        {
            aiSpamSettingsWindow?.Close();
            aiSpamNoticeWindow?.Close();
            store.PauseGuardianWork();
        }
        UpdateMembershipBadge();
    }

    private void SetSubscriptionForQa(bool full)
    {
        // Requires both the Free-edition argument and a profile folder whose name starts with
        // native-qa-, compared case-sensitively.
        if (!Program.Args.Contains("--qa-free-edition")
            || !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal))
            throw new InvalidOperationException("An isolated Free edition test profile is required.");
        fixtureSubscription = full;
        RefreshEdition();
    }

    /// <summary>
    /// Keys must match the English feature names exactly; any other name gets the general
    /// membership sentence. Descriptions are localized, and the dialog localizes the feature name
    /// itself separately.
    /// </summary>
    private static string FreeFeatureDescription(string feature) => Core.Localization.T(feature switch
    {
        "Additional mailboxes" => "Connect more email accounts and see their messages together in All inboxes.",
        "Notifiers" => "Choose who delivers your mail. Standard adds the full collection of standard notifiers to Butler Bob.",
        "Gallery characters" => "Put more characters into your messages. Pip is always yours to send on Free.",
        "Stationery" => "Write on illustrated letter paper or create your own stationery.",
        "Backup and restore" => "Save a complete encrypted copy of your mail, accounts and drafts, and restore it on another computer.",
        "AI Spam Guardian" => "Screen new messages on this computer and teach the Guardian which senders belong in your inbox.",
        _ => "This feature is included with an TORTERIX membership."
    });

    /// <summary>
    /// The active window among root and the windows it owns, or null when none of them is active.
    /// </summary>
    static Window? ActiveWindow(Window root) => root.IsActive ? root : root.OwnedWindows.Select(ActiveWindow).FirstOrDefault(w => w is not null);

    internal async Task OfferUpgrade(string featureName)
    {
        // A second call activates the open dialog and returns at once, without waiting for it to
        // close or offering plans.
        if (upgradeDialog is not null)
        {
            upgradeDialog.Activate();
            return;
        }
        // Owns the dialog by whichever window is active, such as a composer, and falls back to the
        // main window.
        var owner = ActiveWindow(this) ?? this;
        var window = Dialog(Core.Localization.T("TORTERIX membership"), 540, 275);
        window.Name = "FreeUpgradeDialog";
        window.CanResize = false;
        // Width stays fixed while height follows the content, never dropping below 260.
        window.SizeToContent = SizeToContent.Height;
        window.MinHeight = 260;
        // Registered before the content is built so overlapping calls see it; the finally block
        // clears it.
        upgradeDialog = window;
        Bitmap? portrait = null;
        var seePlans = false;
        try
        {
            var feature = Ui.Text(Core.Localization.T(featureName), 25);
            feature.TextWrapping = TextWrapping.Wrap;
            var reason = Ui.Text(FreeFeatureDescription(featureName), 14, Ui.Muted);
            reason.TextWrapping = TextWrapping.Wrap;
            var copy = Ui.Column(Ui.Text(Core.Localization.T("TORTERIX MEMBERSHIP"), 10, Ui.Blue), feature, reason);
            copy.VerticalAlignment = VerticalAlignment.Center;
            // The text column takes the spare width and a 96-pixel column holds the portrait.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,96"), ColumnSpacing = 16,
                Margin = new Thickness(26, 24, 24, 14)
            };
            header.Children.Add(copy);
            var portraitPath = MediaPath("assets/notifiers/incredimail-retro/butler-bob/portrait.png");
            // The portrait is optional; when the file is missing, the header shows only the text
            // column.
            if (File.Exists(portraitPath))
            {
                portrait = new Bitmap(portraitPath);
                var image = new Image { Source = portrait, Width = 92, Height = 104, Stretch = Stretch.Uniform };
                Grid.SetColumn(image, 1);
                header.Children.Add(image);
            }
            var security = Ui.Text(Core.Localization.T("Free always includes one mailbox, Butler Bob and Pip. You can keep using it for as long as you like."), 13);
            security.TextWrapping = TextWrapping.Wrap;
            var securityPanel = new Border { Background = Ui.Pale, Padding = new Thickness(15, 12), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(26, 2, 26, 12), Child = security };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(22, 0, 22, 18) };
            // Marked as cancel, so Escape closes the dialog like this button and leaves seePlans
            // false.
            var keep = Ui.Button(Core.Localization.T("Keep using Free"), () => window.Close()); keep.Name = "KeepFree";
            keep.IsCancel = true; keep.Margin = new Thickness(4);
            // Sets seePlans before closing; the flag is read only after ShowDialog returns.
            var plans = Ui.Button(Core.Localization.T("View membership plans"), () => { seePlans = true; window.Close(); }, true); plans.Name = "ViewPlans";
            plans.Margin = new Thickness(4);
            actions.Children.Add(keep); actions.Children.Add(plans);
            var panel = new StackPanel();
            panel.Children.Add(header); panel.Children.Add(securityPanel); panel.Children.Add(actions);
            // Disabling horizontal scrolling makes the wrapped text wrap to the dialog width
            // instead of growing sideways.
            window.Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            await window.ShowDialog(owner);
        }
        finally
        {
            // Clears the registration and disposes the bitmap even if building or showing the
            // dialog throws.
            upgradeDialog = null;
            portrait?.Dispose();
        }
        // The plans dialog opens only after this one has closed and while not quiescing, under the
        // main window if the original owner is hidden.
        if (seePlans && !quiescing) await MembershipDialog(owner.IsVisible ? owner : this);
    }

    private async Task RunSubscribedFixture(Func<Task> scenario)
    {
        // Requires QA mode, an explicit --profile argument and a native-qa- profile folder before
        // forcing the subscription.
        if (!Program.IsQa || !Program.Args.Contains("--profile")
            || !Path.GetFileName(profile).StartsWith("native-qa-", StringComparison.Ordinal))
            throw new InvalidOperationException("An isolated test profile is required.");
        // The previous override may be null, meaning the membership decides; it is restored and
        // refreshed even when the scenario throws.
        var previous = fixtureSubscription;
        try
        {
            fixtureSubscription = true;
            RefreshEdition();
            await scenario();
        }
        finally
        {
            fixtureSubscription = previous;
            RefreshEdition();
        }
    }
}
