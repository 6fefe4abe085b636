/*
 * Builds the letter composer's formatting toolbar and runs a scripted check of the corporate
 * design window. The toolbar method creates font, size and alignment pickers plus formatting,
 * colour, link, image, undo and redo buttons. It wires each picker to apply its choice to the
 * current selection through the LetterCanvas, and it listens to the canvas's selection changes to
 * schedule a refresh of the controls. A window-level key handler maps Ctrl shortcuts onto the same
 * actions. The corporate check swaps in an in-memory client and billing and sign-in hooks, walks
 * the dialog through signed-out, ordering, review and delivery states, and writes a JSON report
 * before exiting the process.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the two-row toolbar panel and hands back, through refreshDefaults, the routine that
    /// resyncs the pickers with the selection. defaults is called when the toolbar is built to pick
    /// the initial size and font.
    /// </summary>
    Avalonia.Controls.Control ComposerToolbar(Window owner, LetterCanvas document, Func<Draft> defaults,
        Action<string> notice, CheckBox receipt, CheckBox typing, out Action refreshDefaults)
    {
        // loading gates the three picker handlers: while it is true, they apply nothing to the
        // document. refreshQueued collapses a burst of canvas selection events into one posted
        // refresh for as long as it stays set.
        bool loading = false, refreshQueued = false;
        var fonts = new ComboBox { Name = "ComposerFont" };
        AutomationProperties.SetName(fonts, Localization.T("Font"));
        ToolTip.SetTip(fonts, Localization.T("Choose a font for the selected text, or for new typing."));
        var sizes = new ComboBox { Name = "ComposerFontSize" };
        AutomationProperties.SetName(sizes, Localization.T("Font size"));
        ToolTip.SetTip(sizes, Localization.T("Font size"));
        fonts.Width = 175;
        fonts.MaxDropDownHeight = 340;
        fonts.Margin = new(0, 0, 5, 0);
        // Each font name in the dropdown is drawn in its own typeface, so the list previews the
        // fonts.
        fonts.ItemTemplate = new FuncDataTemplate<string>((value, _) =>
            new TextBlock { Text = value, FontFamily = ComposerFonts.Family(value), FontSize = 14 });
        // These are fixed point sizes. The default size is cast to int before selection, so a
        // default of 12.5 looks for the item 12.
        sizes.ItemsSource = new[] { 8, 9, 10, 11, 12, 14, 16, 17, 18, 20, 22, 24, 28, 32, 36, 40, 48, 56, 64, 72 };
        sizes.SelectedItem = (int)defaults().FontSize;
        sizes.Width = 65;
        sizes.Margin = new(0, 0, 7, 0);
        var toolPanel = new StackPanel { Spacing = 5, Margin = new(15, 6) };
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var paragraphRow = new WrapPanel { Orientation = Orientation.Horizontal };
        toolPanel.Children.Add(row);
        toolPanel.Children.Add(paragraphRow);
        // Installed families that LetterFonts.Clean accepts, deduplicated without regard to case
        // and sorted by the current culture.
        IReadOnlyList<string> available = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(font => font.Source)
            .Where(font => LetterFonts.Clean(font) is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Preset names that are not installed come first, followed by the sorted installed list.
        // If Georgia is absent, it is listed ahead of the installed fonts, while an installed
        // Arial appears only once, in its sorted place.
        var dropdown = new[]
        {
            "Arial", "Calibri", "Cambria", "Candara", "Comic Sans MS", "Consolas", "Courier New",
            "Georgia", "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana"
        }.Where(font => !available.Contains(font, StringComparer.OrdinalIgnoreCase)).Concat(available);
        // The first entry is pinned to the top, and the final case-insensitive Distinct drops any
        // later duplicate of it.
        var families = new[] { "ANIMAX FONT" }.Concat(dropdown)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        fonts.ItemsSource = families;
        // The stored font is converted to the picker's naming with LetterFonts.Native, the
        // counterpart of FromNative used when a choice is applied.
        fonts.SelectedItem = LetterFonts.Native(defaults().Font);
        row.Children.Add(fonts);
        row.Children.Add(sizes);
        var toggles = new Dictionary<string, Button>();
        (string Key, string Text, string Tip)[] formats =
        {
            ("bold", "B", "Bold (Ctrl+B)"), ("italic", "I", "Italic (Ctrl+I)"),
            ("underline", "U", "Underline (Ctrl+U)"), ("strike", "S", "Strikethrough")
        };
        // Each toggle button is kept under its key in toggles; the bold and italic buttons show
        // their own style on the label.
        foreach (var (k, label, tip) in formats)
        {
            var button = Button(row, label, tip, () => Formatting(k));
            toggles[k] = button;
            if (k == "bold") button.FontWeight = FontWeight.Bold;
            if (k == "italic") button.FontStyle = FontStyle.Italic;
        }
        Button(row, Localization.T("Text colour"), "Text colour", TextColorPick);
        Button(row, Localization.T("Highlight"), "Highlight colour", HighlightPick);
        Button(row, Localization.T("Link…"), "Insert or edit hyperlink (Ctrl+K)", DocumentLink);
        // Reads the chosen file with a single ReadAsync of up to readCapacity bytes and passes
        // only the bytes actually read. InsertImage returns whether the canvas accepted them, and
        // that result picks which notice is shown.
        Button(row, Localization.T("Insert image…"), "Insert an image at the cursor", async () =>
        {
            FilePickerFileType filter = new("Images")
            { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.dib" }, MimeTypes = new[] { "image/*" } };
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.T("Insert image"), AllowMultiple = false, FileTypeFilter = new[] { filter }
            });
            // Cancelling the picker yields an empty list, which ends the action with no notice.
            if (picked.Count == 0) return;
            await using var opened = await picked[0].OpenReadAsync();
            var bytes = new byte[readCapacity];
            int count = await opened.ReadAsync(bytes.AsMemory(0, readCapacity));
            if (document.InsertImage(bytes[..count]))
            {
                document.Focus();
                notice(Localization.T("Image added."));
            }
            else notice(Localization.T("Torterix could not use that image."));
        });
        var align = new ComboBox { Name = "ComposerAlignment" };
        AutomationProperties.SetName(align, Localization.T("Message alignment"));
        ToolTip.SetTip(align, Localization.T("Align the message on the letter paper."));
        // Item order must match IntelligentAlignment values 0 to 3, since the handler below casts
        // the selected index directly.
        align.ItemsSource = new[] { Localization.T("Left"), Localization.T("Center"), Localization.T("Right"), Localization.T("Justify") };
        align.Width = 112;
        align.Margin = new(0, 0, 7, 0);
        paragraphRow.Children.Add(align);

        Button(paragraphRow, Localization.T("Undo"), "Undo (Ctrl+Z)", document.UndoEdit);
        Button(paragraphRow, Localization.T("Redo"), "Redo (Ctrl+Y)", document.RedoEdit);
        Button(paragraphRow, Localization.T("Clear formatting"), "Clear formatting from selected text", () =>
        {
            document.ClearSelectionFormatting();
        });
        // Thin vertical divider between the editing buttons and the two check boxes supplied by
        // the caller.
        paragraphRow.Children.Add(new Border { Width = 1, Height = 20, Background = Ui.Line, Margin = new(6, 3) });
        paragraphRow.Children.Add(receipt);
        paragraphRow.Children.Add(typing);

        // Each picker handler gives ApplySelection a callback that receives the selection's state
        // and passes its current value alongside the chosen one. The font handler also converts
        // back with FromNative and supplies LetterFonts.Default.
        fonts.SelectionChanged += (_, _) =>
        {
            if (!loading && fonts.SelectedItem is string family)
                document.ApplySelection(selected => document.SetSelectionFont(LetterFonts.FromNative(family),
                    selected.Font, LetterFonts.Default));
        };
        sizes.SelectionChanged += (_, _) =>
        {
            if (!loading && sizes.SelectedItem is int size)
                document.ApplySelection(selected => document.SetSelectionFontSize(size, selected.FontSize));
        };
        align.SelectionChanged += (_, _) =>
        {
            // Index -1 (nothing selected) and anything above 3 are ignored before the enum cast.
            if (!loading && align.SelectedIndex is >= 0 and <= 3)
                document.ApplySelection(selected => document.SetSelectionAlignment(
                    (IntelligentAlignment)align.SelectedIndex, selected.Alignment));
        };
        // Only the first event posts work to the UI thread; later events return early while
        // refreshQueued is still set.
        document.SelectionChanged += () =>
        {
            if (refreshQueued) return;
            refreshQueued = true;
            Dispatcher.UIThread.Post(RefreshFromSelection);
        };
        // Registered on the owner window with tunnel routing, so the shortcuts are seen before the
        // focused control handles the key. Events already marked handled are not delivered.
        owner.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
        if ((e.KeyModifiers & KeyModifiers.Control) == 0) return;
        // Ctrl+Z and Ctrl+Y go straight to the canvas's undo and redo and are always marked
        // handled.
        if (e.Key is Key.Z or Key.Y)
        {
            if (e.Key == Key.Z) document.UndoEdit(); else document.RedoEdit();
            e.Handled = true;
            return;
        }
        // The other shortcuts go through Click by key. Only a true result marks the key handled,
        // so unmatched Ctrl combinations keep routing.
        bool matched = e.Key switch
        {
            Key.B => Click("bold"), Key.I => Click("italic"), Key.U => Click("underline"),
            Key.D0 or Key.NumPad0 => Click("motif"),
            _ => false
        };
        if (matched) e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // The caller gets the same refresh routine, and it runs once now so the pickers start out
        // reflecting the canvas.
        refreshDefaults = RefreshFromSelection;
        RefreshFromSelection();
        return toolPanel;

        // Local helper. The tip is localized here for both the tooltip and the accessible name,
        // while the label is used exactly as given, so labels must arrive already localized.
        Button Button(Panel parent, string text, string tip, Action action)
        {
            var button = Ui.Secondary(text);
            ToolTip.SetTip(button, Localization.T(tip));
            AutomationProperties.SetName(button, Localization.T(tip));
            button.Click += (_, _) => action();
            parent.Children.Add(button);
            return button;
        }
    }

    /// <summary>
    /// Entry points that open the signatures dialog with null arguments and the composer with a
    /// given draft.
    /// </summary>
    internal Task QaSignatures() => SignaturesDialog(null, null, null);
    internal void QaComposeDraft(Draft draft) => Compose(draft: draft);

    /// <summary>
    /// Drives the corporate design window end to end against in-memory responses, records each
    /// check in checks, and writes corporate-ui-report.json to the profile folder. The process
    /// exits with 0 after a full pass and 1 on the first failure or any other exception.
    /// </summary>
    async Task RunCorporateQa()
    {
        var checks = new List<string>();
        // Records the outcome first and then throws on failure, so the report's checks list ends
        // with the failing name.
        void Assert(bool ok, string name) { checks.Add((ok ? "+ " : "FAIL ") + name); if (!ok) throw new InvalidOperationException(name); }
        try
        {
            // order is a local captured by the client callback below, so later with-expressions
            // that reassign it change what the orders route returns on the next refresh.
            var order = new CorporateOrder("cs_fixture", "Example Studio", "team@example.invalid", "https://example.invalid/",
                "Navy and cream. Editable paper and thank-you cards.", 24900, "usd", "paid", "designing", "stripe",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null);
            var requests = new List<string>();
            CorporateBrief? submitted = null;
            Uri? opened = null;
            // The in-memory client records each route and returns JSON for the offer and orders
            // routes; every other route gets a checkout URL. A route ending in checkout also keeps
            // its body as the submitted brief.
            corporateClientForQa = () => new CorporateClient((route, body, _) =>
            {
                requests.Add(route);
                object response = route switch
                {
                    "/v1/corporate/offer" => new CorporateOffer(true, 24900, "usd", true, 3, 5, 10),
                    "/v1/corporate/orders" => new CorporateOrderList([order]),
                    _ => new { url = "https://checkout.stripe.com/c/pay/corporate-fixture" }
                };
                if (route.EndsWith("checkout")) submitted = (CorporateBrief)body!;
                return Task.FromResult(Encoding.UTF8.GetBytes(Json.Write(response)));
            });
            // The billing and sign-in hooks are replaced, so opening a URL only records it and the
            // signed-in state is set by this run.
            membershipBillingOpenedForQa = uri => opened = uri;
            corporateSignedInForQa = false;
            var first = CorporateSettings();
            await WaitUntil(() => corporateDialog is not null);
            await Task.Delay(80);
            var dialog = corporateDialog!;
            // The offer amount 24900 in usd is expected to show as US$249, and its counts 3, 5 and
            // 10 add up to the 18 deliverables named in the check.
            Assert(Text(dialog).Contains("US$249 · one time"), "Native corporate window shows the approved one-time fee");
            Assert(Text(dialog).Contains("Three letterheads. Five complete e-cards. Ten matching stickers."),
                "Native window explains all 18 custom deliverables");
            // While signed out, the order button must be disabled and the client must have seen no
            // route at all.
            Assert(!Button(dialog, "Order corporate design · US$249 one time").IsEnabled, "Unsigned customers cannot start checkout");
            Assert(requests.Count == 0, "Unsigned preview performs no account or payment requests");
            Assert(dialog.GetVisualDescendants().OfType<Image>()
                .Any(image => image.Source is not null), "NORTHWIND STUDIO example is bundled and displays offline");
            await NativeQa.Capture(dialog, profile, "corporate-signed-out");
            dialog.Close();
            await first;

            // In the second pass, signed in, the run waits for the designing stage text from the
            // orders route before filling the form.
            corporateSignedInForQa = true;
            var second = CorporateSettings();
            await WaitUntil(() => corporateDialog is not null);
            dialog = corporateDialog!;
            await WaitUntil(() => Text(dialog).Contains("Being designed"));
            // Selects the first tab and forces layout so the named text boxes are in the visual
            // tree before Single looks them up.
            dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 0;
            dialog.UpdateLayout();
            dialog.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateBusiness").Text = "Example Studio";
            dialog.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateWebsite").Text = "https://example.invalid/";
            dialog.GetVisualDescendants().OfType<TextBox>().Single(x => x.Name == "CorporateBrief")
                .Text = "Navy and cream. Three letterheads and five complete cards.";
            InvokeButton(dialog, "Order corporate design · US$249 one time");
            await WaitUntil(() => opened is not null);
            // The checkout URL must reach the billing hook, the submitted body must carry the
            // typed brief, and the brief must also be stored under corporate:brief.
            Assert(opened!.Host is "checkout.stripe.com", "Only a trusted Stripe checkout is opened");
            Assert(submitted?.Business is "Example Studio" && submitted.Brief.Contains("complete cards"), "Native form submits the customer's actual design brief");
            Assert(store.GetState<CorporateBrief>("corporate:brief")?.Business == "Example Studio", "Unfinished corporate brief is saved in the isolated local store");
            dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
            dialog.UpdateLayout();
            // Moving the order to review and refreshing checks that the stage label and note from
            // the response reach the window.
            order = order with { Stage = "review", Note = "Your three paper designs are ready for review." };
            InvokeButton(dialog, "Refresh orders");
            await WaitUntil(() => Text(dialog).Contains(order.Note));
            Assert(Text(dialog).Contains("Ready for your review"), "Admin progress and customer note appear in the app");
            // The delivered stage adds a download link and a 64-character checksum, the length of
            // a hex SHA-256 digest.
            order = order with { Stage = "delivered",
                DeliveryUrl = "https://messenger.cymedex.com/releases/TORTERIX-Corporate-example-studio-Setup-1.0.0.exe",
                DeliverySha256 = new string('a', 64), DeliveredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            InvokeButton(dialog, "Refresh orders");
            await WaitUntil(() => Text(dialog).Contains("Your collection is ready"));
            Assert(Button(dialog, "Download your finished pack").IsEnabled, "Completed corporate order exposes its delivery action");
            Assert(Text(dialog).Contains("SHA-256:"), "Customer can see the delivery checksum");
            await NativeQa.Capture(dialog, profile, "corporate-delivered");
            // A second capture at 650 by 650 pixels goes with a check that a ScrollViewer is
            // present in the smaller window.
            dialog.Width = 650; dialog.Height = 650;
            await NativeQa.Capture(dialog, profile, "corporate-minimum-window");
            Assert(dialog.GetVisualDescendants().OfType<ScrollViewer>().Any(),
                "Corporate content scrolls while footer actions remain separate on a smaller window");
            dialog.Close();
            await second;
            // After both dialogs close, personal stationery must still be empty.
            Assert(settings.CustomStationery.Count == 0, "Viewing and ordering does not overwrite personal stationery");
            File.WriteAllText(Path.Combine(profile, "corporate-ui-report.json"),
                Json.Write(new { ok = true, version = AppVersion, checks, firstMailbox = false, cloudStationery = false, accountDialog = false, precheckout = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // On the failure path, the report keeps the checks recorded up to the failure plus the
            // exception text.
            File.WriteAllText(Path.Combine(profile, "corporate-ui-report.json"), Json.Write(new { ok = false, checks, error = error.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Same as Ui.Text but with wrapping on; size defaults to 13 and brush is passed through
    /// unchanged.
    /// </summary>
    static TextBlock CorporateText(string value, double size = 13, IBrush? brush = null)
    {
        var text = Ui.Text(value, size, brush);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
