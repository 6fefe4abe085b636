using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.Net.Mail;
using Avalonia.Input.Platform;
using MimeKit;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    // Compose and the message actions on it.
    void Compose(bool reply = false, bool forward = false, Draft? saved = null, bool replyAll = false, MailRow? source = null, InlineCartoon? cartoon = null, CreativeItem? creative = null, StationeryTemplate? customStationery = null)
    {
        if (quiescing) return;
        // Local mailboxes are sent to, not from — refuse the reply rather than
        // open a composer for an account that has no place to send it.
        if (reply || forward)
            if (LocalMailboxSelected) return;
        // Re-opening a draft that is already open focuses its window instead of
        // editing the same document twice and racing its two autosaves.
        if (saved is not null && draftEditors.TryGetValue(saved.Id, out var open))
        { open.Activate(); return; }
        if (Active is not { } activeMail) { AddAccount(); return; }
        var replied = source ?? table.SelectedItem as MailRow;
        var account = CompositionContext.Sender(
            accounts, AllAccountsSelected ? null : activeMail.Id,
            replied?.AccountId, saved?.AccountId, reply || forward);
        if (account is null) { AddAccount(); return; }
        if (saved is not null)
        {
            saved = store.MaterializeDraftFiles(saved);
            if (saved.Letter is { } oldPaper && creativeLibrary.Items.FirstOrDefault(i => i.Kind == "Letters" && i.Id == oldPaper.Id) is { } stock)
            {
                var current = stock.Paper(AppContext.BaseDirectory);
                if (current.Image.AsSpan().SequenceEqual(oldPaper.Image)) saved.Letter = current;
            }
        }
        var original = (reply || forward) && replied is not null ? store.Message(replied.Id) : null;
        var replySubject = original?.Subject ?? "";
        var source_plain = original?.TextBody ?? MailText.FromHtml(original?.HtmlBody ?? "");
        var working = saved ?? new Draft(Guid.NewGuid().ToString("N"), account.Id,
            reply && original is not null ? (original.ReplyTo.Count > 0 ? original.ReplyTo : original.From).ToString() : "",
            original is not null && (reply || forward) ? (reply && replySubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? replySubject : (reply ? "Re: " : "Fwd: ") + replySubject) : "",
            original is null ? "" : forward ? "\n\n-------- Forwarded message --------\nFrom: " + original.From + "\nDate: " + original.Date + "\n\n" + source_plain
                : reply ? "\n\n— " + original.From + " wrote —\n" + source_plain : "",
            new List<string>());
        // Standard mail is the default layout when you start a letter. The red-line
        // letterhead and a greeting are a choice you add below, not the baseline.
        if (saved is null)
        {
            working.Paper = "plain";
            working.Receipt = settings.RequestReceipts;
        }
        draft = working;
        if (forward && saved is null && original is not null)
        {
            var index = 0;
            foreach (var part in original.Attachments)
            {
                var name = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? (part is MessagePart ? "forwarded-message.eml" : "attachment");
                var fileName = Path.GetFileName(name);
                var path = Path.Combine(profile, "forwarded-files", draft.Id, (index++).ToString(), string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName);
                using var content = new MemoryStream();
                if (part is MimePart { Content: not null } mime) mime.Content.DecodeTo(content);
                else if (part is MessagePart { Message: not null } message) message.Message.WriteTo(content);
                else continue;
                AttachmentFiles.Write(path, content.ToArray());
                draft.Attachments.Add(path);
            }
        }
        if (reply && original is not null)
        {
            draft.InReplyTo = original.MessageId;
            draft.References = original.References.ToList();
            if (original.MessageId is not null) draft.References.Add(original.MessageId);
            var replyAddresses = (original.ReplyTo.Count > 0 ? original.ReplyTo : original.From).Mailboxes.Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (replyAll)
                draft.Cc = string.Join(", ", original.To.Mailboxes.Concat(original.Cc.Mailboxes)
                    .Where(m => !replyAddresses.Contains(m.Address))
                    .DistinctBy(m => m.Address, StringComparer.OrdinalIgnoreCase)
                    .Select(m => m.ToString()));
        }
        if (cartoon is not null) draft.Cartoons.Add(cartoon);
        if (creative is not null)
        {
            if (creative.Kind == "Letters") draft.Letter = creative.Paper(AppContext.BaseDirectory);
            else if (creative.Kind == "Ecards")
            {
                EcardDesigns.Apply(draft, creative, creativeLibrary, AppContext.BaseDirectory);
                draft.CardGreeting = T(creative.Message);
                draft.CardSubject = T(creative.Title);
                if (draft.Subject.Length == 0) draft = draft with { Subject = draft.CardSubject };
                if (draft.Body.Length == 0) draft = draft with { Body = draft.CardGreeting };
            }
            else draft.Cartoons.Add(creative.Cartoon(AppContext.BaseDirectory));
        }
        if (customStationery is not null) StationeryTemplates.Apply(draft, customStationery);
        if (!string.IsNullOrWhiteSpace(settings.Signature))
        {
            Signatures.Migrate(settings);
            store.Settings = settings;
        }
        if (!draft.SignatureInitialized)
        {
            Signatures.Apply(draft, Signatures.Default(settings, account.Id, reply || forward), true);
            draft.SignatureInitialized = true;
        }
        if (creative?.Kind == "Letters") LetterLayout.Choose(draft);
        generation = profileGeneration;
        sent = false;
        draftDirty = saved is null;
        hasSaved = saved is not null;
        saveError = null;
        recorder = null;
        greetingPlayback = null;
        var windowDraft = draft;
        var dialog = this.dialog = Dialog(T("Write a little joy"), 1260, 930);
        draftEditors[draft.Id] = dialog;
        dialog.MinWidth = 860;
        dialog.MinHeight = 620;
        FitCreativeWindow(dialog, 1260, 930);
        dialog.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        dialog.Background = Brushes.White;
        recordButton = null;
        limit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        var root = new Grid { RowDefinitions = new("42,70,36,36,36,Auto,Auto,*,Auto,Auto,48") };
        var header = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(20, 8) };
        header.Children.Add(Ui.Text(T("A little hello. A lot of you."), 19));
        var cheer = Ui.Text(T("YOUR WORDS, WITH A LITTLE PERSONALITY"), 8, Ui.Muted);
        cheer.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cheer, 1);
        header.Children.Add(cheer);
        root.Children.Add(Ui.LineBorder(header, Ui.Pale));
        var to = this.to = Ui.Input(T("Recipient"), draft.To);
        subject = Ui.Input(T("Subject"), draft.Subject);
        var cc = this.cc = Ui.Input(T("Cc"), draft.Cc);
        var bcc = this.bcc = Ui.Input(T("Bcc"), draft.Bcc);
        var sender = this.sender = new ComboBox { ItemsSource = accounts.Where(a => !a.LocalOnly).ToList(), SelectedItem = account, HorizontalAlignment = HorizontalAlignment.Stretch };
        var recipientHints = new[]
        {
            new RecipientCompletion(to, root, store, RecipientSuggestions),
            new RecipientCompletion(cc, root, store, CcSuggestions),
            new RecipientCompletion(bcc, root, store, BccSuggestions)
        };
        dialog.Closed += (_, _) => { foreach (var hint in recipientHints) hint.Dispose(); };
        info = Ui.Text(T("Your draft saves automatically on this PC."), 10, Ui.Muted);
        info.TextWrapping = TextWrapping.Wrap;
        var attachments = this.attachments = draft.Attachments.ToList();
        attachmentsPanel = new WrapPanel();
        var bodyBox = new LetterTextBox { PlaceholderText = T("Write your message…"), Text = draft.Body };
        var document = this.document = new LetterCanvas(draft, bodyBox, args =>
        {
            if (args.Key != Key.Escape) return;
            args.Handled = true;
            dialog.Close();
        });
        document.Changed += ApplyDocument;
        foreach (var box in new[] { to, subject, cc, bcc }) box.TextChanged += (_, _) => { draftDirty = true; };
        sender.SelectionChanged += (_, _) => { draftDirty = true; ApplyPreferredPaper(); RefreshRecipientIcons(); };
        recipients = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, IsVisible = draft.Cc.Length + draft.Bcc.Length > 0 };
        recipients.Children.Add(Field(T("Cc"), cc, null));
        var bccField = Field(T("Bcc"), bcc, null);
        Grid.SetColumn(bccField, 1);
        recipients.Children.Add(bccField);
        Grid.SetRow(recipients, 5);
        root.Children.Add(recipients);
        var rows = new[] { (sender as Control, "From", 2), (to, "To", 3), (subject, "Subject", 4) };
        foreach (var (control, label, row) in rows)
        {
            var field = Field(label, control, label == "To" ? Ui.Flat(T(""), () => { if (!ShowCc || !ShowBcc) { ShowCc = ShowBcc = true; UpdateParticipantButton(); RefreshRecipientIcons(); recipients.IsVisible = true; ApplyDocument(); cc.Focus(); } else { recipients.IsVisible = false; ShowCc = ShowBcc = false; UpdateParticipantButton(); RefreshRecipientIcons(); ApplyDocument(); to.Focus(); } }) : null);
            Grid.SetRow(field, row);
            root.Children.Add(field);
        }
        buddyPeople = store.Contacts;
        recipientIcons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, MaxWidth = 160 };
        to.TextChanged += (_, _) => RefreshRecipientIcons();
        RefreshRecipientIcons();
        if (root.Children.OfType<Border>().First(b => Grid.GetRow(b) == 3).Child is Grid addressingField)
        {
            var recipient = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            recipient.Children.Add(recipientIcons);
            var addCc = Ui.Flat(T(""), () => { ShowCc = true; recipients.IsVisible = true; if (ShowBcc) { ShowCc = ShowBcc = false; recipients.IsVisible = false; } else { RefreshRecipientIcons(); ApplyDocument(); cc.Focus(); } UpdateParticipantButton(); document.Invalidate(); draftDirty = true; });
            recipient.Children.Add(addCc);
            var existingAdd = addressingField.Children.FirstOrDefault(c => Grid.GetColumn(c) == 2);
            if (existingAdd is not null) addressingField.Children.Remove(existingAdd);
            Grid.SetColumn(recipient, 2);
            addressingField.Children.Add(recipient);
        }
        var receipt = this.receipt = new CheckBox { Content = T("Read receipt"), IsChecked = draft.Receipt, Margin = new Thickness(9, 0) };
        receipt.IsCheckedChanged += (_, _) => { draftDirty = true; draft.Receipt = receipt.IsChecked == true; };
        typing = new CheckBox { Content = T("Typewriter"), IsChecked = settings.Typewriter, Margin = new Thickness(7, 0) };
        typing.IsCheckedChanged += (_, _) => { settings.Typewriter = typing.IsChecked == true; bodyBox.Flavor = settings.Typewriter ? "typewriter" : "marker"; autosave.Start(); draftDirty = true; };
        var layout = Ui.LineBorder(ComposerToolbar(dialog,document, () => draft, Share, receipt, typing, out RefreshFormatControls));
        Grid.SetRow(layout, 6); root.Children.Add(layout);
        editor = new Grid { ColumnDefinitions = new("*,320") };
        editor.Children.Add(document);
        var shelfPrintedCard = new Grid { RowDefinitions = new("43,*,Auto") };
        shelfPrintedCard.Background = Ui.Pale;
        var tray = Ui.Column(Ui.Text(T("STYLE BOX"), 11), Ui.Text(T("Find something that feels like you."), 10, Ui.Muted));
        tray.Spacing = 3; tray.Margin = new Thickness(13, 7); shelfPrintedCard.Children.Add(tray);
        tabs = new(); tabs.Classes.Add("stylebox"); shelves = new(); sender.SelectionChanged += UpdateTrayForSender;
        creativeSessions[dialog] = SendCreative;
        foreach (var box in new[] { "Letters", "Ecards", "Stickers" })
        {
            var shelf = new CreativeShelf(creativeLibrary, box, SendCreative, true, () => customStationeryTemplates, SelectCustomStationery);
            shelves.Add(shelf); stationeryShelves.Add(shelf); tabs.Items.Add(Ui.ShelfTab(box, shelf));
        }
        var sounds = new StackPanel { Spacing = 8, Margin = new Thickness(12) };
        foreach (var c in catalog.Characters.Where(c => !c.Sounds.Any(s => s.Theme == "barkley")))
        {
            var offer = Ui.Column(Ui.Text(Localization.Format("{0}’s greeting", c.Name), 13), Ui.Text(c.Sounds[0].Line, 10, Ui.Muted));
            var line = new WrapPanel();
            line.Children.Add(Ui.Button(Localization.Format("Play {0}", c.Name), () => { var sound = SoundPicker.Random(c.Sounds); var media = sound.Voice is {Length:>0} voice ? TorterixApp.ToAbsolute(voice) : catalog.AudioPath(sound); if (File.Exists(media) && Player.TryStart(media) is Process p) Sound = p; else Status = T("No sound found."); }));
            line.Children.Add(Ui.Button(Localization.Format("Attach {0} greeting", c.Name), () => { var sound = SoundPicker.Random(c.Sounds); var media = sound.Voice is {Length:>0} voice ? TorterixApp.ToAbsolute(voice) : catalog.AudioPath(sound); if (!File.Exists(media)) return; draft.Cartoons.Add(new InlineCartoon(catalog.CharacterPath(c), c.Name, media, sound.Theme?.Length > 0 ? sound.Theme : "general", sound.Line, sound.Voice is {Length:>0})); attachments.Add(media); foreach (var shelf in shelves) shelf.List.InvalidateVisual(); RebuildAttachments(); draftDirty = true; }));
            offer.Children.Add(line);
            sounds.Children.Add(new Border { Child = offer, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Background = Brushes.White });
        }
        tabs.Items.Add(Ui.ShelfTab("Sounds", new ScrollViewer { Content = sounds }));
        var animations = new CreativeShelf(creativeLibrary, "Animations", SendCreative, true, null, null);
        shelves.Add(animations); tabs.Items.Add(Ui.ShelfTab("Animations", animations));
        Grid.SetRow(tabs, 1); shelfPrintedCard.Children.Add(tabs);
        var workshopActions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        workshopActions.Children.Add(Ui.Flat(T("Open full gallery…"), () => { using var source = new LibraryConnection(); gallery = new(source.Connection, creativeLibrary, accounts, n => Status = n); gallery.IsVisible = true; gallery.Activate(); }));
        customStationerySessions[dialog] = SelectCustomStationery;
        workshopActions.Children.Add(Ui.Flat(T("My stationery…"), OpenStationeryGallery));
        workshopActions.Children.Add(Ui.Flat(T("Clear design"), () => { document.ApplyStationery(null); RefreshDesignRemoveState(); draftDirty = true; }));
        Grid.SetRow(workshopActions, 2); shelfPrintedCard.Children.Add(workshopActions);
        shelfBorder = new Border { Child = shelfPrintedCard, BorderBrush = Ui.Line, BorderThickness = new Thickness(1,0,0,0) };
        Grid.SetColumn(shelfBorder, 1); editor.Children.Add(shelfBorder); Grid.SetRow(editor, 7); root.Children.Add(editor);
        actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 4) };
        // Send carries attention color; higher-frequency actions must not compete with it.
        Button Add(string label, string text, string icon, Action action) => Controls.Icon(actions, label, text, Icons.Important.Contains(icon) ? Ui.Action : Brushes.Transparent, Icons.Glyph(icon), Icons.Important.Contains(icon) ? Ui.Ink : Ui.DeepBlue, action);
        Add("Send", T("Send"), "send", Send);
        Add("Save draft", T("Save"), "file", SaveNow);
        Add("Attach…", T("Attachment"), "attach", Attach);
        signatureButton = Add("Signature", T("Signature"), "edit", InsertSignature);
        ToolTip.SetTip(signatureButton, T("Insert your signature. Right-click to choose another, remove it or manage signatures."));
        signatureMenu = new ContextMenu();
        signatureMenu.Opening += (_, _) => RebuildSignatureMenu();
        RebuildSignatureMenu();
        signatureButton.ContextMenu = signatureMenu;
        // Other signatures are opened by a real button, not an undiscoverable right-click.
        var signatures = Ui.Flat("▾", () => { RebuildSignatureMenu(); signatureMenu.Open(signatureButton); });
        signatures.Padding = new Thickness(2,6); signatures.MinWidth = 18; signatures.VerticalAlignment = VerticalAlignment.Center;
        Avalonia.Automation.AutomationProperties.SetName(signatures, T("Choose or manage signatures"));
        ToolTip.SetTip(signatures, T("Choose, remove or manage signatures"));
        actions.Children.Add(signatures);
        recordButton = Add("Voice note", T("Voice note"), "mic", () => { if (recorder is null) Start(); else Record(); });
        limit.Tick += (_, _) => Record();
        Add("Style box", T("Style Box"), "flower", OpenDraftTray);
        Add("Gallery", T("Gallery"), "heart", OpenCharacterGallery);
        Add("Preview letter", T("Preview"), "mail", Preview);
        ToolTip.SetTip(Add("Send effects", T("Send effects"), "send", OpenSendEffects), T("Choose, preview or turn off the send animation and swoosh."));
        var scrollActions = new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var actionsBar = Ui.LineBorder(scrollActions, Ui.Toolbar("light"));
        Grid.SetRow(actionsBar, 1);
        root.Children.Add(actionsBar);
        attachmentsPanel.Margin = new Thickness(18, 3);
        Grid.SetRow(attachmentsPanel, 8);
        root.Children.Add(attachmentsPanel);
        var promo = Ui.Text(T("Every email includes “Brought to you by TORTERIX” with a download link. See Preview."), 11, Ui.Muted);
        promo.TextWrapping = TextWrapping.Wrap;
        promo.Margin = new Thickness(18, 7);
        Grid.SetRow(promo, 9);
        root.Children.Add(promo);
        var hint = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 15, Margin = new Thickness(18,5) };
        info.VerticalAlignment = VerticalAlignment.Center;
        hint.Children.Add(info);
        var send = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        send.Children.Add(Ui.Button(T("Save draft"), SaveNow));
        send.Children.Add(Ui.Button(T("Send a little joy"), Send, true));
        Grid.SetColumn(send, 1);
        hint.Children.Add(send);
        Grid.SetRow(hint, 10);
        root.Children.Add(hint);
        draftFlushers[dialog] = () =>
        {
            dialog.Focus();
            QueueDraftSave(document.Document, windowDraft);
        };
        // Writes the draft at most every twenty seconds while the window is open.
        var saver = autosave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        autosave.Tick += (_, _) => { foreach (var shelf in shelves) shelf.List.InvalidateVisual(); if (draftDirty) SaveNow(); };
        autosave.Start();
        dialog.Closing += (_, e) =>
        {
            saver.Stop(); attachments.RemoveAll(x => x.StartsWith(Profiles.Drafts, StringComparison.OrdinalIgnoreCase));
            if (!hasSaved) return;
            foreach (var txt in new[]{to,sender.SelectedItem is MailAccount mac && mac.LocalOnly ? cc : null,sender.SelectedItem is MailAccount mail && mail.LocalOnly ? bcc : null}.OfType<TextBox>())
            {
                if (txt.Text==preservedFieldText||MailHistoryCandidates(preservedFieldText,preservedFieldText.Length).Any(k=>k.Score>=.9)) { preservedFieldText=preservedFieldText.Trim(); txt.Text=preservedFieldText; txt.CaretIndex=txt.Text.Length; continue; }
                txt.Text=RecipientCorrection.Text(txt.Text, preservedFieldText);
                txt.CaretIndex=txt.Text.Length;
            }
            if (receipt is not null) windowDraft.Receipt = receipt.IsChecked == true;
            document.SaveChanges(); store.SaveDraft(windowDraft); Raise();
        };
        dialog.Closed += (_, _) => { if (sendEffectButton is not null) sendEffectButton.IsEnabled=true; foreach (var shelf in shelves) shelf.List.InvalidateVisual(); creativeSessions.Remove(dialog); customStationerySessions.Remove(dialog); draftFlushers.Remove(dialog); if (windowDraft.Id is {Length:>0} id && draftEditors.TryGetValue(id, out var editor) && ReferenceEquals(editor, dialog)) draftEditors.Remove(id); };
        RefreshPromotionOptions(); UpdateCountdown();
        Ui.LetterPalette(root); dialog.Content = root; dialog.Show(this);
    }
}
