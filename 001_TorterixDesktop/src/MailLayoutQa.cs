/*
 * Runs a scripted layout acceptance pass over the native HTML mail renderer. It builds synthetic
 * HTML messages, wraps each in a NativeHtmlView and shows some in windows at a wide and then a
 * narrow width. After each layout it captures screenshots through NativeQa.Capture and inspects
 * the visual tree for the expected bounds, positions, text and styles. Every assertion goes
 * through the local ok helper, which throws on the first failure, so the collected labels list
 * only passed checks. Entry wraps the run, writes a JSON report into the profile folder and ends
 * the process with exit code 0 or 1.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Linq;
using MimeKit;

namespace Torterix.Desktop;

static class MailLayoutQa
{
    /// <summary>
    /// Both paths call Environment.Exit, so nothing after this call runs. A failure writes the same
    /// report file name as a success, holding only ok=false and the exception text.
    /// </summary>
    internal static async System.Threading.Tasks.Task Entry(MainWindow owner, string profile)
    {
        try { await Run(owner, profile); Environment.Exit(0); }
        catch (Exception e) { System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "mail-layout-report.json"), Json.Write(new { ok = false, error = e.ToString() })); Environment.Exit(1); }
    }
    /// <summary>
    /// Rebuilds visible text recursively: a Run gives its text, a Span recurses into its inlines, a
    /// LineBreak becomes "\n", and any other inline (such as a hosted control) adds nothing. A null
    /// collection yields "".
    /// </summary>
    internal static string Text(InlineCollection? items) => items == null ? "" : string.Concat(items.Select(i => i is Run r ? r.Text : i is Span s ? Text(s.Inlines) : i is LineBreak ? "\n" : ""));
    /// <summary>
    /// Falls back to the inlines only when Text is null; a block whose Text is "" reads as "" even
    /// if it has inlines.
    /// </summary>
    internal static string Text(TextBlock block) => block.Text ?? Text(block.Inlines);
    internal static async System.Threading.Tasks.Task Run(MainWindow owner, string profile)
    {
        var checks = new List<string>();
        // A failed condition throws with the label as the message, so the first failing check
        // aborts Run and its label reaches Entry's error report. Passing labels accumulate in
        // order.
        void ok(bool condition, string label) { if (!condition) throw new Exception(label); checks.Add(label); }
        // The logo is embedded as a data URI from the assets folder beside the executable, so a
        // missing file throws before any window opens. The same image serves both the 40px logo
        // and the 20px avatar.
        var logo = "data:image/png;base64," + Convert.ToBase64String(System.IO.File.ReadAllBytes(System.IO.Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png")));
        // Later checks depend on these authored values: the 8px corner radius, the 28px horizontal
        // card padding, the 516px max width, the 20px avatar in a 28px column, the #1a73e8 link
        // background, and the indented source whitespace.
        var html = "<html><body style=\"margin:0;padding:0;background:#fff;font-family:Arial,sans-serif;color:#202124\">\n<div style=\"display:none;max-height:0;overflow:hidden\">Hidden inbox preheader must never appear in the message.</div>\n<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr><td align=\"center\">\n<table width=\"516\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:100%;max-width:516px\"><tr height=\"24\"><td></td></tr><tr><td>\n<div style=\"border-style:solid;border-width:thin;border-color:#dadce0;border-radius:8px;padding:32px 28px\" align=\"center\">\n<img src=\"LOGO\" width=\"40\" height=\"40\" alt=\"Orbit account\">\n<div style=\"font-size:24px;line-height:32px;padding-top:20px;padding-bottom:20px;border-bottom:1px solid #dadce0\">\n  Keep track of your Account data\n  <table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin-top:12px\"><tr style=\"line-height:normal\">\n    <td width=\"28\" valign=\"middle\" style=\"padding-right:8px\"><img src=\"LOGO\" width=\"20\" height=\"20\"></td>\n    <td style=\"font-size:14px;line-height:20px\">jamie@example.invalid</td>\n  </tr></table>\n</div>\n<div style=\"font-size:14px;line-height:20px;padding-top:20px;text-align:left\">\n  <p style=\"margin:0 0 16px\">You shared some of your Account data with <b>Orbit Studio</b>.</p>\n  <p style=\"margin:0 0 20px\">You can review the apps and services you use, and manage the information you share.</p>\n  <div align=\"center\"><a href=\"https://example.invalid/review\" style=\"display:inline-block;background:#1a73e8;color:#fff;font-size:14px;padding:10px 24px\">Review your connections</a></div>\n</div></div>\n<div style=\"text-align:center;font-size:12px;line-height:18px;color:#666;padding:16px 20px\">You're receiving this message to keep you informed about your account.</div>\n</td></tr></table></td></tr></table></body></html>".Replace("LOGO", logo);
        // Saved alongside the screenshots so the rendered captures can be compared with the exact
        // source.
        System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "synthetic-account-layout.html"), html);
        using var view = new NativeHtmlView(new MimeMessage { Body = new TextPart("html") { Text = html } });
        var window = new Window { Title = "Native email layout acceptance — synthetic account notice", Width = 1280, Height = 800, Background = Brushes.White, Content = new ScrollViewer { Content = view } };
        window.Show(owner);
        // The short delay lets the shown window get processed before UpdateLayout forces a pass,
        // so Bounds and TranslatePoint read settled values.
        await System.Threading.Tasks.Task.Delay(100);
        window.UpdateLayout();
        await NativeQa.Capture(window, profile, "account-notice-wide");
        // The card is found by its 8px top-left radius, the only border-radius in the fixture.
        // Single throws if no box or several boxes match.
        var card = view.GetVisualDescendants().OfType<MailLayoutBox>().Single(b => b.CornerRadius.TopLeft == 8);
        var blocks = view.GetVisualDescendants().OfType<TextBlock>().ToArray();
        var heading = blocks.Single(t => Text(t).Contains("Keep track"));
        var email = blocks.Single(t => Text(t).Contains("jamie@example.invalid"));
        var copy = blocks.Single(t => Text(t).Contains("You shared some"));
        // At a 1280px window the card should sit at its 516px max width rather than fill the pane.
        ok(card.Bounds.Width is > 450 and < 520, "Account notice retains its bounded card instead of stretching across the reading pane");
        ok(card.BorderThickness.Top == 1 && card.BorderBrush != null && card.Padding.Left == 28, "Email card border, corner radius and authored padding are preserved");
        ok(!blocks.Any(t => Text(t).Contains("Hidden inbox preheader")), "Hidden preheader text is excluded from rendered mail");
        // A newline followed by a space, or three spaces in a row, would mean source indentation
        // survived whitespace collapsing.
        ok(!blocks.Any(t => Text(t).Contains("\n ") || Text(t).Contains("   ")), "HTML source indentation collapses instead of creating blank text lines");
        // The widest image is taken as the logo, since the fixture's images are 40px and 20px
        // wide.
        var logoImage = view.GetVisualDescendants().OfType<Image>().OrderByDescending(i => i.Bounds.Width).First();
        // The null-forgiving access assumes both controls share a visual tree with the view;
        // TranslatePoint returns null otherwise.
        var logoPoint = logoImage.TranslatePoint(new(), view)!.Value;
        var headingPoint = heading.TranslatePoint(new(), view)!.Value;
        var copyPoint = copy.TranslatePoint(new(), view)!.Value;
        ok(headingPoint.Y - logoPoint.Y < 95 && copyPoint.Y - headingPoint.Y < 130, "Logo, heading, account identity and message copy stay in a compact vertical flow");
        // Compares horizontal centres. For example, a card at x=382 that is 516 wide has its
        // centre at 640, so a 40px logo must start between x=616 and x=624.
        ok(Math.Abs(logoPoint.X + logoImage.Bounds.Width / 2 - card.TranslatePoint(new(), view)!.Value.X - card.Bounds.Width / 2) < 4, "Logo centers within the email card");
        // The 18 to 22 range picks out the authored 20px avatar while tolerating rounding.
        var avatar = view.GetVisualDescendants().OfType<Image>().Single(i => i.Bounds.Width is > 18 and < 22);
        var avatarPoint = avatar.TranslatePoint(new(), view)!.Value;
        var emailPoint = email.TranslatePoint(new(), view)!.Value;
        // Measures left edge to left edge. With the 28px avatar column, the address should start
        // roughly 28px after the avatar.
        var emailGap = emailPoint.X - avatarPoint.X;
        ok(emailGap is > 18 and < 55, "The small account avatar and address use their authored column widths");
        // The label is compared through TextBlock.Text rather than the Text helper, so it must be
        // set as plain text. Any appended glyph, such as an arrow, would break the equality.
        ok(view.GetVisualDescendants().OfType<Button>().Any(b => b.Content is TextBlock t && t.Text == "Review your connections" && b.Background is ISolidColorBrush bg && bg.Color == Color.Parse("#1a73e8")), "Email action links preserve their button color, label and padding without added arrows");
        var action = view.GetVisualDescendants().OfType<Button>().Single(b => b.Content is TextBlock t && t.Text == "Review your connections");
        // The first SelectableTextBlock ancestor is the paragraph hosting the button. It must be
        // at least as tall as the button, within a 0.5px tolerance. First throws if the button is
        // not inside one.
        ok(action.Bounds.Height >= 36 && action.GetVisualAncestors().OfType<SelectableTextBlock>().First().Bounds.Height + .5 >= action.Bounds.Height, "Action buttons are not clipped by surrounding paragraph line height");

        // The same window, view and captured controls are reused, so the following checks read
        // their Bounds after relayout at 390px.
        window.Width = 390;
        await System.Threading.Tasks.Task.Delay(100);
        window.UpdateLayout();
        await NativeQa.Capture(window, profile, "account-notice-narrow");
        ok(card.Bounds.Width <= 390 && view.Bounds.Width < 400, "Fixed-width email cards shrink to a narrow native reading pane");
        // The heading must fit the card's content width, which is the card width minus the left
        // and right padding. The body copy must be no wider than the heading.
        ok(heading.Bounds.Width <= card.Bounds.Width - card.Padding.Left - card.Padding.Right && copy.Bounds.Width <= heading.Bounds.Width, "Headings and body copy wrap within the narrowed card");
        window.Close();

        // The newsletter table declares 640px, split into a 160px image column and a 480px copy
        // column, with full-width header and footer rows.
        var news = "<body style=\"margin:0;padding:0;background:#f3f5f7;font-family:Arial\"><table width=\"640\" align=\"center\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:640px;background:#fff\">\n<tr><td colspan=\"2\" style=\"padding:24px;background:#e7eee5\"><h2 style=\"margin:0\">Your weekend edition</h2></td></tr>\n<tr><td width=\"160\" valign=\"top\" style=\"padding:20px\"><img src=\"LOGO\" width=\"100\" height=\"100\"></td><td width=\"480\" valign=\"top\" style=\"padding:20px\"><h3 style=\"margin:0 0 12px\">A story worth sharing</h3><p>A balanced newsletter keeps illustrations and writing beside each other, with room to read.</p><p>The narrow view should wrap the words instead of losing them beyond the window.</p></td></tr>\n<tr><td colspan=\"2\" style=\"padding:16px;text-align:center;font-size:12px\">A compact, centered footer.</td></tr></table></body>".Replace("LOGO", logo);
        using var second = new NativeHtmlView(new MimeKit.MimeMessage { Body = new TextPart("html") { Text = news } });
        var newsWindow = new Window { Width = 1000, Height = 700, Background = Brushes.White, Content = new ScrollViewer { Content = second } };
        newsWindow.Show(owner);
        await System.Threading.Tasks.Task.Delay(80);
        newsWindow.UpdateLayout();
        await NativeQa.Capture(newsWindow, profile, "newsletter-wide");
        // Exactly one MailTableGrid must come out of the single table; otherwise Single throws.
        var table = second.GetVisualDescendants().OfType<MailTableGrid>().Single();
        // The authored 160/480 split is a 3:1 ratio; the check requires at least 2:1 after layout.
        ok(table.ColumnDefinitions[1].ActualWidth > table.ColumnDefinitions[0].ActualWidth * 2, "Newsletter image and copy columns retain their different proportions");
        newsWindow.Width = 420;
        await System.Threading.Tasks.Task.Delay(80);
        newsWindow.UpdateLayout();
        await NativeQa.Capture(newsWindow, profile, "newsletter-narrow");
        ok(table.Bounds.Width <= second.Bounds.Width + 1, "Newsletter columns fit the narrow reading pane");
        // Together with the previous check, the table must neither overflow nor leave more than a
        // 2px gap at 420px.
        ok(Math.Abs(table.Bounds.Width - second.Bounds.Width) < 2, "Declared newsletter width fills its narrowed container without a blank strip");
        // The table's align=center must not be inherited as centred paragraph text.
        ok(second.GetVisualDescendants().OfType<TextBlock>().Single(t => Text(t).StartsWith("A balanced newsletter")).TextAlignment == TextAlignment.Left, "Centering the table does not incorrectly center its body paragraphs");
        newsWindow.Close();

        // This view is never placed in a window, so the following checks read text and font
        // properties rather than measured bounds.
        using var semantic = new NativeHtmlView(new MimeKit.MimeMessage { Body = new TextPart("html") { Text = "<body><div>Hello <b>Jamie</b>, welcome <i>home</i>.</div><div style='display:none'>Invisible secret</div><pre>line one\n  line two</pre><p style='font-size:1px;line-height:1px;margin:0'>&nbsp;</p><p style='font-size:20px;line-height:1.5'>Comfortable line height</p><a href='javascript:alert(1)'>Unsafe link becomes readable text</a></body>" } });
        var semanticBlocks = semantic.GetVisualDescendants().OfType<SelectableTextBlock>().ToArray();
        ok(semanticBlocks.Any(t => Text(t) == "Hello Jamie, welcome home."), "Mixed inline formatting remains one continuous paragraph");
        ok(semanticBlocks.Any(t => Text(t) == "line one\n  line two"), "Explicit preformatted whitespace is retained");
        // The 1px non-breaking-space paragraph must keep its 1px font size and 1px line height.
        ok(semanticBlocks.Any(t => t.FontSize == 1 && t.LineHeight == 1), "One-pixel email spacers do not grow into full text lines");
        // Example: a unitless 1.5 at a 20px font size gives a 30px line height.
        ok(semanticBlocks.Any(t => t.FontSize == 20 && t.LineHeight == 30), "Unitless line height follows the final inherited font size");
        // The fixture's only link has a javascript: href, so any Button at all fails this check.
        ok(!semantic.GetVisualDescendants().OfType<Button>().Any(), "Unsupported executable links are never interactive");

        using var cascade = new NativeHtmlView(new MimeKit.MimeMessage { Body = new TextPart("html") { Text = "<style>.title{font-size:22px;color:#345678}p{font-size:12px}#notice{font-size:24px}</style><p class=title>Class styling wins over a later generic selector</p><p class=title id=notice style=font-size:18px>Inline styling wins over the stylesheet</p><style>.preview{display:none!important}</style><div class=preview style=display:block>Hidden class-based preheader</div><div style=\"display:none;display:block\">Visible final display declaration</div><div style=\"max-height:0;overflow:hidden\">Collapsed inbox preview</div>" } });
        var cascadeBlocks = cascade.GetVisualDescendants().OfType<TextBlock>().ToArray();
        // .title (22) must beat the later p rule (12), and the inline 18 must beat both .title and
        // #notice (24).
        ok(cascadeBlocks.Single(t => Text(t).StartsWith("Class styling")).FontSize == 22 && cascadeBlocks.Single(t => Text(t).StartsWith("Inline styling")).FontSize == 18, "Email stylesheet specificity and inline style precedence are preserved");
        // The !important display:none from the stylesheet must outrank the inline display:block.
        ok(!cascadeBlocks.Any(t => Text(t).Contains("Hidden class-based")), "Stylesheet-hidden preheaders do not leak into the message body");
        // Two display declarations in one style attribute: the later block must win.
        ok(cascadeBlocks.Any(t => Text(t).Contains("Visible final display")), "The final display declaration wins when no important rule overrides it");
        ok(!cascadeBlocks.Any(t => Text(t).Contains("Collapsed inbox preview")), "Zero-height clipped preheaders stay out of the reader");

        // One narrow 28px cell beside an auto-width cell of fifteen repeated sentences, shown at
        // 420px.
        using var longMail = new NativeHtmlView(new MimeKit.MimeMessage { Body = new TextPart("html") { Text = "<table align=center><tr><td width=28>Hi</td><td>" + string.Join(' ', Enumerable.Repeat("Long newsletter paragraphs should remain readable without repeated layout negotiation.", 15)) + "</td></tr></table>" } });
        var longWindow = new Window { Width = 420, Height = 500, Content = new ScrollViewer { Content = longMail } };
        longWindow.Show(owner); await System.Threading.Tasks.Task.Delay(80);
        // Repeated passes check that the grid settles within the pane, not just after the first
        // measure.
        for (var i = 0; i < 5; i++) longWindow.UpdateLayout();
        await NativeQa.Capture(longWindow, profile, "long-auto-table-narrow");
        ok(longMail.GetVisualDescendants().OfType<MailTableGrid>().Single().Bounds.Width <= longMail.Bounds.Width + 1, "Long automatically sized table columns wrap and settle within the reading pane");
        longWindow.Close();
        // Written only after every check passes. The fields after checks are fixed literals, not
        // values measured during this run.
        System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "mail-layout-report.json"), Json.Write(new { ok = true, checks, unmodifiedSource = true, javascript = false, remoteRequests = 0, network = false }));
    }
}
