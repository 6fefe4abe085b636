/*
 * Renders a fixed HTML business mail through NativeHtmlView inside a temporary window and checks
 * its layout and styling. Table proportions and row heights are measured at two widths, with a
 * screenshot at each. Fonts, backgrounds, a long table and CSS shorthand are then inspected. Every
 * check's result is collected and written to a JSON report in the profile folder. Run throws if
 * any check failed, and only when all pass does it append the check names to the caller's list.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

internal static class IncomingLayoutQa
{
    /// <summary>
    /// Each fragment feeds one check in Run: the 25% label cell, the zero-size wrapper around a
    /// heading, a 30px span inside 16px text, a 12px row holding three lines, a rowspan pushing
    /// cells right, a bgcolor with a background shorthand, and a legacy font tag.
    /// </summary>
    internal const string BusinessMail = """
        <html><body style="font-family:Arial,sans-serif">
        <table cellpadding="0" cellspacing="0" width="100%"><tr>
          <td width="25%">Supplier</td>
          <td>Delivery details and instructions for next week.</td>
        </tr></table>
        <div style="font-size:0;line-height:0"><span style="font:italic bold 18px/27px Arial,sans-serif">Dispatch update</span></div>
        <p style="font-size:16px">Regular text <span style="font-size:30px">large amount</span></p>
        <table width="100%" cellspacing="0">
          <tr height="12"><td>First invoice line<br>Second invoice line<br>Third invoice line</td></tr>
          <tr><td>Total payable</td></tr>
        </table>
        <table cellspacing="0"><tr><td rowspan="2">Account</td><td>Opening balance</td></tr>
          <tr><td>Closing balance</td><td>Payment reference</td></tr></table>
        <div bgcolor="#203246" style="background:#203246 center no-repeat;color:white">Delivery notice</div>
        <p><font face="Arial" size="4" color="#674221">Legacy reply text</font></p>
        </body></html>
        """;

    internal static async Task Run(Window owner, string profile, List<string> checks)
    {
        using var message = new MimeMessage { Body = new TextPart("html") { Text = BusinessMail } };
        using var view = new NativeHtmlView(message, null, null, false);
        var window = new Window { Width = 780, Height = 600, Content = new ScrollViewer { Content = view } };
        var results = new List<(string Name, bool Passed)>();
        // Records a result instead of asserting, so later checks still run and every outcome
        // reaches the report.
        void Check(bool passed, string name) => results.Add((name, passed));
        try
        {
            window.Show(owner);
            foreach (var width in new[] { 780, 390 })
            {
                window.Width = width;
                // Gives the resize time to apply before UpdateLayout forces a pass, so the
                // ActualWidth and Bounds reads below reflect this width.
                await Task.Delay(90);
                window.UpdateLayout();
                // The nearest MailTableGrid ancestor is the table holding the label cell; the
                // null-forgiving operator means missing text throws here rather than failing a
                // check.
                var grid = FindText("Supplier", view)!.GetVisualAncestors().OfType<MailTableGrid>().First();
                var label = grid.ColumnDefinitions[0].ActualWidth; var value = grid.ColumnDefinitions[1].ActualWidth;
                // At 780px, a 195px label beside a 585px value gives 195/780 = .25; the tolerance
                // accepts ratios between .23 and .27.
                Check(Math.Abs((label / (label + value)) - .25) < .02, $"A 25% label leaves 75% for the message at {width}px");
                var declaredGrid = FindText("First invoice", view)!.GetVisualAncestors().OfType<MailTableGrid>().First();
                var thirdLine = FindText("Third invoice", view)!;
                var total = FindText("Total payable", view)!;
                // The row declared at 12px must stretch to at least three line heights, less 1px
                // for rounding, and the third line's bottom may overlap the total's top by at most
                // 1px.
                Check(declaredGrid.RowDefinitions[0].ActualHeight >= thirdLine.Bounds.Height * 3 - 1 &&
                    thirdLine.TranslatePoint(new Point(), view)!.Value.Y + thirdLine.Bounds.Height <= total.TranslatePoint(new Point(), view)!.Value.Y + 1,
                    $"A short declared invoice row grows to show all three lines above its total at {width}px");
                await NativeQa.Capture(window, profile, $"business-mail-{width}");
            }
            // These checks run once, after the loop, with the window still at 390px.
            var heading = FindText("Dispatch update", view)!;
            var span = heading.Inlines!.OfType<Span>().Single();
            Check(span.FontSize == 18 && span.FontFamily.Name == "Arial" && span.FontWeight == FontWeight.Bold && span.FontStyle == FontStyle.Italic && heading.LineHeight == 27 && heading.Bounds.Height >= 26, "A newsletter heading sets its own font and leading inside a zero-height layout wrapper");
            Check(FindText("Regular text", view)!.FontSize == 16, "A large inline price keeps adjacent regular text at its authored size");
            Check(FindText("Payment reference", view) != null, "Cells displaced by a rowspan retain their text in a third column");
            var banner = FindText("Delivery notice", view)!.GetVisualAncestors().OfType<MailLayoutBox>().First();
            Check(banner.Background is Avalonia.Media.ISolidColorBrush bannerBackground && bannerBackground.Color == Avalonia.Media.Color.Parse("#203246"), "White announcement text retains its authored dark background");
            var legacy = FindText("Legacy reply text", view)!.Inlines!.OfType<Span>().Single();
            // The check expects font size 4 to come out as 18.
            Check(legacy.FontSize == 18 && legacy.FontFamily.Name == "Arial" && legacy.Foreground is Avalonia.Media.ISolidColorBrush legacyBrush && legacyBrush.Color == Avalonia.Media.Color.Parse("#674221"), "HTML font tags used in replies retain their size, face and color");
            // The 125-row view is never placed in a window, so this check only passes if the view
            // creates its text blocks without a layout pass.
            using (var longTable = new MimeMessage { Body = new TextPart("html") { Text = "<table>" + string.Join(null, Enumerable.Range(1, 125).Select(i => $"<tr><td>Invoice position {i}</td></tr>")) + "</table>" } })
            using (var longView = new NativeHtmlView(longTable, null, null, false))
                Check(longView.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => MailLayoutQa.Text(t) == "Invoice position 125"), "An itemized invoice includes rows beyond the former 100-row limit");
            using (var style = new MimeMessage { Body = new TextPart("html") { Text = "<div style='background: url(white.png) center / cover #20324680; color:white'>Translucent notice</div><p style='font-size:20px;line-height:1.5'><span style='font-size:80%'>Relative type</span></p>" } })
            using (var styled = new NativeHtmlView(style, null, null, false))
            {
                var relative = styled.GetVisualDescendants().OfType<SelectableTextBlock>().Single(t => MailLayoutQa.Text(t) == "Relative type");
                // 80% of the paragraph's 20px gives 16, and the unitless 1.5 is applied at that
                // size, giving 24 rather than the paragraph's 30.
                Check(relative.FontSize == 16 && relative.LineHeight == 24, "Percentage text inherits unitless leading at its own size");
                // The eight-digit hex carries alpha: 80 is 128, and 20, 32 and 46 are 32, 50 and
                // 70.
                Check(styled.GetVisualDescendants().OfType<MailLayoutBox>().Any(b => b.Background is Avalonia.Media.ISolidColorBrush br && br.Color == Avalonia.Media.Color.FromArgb(128, 32, 50, 70)), "CSS background shorthand uses the authored color and alpha outside the URL");
            }
        }
        finally { window.Close(); }
        // The report is written whether or not checks failed, but only if nothing threw inside the
        // try block; with no results, passed is true.
        File.WriteAllText(Path.Combine(profile, "business-layout-report.json"), Json.Write(new
        {
            passed = results.All(r => r.Passed),
            checks = results.Select(r => new { name = r.Name, passed = r.Passed })
        }));
        var failures = results.Where(r => !r.Passed).Select(r => r.Name).ToArray();
        // Failed check names are joined one per line into the exception message.
        if (failures.Length != 0) throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
        checks.AddRange(results.Select(r => r.Name));
    }

    /// <summary>
    /// Returns the first text block in visual tree order whose text begins with the prefix under
    /// ordinal comparison, or null if none does. Matching on a prefix lets short keys find cells
    /// with longer text, such as the invoice cell with line breaks.
    /// </summary>
    private static SelectableTextBlock? FindText(string prefix, NativeHtmlView view) =>
        view.GetVisualDescendants().OfType<SelectableTextBlock>().FirstOrDefault(block =>
            MailLayoutQa.Text(block).StartsWith(prefix, StringComparison.Ordinal));
}
