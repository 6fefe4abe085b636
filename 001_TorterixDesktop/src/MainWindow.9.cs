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
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    void Compose(bool reply = false, bool forward = false, Draft? saved = null, bool replyAll = false, MailRow? source = null, CreativeItem? creative = null, StationeryTemplate? customStationery = null)
    {
        if (quiescing || (reply || forward) && LocalMailboxSelected) return;
        if (creative is not null && !AllowCreative(creative) || customStationery is not null && !AllowPaper(customStationery)) return;
        if (saved is not null && draftEditors.TryGetValue(saved.Id, out var opened)) { RestoreDraftEditor(opened); return; }
        var current = Active; if (current is null) { AddAccount(); return; }
        var row = source ?? table.SelectedItem as MailRow;
        var choices = saved is not null || reply || forward ? accounts : accounts.Where(account => account.Kind != MailAccountKind.Newsletter).ToList();
        var account = CompositionContext.Sender(choices, AllAccountsSelected ? null : current.Id, row?.AccountId, saved?.AccountId, reply || forward); if (account is null) { AddAccount(); return; }
        if (saved is not null)
        {
            saved = store.MaterializeDraftFiles(saved);
            var oldPaper = saved.Letter;
            if (oldPaper is not null)
            {
                var libraryPaper = creativeLibrary.Items.FirstOrDefault(i => i.Kind == "Letters" && i.Id == oldPaper.Id);
                if (libraryPaper is not null) { var freshPaper = libraryPaper.Paper(AppContext.BaseDirectory); if (freshPaper.Image.AsSpan().SequenceEqual(oldPaper.Image)) saved.Letter = freshPaper; }
            }
        }
        MimeMessage? message = (reply || forward) && row is not null ? store.Message(row.Id) : null;
        var originalSubject = message?.Subject ?? "";
        var received = message is null ? null : ReceivedMessageBody.FormattedSource(message);
        var quotedText = message is null ? "" : ReceivedMessageBody.VisibleText(message, received);
        var intro = message is null ? "" : forward ? $"-------- Forwarded message --------\nFrom: {message.From}\nDate: {message.Date}" : $"— {message.From} wrote —";
        var quote = message is null ? null : NativeHtmlView.PrepareQuote(message, intro, quotedText, received);
        var d = saved ?? new Draft(Guid.NewGuid().ToString("N"), account.Id, reply && message is not null ? (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).ToString() : "", message is not null && (reply || forward) ? reply && originalSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? originalSubject : $"{(reply ? "Re: " : "Fwd: ")}{originalSubject}" : "", message is not null && quote is null ? $"\n\n{intro}\n{quotedText}" : "", []) { Paper = "plain", Receipt = settings.RequestReceipts, Quote = quote };
        if (forward && saved is null && message is not null)
        {
            var index = 0;
            foreach (var attachment in message.Attachments)
            {
            var name = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? (attachment is MessagePart ? "forwarded-message.eml" : "attachment");
                var safe = Path.GetFileName(name); var target = Path.Combine(profile, "forwarded-files", d.Id, (index++).ToString(), string.IsNullOrWhiteSpace(safe) ? "attachment" : safe);
                using var stream = new MemoryStream(); if (attachment is MimePart part && part.Content is not null) part.Content.DecodeTo(stream); else if (attachment is MessagePart inner && inner.Message is not null) inner.Message.WriteTo(stream); else continue; AttachmentFiles.Write(target, stream.ToArray()); d.Attachments.Add(target);
            }
        }
        if (reply && message is not null) { d.InReplyTo = message.MessageId; d.References = message.References.ToList(); if (message.MessageId is not null) d.References.Add(message.MessageId);
            var senders = (message.ReplyTo.Count > 0 ? message.ReplyTo : message.From).Mailboxes.Select(m => m.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (replyAll) d.Cc = string.Join(", ", message.To.Mailboxes.Concat(message.Cc.Mailboxes).Where(m => !account.Profiles.Any(profile => profile.Address.Equals(m.Address, StringComparison.OrdinalIgnoreCase)) && !senders.Contains(m.Address)).DistinctBy(m => m.Address, StringComparer.OrdinalIgnoreCase).Select(m => m.ToString()));
        }
        if (creative is not null)
        {
            if (creative.Kind == "Letters") d.Letter = creative.Paper(AppContext.BaseDirectory);
            else if (creative.Kind == "Ecards") { EcardDesigns.Apply(d, creative, creativeLibrary, AppContext.BaseDirectory); d.CardGreeting = Localization.T(creative.Message); d.CardSubject = Localization.T(creative.Title); if (d.Subject.Length == 0) d = d with { Subject = d.CardSubject }; if (d.Body.Length == 0) d = d with { Body = d.CardGreeting }; }
            else d.Cartoons.Add(creative.Cartoon(AppContext.BaseDirectory));
        }
        if (customStationery is not null) StationeryTemplates.Apply(d, customStationery);
        if (!string.IsNullOrWhiteSpace(settings.Signature)) { Signatures.Migrate(settings); store.Settings = settings; }
        if (!d.SignatureInitialized) { Signatures.Apply(d, Signatures.Default(settings, account.Id, reply || forward), true); d.SignatureInitialized = true; }
        if (creative?.Kind == "Letters") LetterLayout.Choose(d);
        var generation = profileGeneration; bool sent = false, draftDirty = saved is null, hasSaved = saved is not null; string? saveError = null;
        WaveRecorder? recorder = null; GrScriptPlayback? greetingPlayback = null; Button? record = null;
        var dialog = Dialog(Localization.T("Write a little joy"), 1260, 930, false);
        dialog.MinWidth = 860; dialog.MinHeight = 620; FitCreativeWindow(dialog, 1260, 930); dialog.RequestedThemeVariant = ThemeVariant.Light; dialog.Background = Brushes.White;
        var root = new Grid { RowDefinitions = new("42,70,36,36,36,Auto,Auto,*,Auto,Auto,48") };
        var top = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(20, 8) }; top.Children.Add(Ui.Text(Localization.T("A little hello. A lot of you."), 19)); var step = Ui.Text(Localization.T("YOUR WORDS, WITH A LITTLE PERSONALITY"), 8, Ui.Muted); step.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(step, 1); top.Children.Add(step); root.Children.Add(Ui.LineBorder(top, Ui.Pale));
        var to = Ui.Input(Localization.T("Recipient"), d.To); var subject = Ui.Input(Localization.T("Subject"), d.Subject); var cc = Ui.Input(Localization.T("Cc"), d.Cc); var bcc = Ui.Input(Localization.T("Bcc"), d.Bcc); ComboBox sender = new() { ItemsSource = SenderAliases(account), SelectedItem = account, HorizontalAlignment = HorizontalAlignment.Left }; bool updatingSenders = false; void Plan() { if (sender.SelectedItem is MailAccount selected) account = selected; var network = to.Text + cc.Text + bcc.Text; foreach (var input in new[] { to, cc, bcc }) { var hidden = network.Length > 0 ? InvisibleMail.HiddenText(input.Text ?? "") : ""; if (input.Watermark != hidden) input.Watermark = hidden; input.FontStyle = network.Length > 0 && hidden.Length > 0 ? FontStyle.Italic : FontStyle.Normal; ToolTip.SetTip(input, network.Length > 0 && hidden.Length > 0 ? Localization.T("No other recipient can see this hidden contact.") : null); } var mailboxes = InvisibleMail.Mailboxes(network); var encrypt = mailboxes.Count > 0 && mailboxes.All(PgpMail.CanEncrypt); var sign = d.SigningKeyId?.Length is > 0 || (account.PgpPrivateKeys.Count > 0 && ModifierKeys.HasFlag(KeyModifiers.Shift)); sender.ItemTemplate = new FuncDataTemplate<MailAccount>((alias, _) => { var identity = account.ProfileFor(alias.Address); var parts = new List<IBrush> { networkColors[identity.Network]! }; if (encrypt) parts.Add(encryptedColor!); if (sign) parts.Add(signedColor!); return new Grid { ColumnDefinitions = new($"14,{10 * parts.Count}"), ColumnSpacing = 6, Children = { new TextBlock { Text = alias.Address, VerticalAlignment = VerticalAlignment.Center }, new Border { Width = 10 + 10 * (parts.Count - 1), Height = 10, Background = Gradient(parts), CornerRadius = new(6), VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1 } } }; }, supportsRecycling: false); updatingSenders = true; sender.ItemsSource = SenderAliases(account); sender.SelectedItem = account; updatingSenders = false; UpdateSubscriptionSigILLUMINATE(account, sign, encrypt); } mailboxPlanChanged += Plan; dialog.Closed += (_, _) => mailboxPlanChanged -= Plan;
        RecipientCompletion[] recipientHints = { new(to, root, store, () => RecipientSuggestions(to)), new(cc, root, store, () => RecipientSuggestions(cc)), new(bcc, root, store, () => RecipientSuggestions(bcc)) };
        dialog.Closed += (_, _) => { foreach (var hint in recipientHints) hint.Dispose(); };
        var info = Ui.Text(Localization.T("Your draft saves automatically on this PC."), 10, Ui.Muted); info.TextWrapping = TextWrapping.Wrap;
        List<string> attachments = d.Attachments.ToList();
        var attachmentsPanel = new WrapPanel();
        var textBox = new LetterTextBox { PlaceholderText = Localization.T("Write your message…"), Text = d.Body };
        LetterCanvas document = null!;
        document = new LetterCanvas(d, textBox, args =>
        {
            if (args.Handled || !args.KeyModifiers.HasFlag(KeyModifiers.Control) || args.Key != Key.Z) return;
            dialog.Activate();
            if (args.KeyModifiers.HasFlag(KeyModifiers.Shift)) document.Redo(); else document.Undo();
            args.Handled = true;
        });
        document.Notice += v => info.Text = Localization.T(v); document.Changed += () => { if (!sent) draftDirty = true; };
        foreach (var v in new[] { to, subject, cc, bcc }) v.TextChanged += (_, _) => { if (!sent) draftDirty = true; info.Text = Localization.T("Unsaved changes"); };
        sender.SelectionChanged += (_, _) => { if (updatingSenders) return; Plan(); if (!d.SignatureInitialized) { var keys = d.SigningKeyId; Signatures.Apply(d, Signatures.Default(settings, account.Id, reply || forward), true); d.SignatureInitialized = true; d.SigningKeyId = keys; document.ApplyDesign(d); return; } var current = Signatures.For(settings, d.SignatureId) ?? Signatures.Default(settings, account.Id, reply || forward); if (current.AccountId is not null && current.AccountId != account.Id) { var matching = Signatures.Default(settings, account.Id, reply || forward); Signatures.Apply(d, matching, d.SignatureId != current.Id); document.ApplyDesign(d); } };
        var recipients = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 8, IsVisible = d.Cc.Length + d.Bcc.Length > 0 }; recipients.Children.Add(Field(Localization.T("Cc"), cc)); var bccField = Field(Localization.T("Bcc"), bcc); Grid.SetColumn(bccField, 1); recipients.Children.Add(bccField); Grid.SetRow(recipients, 5); root.Children.Add(recipients);
        foreach (var (control, label, fieldRow) in new (Control, string, int)[] { (sender, "From", 2), (to, "To", 3), (subject, "Subject", 4) })
        { var field = Field(label, control, label == "To" ? Ui.Flat(Localization.T(""), ShowRecipients) : null); Grid.SetRow(field, fieldRow); root.Children.Add(field); }
        buddyPeople = store.Contacts; recipientIcons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, MaxWidth = 160 }; to.TextChanged += (_, _) => RefreshBuddies();
        RefreshNetworkAvatar();
        if (((root.Children.OfType<Border>().First(b => Grid.GetRow(b) == 3)).Child is Grid toGrid))
        {
            var toActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            toActions.Children.Add(recipientIcons); toActions.Children.Add(Ui.Flat(Localization.T(""), InvisibleAddress));
            var existing = toGrid.Children.FirstOrDefault(c => Grid.GetColumn(c) == 2); if (existing is not null) toGrid.Children.Remove(existing);
            Grid.SetColumn(toActions, 2); toGrid.Children.Add(toActions);
        }
        var receipt = new CheckBox { Content = Localization.T("Read receipt"), IsChecked = d.Receipt, Margin = new(9, 0) }; receipt.IsCheckedChanged += (_, _) => { d.Receipt = receipt.IsChecked == true; document.MarkChanged(); };
        var typing = new CheckBox { Content = Localization.T("Typewriter"), IsChecked = settings.Typewriter, Margin = new(7, 0) }; typing.IsCheckedChanged += (_, _) => { settings.Typewriter = typing.IsChecked == true; document.MarkChanged(); };
        var toolbar = Ui.LineBorder(ComposerToolbar(dialog, document, () => d, value => { d.Paper = value; document.RestorePaper(); MailPreview(d); }, receipt, typing, out var RefreshFormatControls)); Grid.SetRow(toolbar, 6); root.Children.Add(toolbar);
        var editor = new Grid { ColumnDefinitions = new("*,320") }; editor.Children.Add(document);
        var shelf = new Grid { RowDefinitions = new("43,*,Auto"), Background = Ui.Pale };
        var shelfHeading = Ui.Column(Ui.Text(Localization.T("STYLE BOX"), 11), Ui.Text(Localization.T("Find something that feels like you."), 10, Ui.Muted)); shelfHeading.Spacing = 3; shelfHeading.Margin = new(13, 7); shelf.Children.Add(shelfHeading);
        var tabs = new TabControl { Classes = { "stylebox" } }; var shelves = new List<CreativeShelf>();
        sender.SelectionChanged += (_, _) => RefreshGreetingAvatar();
        void UseStationery(StationeryTemplate choice) { d.CustomPaper = choice.Background; StationeryTemplates.Apply(d, choice); document.ApplyDesign(d); tabs.SelectedIndex = 0; }
        foreach (var kind in new[] { "Letters", "Ecards", "Stickers" })
        { var tab = new CreativeShelf(creativeLibrary, kind, create, true, RequiredGalleryFeature, OfferCreativeUpgrade, () => stationeries, UseStationery, CanUsePaper); shelves.Add(tab); tabs.Items.Add(Ui.ShelfTab(kind, tab)); }
        var greetings = catalog.Characters.Where(c => c.Sounds.Count > 0).GroupBy(c => c.Edition).ToList();
        var soundCollection = new ComboBox { Name = "SoundCollection", ItemsSource = greetings.Select(g => BuiltInCollectionName(g.Key)).ToList(), HorizontalAlignment = HorizontalAlignment.Left, SelectedIndex = Math.Max(0, greetings.FindIndex(g => g.Any(c => d.CardGrCode == c.GrCode)))};
        AutomationProperties.SetName(soundCollection, Localization.T("Sounds"));
        var greetingRows = new StackPanel { Spacing = 8 };
        soundCollection.SelectionChanged += (_, _) => RefreshImportedGreetings(); RefreshImportedGreetings();
        var greetingsPage = Ui.Column(soundCollection, greetingRows); greetingsPage.Margin = new(12); greetingsPage.Spacing = 8; tabs.Items.Add(Ui.ShelfTab("Sounds", new ScrollViewer { Content = greetingsPage }));
        var animations = new CreativeShelf(creativeLibrary, "Animations", create, true, RequiredGalleryFeature, OfferCreativeUpgrade); shelves.Add(animations); tabs.Items.Add(Ui.ShelfTab("Animations", animations)); tabs.SelectedIndex = HasSubscriptionFeatures ? 0 : 4; Grid.SetRow(tabs, 1); shelf.Children.Add(tabs);
        var shelfFooter = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(6) };
        shelfFooter.Children.Add(Ui.Flat(Localization.T("Open full gallery…"), ShowGallery));
        shelfFooter.Children.Add(Ui.Flat(Localization.T("My stationery…"), EditStationery));
        shelfFooter.Children.Add(Ui.Flat(Localization.T("Clear design"), clearDesignSelection));
        Grid.SetRow(shelfFooter, 2); shelf.Children.Add(shelfFooter);
        var shelfBorder = new Border { Child = shelf, BorderBrush = Ui.Line, BorderThickness = new(1, 0, 0, 0) };
        Grid.SetColumn(shelfBorder, 1); editor.Children.Add(shelfBorder); Grid.SetRow(editor, 7); root.Children.Add(editor);
        var limit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10, 4) };
        Button Tool(string name, string label, string icon, Action call) { var b = new Button { Classes = { "compose-action" }, MinHeight = 44, MinWidth = 68, Padding = new(5, 3), Margin = new(2, 0), Content = new StackPanel { Spacing = 1, Background = Brushes.Transparent, Height = 38, Children = { new Viewbox { Width = 17, Height = 15, Child = Ui.IconGlyph(icon, autoSizing: true) }, Ui.Text(label, 8) } } }; ToolTip.SetTip(b, label); b.Click += (_, _) => { if (!AllowCreative(tabs.SelectedIndex == 1 ? "Ecards" : tabs.SelectedIndex == 2 ? "Sticker" : "Letters")) return; call(); document.MarkChanged(); document.Focus(); }; actions.Children.Add(b); return b; }
        Tool("Send", Localization.T("Send"), "send", send);
        Tool("Save draft", Localization.T("Save"), "file", save);
        ToolTip.SetTip(Tool("Insert image…", Localization.T("Insert image…"), "image", document.InsertImage), Localization.T("Insert an image at the cursor")); Tool("Attach…", Localization.T("Attachment"), "attach", () => attach(dialog, attachments, attachmentsPanel));
        var signatureButton = Tool("Signature", Localization.T("Signature"), "edit", InsertSignature);
        ToolTip.SetTip(signatureButton, Localization.T("Insert your signature. Right-click to choose another, remove it or manage signatures."));
        var signatureMenu = new ContextMenu();
        signatureMenu.Opening += (_, menu) =>
        {
            MenuItem[] items = [ ..Signatures.For(settings, account.Id)
                .Select(signature => new MenuItem { Header = signature.Name, Icon = d.SignatureId == signature.Id ? Ui.IconGlyph("check", 13) : null, Command = new RelayCommand(() => UseSignature(signature.Id)) }),new MenuItem { Header = Localization.T("No signature"), Icon = string.IsNullOrWhiteSpace(d.Signature) && string.IsNullOrWhiteSpace(d.SignatureSource) ? Ui.IconGlyph("check", 13) : null, Command = new RelayCommand(() => UseSignature(null)) }, new MenuItem { Header = Localization.T("Manage signatures…"), Command = new RelayCommand(ManageSignatures) }];
            signatureMenu.ItemsSource = items;
        };
        RefreshSignatureButton();
        signatureButton.ContextMenu = signatureMenu;
        var signatureOptions = Ui.Flat("▾", ShowSignatureMenu);
        signatureOptions.Padding = new(2, 6); signatureOptions.MinWidth = 18; signatureOptions.VerticalAlignment = VerticalAlignment.Center; AutomationProperties.SetName(signatureOptions, Localization.T("Choose or manage signatures")); ToolTip.SetTip(signatureOptions, Localization.T("Choose, remove or manage signatures"));
        actions.Children.Add(signatureOptions);
        record = Tool("Voice note", Localization.T("Voice note"), "mic", () => { if (recorder is null) Record(); else StopRecord(); });
        limit.Tick += (_, _) => StopRecord(true);
        Tool("Style box", Localization.T("Style Box"), "flower", () => { dialog.Topmost = true; document.StyleBoxOpen = tabs.SelectedIndex == 0; dialog.Topmost = false; });
        Tool("Gallery", Localization.T("Gallery"), "heart", ShowGallery);
        Tool("Preview letter", Localization.T("Preview"), "mail", () => MailPreview(d));
        ToolTip.SetTip(Tool("Send effects", Localization.T("Send effects"), "send", ChooseSendEffects), Localization.T("Choose, preview or turn off the send animation and swoosh."));
        // A reliable, horizontally scrollable command strip, so the message area remains usable on small screens.
        var actionScroller = new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var actionBar = Ui.LineBorder(actionScroller, Ui.Toolbar("light"));
        Grid.SetRow(actionBar, 1); root.Children.Add(actionBar);
        attachmentsPanel.Margin = new(18, 3); Grid.SetRow(attachmentsPanel, 8); root.Children.Add(attachmentsPanel);
        var trust = Ui.Text(Localization.T("Every email includes “Brought to you by TORTERIX” with a download link. See Preview."), 11, Ui.Muted); trust.TextWrapping = TextWrapping.Wrap; trust.Margin = new(18, 7); Grid.SetRow(trust, 9); root.Children.Add(trust);
        var bottom = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 15, Margin = new(18, 5) }; info.VerticalAlignment = VerticalAlignment.Center; bottom.Children.Add(info);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; buttons.Children.Add(Ui.Button(Localization.T("Save draft"), () => Save())); buttons.Children.Add(Ui.Button(Localization.T("Send a little joy"), send, true)); Grid.SetColumn(buttons, 1); bottom.Children.Add(buttons); Grid.SetRow(bottom, 10); root.Children.Add(bottom);
        var saver = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) }; saver.Tick += async (_, _) => { await Save(); }; dialog.Closed += async (_, _) => { if (draftDirty && !sent && (store.Load().Any(x => x.Id == d.Id) || PersistedContent(d))) await SaveChanged("silent"); };
        try
        {
            RefreshFormatControls(); Ui.LetterPalette(root); dialog.Content = root; dialog.Show(this);
        } catch { dialog.Close(); throw; }
        draftEditors.Add(d.Id, dialog); draftFlushers[dialog] = () => Save(); creativeSessions[dialog] = create; customStationerySessions[dialog] = UseStationery; foreach (var tab in shelves) stationeryShelves.Add(tab); dialog.Closing += async (_, e) => { if (quiescing || sent || suppressLeaveDraftPrompt || (!draftDirty && hasSaved && saveError is null)) return; e.Cancel = true; var choice = await Ui.Choose(Localization.T("Leave this draft?"), Localization.T("Your message has unsaved changes."), Localization.T("Keep editing"), [(Localization.T("Save and close"), "save"), (Localization.T("Leave without saving"), "leave")]); if (choice != "save") { if (choice == "leave") { suppressLeaveDraftPrompt = true; dialog.Close(); suppressLeaveDraftPrompt = false; } return; } if (await Save()) dialog.Close(); };
        saver.Start();
    }
}
