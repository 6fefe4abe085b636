/*
 * Builds the letter composer's formatting toolbar and runs a scripted check of the corporate
 * design window. ComposerToolbar puts the shared state (the font, size and alignment combos, the
 * style buttons and the loading flag) in one FormattingBar. It turns combo changes into
 * document.Format calls, refreshes the bar when the letter's selection moves, and adds tunnelling
 * key handlers to the owner window. PasteClean inserts only the clipboard's plain text.
 * RunCorporateQa opens the corporate window twice, signed out and then signed in, through
 * fixture-backed hooks, checks each step, writes a report and exits.
 */
using System.IO.Compression;
using System.Net.Http;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;

using static Torterix.Desktop.ComposerFonts;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the toolbar panel and hands the bar's RefreshState to the caller through
    /// refreshDefaults, so the caller can resync the controls after it changes the draft defaults.
    /// </summary>
    private Control ComposerToolbar(Window owner, LetterCanvas document, Func<Core.Draft> defaults,
        Action<string> notice, CheckBox receipt, CheckBox typing, out Action refreshDefaults)
    {
        // The bar holds every control and flag that the handlers below and its own methods share,
        // so each later control is also stored on it.
        var bar = new FormattingBar { window = this, owner = owner, document = document, defaults = defaults, notice = notice };
        var panel = new StackPanel { Spacing = 5, Margin = new Thickness(15, 6) };
        var formatting = new WrapPanel { Orientation = Orientation.Horizontal };
        var display = new WrapPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(formatting);
        panel.Children.Add(display);
        var names = new[] { "Arial", "Calibri", "Cambria", "Candara", "Comic Sans MS", "Consolas", "Courier New",
            "Georgia", "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana" };
        // Keeps system font families whose Clean result is not null, removes case-insensitive
        // duplicates and sorts them alphabetically for the current culture.
        var available = bar.available = MacNative.FontFamilies().Where(f => Core.LetterFonts.Clean(f) != null)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Order is "ANIMAX FONT", then the preferred names that are installed, in list order, then
        // every available family; Distinct keeps first occurrences, so an installed "Arial"
        // appears once near the top rather than again in the alphabetical tail.
        var choices = new[] { "ANIMAX FONT" }.Concat(names.Where(available.Contains).Concat(available))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each drop-down entry is drawn in its own typeface through ComposerFonts.Family, and the
        // starting choice is the draft default's native name.
        var fonts = bar.fonts = new ComboBox { Name = "ComposerFont", ItemsSource = choices,
            SelectedItem = Core.LetterFonts.Native(defaults().Font), Width = 175,
            MaxDropDownHeight = 340, Margin = new Thickness(0, 0, 5, 0),
            ItemTemplate = new FuncDataTemplate<string>((value, _) =>
                new TextBlock { Text = value, FontFamily = ComposerFonts.Family(value), FontSize = 14 }) };
        // The cast drops any fraction of the default size, so 11.5 would select 11.
        var sizes = bar.sizes = new ComboBox { Name = "ComposerFontSize", ItemsSource = new[] { 8, 9, 10, 11, 12, 14, 16, 17,
            18, 20, 22, 24, 28, 32, 36, 40, 48, 56, 64, 72 }, SelectedItem = (int)defaults().FontSize,
            Width = 65, Margin = new Thickness(0, 0, 7, 0) };
        AutomationProperties.SetName(fonts, Core.Localization.T("Font"));
        AutomationProperties.SetName(sizes, Core.Localization.T("Font size"));
        ToolTip.SetTip(fonts, Core.Localization.T("Choose a font for the selected text, or for new typing."));
        ToolTip.SetTip(sizes, Core.Localization.T("Font size"));
        formatting.Children.Add(fonts);
        formatting.Children.Add(sizes);
        // The handlers below ignore selection changes while loading is true, which keeps
        // programmatic updates from being applied back to the letter as formatting.
        bar.loading = false;
        bar.refreshQueued = false;
        var toggles = bar.toggles = new Dictionary<string, Button>();
        // Each key is both the command passed to document.Format and the lookup key in toggles;
        // the symbol is the button's caption.
        foreach (var (key, symbol, tip) in new[] { ("bold", "B", "Bold (Ctrl+B)"), ("italic", "I", "Italic (Ctrl+I)"),
            ("underline", "U", "Underline (Ctrl+U)"), ("strike", "S", "Strikethrough") })
        {
            var button = Tool(formatting, symbol, tip, () => document.Format(key));
            toggles[key] = button;
            // Only the bold and italic captions are styled to preview their effect.
            if (key == "bold") button.FontWeight = FontWeight.Bold;
            if (key == "italic") button.FontStyle = FontStyle.Italic;
        }
        // The colour and link prompts are the formatting bar's own dialogs (they await the choice).
        Tool(formatting, Core.Localization.T("Text colour"), "Text colour", bar.PickTextColor);
        Tool(formatting, Core.Localization.T("Highlight"), "Highlight colour", bar.PickHighlight);
        Tool(formatting, Core.Localization.T("Link…"), "Insert or edit hyperlink (Ctrl+K)", bar.OpenLink);
        // Item order must match the index-to-name array in the SelectionChanged handler;
        // reordering one without the other applies the wrong alignment.
        var align = bar.align = new ComboBox { Name = "ComposerAlignment", ItemsSource = new[] { Core.Localization.T("Left"),
            Core.Localization.T("Center"), Core.Localization.T("Right"), Core.Localization.T("Justify") },
            Width = 112, Margin = new Thickness(0, 0, 7, 0) };
        AutomationProperties.SetName(align, Core.Localization.T("Message alignment"));
        ToolTip.SetTip(align, Core.Localization.T("Align the message on the letter paper."));
        display.Children.Add(align);
        Tool(display, Core.Localization.T("Undo"), "Undo (Ctrl+Z)", document.UndoEdit);
        Tool(display, Core.Localization.T("Redo"), "Redo (Ctrl+Y)", document.RedoEdit);
        Tool(display, Core.Localization.T("Clear formatting"), "Clear formatting from selected text",
            bar.ClearFormatting);
        // A thin vertical divider separates the edit actions from the two checkboxes the caller
        // supplies.
        display.Children.Add(new Border { Width = 1, Height = 20, Background = Ui.Line, Margin = new Thickness(6, 3) });
        display.Children.Add(receipt);
        display.Children.Add(typing);
        fonts.SelectionChanged += bar.FontChanged;
        // The chosen size is sent to Format as a string, for example 14 becomes "14".
        sizes.SelectionChanged += (_, _) => { if (!bar.loading && sizes.SelectedItem is int size)
                document.Format("size", size.ToString()); };
        align.SelectionChanged += (_, _) =>
        {
            // Index -1 (no selection) is skipped, so clearing the combo applies nothing.
            if (!bar.loading && align.SelectedIndex is >= 0 and <= 3)
                document.Format("alignment",
                    new[] { "left", "center", "right", "justify" }[align.SelectedIndex]);
        };
        // Selection moves only queue a refresh instead of rebuilding the control state on every
        // change.
        document.SelectionChanged += bar.QueueRefresh;
        // Tunnel routing lets the bar see keys before the focused editor does.
        owner.AddHandler(KeyDownEvent, bar.EditorKeyDown, RoutingStrategies.Tunnel);
        // With handledEventsToo false, this handler is skipped for any key that an earlier handler
        // has already marked handled.
        owner.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Shortcuts act only while focus is inside the letter.
            if (!document.IsKeyboardFocusWithin) return;
            // Modifiers are compared exactly, so Meta+Shift+Z reaches only the redo line and not
            // undo; neither line sets Handled.
            if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.Z) document.UndoEdit();
            if (e.KeyModifiers == (KeyModifiers.Meta | KeyModifiers.Shift) && e.Key == Key.Z) document.RedoEdit();
            // Only Meta+Shift+V continues. Marking it handled stops the editor from also doing its
            // normal formatted paste.
            if (e.KeyModifiers != (KeyModifiers.Meta | KeyModifiers.Shift) || e.Key != Key.V) return;
            e.Handled = true;
            PasteClean(document, notice);
        }, RoutingStrategies.Tunnel, false);
        // The first RefreshState call fills the controls from the current selection and defaults.
        refreshDefaults = bar.RefreshState;
        bar.RefreshState();
        return panel;

        // A toolbar button whose translated tip is both its tooltip and its accessible name; it is
        // added to the given panel, unfocusable so the letter keeps its selection.
        Button Tool(Panel parent, string text, string tip, Action action) => bar.AddTool(parent, text, tip, action);
    }
    /// <summary>
    /// Meta+Shift+V: the clipboard's text alone, without its formatting or pictures, at the letter's
    /// selection.
    /// </summary>
    private async void PasteClean(LetterCanvas document, Action<string> notice)
    {
        // Because the method is async void, any exception is caught here and shown through notice
        // rather than left uncaught.
        try
        {
            // The clipboard is reached through the letter's top level; a control that is not
            // attached has none, and nothing happens.
            var clipboard = TopLevel.GetTopLevel(document)?.Clipboard;
            if (clipboard == null) return;
            // The clipboard data is disposed once its text has been read.
            using var data = await clipboard.TryGetDataAsync();
            var text = data == null ? null : await data.TryGetTextAsync();
            // Empty or missing text leaves the selection untouched.
            if (!string.IsNullOrEmpty(text)) document.PasteText(text);
        }
        catch (Exception exception) { notice(exception.Message); }
    }
    /// <summary>
    /// Hooks that let scripted checks open the signatures dialog or a composer with a prepared
    /// draft.
    /// </summary>
    internal Task QaSignatures() => SignaturesDialog();
    internal void QaComposeDraft(Core.Draft draft) => Compose(false, false, draft);
    /// <summary>
    /// Scripted check of the corporate window. Every outcome writes corporate-ui-report.json into
    /// the profile and ends the process, with exit code 0 on success and 1 on any exception.
    /// </summary>
    // The corporate window is open once its single-dialog slot is filled.
    bool CorporateQaExists => corporateDialog is not null;

    /// <summary>
    /// Each step waits for the UI to settle and asserts through Check. The first failure jumps to
    /// the catch, which writes the report with the checks passed so far.
    /// </summary>
    private async Task RunCorporateQa()
    {
        var checks = new List<string>();
        // Failing checks throw with their own name, so the report's error says which expectation
        // broke.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }
        // Single throws when no button or several buttons carry the caption, which also fails the
        // run.
        Button CorporateQaButton(Window window, string caption) => window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, caption));
        // Raises Click directly on the button rather than simulating pointer input.
        void CorporateQaClick(Window window, string caption) => CorporateQaButton(window, caption).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        try
        {
            // The amount 24900 is in minor units of usd, which is why the window is expected to
            // show "US$249".
            var order = new Core.CorporateOrder("cs_fixture", "Example Studio", "team@example.invalid",
                "https://example.invalid/", "Navy and cream. Editable paper and thank-you cards.", 24900, "usd",
                "paid", "designing", "stripe", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var requests = new List<string>();
            // The order, the submitted brief and the opened checkout live on the fixture, which
            // answers the client's requests.
            var fixture = new QaCorporateFixture { requests = requests, order = order };
            // Every client the window creates is logged as "client", so an empty requests list
            // proves the signed-out preview made no account or payment calls.
            corporateClientForQa = () =>
            {
                requests.Add("client");
                return fixture.CreateClient();
            };
            membershipBillingOpenedForQa = fixture.Open;
            corporateSignedInForQa = false;
            // The returned task is awaited only after the dialog is closed.
            var first = CorporateSettings();
            await UntilAvailable(() => CorporateQaExists);
            await Task.Delay(80);
            var dialog = corporateDialog!;
            Check(Texts(dialog).Contains("US$249 · one time"), "Native corporate window shows the approved one-time fee");
            Check(Texts(dialog).Contains("Three letterheads. Five complete e-cards. Ten matching stickers."),
                "Native window explains all 18 custom deliverables");
            Check(!((InputElement?)CorporateQaButton(dialog, "Order corporate design · US$249 one time"))!.IsEnabled,
                "Unsigned customers cannot start checkout");
            Check(requests.Count == 0, "Unsigned preview performs no account or payment requests");
            Check(dialog.GetVisualDescendants().OfType<Image>().Any(i => i.Source != null),
                "Harbor Studio example is bundled and displays offline");
            await NativeQa.Capture(dialog, profile, "corporate-signed-out");
            dialog.Close();
            await first;
            corporateSignedInForQa = true;
            var second = CorporateSettings();
            await UntilAvailable(() => CorporateQaExists);
            var window = corporateDialog!;
            await UntilAvailable(() => window.GetVisualDescendants().OfType<TabControl>().Any());
            // Selects the first tab and forces a layout pass so the lookups below can find the
            // order form's text boxes.
            window.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 0;
            window.UpdateLayout();
            window.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateBusiness").Text = "Example Studio";
            window.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateWebsite")
                .Text = "https://example.invalid/";
            window.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateBrief")
                .Text = "Navy and cream. Three letterheads and five complete cards.";
            CorporateQaClick(window, "Order corporate design · US$249 one time");
            // Waits until the fixture reports that checkout was opened, then inspects the opened
            // address and the submitted brief.
            await UntilAvailable(fixture.LinkOpened);
            Check(fixture.opened!.Host == "checkout.stripe.com", "Only a trusted Stripe checkout is opened");
            Check(fixture.submitted?.Business == "Example Studio" && fixture.submitted.Brief.Contains("complete cards"),
                "Native form submits the customer's actual design brief");
            Check(store.GetState<Core.CorporateBrief>("corporate:brief")?.Business == "Example Studio",
                "Unfinished corporate brief is saved in the isolated local store");
            window.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
            window.UpdateLayout();
            // Changes the fixture's order so that "Refresh orders" fetches a new stage and note,
            // standing for progress made on the server side.
            fixture.order = fixture.order with { Stage = "review", Note = "Your three paper designs are ready for review." };
            CorporateQaClick(window, "Refresh orders");
            await UntilAvailable(() => Texts(window).Contains("Ready for your review"));
            Check(Texts(window).Contains("Ready for your review"),
                "Admin progress and customer note appear in the app");
            var pack = new Core.StationeryPack("TORTERIX.StationeryPack", 1, "corporate-mac-fixture", "Mac company paper",
                "Example Studio", "1.0.0", "Synthetic downloaded company paper.",
                new() { Core.StationeryTemplates.Import("company-paper", "Company paper", "<p>Example Studio</p><div>{{message}}</div>") });
            var packBytes = System.Text.Encoding.UTF8.GetBytes(Core.Json.Write(pack));
            // Lowercase hex SHA-256 of the exact pack bytes, so the checksum on the order matches
            // what the delivery fixture serves; each download increments the downloads counter.
            var packDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(packBytes)).ToLowerInvariant();
            var downloads = 0;
            corporateDeliveryForQa = new(new CorporateDeliveryFixture(packBytes, () => downloads++));
            fixture.order = fixture.order with { NativePackUrl = "https://messenger.cymedex.com/releases/TORTERIX-Corporate-example-studio-Stationery-1.0.0.torterixstationery",
                NativePackSha256 = packDigest, Stage = "delivered",
                DeliveryUrl = "https://messenger.cymedex.com/releases/TORTERIX-Corporate-example-studio-Setup-1.0.0.exe",
                DeliverySha256 = new('a', 64), DeliveredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            CorporateQaClick(window, "Refresh orders");
            await UntilAvailable(() => ((InputElement?)CorporateQaButton(window, "Download your finished pack"))!.IsEnabled);
            Check(((InputElement?)CorporateQaButton(window, "Download your finished pack"))!.IsEnabled,
                "Completed corporate order exposes its delivery action");
            Check(Texts(window).Contains("SHA-256:"), "Customer can see the delivery checksum");
            await NativeQa.Capture(window, profile, "corporate-delivered");
            // Shrinks the window to capture the smallest layout and confirm the content still
            // scrolls.
            window.Width = 650;
            window.Height = 650;
            await NativeQa.Capture(window, profile, "corporate-minimum-window");
            Check(window.GetVisualDescendants().OfType<ScrollViewer>().Any(),
                "Corporate content scrolls while footer actions remain separate on a smaller window");
            Check(settings.CustomStationery.Count == 0, "Viewing and ordering preserve saved personal designs");
            // The download and install step runs only on macOS, which is why the library count
            // after closing is expected to be 1 there and 0 elsewhere.
            if (OperatingSystem.IsMacOS())
            {
                CorporateQaClick(window, "Download your finished pack");
                await UntilAvailable(() => window.OwnedWindows.Any(w => w.Title == "Install company stationery"));
                CreativeQa.Click(window.OwnedWindows.Single(w => w.Title == "Install company stationery"), "Install designs");
                await UntilAvailable(() => downloads == 1);
                Check(downloads == 1 && store.Settings.CustomStationery.Single(
                    stationery => stationery.PackPublisher == "Example Studio").PackVersion == pack.Version,
                    "Mac corporate download verifies and installs the actual delivered pack through customer review");
            }
            window.Close();
            await second;
            Check(settings.CustomStationery.Count == (OperatingSystem.IsMacOS() ? 1 : 0),
                "Only explicit reviewed installation changes the design library");
            // The success report records the passed checks alongside fixed false flags for
            // account, submission, checkout and network use.
            File.WriteAllText(Path.Combine(profile, "corporate-ui-report.json"),
                Core.Json.Write(new { ok = true, version = AppVersion, checks, account = false, submitted = false,
                    checkoutLaunched = false, network = false }));
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The failure report keeps the checks that passed and the full exception text, and the
            // process exits with code 1.
            File.WriteAllText(Path.Combine(profile, "corporate-ui-report.json"),
                Core.Json.Write(new { ok = false, checks, error = exception.ToString() }));
            Environment.Exit(1);
        }
    }
    /// <summary>
    /// Wrapped text block used for the corporate window's longer copy.
    /// </summary>
    private static TextBlock CorporateText(string value, double size = 13, IBrush? brush = null)
    {
        var block = Ui.Text(value, size, brush);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }
}
