/*
 * Holds the state and handlers of one open compose dialog: the Draft being written, its address,
 * subject, attachment and signature controls, and timers for autosave and voice-note length. Edit
 * handlers set draftDirty. Capture copies the canvas and fields into the Draft, and Persist calls
 * Capture and saves unless the profile changed, the letter was sent, or nothing was entered.
 * Design changes for paper, e-card, stationery and signature follow the same order: capture,
 * change the draft, redraw the canvas, persist. Send composes, queues and removes the stored
 * draft, and Closing ends any recording and saves one last time, cancelling the close if that save
 * failed.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using Torterix.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MimeKit;
using Microsoft.Win32;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class DraftContent
    {
        /// <summary>
        /// Fallback sender wherever the sender combo has no MailAccount selected.
        /// </summary>
        public MailAccount account;
        public MainWindow owner;
        public RecipientCompletion[] recipientHints;
        /// <summary>
        /// Non-null only while a voice note is recording; Send refuses and typewriter sounds stay
        /// off while it is set.
        /// </summary>
        public VoiceRecorder? recorder;
        /// <summary>
        /// Set by every edit handler and cleared only after a successful SaveDraft; AutosaveTick
        /// and Persist(true) use it to skip unchanged drafts.
        /// </summary>
        public bool draftDirty;
        public TextBlock info;
        public Grid recipients;
        public StackPanel recipientIcons;
        public TextBox to;
        public LetterCanvas document;
        public Draft draft;
        public CheckBox typing;
        public ComboBox sender;
        public TextBox subject;
        public List<string> attachments;
        public TextBox cc;
        public TextBox bcc;
        public CheckBox receipt;
        /// <summary>
        /// Snapshot of owner.profileGeneration; once they differ, Persist, FinishSaving and Send do
        /// nothing, so a dialog from an earlier profile cannot write into the current one.
        /// </summary>
        public int generation;
        /// <summary>
        /// Set once the message is queued; afterwards Persist and FinishSaving return early so the
        /// removed draft is not stored again.
        /// </summary>
        public bool sent;
        public bool hasSaved;
        /// <summary>
        /// Message of the last failed SaveDraft, reset to null after a success; FinishSaving turns
        /// it into an IOException.
        /// </summary>
        public string? saveError;
        public Action RefreshFormatControls;
        public bool reply;
        public bool forward;
        public WindowsAudio.Playback greetingPlayback;
        public TabControl tabs;
        public Window dialog;
        public WrapPanel attachmentsPanel;
        /// <summary>
        /// Started when recording begins and stopped by SaveRecording or by a recording failure.
        /// </summary>
        public DispatcherTimer limit;
        public Button? record;
        public StackPanel actions;
        public ContextMenu signatureMenu;
        public Button signatureButton;
        public Border shelfBorder;
        public Grid editor;
        public DispatcherTimer autosave;
        public List<CreativeShelf> shelves;
        /// <summary>
        /// Each of these three methods builds the same flat list: every account's Email followed by
        /// its ReplyAddress, so two accounts give four entries.
        /// </summary>
        public string[] ToAddresses() => owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        public string[] CcAddresses() => owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        public string[] BccAddresses() => owner.accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).ToArray();
        public void DisposeRecipientHints(object? _, EventArgs __)
        {
            foreach (var hint in recipientHints) hint.Dispose();
        }
        public void KeyDown(KeyEventArgs e)
        {
            // Sound plays only with the setting on, no recording running, and no modifier or Shift
            // alone, so shortcuts such as Ctrl+S stay silent.
            var play = owner.settings.Typewriter && recorder is null && (e.KeyModifiers == Avalonia.Input.KeyModifiers.None || e.KeyModifiers == Avalonia.Input.KeyModifiers.Shift);
            if (play) Typewriter.Play(owner.profile, e.Key, owner.settings.TypingVolume, Program.IsQa);
        }
        public void Edited() { draftDirty = true; info.Text = Localization.T("Editing — your draft saves automatically."); }
        public void DocumentTextChanged(object? _, TextChangedEventArgs __) => draftDirty = true;
        public void DocumentSelectionChanged(object? _, Avalonia.Controls.SelectionChangedEventArgs __) => draftDirty = true;
        public void ToggleRecipients() => recipients.IsVisible = !recipients.IsVisible;
        public void RefreshRecipientIcons()
        {
            // Cleared first; if the To text does not parse as an address list the badge row stays
            // empty.
            recipientIcons.Children.Clear();
            if (!InternetAddressList.TryParse(to.Text, out var recipients)) return;
            // At most four recipients get a badge. Each shows the display name, or the address
            // when the name is empty, and the full address as tooltip.
            foreach (var recipient in recipients.Mailboxes.Take(4))
            {
                var sender = owner.BuddyPerson(recipient.Address);
                var badge = new BuddyBadge(BuddyIcons.Resolve(sender?.BuddyIconId, recipient.Address), string.IsNullOrEmpty(recipient.Name) ? recipient.Address : recipient.Name, 24);
                ToolTip.SetTip(badge, recipient.ToString()); recipientIcons.Children.Add(badge);
            }
        }
        public void ToChanged(object? _, TextChangedEventArgs __) => RefreshRecipientIcons();
        public void ToggleRecipientsFromMenu() => recipients.IsVisible = !recipients.IsVisible;
        public void RefreshDocument()
        { document.Apply(draft, owner.catalog.Stationery.FirstOrDefault(p => p.Id == draft.Paper)); }
        public void Changed(object? _, Avalonia.Interactivity.RoutedEventArgs __) => draftDirty = true;
        public void ToggleTyping(object? _, Avalonia.Interactivity.RoutedEventArgs __)
        { owner.settings.Typewriter = typing.IsChecked ?? false; owner.store.Settings = owner.settings; }
        public Draft DraftForTest() { return draft; }
        public void SetInfoForTest(string message) => info.Text = message;
        public void Capture()
        {
            // document.Capture builds the new record, and the with-expression overrides account,
            // To, Subject and a fresh copy of the attachment list. Null text becomes an empty
            // string, and the sender falls back to account.
            draft = document.Capture(draft) with
            {
                AccountId = (sender.SelectedItem as MailAccount ?? account).Id,
                To = to.Text ?? "", Subject = subject.Text ?? "",
                Attachments = [.. attachments]
            };
            draft.Cc = cc.Text ?? ""; draft.Bcc = bcc.Text ?? "";
            draft.Receipt = receipt.IsChecked ?? false;
        }
        public void Persist(bool onlyIfChanged = false)
        {
            // && binds tighter than ||, so the last condition only skips an unchanged draft that
            // was already saved once and only when onlyIfChanged is true.
            if (generation != owner.profileGeneration || sent || onlyIfChanged && hasSaved && !draftDirty) return;
            Capture();
            // An entirely empty draft is never written. Example: a dialog opened and closed
            // without typing has zero characters, no attachments, cartoons or stickers, and no
            // letter, card or custom stationery, so no draft is stored.
            if (draft.To.Length + draft.Subject.Length + draft.Body.Length + draft.SignatureText.Length
                + attachments.Count + draft.Cartoons.Count + draft.Stickers.Count == 0
                && draft.Letter is null && draft.Card is null && draft.CustomStationery is null) return;
            // A failure is kept in saveError and shown instead of thrown, so autosave keeps the
            // dialog usable; FinishSaving reports it when closing.
            try { owner.store.SaveDraft(draft); hasSaved = true; draftDirty = false; owner.RefreshDraftCounts(); saveError = null; info.Text = Localization.T("Your letter, illustrations and attachments are saved on this PC."); }
            catch (Exception error) { saveError = error.Message; info.Text = Localization.Format("Draft needs attention: {0}", error.Message); }
        }
        public void Apply(CreativeItem item)
        {
            Capture();
            // Branches on Kind: "Letters" sets paper, "Ecards" sets a card, and any other kind is
            // inserted as an illustration; every branch ends in Persist.
            if (item.Kind == "Letters")
            {
                draft.CustomStationery = null;
                draft.Letter = item.Paper(AppContext.BaseDirectory);
                LetterLayout.Choose(draft); RefreshFormatControls(); RefreshDocument();
                // Posted to the UI thread, so the scroll reset and focus run after the current
                // handler has finished.
                Dispatcher.UIThread.Post(() => { document.Offset = new(0, 0); document.FocusWriting(); });
            }
            else if (item.Kind == "Ecards")
            {
                draft.CustomStationery = null;
                // Computed before CardGreeting is overwritten below. The body counts as a
                // placeholder when empty or still equal to the previous card's greeting. Example:
                // "Happy birthday!" left from the last card is replaced, while any edited text is
                // kept.
                var placeholder = string.IsNullOrWhiteSpace(document.Body) || (draft.CardGreeting.Length > 0 && document.Body == draft.CardGreeting);
                // Same rule for the subject, checked against the previous CardSubject.
                var subjectPlaceholder = string.IsNullOrWhiteSpace(subject.Text) || (draft.CardSubject.Length > 0 && subject.Text == draft.CardSubject);
                EcardDesigns.Apply(draft, item, owner.creativeLibrary, AppContext.BaseDirectory);
                draft.CardTitle = Localization.T(item.Title);
                draft.CardGreeting = Localization.T(item.Message);
                draft.CardSubject = Localization.T(item.Title);
                RefreshFormatControls();
                if (subjectPlaceholder) this.subject.Text = draft.CardSubject;
                if (placeholder) document.ReplaceGreeting(draft.CardGreeting);
                RefreshDocument(); Dispatcher.UIThread.Post(() => { document.Offset = new(0, 0); });
            }
            else document.Insert(item.Cartoon(AppContext.BaseDirectory));
            Persist();
            info.Text = item.Kind == "Letters"
                ? Localization.Format("{0} letter paper applied.", item.Name)
                : item.Kind == "Ecards"
                    ? Localization.T("Your card is ready. Edit the heading and add your own words.")
                    : Localization.T("Illustration inserted in your letter. Keep writing below it.");
        }
        public void SignatureChanged(object? _, Avalonia.Controls.SelectionChangedEventArgs __)
        {
            // Re-applies the newly selected sender's default signature only while the current one
            // was added automatically, so a signature picked by hand stays. reply || forward asks
            // for the reply default.
            if (!draft.SignatureAutomatic || sender.SelectedItem is not MailAccount account) return;
            Signatures.Apply(draft, Signatures.Default(owner.settings, account.Id, reply || forward), automatic: true);
            RefreshDocument();
        }
        public IReadOnlyList<StationeryTemplate> SavedStationery() => owner.settings.CustomStationery;
        public bool IsNotifierEdition(Character c) => c.Edition == owner.settings.NotifierEdition;
        public void OpenLibrary()
        {
            // Tab index picks the library: 1 e-cards, 2 stickers, 4 animations, any other index
            // letters. Chosen items come back through Apply.
            owner.OpenCreativeLibrary(tabs.SelectedIndex == 1 ? "Ecards"
                : tabs.SelectedIndex == 2 ? "Stickers"
                : tabs.SelectedIndex == 4 ? "Animations"
                : "Letters", dialog, Apply);
        }
        public void ApplyStationery(StationeryTemplate item)
        {
            using (DiagnosticLog.Measure("stationery.apply"))
            {
                Capture();
                StationeryTemplates.Apply(draft, item);
                RefreshFormatControls();
                RefreshDocument();
                Persist();
                document.FocusWriting();
                info.Text = Localization.Format("Applied: {0}", item.Name);
            }
        }
        public void ChooseStationery() => owner.StationeryDialog(dialog, ApplyStationery, draft.CustomStationery?.Id);
        public void ClearDesign()
        {
            // Resets every paper and card field to plain paper, then redraws and saves; body,
            // recipients and attachments are left as they are.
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
            Persist();
        }
        public void RefreshAttachments()
        {
            attachmentsPanel.Children.Clear();
            // One button per attachment path. Each gets its own DraftAttachment, so clicking it
            // removes exactly that path.
            foreach (var current in attachments.ToList())
            {
                var removal = new DraftAttachment();
                removal.compose = this;
                removal.path = current;
                var button = Ui.Button("", removal.Remove, false);
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                content.Children.Add(new AttachmentGlyph(AttachmentTypes.Kind(removal.path, ""), 23));
                content.Children.Add(Ui.Text(Path.GetFileName(removal.path), 12, null));
                content.Children.Add(Ui.Text("×", 15, null));
                button.Content = content;
                ToolTip.SetTip(button, Localization.Format("Remove attachment: {0}", Path.GetFileName(removal.path)));
                Avalonia.Automation.AutomationProperties.SetName(button, Localization.Format("Remove attachment: {0}", Path.GetFileName(removal.path)));
                attachmentsPanel.Children.Add(button);
            }
        }
        public void SaveRecording()
        {
            // Stopped first, even when no recording is running.
            limit.Stop();
            if (recorder is null) return;
            // A GUID in "N" format (32 hex digits, no dashes) gives each WAV file a distinct name
            // under the profile's recordings folder.
            var path = Path.Combine(owner.profile, "recordings", "Voice-note-" + Guid.NewGuid().ToString("N") + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                recorder.Save(path);
                attachments.Add(path);
                draftDirty = true;
            }
            finally
            {
                // Runs even if Save throws, so a failed save never leaves the recorder open. The
                // exception still propagates, and the list is only refreshed on success.
                recorder.Dispose();
                recorder = null;
                if (record is not null) record.Content = owner.ToolContent(Localization.T("Voice note"), "mic", true);
            }
            RefreshAttachments();
        }
        public void FinishSaving()
        {
            // Final save on close: it ends a running recording, saves only when changed, and
            // throws while a save error remains, so Closing can cancel the close.
            if (generation != owner.profileGeneration || sent) return;
            SaveRecording();
            Persist(true);
            if (saveError is not null)
                throw new IOException(Localization.Format("Cannot finish saving this draft: {0}", saveError));
        }
        public void Send()
        {
            if (sent) return;
            // Refuses while recording; the profile and quiescing checks below return silently.
            if (recorder is not null) { info.Text = Localization.T("Stop the voice recording before sending."); return; }
            if (owner.quiescing || generation != owner.profileGeneration) return;
            Capture();
            var from = sender.SelectedItem as MailAccount ?? account;
            try
            {
                // Composed first, so a composition error leaves the stored draft and dialog
                // untouched and is shown in info.
                var message = MailEngine.Compose(from, draft, owner.catalog.Html(draft));
                owner.store.SaveDraft(draft);
                owner.QueueDelivery(from, message, draft.Id);
                // Set before RemoveDraft and Close, so the Closing handler's FinishSaving returns
                // early instead of saving the removed draft again.
                sent = true;
                owner.store.RemoveDraft(draft.Id);
                dialog.Close();
                owner.PlaySendFeedback(null);
                owner.status.Text = owner.settings.Offline
                    ? Localization.T("Message saved in Outbox. It will send when you go online.")
                    : Localization.T("Message queued. Use Outbox to undo before sending.");
                owner.ProcessDeliveries();
            }
            catch (Exception error) { info.Text = error.Message; }
        }
        public Button AddAction(string name, string label, string icon, Action action)
        {
            // Flat button with icon and label. The accessible name is set separately from the
            // visible label, and the button is returned so callers can keep it, such as record.
            var button = Ui.Flat("", action);
            button.Content = owner.ToolContent(label, icon, true);
            button.Padding = new Avalonia.Thickness(11, 1);
            Avalonia.Automation.AutomationProperties.SetName(button, name);
            actions.Children.Add(button);
            return button;
        }
        public void PersistNow() => Persist();
        /// <summary>
        /// async void: files are attached after the picker closes. Only items with a local file
        /// path are added, and the list is refreshed and saved even when nothing was picked.
        /// </summary>
        public async void AttachFiles()
        {
            var provider = dialog.StorageProvider;
            var options = new FilePickerOpenOptions { AllowMultiple = true };
            options.Title = Localization.T("Attach files");
            foreach (var file in await provider.OpenFilePickerAsync(options))
                if (file.Path.IsFile) attachments.Add(file.Path.LocalPath);
            RefreshAttachments();
            Persist();
        }
        public void InsertSignature(EmailSignature? item)
        {
            // Null removes the signature. The automatic flag is passed as false here, unlike
            // SignatureChanged.
            Signatures.Apply(draft, item, false);
            RefreshDocument();
            Persist();
            info.Text = item is null
                ? Localization.T("Signature removed from this letter.")
                : Localization.Format("{0} inserted. Right-click Signature for more choices.", item.Name);
        }
        public void SignatureClicked()
        {
            var from = sender.SelectedItem as MailAccount ?? account;
            // Takes the sender's default, else the first saved signature; the dialog opens only
            // when no signature exists, and its choice comes back through InsertSignature.
            var signature = Signatures.Default(owner.settings, from.Id, reply || forward) ?? owner.settings.Signatures.FirstOrDefault();
            if (signature is not null) { InsertSignature(signature); return; }
            owner.SignaturesDialog(dialog, from.Id, InsertSignature);
        }
        public void BuildSignatureMenu()
        {
            // Rebuilt at each opening so it lists the current settings: one entry per signature,
            // then Remove, a separator and Manage.
            signatureMenu.Items.Clear();
            foreach (var signature in owner.settings.Signatures)
            {
                var entry = new DraftSignatureChoice();
                entry.compose = this;
                entry.choice = signature;
                var item = new MenuItem { Header = entry.choice.Name };
                item.Click += entry.Choose;
                signatureMenu.Items.Add(item);
            }
            var remove = new MenuItem { Header = Localization.T("Remove signature") };
            remove.Click += RemoveSignature;
            signatureMenu.Items.Add(remove);
            signatureMenu.Items.Add(new Separator());
            var manage = new MenuItem { Header = Localization.T("Manage signatures…") };
            manage.Click += ManageSignatures;
            signatureMenu.Items.Add(manage);
        }
        public void RemoveSignature(object? _, Avalonia.Interactivity.RoutedEventArgs __) => InsertSignature(null);
        public void ManageSignatures(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            => owner.SignaturesDialog(dialog, (sender.SelectedItem as MailAccount ?? account).Id, InsertSignature);
        public void SignatureMenuOpening(object? _, System.ComponentModel.CancelEventArgs __) => BuildSignatureMenu();
        public void ShowSignatureMenu()
        {
            BuildSignatureMenu();
            signatureMenu.Open(signatureButton);
        }
        public void ToggleRecording()
        {
            try
            {
                // First press starts recording and the length timer; second press saves and
                // attaches it.
                if (recorder is null)
                {
                    recorder = new VoiceRecorder();
                    record!.Content = owner.ToolContent(Localization.T("Stop recording"), "stop", true);
                    info.Text = Localization.T("Recording (maximum 60 seconds)…");
                    limit.Start();
                }
                else
                {
                    SaveRecording();
                    Persist();
                }
            }
            catch (Exception error)
            {
                // On failure in either branch the timer is stopped, the recorder disposed and
                // cleared, and the button reset to "Voice note".
                limit.Stop();
                recorder?.Dispose();
                recorder = null;
                record!.Content = owner.ToolContent(Localization.T("Voice note"), "mic", true);
                info.Text = error.Message;
            }
        }
        public void RecordingLimitReached(object? _, EventArgs __)
        {
            // Same save path as the second press; errors are shown instead of thrown.
            try
            {
                SaveRecording();
                Persist();
            }
            catch (Exception error) { info.Text = error.Message; }
        }
        public void ToggleShelf()
        {
            shelfBorder.IsVisible = !shelfBorder.IsVisible;
            // The shelf column is 320 wide when visible and 0 when hidden.
            editor.ColumnDefinitions[1].Width = shelfBorder.IsVisible ? new GridLength(320) : new GridLength(0);
        }
        public void OpenAnimations() => owner.OpenCreativeLibrary("Animations", dialog, Apply);
        public void Preview()
        {
            Capture();
            try
            {
                // Composes the message as it would be sent, but on a copy addressed to the
                // dialog's own account with no Cc or Bcc, so the draft's recipients do not change.
                var message = MailEngine.Compose(sender.SelectedItem as MailAccount ?? account, draft with { To = account.Email, Cc = "", Bcc = "" }, owner.catalog.Html(draft));
                var preview = owner.Dialog(Localization.T("Your letter — preview"), 760, 760, false);
                var view = new NativeHtmlView(message, null, null, false, null);
                preview.Content = new ScrollViewer { Content = view };
                // The HTML view is disposed when the preview window closes.
                preview.Closed += (_, _) => view.Dispose();
                preview.Show(dialog);
            }
            catch (Exception error) { info.Text = error.Message; }
        }
        public void OpenSendEffects() => owner.Options("Send effects");
        public void PersistFromMenu() => Persist();
        public void AutosaveTick(object? _, EventArgs __)
        {
            // Saves only when an edit occurred since the last successful save.
            if (draftDirty) Persist();
        }
        public void Closing(object? _, WindowClosingEventArgs e)
        {
            try { FinishSaving(); }
            catch (Exception error)
            {
                // A failed final save cancels the close and shows the error, so the draft stays
                // open instead of being lost.
                e.Cancel = true;
                info.Text = error.Message;
            }
        }
    }

    private sealed class DraftAttachment
    {
        public DraftContent compose;
        public string path;

        internal void Remove()
        {
            // List.Remove drops the first equal path; the panel is then rebuilt and the draft
            // saved.
            compose.attachments.Remove(path);
            compose.RefreshAttachments();
            compose.Persist();
        }
    }

    private sealed class DraftSignatureChoice
    {
        public DraftContent compose;
        public EmailSignature choice;

        /// <summary>
        /// Each menu entry keeps its own signature, so a click inserts exactly that one.
        /// </summary>
        internal void Choose(object? source, Avalonia.Interactivity.RoutedEventArgs e) => compose.InsertSignature(choice);
    }
}
