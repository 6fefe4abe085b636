/*
 * Builds and runs the letter composer window for new mail, replies, forwards and reopened drafts.
 * Compose picks a sending account, derives recipients, subject, quote, references and forwarded
 * files from the source message, and applies any chosen design, stationery or default signature to
 * the draft. It then lays out the window, shares per-window state through one ComposeScope that
 * the event handlers read and write, and registers the window so other code can find, flush or
 * design it. A 20-second autosave, a silent save on close and a leave prompt keep the draft on
 * disk. InvisibleMail and PgpMail supply the hidden-recipient and OpenPGP answers used by the
 * sender list, and both return empty or false results here.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Styling;
using Microsoft.Win32;
using MailKit;
using MimeKit;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each optional argument selects a mode: reply, forward and replyAll need a source row or the
    /// table selection, saved reopens a stored draft, and creative or customStationery starts the
    /// draft with a design.
    /// </summary>
    void Compose(bool reply = false, bool forward = false, Draft? saved = null, bool replyAll = false, MailRow? source = null, CreativeItem? creative = null, StationeryTemplate? customStationery = null)
    {
        // && binds tighter than ||, so this returns while quiescing, or when a reply or forward is
        // asked for in the local mailbox.
        if (quiescing || (reply || forward) && LocalMailboxSelected) return;
        // A design the current plan does not allow stops the composer before any window or draft
        // is made.
        if (creative is not null && !AllowCreative(creative) || customStationery is not null && !AllowPaper(customStationery)) return;
        // A draft already open elsewhere is brought back instead of getting a second editor; the
        // map is filled near the end of this method, keyed by draft Id.
        if (saved is not null && draftEditors.TryGetValue(saved.Id, out var opened)) { RestoreDraftEditor(opened); return; }
        var current = Active; if (current is null) { AddAccount(); return; }
        var row = source ?? table.SelectedItem as MailRow;
        var s = new ComposeScope { owner = this, reply = reply, forward = forward };
        // New messages may only be sent from accounts that are not LocalOnly; saved drafts,
        // replies and forwards may keep any account as a candidate.
        var choices = saved is not null || reply || forward ? accounts : accounts.Where(account => !account.LocalOnly).ToList();
        // The current account is passed only when one account is selected, not all; the row's and
        // the saved draft's accounts are also offered. With no usable sender the user is sent to
        // add an account.
        s.account = CompositionContext.Sender(choices, AllAccountsSelected ? null : current.Id, row?.AccountId, saved?.AccountId, reply || forward); if (s.account is null) { AddAccount(); return; }
        if (saved is not null)
        {
            saved = store.MaterializeDraftFiles(saved);
            var oldPaper = saved.Letter;
            if (oldPaper is not null)
            {
                // When the draft's letter paper still exists in the library, a fresh copy replaces
                // the stored one only if the image bytes are identical, so a draft keeps its own
                // paper if the library image has changed.
                var libraryPaper = creativeLibrary.Items.FirstOrDefault(i => i.Kind == "Letters" && i.Id == oldPaper.Id);
                if (libraryPaper is not null) { var freshPaper = libraryPaper.Paper(AppContext.BaseDirectory); if (freshPaper.Image.AsSpan().SequenceEqual(oldPaper.Image)) saved.Letter = freshPaper; }
            }
        }
        // The original message is loaded only for a reply or forward with a row; every quote and
        // header value below is empty when it is null.
        MimeMessage? message = (reply || forward) && row is not null ? store.Message(row.Id) : null;
        var originalSubject = message?.Subject ?? "";
        var received = message is null ? null : ReceivedMessageBody.FormattedSource(message);
        var quotedText = message is null ? "" : ReceivedMessageBody.VisibleText(message, received);
        var intro = message is null ? "" : forward ? $"-------- Forwarded message --------\nFrom: {message.From}\nDate: {message.Date}" : $"— {message.From} wrote —";
        // PrepareQuote can return null; the new draft's body then carries the intro and quoted
        // text as plain text, two line breaks below an empty first line.
        var quote = message is null ? null : NativeHtmlView.PrepareQuote(message, intro, quotedText, received);
        // A new id is 32 hex digits ("N" format). A reply is addressed to Reply-To when present,
        // else From; a forward starts with no recipient. A reply subject already starting with
        // "Re:" in any case is kept, so "RE: Lunch" stays; otherwise "Re: " or "Fwd: " is
        // prefixed, and "Fwd: Plan" forwarded becomes "Fwd: Fwd: Plan".
        s.draft = saved ?? new Draft(Guid.NewGuid().ToString("N"), s.account.Id, reply && message is not null ? (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).ToString() : "", message is not null && (reply || forward) ? reply && originalSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? originalSubject : $"{(reply ? "Re: " : "Fwd: ")}{originalSubject}" : "", message is not null && quote is null ? $"\n\n{intro}\n{quotedText}" : "", []) { Paper = "plain", Receipt = settings.RequestReceipts, Quote = quote };
        // Only a fresh forward copies the original attachments; a reopened draft already lists its
        // files.
        if (forward && saved is null && message is not null)
        {
            var index = 0;
            foreach (var attachment in message.Attachments)
            {
            // The name falls back from the disposition file name, to the content type name, to a
            // fixed name for an attached message or any other part.
            var name = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? (attachment is MessagePart ? "forwarded-message.eml" : "attachment");
                // GetFileName drops any directory part of the name, and each attachment gets its
                // own numbered folder under the draft's id, so two files both named report.pdf
                // land in .../0/report.pdf and .../1/report.pdf.
                var safe = Path.GetFileName(name); var target = Path.Combine(profile, "forwarded-files", s.draft.Id, (index++).ToString(), string.IsNullOrWhiteSpace(safe) ? "attachment" : safe);
                // A MIME part is decoded, an attached message is written whole, and anything else
                // is skipped; the index has already advanced, so folder numbers may have gaps.
                using var stream = new MemoryStream(); if (attachment is MimePart part && part.Content is not null) part.Content.DecodeTo(stream); else if (attachment is MessagePart inner && inner.Message is not null) inner.Message.WriteTo(stream); else continue; AttachmentFiles.Write(target, stream.ToArray()); s.draft.Attachments.Add(target);
            }
        }
        // A reply threads under the original: In-Reply-To is its Message-Id, and References is its
        // own list with that id appended when present.
        if (reply && message is not null) { s.draft.InReplyTo = message.MessageId; s.draft.References = message.References.ToList(); if (message.MessageId is not null) s.draft.References.Add(message.MessageId);
            // The addresses being replied to, compared without regard to case, are handed to the
            // filter that screens Reply All recipients.
            var senders = (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).Mailboxes.Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Reply All fills Cc from the original To and Cc mailboxes that pass IsOtherRecipient,
            // keeping the first of any addresses equal without regard to case.
            if (replyAll) s.draft.Cc = string.Join(", ", message.To.Mailboxes.Concat(message.Cc.Mailboxes).Where(new ReplyFilter { replyAddresses = senders, session = s }.IsOtherRecipient).DistinctBy(m => m.Address, StringComparer.OrdinalIgnoreCase).Select(m => m.ToString()));
        }
        if (creative is not null)
        {
            // Letters set the paper; Ecards apply the design and localized greeting and title,
            // filling the subject and body only when empty; any other kind adds a cartoon. Draft
            // is a record, so subject and body are changed through with-copies.
            if (creative.Kind == "Letters") s.draft.Letter = creative.Paper(AppContext.BaseDirectory);
            else if (creative.Kind == "Ecards") { EcardDesigns.Apply(s.draft, creative, creativeLibrary, AppContext.BaseDirectory); s.draft.CardGreeting = Localization.T(creative.Message); s.draft.CardSubject = Localization.T(creative.Title); if (s.draft.Subject.Length == 0) s.draft = s.draft with { Subject = s.draft.CardSubject }; if (s.draft.Body.Length == 0) s.draft = s.draft with { Body = s.draft.CardGreeting }; }
            else s.draft.Cartoons.Add(creative.Cartoon(AppContext.BaseDirectory));
        }
        if (customStationery is not null) StationeryTemplates.Apply(s.draft, customStationery);
        // A non-blank single signature setting is migrated and settings are written back on every
        // compose until it is blank.
        if (!string.IsNullOrWhiteSpace(settings.Signature)) { Signatures.Migrate(settings); store.Settings = settings; }
        // The default signature is applied only once per draft; the flag stays on the draft so
        // reopening does not add it again.
        if (!s.draft.SignatureInitialized) { Signatures.Apply(s.draft, Signatures.Default(settings, s.account.Id, reply || forward), true); s.draft.SignatureInitialized = true; }
        if (creative?.Kind == "Letters") LetterLayout.Choose(s.draft);
        // A new draft counts as dirty so it is saved; a reopened one counts as saved. The
        // generation is taken from profileGeneration, which restore increments.
        s.generation = profileGeneration; s.sent = false; s.draftDirty = saved is null; s.hasSaved = saved is not null; s.saveError = null; var suppressLeaveDraftPrompt = false;
        s.recorder = null; s.greetingPlayback = null; s.record = null;
        var dialog = s.dialog = Dialog(Localization.T("Write a little joy"), 1260, 930, false);
        dialog.MinWidth = 860; dialog.MinHeight = 620; FitCreativeWindow(dialog, 1260, 930); dialog.RequestedThemeVariant = ThemeVariant.Light; dialog.Background = Brushes.White;
        // Rows: 0 heading, 1 action strip, 2 From, 3 To, 4 Subject, 5 Cc and Bcc, 6 format
        // toolbar, 7 editor and Style Box, 8 attachments, 9 footer note, 10 save and send buttons.
        var root = new Grid { RowDefinitions = new("42,70,36,36,36,Auto,Auto,*,Auto,Auto,48") };
        var top = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(20, 8) }; top.Children.Add(Ui.Text(Localization.T("A little hello. A lot of you."), 19)); var step = Ui.Text(Localization.T("YOUR WORDS, WITH A LITTLE PERSONALITY"), 8, Ui.Muted); step.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(step, 1); top.Children.Add(step); root.Children.Add(Ui.LineBorder(top, Ui.Pale));
        // Plan recomputes the sender list: hidden-text watermarks, whether every address can be
        // encrypted to, and whether the draft signs. Each sender shows a dot whose width is 10 per
        // mark, one colour solid or a gradient. updatingSenders is raised while the list is reset
        // so the SelectionChanged handler ignores it, and Plan is unhooked on close.
        var to = s.to = Ui.Input(Localization.T("Recipient"), s.draft.To); var subject = s.subject = Ui.Input(Localization.T("Subject"), s.draft.Subject); var cc = s.cc = Ui.Input(Localization.T("Cc"), s.draft.Cc); var bcc = s.bcc = Ui.Input(Localization.T("Bcc"), s.draft.Bcc); var sender = s.sender = new ComboBox { ItemsSource = s.SenderChoices(s.account), SelectedItem = s.account, HorizontalAlignment = HorizontalAlignment.Left }; s.updatingSenders = false; void Plan() { if (sender.SelectedItem is MailAccount selected) s.account = selected; var network = to.Text + cc.Text + bcc.Text; foreach (var input in new[] { to, cc, bcc }) { var hidden = network.Length > 0 ? InvisibleMail.HiddenText(input.Text ?? "") : ""; if (input.Watermark != hidden) input.Watermark = hidden; input.FontStyle = network.Length > 0 && hidden.Length > 0 ? FontStyle.Italic : FontStyle.Normal; ToolTip.SetTip(input, network.Length > 0 && hidden.Length > 0 ? Localization.T("No other recipient can see this hidden contact.") : null); } var mailboxes = InvisibleMail.Mailboxes(network); var encrypt = mailboxes.Count > 0 && mailboxes.All(PgpMail.CanEncrypt); var sign = s.draft.SigningKeyId?.Length is > 0 || (s.account.PgpPrivateKeys.Count > 0 && ModifierKeys.HasFlag(KeyModifiers.Shift)); sender.ItemTemplate = new FuncDataTemplate<MailAccount>((alias, _) => { if (alias is null) return new TextBlock(); var identity = alias; var parts = new List<IBrush> { networkColors[identity.Provider]! }; if (encrypt) parts.Add(encryptedColor!); if (sign) parts.Add(signedColor!); return new Grid { ColumnDefinitions = new($"Auto,{10 * parts.Count}"), ColumnSpacing = 6, Children = { new TextBlock { Text = alias.Email, VerticalAlignment = VerticalAlignment.Center }, new Border { Width = 10 + 10 * (parts.Count - 1), Height = 10, Background = Gradient(parts), CornerRadius = new(6), VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1 } } }; }, supportsRecycling: false); s.updatingSenders = true; sender.ItemsSource = s.SenderChoices(s.account); sender.SelectedItem = s.account; s.updatingSenders = false; UpdateSubscriptionSigILLUMINATE(s.account, sign, encrypt); } mailboxPlanChanged += Plan; dialog.Closed += (_, _) => mailboxPlanChanged -= Plan;
        // Each address field gets its own completion helper with the own-address source for that
        // field; all three are disposed when the window closes.
        var recipientHints = s.recipientHints = new RecipientCompletion[] { new(to, root, store, s.OwnAddressesForTo), new(cc, root, store, s.OwnAddressesForCc), new(bcc, root, store, s.OwnAddressesForBcc) };
        dialog.Closed += (_, _) => { foreach (var hint in recipientHints) hint.Dispose(); };
        var info = s.info = Ui.Text(Localization.T("Your draft saves automatically on this PC."), 10, Ui.Muted); info.TextWrapping = TextWrapping.Wrap;
        var attachments = s.attachments = s.draft.Attachments.ToList();
        var attachmentsPanel = s.attachmentsPanel = new WrapPanel();
        var textBox = new LetterTextBox { PlaceholderText = Localization.T("Write your message…"), Text = s.draft.Body };
        LetterCanvas document = null!;
        // document is declared first so the key callback can call it. The typewriter sound plays
        // on every key; Ctrl+Z undoes and Ctrl+Shift+Z redoes unless another handler already took
        // the key.
        document = s.document = new LetterCanvas(s.draft, textBox, args =>
        {
            s.PlayTypewriter(args);
            if (args.Handled || !args.KeyModifiers.HasFlag(KeyModifiers.Control) || args.Key != Key.Z) return;
            dialog.Activate();
            if (args.KeyModifiers.HasFlag(KeyModifiers.Shift)) document.RedoEdit(); else document.UndoEdit();
            args.Handled = true;
        });
        // After sending, body edits no longer mark the draft dirty, so the close handlers do not
        // save it again.
        document.Notice += v => info.Text = Localization.T(v); document.Changed += () => { if (!s.sent) s.draftDirty = true; };
        foreach (var v in new[] { to, subject, cc, bcc }) v.TextChanged += (_, _) => { if (!s.sent) s.draftDirty = true; info.Text = Localization.T("Unsaved changes"); };
        // Skipped while Plan resets the list. A draft without a signature gets the new account's
        // default with its SigningKeyId kept. Otherwise a signature tied to another account is
        // swapped for this account's default; the last Apply argument is true only when the
        // current signature came from the default fallback.
        sender.SelectionChanged += (_, _) => { if (s.updatingSenders) return; Plan(); if (!s.draft.SignatureInitialized) { var keys = s.draft.SigningKeyId; Signatures.Apply(s.draft, Signatures.Default(settings, s.account.Id, reply || forward), true); s.draft.SignatureInitialized = true; s.draft.SigningKeyId = keys; s.RefreshDocument(); return; } var current = settings.Signatures.FirstOrDefault(x => x.Id == s.draft.SignatureId) ?? Signatures.Default(settings, s.account.Id, reply || forward); if (current?.AccountId is not null && current.AccountId != s.account.Id) { var matching = Signatures.Default(settings, s.account.Id, reply || forward); Signatures.Apply(s.draft, matching, s.draft.SignatureId != current.Id); s.RefreshDocument(); } };
        // The Cc and Bcc row starts visible only when the draft already holds Cc or Bcc text.
        var recipients = s.recipients = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, IsVisible = s.draft.Cc.Length + s.draft.Bcc.Length > 0 }; recipients.Children.Add(Field(Localization.T("Cc"), cc)); var bccField = Field(Localization.T("Bcc"), bcc); Grid.SetColumn(bccField, 1); recipients.Children.Add(bccField); Grid.SetRow(recipients, 5); root.Children.Add(recipients);
        foreach (var (control, label, fieldRow) in new (Control, string, int)[] { (sender, "From", 2), (to, "To", 3), (subject, "Subject", 4) })
        { var field = Field(label, control, label == "To" ? Ui.Flat(Localization.T("Cc & Bcc"), s.ToggleRecipients) : null); Grid.SetRow(field, fieldRow); root.Children.Add(field); }
        buddyPeople = store.Contacts; var recipientIcons = s.recipientIcons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, MaxWidth = 160 }; to.TextChanged += (_, _) => s.RefreshRecipientIcons();
        s.RefreshRecipientIcons();
        // The To field is the border in row 3; its column-2 action is swapped for a panel of
        // recipient icons plus the Cc and Bcc button.
        if (((root.Children.OfType<Border>().First(b => Grid.GetRow(b) == 3)).Child is Grid toGrid))
        {
            var toActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            toActions.Children.Add(recipientIcons); toActions.Children.Add(Ui.Flat(Localization.T("Cc & Bcc"), s.ToggleRecipientFields));
            var existing = toGrid.Children.FirstOrDefault(c => Grid.GetColumn(c) == 2); if (existing is not null) toGrid.Children.Remove(existing);
            Grid.SetColumn(toActions, 2); toGrid.Children.Add(toActions);
        }
        var receipt = s.receipt = new CheckBox { Content = Localization.T("Read receipt"), IsChecked = s.draft.Receipt, Margin = new(9, 0) }; receipt.IsCheckedChanged += (_, _) => { s.draft.Receipt = receipt.IsChecked == true; document.MarkChanged(); };
        var typing = s.typing = new CheckBox { Content = Localization.T("Typewriter"), IsChecked = settings.Typewriter, Margin = new(7, 0) }; typing.IsCheckedChanged += (_, _) => { settings.Typewriter = typing.IsChecked == true; document.MarkChanged(); };
        var toolbar = Ui.LineBorder(ComposerToolbar(dialog, document, () => s.draft, s.ShowMessage, receipt, typing, out s.RefreshFormatControls)); Grid.SetRow(toolbar, 6); root.Children.Add(toolbar);
        var editor = s.editor = new Grid { ColumnDefinitions = new("*,320") }; editor.Children.Add(document);
        var shelf = new Grid { RowDefinitions = new("43,*,Auto"), Background = Ui.Pale };
        var shelfHeading = Ui.Column(Ui.Text(Localization.T("STYLE BOX"), 11), Ui.Text(Localization.T("Find something that feels like you."), 10, Ui.Muted)); shelfHeading.Spacing = 3; shelfHeading.Margin = new(13, 7); shelf.Children.Add(shelfHeading);
        var tabs = s.tabs = new TabControl { Classes = { "stylebox" } }; var shelves = s.shelves = new List<CreativeShelf>();
        sender.SelectionChanged += (_, _) => s.RefreshRecipientIcons();
        void UseStationery(StationeryTemplate choice) { s.ApplyStationery(choice); tabs.SelectedIndex = 0; }
        // Letters, Ecards and Stickers are tabs 0 to 2, Sounds is 3 and Animations 4; without
        // subscription features the Style Box opens on Animations.
        foreach (var kind in new[] { "Letters", "Ecards", "Stickers" })
        { var tab = new CreativeShelf(creativeLibrary, kind, s.ApplyCreative, true, RequiredGalleryFeature, OfferCreativeUpgrade, s.CustomStationery, UseStationery, CanUsePaper); shelves.Add(tab); tabs.Items.Add(Ui.ShelfTab(kind, tab)); }
        var greetings = s.greetings = catalog.Characters.Where(c => c.Sounds.Count > 0).GroupBy(c => c.Edition).ToList();
        // Only characters with at least one sound are grouped by edition; the list starts on the
        // notifier's edition, or the first group when FindIndex gives -1.
        var soundCollection = s.soundCollection = new ComboBox { Name = "SoundCollection", ItemsSource = greetings.Select(g => BuiltInCollectionName(g.Key)).ToList(), HorizontalAlignment = HorizontalAlignment.Left, SelectedIndex = Math.Max(0, greetings.FindIndex(s.IsNotifierEdition))};
        AutomationProperties.SetName(soundCollection, Localization.T("Sounds"));
        var greetingRows = s.greetingRows = new StackPanel { Spacing = 8 };
        soundCollection.SelectionChanged += (_, _) => s.RefreshGreetings(); s.RefreshGreetings();
        var greetingsPage = Ui.Column(soundCollection, greetingRows); greetingsPage.Margin = new(12); greetingsPage.Spacing = 8; tabs.Items.Add(Ui.ShelfTab("Sounds", new ScrollViewer { Content = greetingsPage }));
        var animations = new CreativeShelf(creativeLibrary, "Animations", s.ApplyCreative, true, RequiredGalleryFeature, OfferCreativeUpgrade); shelves.Add(animations); tabs.Items.Add(Ui.ShelfTab("Animations", animations)); tabs.SelectedIndex = HasSubscriptionFeatures ? 0 : 4; Grid.SetRow(tabs, 1); shelf.Children.Add(tabs);
        var shelfFooter = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(6) };
        shelfFooter.Children.Add(Ui.Flat(Localization.T("Open full gallery…"), s.OpenLibrary));
        shelfFooter.Children.Add(Ui.Flat(Localization.T("My stationery…"), s.ChooseStationery));
        shelfFooter.Children.Add(Ui.Flat(Localization.T("Clear design"), s.ClearDesign));
        Grid.SetRow(shelfFooter, 2); shelf.Children.Add(shelfFooter);
        var shelfBorder = s.shelfBorder = new Border { Child = shelf, BorderBrush = Ui.Line, BorderThickness = new(1, 0, 0, 0) };
        Grid.SetColumn(shelfBorder, 1); editor.Children.Add(shelfBorder); Grid.SetRow(editor, 7); root.Children.Add(editor);
        // The 60-second timer caps a voice note: its Tick is wired to RecordingLimitReached below.
        var limit = s.limit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        var actions = s.actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10, 4) };
        // Every action button first checks the design of the open tab (1 checks the card, 2 passes
        // "Sticker", others the letter paper), then runs, marks the document changed and returns
        // focus to it.
        Button Tool(string name, string label, string icon, Action call) { var b = new Button { Classes = { "compose-action" }, MinHeight = 44, MinWidth = 68, Padding = new(5, 3), Margin = new(2, 0), Content = new StackPanel { Spacing = 1, Background = Brushes.Transparent, Height = 38, Children = { new Viewbox { Width = 17, Height = 15, Child = Ui.IconGlyph(icon, autoSizing: true) }, Ui.Text(label, 8) } } }; ToolTip.SetTip(b, label); AutomationProperties.SetName(b, name); b.Click += (_, _) => { if (!s.AllowCreative(tabs.SelectedIndex == 1 ? "Ecards" : tabs.SelectedIndex == 2 ? "Sticker" : "Letters")) return; call(); document.MarkChanged(); document.Focus(); }; actions.Children.Add(b); return b; }
        Tool("Send", Localization.T("Send"), "send", s.Send);
        Tool("Save draft", Localization.T("Save"), "file", s.SaveNow);
        ToolTip.SetTip(Tool("Insert image…", Localization.T("Insert image…"), "image", s.PickImages), Localization.T("Insert an image at the cursor")); Tool("Attach…", Localization.T("Attachment"), "attach", s.AttachFiles);
        var signatureButton = s.signatureButton = Tool("Signature", Localization.T("Signature"), "edit", s.InsertSignature);
        ToolTip.SetTip(signatureButton, Localization.T("Insert your signature. Right-click to choose another, remove it or manage signatures."));
        var signatureMenu = s.signatureMenu = new ContextMenu();
        signatureMenu.Opening += (_, menu) => RefreshSignatureButton();
        void UseSignature(string? id) => s.ApplySignature(settings.Signatures.FirstOrDefault(signature => signature.Id == id));
        void ShowSignatureMenu() => signatureMenu.Open(signatureButton);
        void RefreshSignatureButton()
        {
            // Rebuilt each time the menu opens: signatures for every account or for this account,
            // a check on the draft's current one, "No signature" checked when both text and HTML
            // are blank, and the manager.
            MenuItem[] items = [ ..settings.Signatures.Where(signature => signature.AccountId is null || signature.AccountId == s.account.Id)
                .Select(signature => new MenuItem { Header = signature.Name, Icon = s.draft.SignatureId == signature.Id ? Ui.IconGlyph("check", 13) : null, Command = new RelayCommand(() => UseSignature(signature.Id)) }),new MenuItem { Header = Localization.T("No signature"), Icon = string.IsNullOrWhiteSpace(s.draft.SignatureText) && string.IsNullOrWhiteSpace(s.draft.SignatureHtml) ? Ui.IconGlyph("check", 13) : null, Command = new RelayCommand(() => UseSignature(null)) }, new MenuItem { Header = Localization.T("Manage signatures…"), Command = new RelayCommand(() => s.ManageSignatures(null, new())) }];
            signatureMenu.ItemsSource = items;
        }
        RefreshSignatureButton();
        signatureButton.ContextMenu = signatureMenu;
        var signatureOptions = Ui.Flat("▾", ShowSignatureMenu);
        signatureOptions.Padding = new(2, 6); signatureOptions.MinWidth = 18; signatureOptions.VerticalAlignment = VerticalAlignment.Center; AutomationProperties.SetName(signatureOptions, Localization.T("Choose or manage signatures")); ToolTip.SetTip(signatureOptions, Localization.T("Choose, remove or manage signatures"));
        actions.Children.Add(signatureOptions);
        // One button both starts and stops recording, chosen by whether a recorder exists.
        s.record = Tool("Voice note", Localization.T("Voice note"), "mic", () => { if (s.recorder is null) s.ToggleRecording(); else s.StopRecording(); });
        limit.Tick += s.RecordingLimitReached;
        Tool("Style box", Localization.T("Style Box"), "flower", () => { dialog.Topmost = true; s.ToggleShelf(); dialog.Topmost = false; });
        Tool("Gallery", Localization.T("Gallery"), "heart", s.OpenLibrary);
        Tool("Preview letter", Localization.T("Preview"), "mail", () => s.Preview());
        ToolTip.SetTip(Tool("Send effects", Localization.T("Send effects"), "send", s.OpenSendEffects), Localization.T("Choose, preview or turn off the send animation and swoosh."));
        // A reliable, horizontally scrollable command strip, so the message area remains usable on small screens.
        var actionScroller = new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var actionBar = Ui.LineBorder(actionScroller, Ui.Toolbar("light"));
        Grid.SetRow(actionBar, 1); root.Children.Add(actionBar);
        attachmentsPanel.Margin = new(18, 3); Grid.SetRow(attachmentsPanel, 8); root.Children.Add(attachmentsPanel);
        var trust = Ui.Text(Localization.T("Every email includes “Brought to you by TORTERIX” with a download link. See Preview."), 11, Ui.Muted); trust.TextWrapping = TextWrapping.Wrap; trust.Margin = new(18, 7); Grid.SetRow(trust, 9); root.Children.Add(trust);
        var bottom = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 15, Margin = new(18, 5) }; info.VerticalAlignment = VerticalAlignment.Center; bottom.Children.Add(info);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; buttons.Children.Add(Ui.Button(Localization.T("Save draft"), () => s.Save())); buttons.Children.Add(Ui.Button(Localization.T("Send a little joy"), s.Send, true)); Grid.SetColumn(buttons, 1); bottom.Children.Add(buttons); Grid.SetRow(bottom, 10); root.Children.Add(bottom);
        // Autosave runs every 20 seconds. On close, a dirty unsent draft is saved silently unless
        // leaving was chosen, and only if it is already stored or has content, so an empty new
        // draft is never written.
        var saver = s.autosave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) }; saver.Tick += async (_, _) => { await s.Save(); }; dialog.Closed += async (_, _) => { if (s.draftDirty && !s.sent && !suppressLeaveDraftPrompt && (store.Drafts().Any(x => x.Id == s.draft.Id) || PersistedContent(s.draft))) await s.SaveChanged("silent"); }; dialog.Closed += s.DialogClosed;
        try
        {
            // If showing the window fails it is closed and the error rethrown, before any
            // registration below.
            s.RefreshFormatControls(); Ui.LetterPalette(root); dialog.Content = root; dialog.Show(this);
        } catch { dialog.Close(); throw; }
        // Registration lets other code reopen, flush, design and stock this window. Closing passes
        // straight through while quiescing, after sending, when leaving was chosen, or for a clean
        // saved draft without error; otherwise it asks. "leave" sets the flag around a second
        // Close so the handler lets it through, and "save" closes only when Save reports success.
        draftEditors.Add(s.draft.Id, dialog); draftFlushers[dialog] = () => s.Save(); creativeSessions[dialog] = s.ApplyCreative; customStationerySessions[dialog] = UseStationery; foreach (var tab in shelves) stationeryShelves.Add(tab); dialog.Closing += async (_, e) => { if (quiescing || s.sent || suppressLeaveDraftPrompt || (!s.draftDirty && s.hasSaved && s.saveError is null)) return; e.Cancel = true; var choice = await Ui.Choose(Localization.T("Leave this draft?"), Localization.T("Your message has unsaved changes."), Localization.T("Keep editing"), [(Localization.T("Save and close"), "save"), (Localization.T("Leave without saving"), "leave")]); if (choice != "save") { if (choice == "leave") { suppressLeaveDraftPrompt = true; dialog.Close(); suppressLeaveDraftPrompt = false; } return; } if (await s.Save()) dialog.Close(); };
        // Autosave starts only after the window is shown and registered.
        saver.Start();
    }

    /// <summary>
    /// One composer row: its caption, the input, and an optional action in column 2.
    /// </summary>
    Border Field(string label, Control input, Control? action = null)
    {
        // Column widths: a 72-pixel caption, the input filling the rest, and an auto-sized action.
        var row = new Grid { ColumnDefinitions = new("72,*,Auto"), ColumnSpacing = 8, Margin = new(18, 0) };
        var caption = Ui.Text(Localization.T(label), 11, Ui.Muted); caption.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(caption);
        input.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(input, 1); row.Children.Add(input);
        if (action is not null) { action.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(action, 2); row.Children.Add(action); }
        return Ui.LineBorder(row);
    }
    /// <summary>
    /// What a saved draft must hold to be worth keeping; the same test as ComposeScope.SaveDraft.
    /// </summary>
    static bool PersistedContent(Draft draft) => draft.To.Length + draft.Subject.Length + draft.Body.Length + draft.SignatureText.Length + draft.Attachments.Count + draft.Cartoons.Count + draft.Stickers.Count > 0 || draft.Letter != null || draft.Card != null || draft.CustomStationery != null;
    // The sender list marks each address with its mail network (the account's provider), then
    // with encryption and signing when they apply.
    static readonly Dictionary<string, IBrush?> networkColors = new() { ["google"] = Brush.Parse("#4285F4"), ["microsoft"] = Brush.Parse("#00A4EF"), ["imap"] = Ui.Muted };
    static readonly IBrush? encryptedColor = Ui.Green, signedColor = Ui.Blue;
    /// <summary>
    /// One mark is returned as its own brush; more become a horizontal gradient with evenly spaced
    /// stops at index/(count-1), so three marks sit at 0, 0.5 and 1.
    /// </summary>
    static IBrush Gradient(List<IBrush> parts) => parts.Count == 1 ? parts[0] : new LinearGradientBrush
    {
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = [.. parts.Select((part, index) => new GradientStop(((ISolidColorBrush)part).Color, index / (parts.Count - 1.0)))]
    };
    /// <summary>
    /// Avalonia reports the keyboard modifiers only with an input event; outside one, none are known.
    /// </summary>
    static KeyModifiers ModifierKeys => KeyModifiers.None;
    /// <summary>
    /// Takes the sender's signing and encryption marks. This build keeps no OpenPGP keys (PgpMail), so
    /// both are false and there is nothing beyond the sender list's marks to update.
    /// </summary>
    void UpdateSubscriptionSigILLUMINATE(MailAccount account, bool sign, bool encrypt) { }

    private sealed partial class ComposeScope
    {
        /// <summary>
        /// Saves now; true when nothing is left unsaved through an error.
        /// </summary>
        internal Task<bool> Save()
        {
            // SaveDraft runs synchronously; the result is read from saveError after it, wrapped in
            // a completed task.
            SaveDraft();
            return Task.FromResult(saveError is null);
        }

        /// <summary>
        /// Saves only a changed draft; "silent" leaves the info line as it was.
        /// </summary>
        internal Task SaveChanged(string mode)
        {
            // The info text is captured before saving so silent mode can put it back over whatever
            // SaveDraft wrote.
            var shown = info.Text;
            SaveDraft(true);
            if (mode == "silent") info.Text = shown;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The composer's tools run under the design of the open Style Box kind: a gallery letter paper
        /// or card in this draft that the plan does not include offers the upgrade and stops the tool.
        /// </summary>
        internal bool AllowCreative(string kind)
        {
            // Only letter paper and cards carry an id here; any other kind looks up a null id.
            var id = kind == "Letters" ? draft.Letter?.Id : kind == "Ecards" ? draft.Card?.Id : null;
            var item = owner.creativeLibrary.Items.FirstOrDefault(i => i.Kind == kind && i.Id == id);
            // A design not found in the library, or no design at all, is always allowed; a library
            // item goes to the window's plan check.
            return item is null || owner.AllowCreative(item);
        }
    }
}

/// <summary>
/// Hidden ("invisible") recipients. No form of address marks a contact hidden in this build, so no
/// field text is hidden; the mailboxes are the addresses the text holds.
/// </summary>
static class InvisibleMail
{
    /// <summary>
    /// No text is hidden, so Plan clears every watermark and keeps fields upright.
    /// </summary>
    public static string HiddenText(string text) => "";
    /// <summary>
    /// Unparseable text gives no mailboxes, so Plan then treats the message as not encryptable.
    /// </summary>
    public static List<MailboxAddress> Mailboxes(string text) => InternetAddressList.TryParse(text, out var list) ? list.Mailboxes.ToList() : [];
}

/// <summary>
/// OpenPGP for the composer. This build keeps no public or secret keys, so no mailbox can be
/// encrypted to and no account signs.
/// </summary>
static class PgpMail
{
    /// <summary>
    /// With this always false, Plan's encrypt flag is false for any non-empty recipient list, and
    /// the count check makes it false for an empty one.
    /// </summary>
    public static bool CanEncrypt(MailboxAddress mailbox) => false;
    extension(MailAccount account)
    {
        // An extension block gives every account an empty key list, so Plan signs only when the
        // draft already has a SigningKeyId.
        public IReadOnlyList<string> PgpPrivateKeys => [];
    }
}
