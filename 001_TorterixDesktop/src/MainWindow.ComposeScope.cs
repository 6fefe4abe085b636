/*
 * Holds the state and handlers for helper scopes nested in MainWindow. Three QA scopes run checks
 * on owned dialogs, installed stationery, spam learning and UI tick timing. ComposeScope backs one
 * composer dialog: edits set draftDirty, CaptureDraft copies the control values into the draft,
 * and SaveDraft stores it through owner.store. Applying creative items, stationery, signatures,
 * voice notes or attachments each changes the draft, refreshes the LetterCanvas and then saves.
 * Send rebuilds the draft, checks that the sending mailbox is online, composes and queues the
 * message, then removes the stored draft and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using static Torterix.Desktop.WindowsAudio;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class DesignQaScope
    {
        /// <summary>
        /// The caller fills these fields before any predicate runs, and the predicates read them
        /// without null checks.
        /// </summary>
        public MainWindow window;
        public Window studio;
        public StationeryPack pack;
        public string exported;
        public Window composer;

        /// <summary>
        /// True while the studio window owns at least one child window. StudioDialogReopened and
        /// ExportDialogOpened use the same test under other names for other steps of a run.
        /// </summary>
        internal bool StudioDialogOpened()
        {
            return studio.OwnedWindows.Any();
        }

        internal bool ShowsPackName(TextBlock t)
        {
            return t.Text == pack.Name;
        }

        internal bool StudioDialogsClosed()
        {
            return !studio.OwnedWindows.Any();
        }

        internal bool StudioDialogReopened()
        {
            return studio.OwnedWindows.Any();
        }

        /// <summary>
        /// Passes only with exactly two custom stationery templates in the settings and no dialog
        /// still open over the studio. A third template, or a dialog left open, fails it.
        /// </summary>
        internal bool PackInstalled()
        {
            return window.store.Settings.CustomStationery.Count == 2 && !studio.OwnedWindows.Any();
        }

        internal bool FromPack(StationeryTemplate d)
        {
            return d.PackId == pack.Id;
        }

        internal Task<string> ExportedPath()
        {
            return Task.FromResult(exported);
        }

        internal bool ExportDialogOpened()
        {
            return studio.OwnedWindows.Any();
        }

        /// <summary>
        /// Needs both the exported file on disk and every dialog owned by the studio closed.
        /// </summary>
        internal bool ExportFinished()
        {
            return File.Exists(exported) && !studio.OwnedWindows.Any();
        }

        internal bool StillFromPack(StationeryTemplate d)
        {
            return d.PackId == pack.Id;
        }

        internal bool ComposerDialogsClosed()
        {
            return !composer.OwnedWindows.Any();
        }

        internal bool ComposerDialogOpened()
        {
            return composer.OwnedWindows.Any();
        }
    }

    private sealed class MarathonQaScope
    {
        public Stopwatch clock;
        public List<double> ticks;
        public double previous;
        public Dictionary<string, double> peaks;
        public string stage;
        public List<string> checks;
        public DispatcherTimer pulse;
        public MainWindow owner;

        /// <summary>
        /// Handler for the pulse timer. It records the gap since the last tick and keeps the
        /// largest gap per stage. For example, ticks at 100 ms and then 135 ms add 35 to ticks, and
        /// peaks[stage] becomes 35 unless an earlier gap in that stage was larger.
        /// </summary>
        internal void Tick(object sender, EventArgs e)
        {
            var now = clock.Elapsed.TotalMilliseconds;
            ticks.Add(now - previous);
            // GetValueOrDefault gives 0 for a stage not seen before, so the first gap of a stage
            // becomes its peak.
            peaks[stage] = Math.Max(peaks.GetValueOrDefault(stage), now - previous);
            previous = now;
        }

        /// <summary>
        /// Throws with the check's name, so a run stops at the first failing check. Passing names
        /// build up in order in checks.
        /// </summary>
        internal void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        /// <summary>
        /// Stops the pulse while the capture runs, so the capture's time is not counted as a stall.
        /// The finally block resets previous, so the next tick measures from the end of the capture
        /// even when the capture throws.
        /// </summary>
        internal async Task UiCapture(Window window, string folder, string name)
        {
            pulse.Stop();
            try { await NativeQa.Capture(window, folder, name, 1); }
            finally
            {
                previous = clock.Elapsed.TotalMilliseconds;
                pulse.Start();
            }
        }

        internal StationeryPack ReadCompanyPack()
        {
            // Reads the pack file named company.torterixstationery from the profile folder.
            return StationeryPacks.Read(Path.Combine(owner.profile, "company.torterixstationery"));
        }
    }

    private sealed class InboxQaScope
    {
        public List<string> checks;
        public MainWindow owner;

        /// <summary>
        /// Works like the marathon Check: fails fast with the name, and otherwise records it.
        /// </summary>
        internal void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        /// <summary>
        /// DialogOpened, PromptOpened, SecondPromptOpened and FinalDialogOpened all test whether
        /// the main window owns any window. Their names only mark which step a run waits on.
        /// </summary>
        internal bool DialogOpened()
        {
            return owner.OwnedWindows.Any();
        }

        internal bool PromptOpened()
        {
            return owner.OwnedWindows.Any();
        }

        internal bool SecondPromptOpened()
        {
            return owner.OwnedWindows.Any();
        }

        /// <summary>
        /// Passes only when the store reports zero AI spam learning entries.
        /// </summary>
        internal bool NoSpamLearning()
        {
            return owner.store.AiSpamLearningCount == 0;
        }

        internal bool FinalDialogOpened()
        {
            return owner.OwnedWindows.Any();
        }
    }

    private sealed partial class ComposeScope
    {
        /// <summary>
        /// There is one instance per composer dialog. Handlers use these fields without null
        /// checks, except recorder and record, which are nullable.
        /// </summary>
        public MainWindow owner;
        public MailAccount account;
        public ComboBox sender;
        /// <summary>
        /// Set only while RefreshSenders swaps the sender list, so that the selection events it
        /// raises are not treated as user edits.
        /// </summary>
        public bool updatingSenders;
        public RecipientCompletion[] recipientHints;
        public VoiceRecorder? recorder;
        public TextBlock info;
        /// <summary>
        /// draftDirty marks unsaved edits. hasSaved records that at least one save succeeded.
        /// SaveDraft(true) uses both to skip saves that have nothing new.
        /// </summary>
        public bool draftDirty;
        public Grid recipients;
        public StackPanel recipientIcons;
        public TextBox to;
        public LetterCanvas document;
        public Draft draft;
        public CheckBox typing;
        public TextBox subject;
        public List<string> attachments;
        public TextBox cc;
        public TextBox bcc;
        public CheckBox receipt;
        /// <summary>
        /// The profile generation captured when the composer opened. If owner.profileGeneration has
        /// since changed, saving and sending do nothing.
        /// </summary>
        public int generation;
        /// <summary>
        /// Set once the message is queued. After that, SaveDraft, FinishSaving and Send all return
        /// at once.
        /// </summary>
        public bool sent;
        public bool hasSaved;
        /// <summary>
        /// Message from the last failed save, or null after a successful one. FinishSaving turns a
        /// non-null value into an IOException.
        /// </summary>
        public string? saveError;
        public Action RefreshFormatControls;
        public bool reply;
        public bool forward;
        public StackPanel greetingRows;
        public ComboBox soundCollection;
        public List<IGrouping<string, Character>> greetings;
        public Playback greetingPlayback;
        public TabControl tabs;
        public Window dialog;
        public WrapPanel attachmentsPanel;
        public DispatcherTimer limit;
        public Button? @record;
        public StackPanel actions;
        public ContextMenu signatureMenu;
        public Button signatureButton;
        public Border shelfBorder;
        public Grid editor;
        public DispatcherTimer autosave;
        public List<CreativeShelf> shelves;

        internal bool IsOnline(MailAccount a)
        {
            return owner.MailboxOnline(a.Id);
        }

        /// <summary>
        /// Returns owner.accounts filtered by AccountFilter.Offers, with this scope and the current
        /// account handed to the filter. The order follows owner.accounts.
        /// </summary>
        internal List<MailAccount> SenderChoices(MailAccount current)
        {
            var choice = new AccountFilter();
            choice.session = this;
            choice.current = current;
            return owner.accounts.Where(choice.Offers).ToList();
        }

        /// <summary>
        /// The current account is the selected one, or account when nothing is selected. If the
        /// list shown already equals the new choices item by item, the method returns and the
        /// selection stays. Otherwise the list is replaced and the current account is reselected by
        /// Id; if it is no longer offered, the selection becomes null.
        /// </summary>
        internal void RefreshSenders()
        {
            var current = sender.SelectedItem as MailAccount ?? account;
            var choices = SenderChoices(current);
            if (sender.ItemsSource is IEnumerable<MailAccount> shown && shown.SequenceEqual(choices)) return;
            // Set before the list changes and cleared in finally, so MarkDirtyOnSender and
            // OnSenderChanged ignore the selection events this causes, even if the assignment
            // throws.
            updatingSenders = true;
            try
            {
                sender.ItemsSource = choices;
                sender.SelectedItem = choices.FirstOrDefault(a => a.Id == current.Id);
            }
            finally
            {
                updatingSenders = false;
            }
        }

        /// <summary>
        /// Unhooks RefreshSenders from owner.mailboxPlanChanged. The (sender, EventArgs) signature
        /// lets it be attached to an event such as the dialog closing.
        /// </summary>
        internal void StopFollowingMailboxPlan(object sender, EventArgs e)
        {
            owner.mailboxPlanChanged -= RefreshSenders;
        }

        /// <summary>
        /// Gives two entries per account, Email then ReplyAddress, and duplicates are not removed.
        /// The Cc and Bcc versions return the same array contents.
        /// </summary>
        internal string[] OwnAddressesForTo()
        {
            return owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        }

        internal string[] OwnAddressesForCc()
        {
            return owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        }

        internal string[] OwnAddressesForBcc()
        {
            return owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        }

        /// <summary>
        /// Disposes every recipient completion helper in recipientHints.
        /// </summary>
        internal void DisposeRecipientHints(object sender, EventArgs e)
        {
            foreach (var hint in recipientHints) hint.Dispose();
        }

        internal void PlayTypewriter(KeyEventArgs e)
        {
            // The click plays only when the setting is on, no voice note is being recorded, and no
            // modifier other than Shift is held. Ctrl or Alt shortcuts stay silent.
            if (owner.settings.Typewriter && recorder == null && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
                Typewriter.Play(owner.profile, e.Key, owner.settings.TypingVolume, Program.IsQa);
        }

        internal void ShowInfo(string text)
        {
            info.Text = text;
        }

        internal void MarkEditing()
        {
            draftDirty = true;
            info.Text = Localization.T("Editing — your draft saves automatically.");
        }

        internal void MarkDirtyOnText(object sender, TextChangedEventArgs e)
        {
            draftDirty = true;
        }

        internal void MarkDirtyOnSender(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by RefreshSenders leave the draft clean. Only the user's own
            // choices mark it dirty.
            if (!updatingSenders) draftDirty = true;
        }

        internal void ToggleRecipients()
        {
            // Flips the visibility of the recipient grid. ToggleRecipientFields does the same
            // thing.
            recipients.IsVisible = !recipients.IsVisible;
        }

        /// <summary>
        /// Rebuilds the badges from the To text. If it parses as an address list, each of the first
        /// four mailboxes gets a 24-pixel badge labelled with its display name, or its address if
        /// the name is empty. If it does not parse, the panel is left empty.
        /// </summary>
        internal void RefreshRecipientIcons()
        {
            recipientIcons.Children.Clear();
            if (InternetAddressList.TryParse(to.Text, out var parsed))
            {
                foreach (var mailbox in parsed.Mailboxes.Take(4))
                {
                    var badge = new BuddyBadge(BuddyIcons.Resolve(owner.BuddyPerson(mailbox.Address)?.BuddyIconId, mailbox.Address), !string.IsNullOrEmpty(mailbox.Name) ? mailbox.Name : mailbox.Address, 24);
                    ToolTip.SetTip(badge, mailbox.ToString());
                    recipientIcons.Children.Add(badge);
                }
            }
        }

        internal void OnToChanged(object sender, TextChangedEventArgs e)
        {
            RefreshRecipientIcons();
        }

        internal void ToggleRecipientFields()
        {
            recipients.IsVisible = !recipients.IsVisible;
        }

        internal void RefreshDocument()
        {
            // Looks up the catalog paper whose Id equals draft.Paper. If none matches, null is
            // passed to document.Apply.
            document.Apply(draft, owner.catalog.Stationery.FirstOrDefault(IsDraftPaper));
        }

        internal bool IsDraftPaper(Paper p)
        {
            return p.Id == draft.Paper;
        }

        internal void MarkDirtyOnClick(object sender, RoutedEventArgs e)
        {
            draftDirty = true;
        }

        internal void SaveTypewriterSetting(object sender, RoutedEventArgs e)
        {
            owner.settings.Typewriter = typing.IsChecked.GetValueOrDefault();
            // Assigns the settings object back to the store after the change, so the store is
            // updated with it.
            owner.store.Settings = owner.settings;
        }

        internal Draft CurrentDraft()
        {
            return draft;
        }

        internal void ShowMessage(string message)
        {
            info.Text = message;
        }

        internal void CaptureDraft()
        {
            // Makes a new draft from the canvas content with a with-expression, then sets the
            // account, To, Subject and a new list copied from attachments. Null text becomes an
            // empty string. Cc, Bcc and Receipt are then set on that new instance.
            draft = document.Capture(draft) with { AccountId = (sender.SelectedItem as MailAccount ?? account).Id, To = to.Text ?? "", Subject = subject.Text ?? "", Attachments = attachments.ToList() };
            draft.Cc = cc.Text ?? "";
            draft.Bcc = bcc.Text ?? "";
            draft.Receipt = receipt.IsChecked.GetValueOrDefault();
        }

        internal void SaveDraft(bool onlyIfChanged = false)
        {
            // Because && binds tighter than ||, onlyIfChanged matters only together with hasSaved
            // and !draftDirty. A first save always goes ahead, even with onlyIfChanged set.
            if (generation != owner.profileGeneration || sent || onlyIfChanged && hasSaved && !draftDirty) return;
            CaptureDraft();
            // An empty draft is never written. Every text length and the attachment, cartoon and
            // sticker counts sum to zero, and no letter, card or custom stationery is set. A draft
            // with only the subject "Hi" sums to 2 and is saved.
            if (draft.To.Length + draft.Subject.Length + draft.Body.Length + draft.SignatureText.Length + attachments.Count + draft.Cartoons.Count + draft.Stickers.Count == 0 && draft.Letter == null && draft.Card == null && draft.CustomStationery == null) return;
            try
            {
                owner.store.SaveDraft(draft);
                hasSaved = true;
                draftDirty = false;
                owner.RefreshDraftCounts();
                saveError = null;
                info.Text = Localization.T("Your letter, illustrations and attachments are saved on this PC.");
            }
            catch (Exception ex)
            {
                // The error is kept for FinishSaving, and draftDirty stays true, so a later save
                // with onlyIfChanged still tries again.
                saveError = ex.Message;
                info.Text = Localization.Format("Draft needs attention: {0}", new object[] { ex.Message });
            }
        }

        internal void ApplyCreative(CreativeItem item)
        {
            if (!owner.AllowCreative(item)) return;
            // Captures first, so the text and fields typed so far are kept when the item changes
            // the draft.
            CaptureDraft();
            if (item.Kind == "Letters")
            {
                // Letter paper replaces any custom stationery. The scroll reset and focus are
                // posted, so they run after this handler and the refresh it starts have returned.
                draft.CustomStationery = null;
                draft.Letter = item.Paper(AppContext.BaseDirectory);
                LetterLayout.Choose(draft);
                RefreshFormatControls();
                RefreshDocument();
                Dispatcher.UIThread.Post(ResetAndFocus);
            }
            else if (item.Kind == "Ecards")
            {
                draft.CustomStationery = null;
                // Both checks run before EcardDesigns.Apply changes the card fields. The greeting
                // is replaced only when the body is blank or still equals the last card's
                // greeting, and the subject follows the same rule. Words the user typed are kept.
                var replaceGreeting = string.IsNullOrWhiteSpace(document.Body) || draft.CardGreeting.Length > 0 && document.Body == draft.CardGreeting;
                var replaceSubject = string.IsNullOrWhiteSpace(subject.Text) || draft.CardSubject.Length > 0 && subject.Text == draft.CardSubject;
                EcardDesigns.Apply(draft, item, owner.creativeLibrary, AppContext.BaseDirectory);
                draft.CardTitle = Localization.T(item.Title);
                draft.CardGreeting = Localization.T(item.Message);
                draft.CardSubject = Localization.T(item.Title);
                RefreshFormatControls();
                if (replaceSubject) subject.Text = draft.CardSubject;
                if (replaceGreeting) document.ReplaceGreeting(draft.CardGreeting);
                RefreshDocument();
                Dispatcher.UIThread.Post(ResetOffset);
            }
            else
            {
                // Any other kind, such as stickers or animations, inserts the item's cartoon into
                // the letter.
                document.Insert(item.Cartoon(AppContext.BaseDirectory));
            }
            SaveDraft();
            info.Text = item.Kind == "Letters"
                ? Localization.Format("{0} letter paper applied.", new object[] { item.Name })
                : item.Kind == "Ecards"
                    ? Localization.T("Your card is ready. Edit the heading and add your own words.")
                    : Localization.T("Illustration inserted in your letter. Keep writing below it.");
        }

        internal void ResetAndFocus()
        {
            document.Offset = new Vector(0, 0);
            document.FocusWriting();
        }

        internal void ResetOffset()
        {
            document.Offset = new Vector(0, 0);
        }

        internal void OnSenderChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs only for a user's change of sender while the signature is still automatic. It
            // swaps in the chosen account's default signature, which may differ for replies and
            // forwards.
            if (!updatingSenders && draft.SignatureAutomatic && this.sender.SelectedItem is MailAccount chosen)
            {
                Signatures.Apply(draft, Signatures.Default(owner.settings, chosen.Id, reply || forward), true);
                RefreshDocument();
            }
        }

        internal IReadOnlyList<StationeryTemplate> CustomStationery()
        {
            return owner.settings.CustomStationery;
        }

        internal bool IsNotifierEdition(IGrouping<string, Character> g)
        {
            return g.Key == owner.settings.NotifierEdition;
        }

        /// <summary>
        /// Clears the rows, then builds one row per character in the chosen sound collection. An
        /// index out of range, including -1 for no selection, leaves the panel empty.
        /// </summary>
        internal void RefreshGreetings()
        {
            greetingRows.Children.Clear();
            var index = soundCollection.SelectedIndex;
            if (index < 0 || index >= greetings.Count) return;
            foreach (var character in greetings[index])
            {
                var row = new GreetingActions();
                row.session = this;
                // Each character needs at least one sound, and only the first one is offered. The
                // GreetingActions object keeps this scope and the media path for its Play and
                // Attach buttons.
                var sound = character.Sounds[0];
                row.path = MediaPath(sound.File);
                var buttons = new WrapPanel();
                buttons.Children.Add(Ui.Button(Localization.Format("Play {0}", new object[] { character.Name }), row.Play, false));
                buttons.Children.Add(Ui.Button(Localization.Format("Attach {0} greeting", new object[] { character.Name }), row.Attach, false));
                var column = Ui.Column(new Control[] { Ui.Text(Localization.Format("{0}’s greeting", new object[] { character.Name }), 13, null), Ui.Text(sound.Line, 10, Ui.Muted), buttons });
                greetingRows.Children.Add(new Border { Child = column, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Background = Brushes.White });
            }
        }

        internal void OnSoundCollectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshGreetings();
        }

        internal void OpenLibrary()
        {
            // Maps the selected tab to a library section: 1 is Ecards, 2 is Stickers, 4 is
            // Animations, and any other index, including 0 and 3, opens Letters. ApplyCreative
            // receives the chosen item.
            owner.OpenCreativeLibrary(tabs.SelectedIndex == 1 ? "Ecards" : tabs.SelectedIndex == 2 ? "Stickers" : tabs.SelectedIndex == 4 ? "Animations" : "Letters", dialog, ApplyCreative);
        }

        internal void ApplyStationery(StationeryTemplate item)
        {
            // Does nothing when owner.AllowPaper rejects the template. The whole apply, save and
            // focus sequence is timed under stationery.apply.
            if (!owner.AllowPaper(item)) return;
            using (DiagnosticLog.Measure("stationery.apply"))
            {
                CaptureDraft();
                StationeryTemplates.Apply(draft, item);
                RefreshFormatControls();
                RefreshDocument();
                SaveDraft();
                document.FocusWriting();
                info.Text = Localization.Format("Applied: {0}", new object[] { item.Name });
            }
        }

        internal void ChooseStationery()
        {
            owner.StationeryDialog(dialog, ApplyStationery, draft.CustomStationery?.Id);
        }

        internal void ClearDesign()
        {
            // Resets every design field, leaving the draft on plain paper with no card text. The
            // refresh comes before the save, so SaveDraft captures the cleared canvas.
            draft.CustomStationery = null;
            draft.Letter = null;
            draft.Card = null;
            draft.CardAnimation = null;
            draft.CardDesign = null;
            draft.CardTitle = "";
            draft.CardGreeting = "";
            draft.CardSubject = "";
            draft.Paper = "plain";
            RefreshDocument();
            SaveDraft();
        }

        internal void RefreshAttachments()
        {
            attachmentsPanel.Children.Clear();
            // Loops over a copy of the list. Each button keeps its own path in an
            // AttachmentRemoval and shows a type glyph, the file name and ×. The same text serves
            // as the tooltip and the accessible name.
            foreach (var path in attachments.ToList())
            {
                var removal = new AttachmentRemoval();
                removal.session = this;
                removal.path = path;
                var button = Ui.Button("", removal.Remove, false);
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                content.Children.Add(new AttachmentGlyph(AttachmentTypes.Kind(removal.path, ""), 23));
                content.Children.Add(Ui.Text(Path.GetFileName(removal.path), 12, null));
                content.Children.Add(Ui.Text("×", 15, null));
                button.Content = content;
                ToolTip.SetTip(button, Localization.Format("Remove attachment: {0}", new object[] { Path.GetFileName(removal.path) }));
                AutomationProperties.SetName(button, Localization.Format("Remove attachment: {0}", new object[] { Path.GetFileName(removal.path) }));
                attachmentsPanel.Children.Add(button);
            }
        }

        internal void StopRecording()
        {
            // Stops the limit timer even when nothing is recording. Each voice note gets a new
            // GUID-based name under the profile's recordings folder, and the folder is created if
            // it is missing.
            limit.Stop();
            if (recorder == null) return;
            var file = Path.Combine(owner.profile, "recordings", "Voice-note-" + Guid.NewGuid().ToString("N") + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            try
            {
                recorder.Save(file);
                attachments.Add(file);
                draftDirty = true;
            }
            finally
            {
                // Runs even when Save throws, so the recorder is always released and the button
                // goes back to Voice note. After a failed save the exception propagates and the
                // attachment list is not refreshed.
                recorder.Dispose();
                recorder = null;
                if (@record != null) @record.Content = owner.ToolContent(Localization.T("Voice note"), "mic", true);
            }
            RefreshAttachments();
        }

        internal void FinishSaving()
        {
            // Stops any recording first, so a voice note in progress becomes an attachment before
            // the final save. A save that failed now or earlier and has not succeeded since
            // becomes an IOException for the caller.
            if (generation != owner.profileGeneration || sent) return;
            StopRecording();
            SaveDraft(true);
            if (saveError != null) throw new IOException(Localization.Format("Cannot finish saving this draft: {0}", new object[] { saveError }));
        }

        internal void Send()
        {
            // The checks run in order: already sent, still recording, shutting down or profile
            // changed. Each one returns without sending.
            if (sent) return;
            if (recorder != null)
            {
                info.Text = Localization.T("Stop the voice recording before sending.");
                return;
            }
            if (owner.quiescing || generation != owner.profileGeneration) return;
            CaptureDraft();
            var from = sender.SelectedItem as MailAccount ?? account;
            // When the sending mailbox is not online, the draft is saved instead, the
            // inactive-mailbox message is shown and an upgrade is offered.
            if (!owner.MailboxOnline(from.Id))
            {
                SaveDraft();
                info.Text = new InactiveMailboxException().Message;
                owner.OfferUpgrade("Additional mailboxes");
                return;
            }
            try
            {
                var message = MailEngine.Compose(from, draft, owner.catalog.Html(draft));
                owner.store.SaveDraft(draft);
                owner.QueueDelivery(from, message, draft.Id);
                // sent is set before the draft is removed and the dialog is closed. Any later
                // SaveDraft or FinishSaving call then returns at once instead of storing the
                // removed draft again.
                sent = true;
                owner.store.RemoveDraft(draft.Id);
                dialog.Close();
                owner.PlaySendFeedback(null);
                owner.status.Text = owner.settings.Offline
                    ? Localization.T("Message saved in Outbox. It will send when you go online.")
                    : Localization.T("Message queued. Use Outbox to undo before sending.");
                owner.ProcessDeliveries();
            }
            catch (Exception ex)
            {
                // A failure before sent is set leaves the dialog open with the error shown, and
                // the message can be sent again.
                info.Text = ex.Message;
            }
        }

        /// <summary>
        /// Creates a flat button showing an icon and a label, with name as its accessible name. It
        /// appends the button to the actions bar and returns it so the caller can keep a reference.
        /// </summary>
        internal Button AddAction(string name, string label, string icon, Action action)
        {
            var button = Ui.Flat("", action);
            button.Content = owner.ToolContent(label, icon, true);
            button.Padding = new Thickness(11, 1);
            AutomationProperties.SetName(button, name);
            actions.Children.Add(button);
            return button;
        }

        internal void SaveNow()
        {
            SaveDraft();
        }

        internal void PickImages()
        {
            document.PickImages(dialog);
        }

        internal async void AttachFiles()
        {
            var options = new FilePickerOpenOptions { AllowMultiple = true, Title = Localization.T("Attach files") };
            foreach (var file in await dialog.StorageProvider.OpenFilePickerAsync(options))
            {
                // Only picked items with a local file path are added. Others are skipped, and the
                // list is refreshed and the draft saved either way.
                if (file.Path.IsFile) attachments.Add(file.Path.LocalPath);
            }
            RefreshAttachments();
            SaveDraft();
        }

        internal void ApplySignature(EmailSignature? item)
        {
            // A null signature removes the current one, and the false argument marks it as not
            // automatic. Sender changes then no longer replace it.
            Signatures.Apply(draft, item, false);
            RefreshDocument();
            SaveDraft();
            info.Text = item == null
                ? Localization.T("Signature removed from this letter.")
                : Localization.Format("{0} inserted. Right-click Signature for more choices.", new object[] { item.Name });
        }

        internal void InsertSignature()
        {
            var from = sender.SelectedItem as MailAccount ?? account;
            // Uses the sending account's default signature, which may differ for replies and
            // forwards, or else the first saved one. With none at all, the signatures dialog opens
            // and calls ApplySignature with the choice.
            var signature = Signatures.Default(owner.settings, from.Id, reply || forward) ?? owner.settings.Signatures.FirstOrDefault();
            if (signature != null)
            {
                ApplySignature(signature);
                return;
            }
            owner.SignaturesDialog(dialog, from.Id, ApplySignature);
        }
    }
}
