/*
 * Builds the account-and-licence dialog and a standalone reader window for one message, plus
 * helpers that copy, select and export a message. MembershipDialog builds its whole control tree
 * once. A local UpdatePass then sets visibility, labels and colours from MembershipView and the
 * membership client, both before the dialog opens and whenever membership changes. Guard wraps
 * each account call and, when the call yields an HTTP status, schedules a delayed refresh on the
 * UI thread. OpenMessageWindow loads the selected row's message off the UI thread, rebuilds a body
 * from the row when the message has none, and lays out header, actions, body and attachments.
 * ExportMessageAs is shared by the reader, the tool strip and ExportSelectedAs.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Threading;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Size = Avalonia.Size;
using MimeKit;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task MembershipDialog()
    {
        // Only one membership dialog exists at a time. A second call brings the open one to the
        // front and returns. The Closed handler below clears the field so that the next call
        // builds a fresh dialog.
        if (membershipDialog is not null) { membershipDialog.Activate(); return; }
        var dialog = Dialog(Localization.T("Your TORTERIX — account & licence"), 680, 700, false);
        membershipDialog = dialog;
        // The client is captured once. Later button handlers dereference it with ! and so expect
        // it to be set while the dialog is open.
        var client = membership;
        var pass = new Border();
        var feedback = Ui.Text("", 12, Ui.Blue);
        feedback.TextWrapping = TextWrapping.Wrap;
        var actions = new StackPanel { Spacing = 16 };
        var accountForm = new StackPanel { Spacing = 10 };
        var accountLabel = Ui.Text("", 13);
        accountLabel.TextWrapping = TextWrapping.Wrap;
        var accountCard = new Border { Padding = new Thickness(15), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Child = Ui.Column(Ui.Text(Localization.T("YOUR ACCOUNT"), 9, Ui.Muted), accountLabel) };
        var email = Ui.Input(Localization.T("Your account email"));
        var code = Ui.Input(Localization.T("Six-digit sign-in code"));
        var transfer = new CheckBox { Content = Localization.T("Move my membership from another computer if needed"), FontSize = 11 };
        var accountHelp = Ui.Text("", 12, Ui.Muted);
        accountHelp.TextWrapping = TextWrapping.Wrap;
        bool vipIntroductory = client?.LastBillingOffer?.Vip?.Introductory ?? true;
        var offer = new StackPanel { Spacing = 9 };
        // Starts expanded only in the "expired" or "setup" modes. UpdatePass later collapses it
        // whenever the offer card is visible.
        var accountExpander = new Expander { Header = Localization.T("Already have a licence? Sign in"), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Left, Content = accountForm, IsExpanded = MembershipView.Mode is "expired" or "setup" };
        var billing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // This stays "standard" in the code shown, so the plain activate button buys that tier.
        // vipActivate passes "vip" directly.
        string purchaseTier = "standard";
        var requestCode = Ui.Button(Localization.T("Email me a sign-in code"), async () => await Guard("request", "have sent", async () => await client!.RequestLogin(email.Text ?? "")), false);
        // The code box is cleared only after Login returns. RefreshMembership runs after Guard
        // finishes either way, and receives true only when the view mode is "expired".
        var verifyAccount = Ui.Button(Localization.T("Verify account"), async () => { await Guard("login", "have signed", async () => { await client!.Login(email.Text ?? "", code.Text ?? "", true, transfer.IsChecked == true); code.Text = ""; }); await RefreshMembership(MembershipView.Mode == "expired"); }, false);
        var existingLicence = Ui.Flat(Localization.T("Already have a licence? Sign in"), () => MembershipEntry());
        accountForm.Children.Add(accountHelp);
        accountForm.Children.Add(email);
        accountForm.Children.Add(requestCode);
        accountForm.Children.Add(code);
        accountForm.Children.Add(transfer);
        accountForm.Children.Add(verifyAccount);
        accountForm.Children.Add(existingLicence);
        // Both purchase buttons use the same "activate" kind with Guard and differ only in the
        // tier sent to PurchaseYear.
        var activate = Ui.Button(Localization.T("Activate annual membership · US$45/year"), async () => { await Guard("activate", "is sending you to secure checkout", async () => await client!.PurchaseYear(tier: purchaseTier)); }, true);
        var vipActivate = Ui.Button(Localization.T("Choose Premium VIP · US$65 first year"), async () => { await Guard("activate", "is sending you to secure checkout", async () => await client!.PurchaseYear(tier: "vip")); }, true);
        var headline = Ui.Text(Localization.T("Your whole crew. One membership."), 22);
        headline.TextWrapping = TextWrapping.Wrap;
        var vipPrice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var vipRegular = Ui.Text("US$99", 16, Ui.Muted);
        vipRegular.TextDecorations = Avalonia.Media.TextDecorations.Strikethrough;
        vipRegular.VerticalAlignment = VerticalAlignment.Center;
        vipPrice.Children.Add(vipRegular);
        var vipAmount = Ui.Text("US$65", 30, Ui.Coral);
        vipPrice.Children.Add(vipAmount);
        var vipYear = Ui.Text(Localization.T("FIRST YEAR"), 9, Ui.Muted);
        vipYear.VerticalAlignment = VerticalAlignment.Center;
        vipPrice.Children.Add(vipYear);
        var synopsis = Ui.Text(Localization.T("TORTERIX + After Dark + Superheroes + Hollywood Scandals. All character packs included. Corporate custom stationery is separate."), 12, Ui.Muted);
        synopsis.TextWrapping = TextWrapping.Wrap;
        var vipTerms = Ui.Text(Localization.T("US$65 first year, then US$99/year automatically until canceled. Manage renewal anytime."), 11, Ui.Muted);
        vipTerms.TextWrapping = TextWrapping.Wrap;
        var card = new Border { Background = Brush.Parse(settings.Theme == "dark" ? "#213746" : "#FFF4EE"), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(20), Child = Ui.Column(Ui.Text(Localization.T("PREMIUM VIP · SIGNUP OFFER"), 10, Ui.Coral), headline, vipPrice, synopsis, vipActivate, vipTerms) };
        offer.Children.Add(card);
        offer.Children.Add(Ui.Text(Localization.T("A happy inbox. All year."), 17));
        var disclosure = Ui.Text(Localization.T("US$45 per year after your trial. Optional character packs are separate. No charge until you choose to subscribe."), 12, Ui.Muted);
        disclosure.TextWrapping = TextWrapping.Wrap;
        offer.Children.Add(disclosure);
        offer.Children.Add(activate);
        var refresh = Ui.Button(Localization.T("Refresh licence"), async () => await RefreshMembership(true), false);
        // Opens the portal address supplied by the client. The surrounding billing row is shown
        // only while the licence is active, as UpdatePass decides.
        var manage = Ui.Button(Localization.T("Manage membership"), () => WindowsDesktop.Open(client!.CustomerPortalUrl()), false); ToolTip.SetTip(manage, Localization.T("Manage billing, renewal or cancellation securely."));
        billing.Children.Add(manage);
        actions.Children.Add(accountCard);
        actions.Children.Add(accountExpander);
        actions.Children.Add(offer);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        controls.Children.Add(refresh);
        controls.Children.Add(billing);
        actions.Children.Add(controls);
        actions.Children.Add(feedback);
        actions.Children.Add(Ui.Flat(Localization.T("Preview activation celebration"), () => ShowActivationCelebration("demo")));

        // The three columns hold the icon, a stretching title, and a caption pinned to the right
        // edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10, Margin = new Thickness(24, 18) };
        header.Children.Add(Ui.Icon("paw", 24, Ui.Coral));
        var title = Ui.Text(Localization.T("Your TORTERIX"), 17);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        var accountTitle = Ui.Text(Localization.T("ACCOUNT & LICENCE"), 8, Ui.Muted);
        accountTitle.LetterSpacing = 1;
        accountTitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(accountTitle, 2);
        header.Children.Add(accountTitle);
        // Re-reads MembershipView on every call and overwrites each affected control, so calling
        // it repeatedly is harmless. The feedback colour is chosen in order: progress gives blue,
        // then Kind "Missing290" or "Missing300" gives gold, then a traveler gives coral,
        // otherwise muted. For example, a view with Progress and Traveler both true is blue.
        void UpdatePass()
        {
            var view = MembershipView;
            Ui.IconInto(pass, view.Icon, view.Color);
            feedback.Text = view.Message;
            feedback.Foreground = view.Progress ? Ui.Blue : view.Kind is "Missing290" or "Missing300" ? Ui.Gold : view.Traveler ? Ui.Coral : Ui.Muted;
            accountExpander.IsVisible = MembershipDisplay.MustShowCurrentExpander(view.Mode);
            offer.IsVisible = MembershipDisplay.ShowsOfferCard(view.Mode);
            if (offer.IsVisible)
            {
                accountExpander.IsExpanded = false;
                // Gift kinds get a gift label. Otherwise the price comes from BillingOffer and
                // falls back to "US$45.00" when there is no offer.
                activate.Content = view.Kind is "Gift" or "MaasterGift" ? Localization.T("Open your gift licence") : Localization.Format("Activate annual membership · {0}/year", client!.BillingOffer?.PriceFormatted ?? "US$45.00")!;
            }
            else activate.Content = Localization.T("Activate annual membership · US$45/year");
            requestCode.Content = Localization.T("Email me a sign-in code");
            verifyAccount.Content = view.Mode == "activating" ? Localization.T("Retry activation") : Localization.T("Sign in with account email");
            existingLicence.Content = Localization.T("Already have a licence? Sign in");
            // The first argument is false for "Gift" and "MaasterGift", so MembershipDisplay
            // decides visibility from the gift flag together with the mode.
            accountCard.IsVisible = MembershipDisplay.ShowsAccountSection(view.Kind is not "Gift" and not "MaasterGift", view.Mode);
            accountHelp.Text = Localization.T("New here? Enter your account email below, tap “Email me a sign-in code,” then enter that code. United States person? A password sent to the same email can replace the code.");
            billing.IsVisible = client?.LicenceActive == true;
            // A signed-in email is shown redacted. The state line reads "Active" when the licence
            // is active. Otherwise it uses the cached-expiry check against PaidUntilUtc, and falls
            // back to "Checking licence…".
            if (!string.IsNullOrWhiteSpace(client?.LicenceEmail))
            {
                var masked = MembershipValidation.RedactEmail(client.LicenceEmail!);
                var accountState = client.LicenceActive ? "Active" : MembershipDisplay.CacheExpired(client.PaidUntilUtc) ? Localization.T("Cached · Licence check needed") : Localization.T("Checking licence…");
                accountLabel.Text = Localization.Format("{0}\n{1}", masked, accountState)!;
            }
            else accountLabel.Text = Localization.T("Not signed in yet.\nYour licence can be activated here.");
        }
        // RunBusyAsync runs the operation. When its result is not an HttpStatusCode, Guard stops
        // there. Otherwise it shows a retry countdown and waits Membership.NextRetryDelay(status)
        // on a pool thread so the UI stays responsive. Then, back on the UI thread, it refreshes
        // membership, restores the store, re-reads the cached status and calls UpdatePass, because
        // all of these touch controls.
        async Task Guard(string kind, string action, Func<Task> operation)
        {
            if (await RunBusyAsync(kind, operation) is not System.Net.HttpStatusCode status) return;
            RetryCountdown(Localization.Format("{0}. Automatic connection recovery", action)!); _ = Task.Run(async () => { await Task.Delay((int)Membership.NextRetryDelay(status).TotalMilliseconds); await Dispatcher.UIThread.InvokeAsync(async () => { await RefreshMembership(true); await RestoreStore(); status = AccountCache.Read(profile, !MembershipDisplay.NetworkError(client!.Feedback)).HttpStatus; UpdatePass(); }); });
        }
        // The rows are header, body and footer. Only the middle row stretches, so the header and
        // footer stay fixed while the body scrolls.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(Ui.LineBorder(header));
        var body = Ui.Column(pass, actions);
        body.Spacing = 20;
        body.Margin = new Thickness(24, 20);
        // Horizontal scrolling is disabled so that wrapped text blocks wrap to the dialog's width
        // instead of growing sideways.
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        layout.Children.Add(scroll);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14, Margin = new Thickness(24, 14) };
        var keepNote = Ui.Text(Localization.T("Your downloaded mail stays yours — readable and exportable."), 11, Ui.Muted);
        keepNote.TextWrapping = TextWrapping.Wrap;
        var links = Ui.Column(keepNote, Ui.Flat(Localization.T("Pricing & pack examples"), () => WindowsDesktop.Open("https://torterix.example/pricing/")));
        links.Spacing = 3;
        footer.Children.Add(links);
        var close = Ui.Button(Localization.T("Close"), () => CloseModal(), false);
        close.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        var footerBar = new Border { Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
        Grid.SetRow(footerBar, 2);
        layout.Children.Add(footerBar);
        // Each change waits 900 ms on a pool thread and then marshals UpdatePass onto the UI
        // thread, since it edits controls.
        membershipChanged = () => Task.Run(async () => { await Task.Delay(900); await Dispatcher.UIThread.InvokeAsync(UpdatePass); });
        StartMembershipMonitor();
        dialog.Content = layout;
        // On close the field is cleared inside Mutate, the change handler is detached from
        // client.Changed, and the monitor is started again.
        dialog.Closed += (_, _) => { Mutate(() => membershipDialog = null); if (membershipChanged is not null) client!.Changed -= membershipChanged; StartMembershipMonitor(); };
        // Runs once before ShowDialog so the first frame already reflects current state. The await
        // completes only when the dialog closes.
        UpdatePass();
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds a wrapped, focusable text block with an accessible name. The MailTextSelection
    /// instance is constructed with the block and is not stored here.
    /// </summary>
    internal static SelectableTextBlock SelectableMailText(string text)
    {
        var block = new SelectableTextBlock { Text = text, FontSize = 14, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap, LineHeight = 23, Margin = new Thickness(8), Focusable = true };
        AutomationProperties.SetName(block, Localization.T("Email text"));
        new MailTextSelection(block);
        return block;
    }
    /// <summary>
    /// Returns a wrapping strip of compact buttons. The caller supplies the two callbacks that swap
    /// what the reader's body host shows.
    /// </summary>
    private Control MessageTools(Window owner, MimeMessage message, Action selectText, Action formatted)
    {
        var tools = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        void Add(string label, Action action)
        {
            var button = Ui.Button(Localization.T(label), action, false);
            button.FontSize = 10;
            button.Padding = new Thickness(8, 4);
            button.Height = 30;
            tools.Children.Add(button);
        }
        Add("Select text", selectText);
        Add("Formatted email", formatted);
        // Copies subject, sender, comma-joined recipients and readable body, skipping blank items
        // and separating the rest with a blank line. With an empty recipient list, that item is
        // dropped. Nothing is copied when no clipboard is available.
        Add("Copy all text", async () => { var text = new[] { message.Subject, message.From.ToString(), string.Join(", ", message.To.Select(a => a.ToString())), MessageText.PreferTitleHeading(MessageText.ReadableText(message)) }; if (await GetClipboard() is { } clipboard) await clipboard.SetTextAsync(string.Join(Environment.NewLine + Environment.NewLine, text.Where(item => !string.IsNullOrWhiteSpace(item)))); });
        Add("Save HTML…", async () => ExportMessageAs(message, "html", owner));
        Add("Save JSON…", async () => ExportMessageAs(message, "json", owner));
        return tools;
    }
    /// <summary>
    /// The format picks both the picker title and the file type. "html" and "json" have their own
    /// titles, and any other value, such as "eml", gets "Save complete message". A null file means
    /// the picker was dismissed. Saving runs on a pool thread with an image cache for the profile,
    /// and any exception is reported in an Info dialog instead of propagating.
    /// </summary>
    private async Task ExportMessageAs(MimeMessage message, string format, Window owner)
    {
        try
        {
            var file = await Ui.File(owner, true, Localization.T(format == "html" ? "Save email as HTML" : format == "json" ? "Save email as JSON" : "Save complete message"), format);
            if (file is null) return;
            await Task.Run(() => MessageExport.Save(file, message, format, new MailImageCache(profile)));
            status.Text = Localization.T("Email saved.");
        }
        catch (Exception error) { await Info(Localization.T("Save email"), error.Message); }
    }
    /// <summary>
    /// Does nothing without a selected mail row or while the local mailbox is selected. The message
    /// is loaded off the UI thread and disposed in finally, once the export completes.
    /// </summary>
    private async Task ExportSelectedAs(string format)
    {
        if (table.SelectedItem is not MailRow row || LocalMailboxSelected) return;
        var message = await Task.Run(() => store.Message(row.Id));
        try { await ExportMessageAs(message, format, this); }
        finally { message?.Dispose(); }
    }
    /// <summary>
    /// Opens a non-modal reader for the selected row. Any failure while loading or building the
    /// window is shown as an Info dialog.
    /// </summary>
    private async Task OpenMessageWindow()
    {
        if (table.SelectedItem is not MailRow source) return;
        try
        {
            // When the stored message has no sender but the row names one other than "Unknown
            // sender", the row's sender is added. When the message has neither a text nor an HTML
            // body, it is replaced by a fallback built from MailParsing.Parse over the row's
            // fields. A classification is passed only when HossClass is set: confidence defaults
            // to 0, and the flag is true at 75 or above, so 80 gives true and a null confidence
            // gives 0 and false.
            var message = await Task.Run(() => { var loaded = store.Message(source.Id); if (loaded?.From.Count == 0 && source.From != "Unknown sender") loaded.From.Add(new MailboxAddress(source.SenderName, source.From)); string parsedFrom = loaded?.From.ToString() ?? ""; return loaded is { TextBody: null, HtmlBody: null } ? MessageText.WithParsedFallback(loaded, source.From, MailParsing.Parse(rawMessagesId: source.RawId, itemId: source.ItemId, subject: source.Subject, preview: source.Preview, from: source.From, to: source.To, cc: source.Cc, body: source.Body, html: source.Html, date: source.Date, targetFolder: source.Folder, threadId: source.ThreadId, account: source.Account, parsedSender: parsedFrom, providerThread: source.ProviderThread, timestampMilliseconds: source.Date.ToUnixTimeMilliseconds(), bodyPartId: store.DefaultBodyPartId(source.RawId), classification: source.HossClass is null ? null : new MailParsing.Classification(source.HossClass, source.HossConfidence ?? 0, source.HossConfidence is >= 75, paused: source.HossPaused, origin: source.HossOrigin), rawMessageEnvelopeSender: source.From)) : loaded; });
            var window = Dialog(message.Subject ?? Localization.T("Read message"), 900, 740, true);
            var content = Ui.Column();
            var subject = Ui.Text(message.Subject ?? Localization.T("(No subject)"), 25, null);
            subject.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(subject);
            // The Cc line appears only when there are Cc recipients. The date is shown in local
            // time using the culture's "f" pattern.
            var header = Ui.Text(Localization.Format("{0}\nTo: {1}{2}\n{3}", message.From, message.To, message.Cc.Count > 0 ? Localization.Format("\nCc: {0}", message.Cc) : "", message.Date.LocalDateTime.ToString("f", Localization.Culture))!, 12, Ui.Muted);
            header.TextWrapping = TextWrapping.Wrap;
            var identity = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*"), ColumnSpacing = 8 };
            identity.Children.Add(BuddyButton(source.From, source.SenderName, 36));
            Grid.SetColumn(header, 1);
            identity.Children.Add(header);
            content.Children.Add(identity);
            var actions = new WrapPanel();
            actions.Children.Add(Ui.Button(Localization.T("Reply"), () => StartDraft(DraftKind.Reply, source), false));
            actions.Children.Add(Ui.Button(Localization.T("Reply all"), () => StartDraft(DraftKind.ReplyAll, source), false));
            actions.Children.Add(Ui.Button(Localization.T("Forward"), () => StartDraft(DraftKind.Forward, source), false));
            actions.Children.Add(Ui.Button(Localization.T("Clean up this sender…"), async () => { CleanMenu(source); await Task.CompletedTask; }, false));
            actions.Children.Add(Ui.Button(Localization.T("Save message…"), async () => ExportMessageAs(message, "eml", window), false));
            actions.Children.Add(Ui.Button(Localization.T("Print"), () => PrintMail(source.Subject, message), false));
            content.Children.Add(actions);

            // Rows in "__ai_spam" get a tag and a restore button. The button stores HumansClass
            // with confidence 1 and the sender as pattern, updates the in-memory row so it
            // matches, then refreshes the current view.
            if (source.Folder == "__ai_spam")
            {
                var tag = SpamTag(Localization.T("AI DETECTED SPAM"), null);
                content.Children.Add(Ui.Column(tag, Ui.Button(Localization.T("Not spam · restore & trust"), async () => { await store.UpdateMailClassificationAsync(source.Id, new MailParsing.Classification(MailParsing.HumansClass, 1, true, pattern: source.From)); source.HossClass = MailParsing.HumansClass; source.HossConfidence = 1; source.HossOrigin = MailParsing.ManualVeloarOrigin; RefreshCurrent(); }, false), Ui.Text(Localization.T("External pictures stay blocked here unless you choose Show images."), 11, Ui.Muted)));
            }

            // The host border holds whichever body view is active, and both tool callbacks replace
            // its child.
            var host = new Border();
            TextBlock? html = null;
            // The formatted view applies PreferTitleHeading and wraps the text in its own
            // ScrollViewer. The "Select text" view shows the plain readable text through
            // SelectableMailText, without that heading pass.
            void ShowFormatted() { html = new SelectableTextBlock { Text = MessageText.PreferTitleHeading(MessageText.ReadableText(message)), FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) }; host.Child = new ScrollViewer { Content = html }; }
            content.Children.Add(MessageTools(window, message, () => host.Child = SelectableMailText(MessageText.ReadableText(message)), ShowFormatted));
            content.Children.Add(host);
            // The formatted view is shown by default.
            ShowFormatted();

            foreach (var entity in message.Attachments)
            {
                // The name falls back from the disposition filename to the content-type name, then
                // to "attachment". The picture list is recomputed from the whole message for each
                // attachment.
                var name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? "attachment";
                content.Children.Add(AttachmentCard(entity, name, window, ImageAttachmentPreview.Pictures(message)));
            }
            // The window is added to closingDialogs before it closes, and the Closed handler
            // removes it on every close path.
            content.Children.Add(Ui.Button(Localization.T("Close"), () => { closingDialogs.Add(window); window.Close(); }, false));
            window.Content = new ScrollViewer { Content = content };
            window.Closed += (_, _) => closingDialogs.Remove(window);
            // The window is shown without blocking. The message is marked read afterwards, only
            // when it was unread and AutoMarkRead is on.
            window.Show(this);
            if (!source.Read && settings.AutoMarkRead) await ReadSelected(true, source);
        }
        catch (Exception error) { await Info(Localization.T("Could not open message"), error.Message); }
    }

    /// <summary>
    /// Exposes the reader-opening path to other code in the assembly without changing its
    /// behaviour.
    /// </summary>
    internal Task QaOpenMessage() => OpenMessageWindow();

}
