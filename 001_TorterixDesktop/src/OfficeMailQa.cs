/*
 * Drives a scripted layout check of the native mail renderer and ends the process with its
 * verdict. Run loads the message file named after --layout-fixture and shows it in a
 * NativeHtmlView inside a 1100 by 1100 window owned by the caller. It saves a capture through
 * NativeQa.Capture and writes office-metrics.json with the on-screen placement of each text block,
 * image and MailLayoutBox. Unless --capture-only is passed, it then asserts geometry for the
 * loaded letter, repeats the capture at 420 px wide, and renders a built-in HTML snippet to check
 * CSS handling. Either outcome is written to office-report.json under profile before the process
 * exits with 0 or 1.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.VisualTree;

namespace Torterix.Desktop
{
    internal static class OfficeMailQa
    {
        internal static async global::System.Threading.Tasks.Task Run(MainWindow owner, string profile)
        {
            // Collects the labels of checks that pass, in order; the failure report writes
            // whatever was gathered before the first failure, so it shows how far the run got.
            var checks = new System.Collections.Generic.List<string>();
            try
            {
                // The argument after the flag is taken as the fixture path; when the flag is the
                // last argument, the index lookup at the load throws and the run ends through the
                // failure report like any other error.
                var position = System.Array.IndexOf(Program.Args, "--layout-fixture");
                if (position < 0)
                {
                    throw new System.Exception("An explicit redacted layout fixture is required.");
                }
                using (var message = global::MimeKit.MimeMessage.Load(Program.Args[position + 1]))
                {
                    using (var view = new NativeHtmlView(message, null, null, false))
                    {
                        // With horizontal scrolling disabled, the scroller gives the view its own
                        // viewport width instead of unlimited width, so the narrow-width check
                        // below measures wrapping rather than overflow.
                        var scroller = new Avalonia.Controls.ScrollViewer
                        {
                            Content = view,
                            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                        };
                        var window = new Avalonia.Controls.Window
                        {
                            Title = "Office email layout — redacted fixture",
                            Width = 1100,
                            Height = 1100,
                            Content = scroller,
                            Background = Avalonia.Media.Brushes.White
                        };
                        window.Show(owner);
                        // The short delay lets the newly shown window settle, and UpdateLayout
                        // then forces a synchronous measure and arrange, so the capture and every
                        // Bounds and TranslatePoint read below see finished layout.
                        await global::System.Threading.Tasks.Task.Delay(180);
                        window.UpdateLayout();
                        // With --capture-only the run only records a baseline: the capture is
                        // named office-before, the assertions and the fallback snippet are
                        // skipped, and the report still says passed with an empty checks list.
                        var baseline = System.Array.Exists(Program.Args, argument => argument == "--capture-only");
                        await NativeQa.Capture(window, profile, baseline ? "office-before" : "office-after");

                        // The three control lists are gathered once; the narrow-width check later
                        // reuses the same card and photo objects, whose Bounds are refreshed by
                        // the second layout pass.
                        var blocks = view.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().ToList();
                        var images = view.GetVisualDescendants().OfType<Avalonia.Controls.Image>().ToList();
                        var boxes = view.GetVisualDescendants().OfType<MailLayoutBox>().ToList();
                        // Points are each control's top-left corner translated into the view's
                        // coordinates, so all entries share one origin; values are stored as
                        // strings, and a point that cannot be translated is written as an empty
                        // string.
                        var metrics = blocks.Select(t => new
                        {
                            text = MailLayoutQa.Text(t),
                            fontSize = t.FontSize,
                            font = t.FontFamily.Name,
                            align = t.TextAlignment.ToString(),
                            point = t.TranslatePoint(new Avalonia.Point(0, 0), view).ToString(),
                            bounds = t.Bounds.ToString(),
                            lineHeight = t.LineHeight.ToString()
                        }).ToList();
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(profile, "office-metrics.json"),
                            Torterix.Core.Json.Write(new
                            {
                                blocks = metrics,
                                images = images.Select(i => new
                                {
                                    point = i.TranslatePoint(new Avalonia.Point(0, 0), view).ToString(),
                                    bounds = i.Bounds.ToString(),
                                    source = i.Source?.Size.ToString()
                                }),
                                boxes = boxes.Select(b => new
                                {
                                    point = b.TranslatePoint(new Avalonia.Point(0, 0), view).ToString(),
                                    bounds = b.Bounds.ToString(),
                                    padding = b.Padding.ToString(),
                                    margin = b.Margin.ToString()
                                })
                            }));
                        if (!baseline)
                        {
                            check(images.Count == 2, "Both original inline header images survive rendering");
                            // The logo and the header photo are told apart only by source pixel
                            // height, under 30 and over 200; Single throws, and so fails the run,
                            // unless exactly one image matches each test.
                            var logo = images.Single(i => i.Source.Size.Height < 30);
                            var hero = images.Single(i => i.Source.Size.Height > 200);
                            var logoPoint = logo.TranslatePoint(new Avalonia.Point(), view)!.Value;
                            var heroPoint = hero.TranslatePoint(new Avalonia.Point(), view)!.Value;
                            // Each size check allows a small band around the expected value; for
                            // the logo, a width strictly between 150 and 155 and a height strictly
                            // between 15 and 19 accept the 153 by 17 size.
                            check(logo.Bounds.Width > 150 && logo.Bounds.Width < 155 && logo.Bounds.Height > 15 && logo.Bounds.Height < 19,
                                  "The company logo retains its authored 153 by 17 dimensions");
                            check(hero.Bounds.Width > 545 && hero.Bounds.Width < 555 && hero.Bounds.Height > 280 && hero.Bounds.Height < 288,
                                  "The header photo retains its authored dimensions");
                            // The photo's top must lie below the logo's bottom edge, which rules
                            // out the two images sharing a line.
                            check(logoPoint.Y >= 0 && heroPoint.Y > logoPoint.Y + logo.Bounds.Height,
                                  "Logo and photo occupy separate visible lines");
                            // Both paragraphs are found by a text fragment that must occur in
                            // exactly one block, or Single throws.
                            var greeting = blocks.Single(t => MailLayoutQa.Text(t).Contains("Dear Robin"));
                            var body = blocks.Single(t => MailLayoutQa.Text(t).Contains("I hope this email"));
                            check(greeting.TextAlignment == Avalonia.Media.TextAlignment.Left
                                  && body.TextAlignment == Avalonia.Media.TextAlignment.Left,
                                  "Centering the outer Word table does not center its message text");
                            // Left edges are compared in view coordinates with a 3 px tolerance.
                            check(Math.Abs(greeting.TranslatePoint(new Avalonia.Point(), view)!.Value.X - heroPoint.X) < 3,
                                  "Body text and the header photo share the same left content edge");
                            // The distance runs between the tops of the two paragraphs, so it
                            // includes the greeting's own height and anything laid out between
                            // them; 30 to 65 px is accepted.
                            var emptyGap = body.TranslatePoint(new Avalonia.Point(), view)!.Value.Y
                                         - greeting.TranslatePoint(new Avalonia.Point(), view)!.Value.Y;
                            check(emptyGap > 30 && emptyGap < 65,
                                  "Office zero-inch paragraph margins do not inflate blank paragraphs");
                            // The letter card is the one MailLayoutBox whose direct child is a
                            // MailTableGrid; a second such box would make Single throw.
                            var card = boxes.Single(b => b.Child is MailTableGrid);
                            // 450.8 pt at 96/72 px per point is about 601.07 px, so the accepted
                            // band is 599 to 603.
                            check(card.Bounds.Width > 599 && card.Bounds.Width < 603,
                                  "The 450.8pt letter remains a bounded 601px card");
                            // 18.75 pt times 96/72 is 25 px, so the logo's left edge must sit
                            // between 23 and 27 px right of the card's left edge.
                            check(Math.Abs(logoPoint.X - card.TranslatePoint(new Avalonia.Point(), view)!.Value.X - 25) < 2,
                                  "The letter retains its authored 18.75pt content inset");
                            check(heroPoint.Y - logoPoint.Y > 25 && heroPoint.Y - logoPoint.Y < 50,
                                  "A later large heading does not inflate the logo and blank lines above the photo");
                            // The pattern match also fails when the view's background is not a
                            // solid-colour brush at all.
                            check(view.Background is Avalonia.Media.ISolidColorBrush brush && brush.Color == Avalonia.Media.Colors.White,
                                  "Legacy body background does not paint beyond a bounded matching table");

                            // Narrowing reuses the same window and view; after the shorter delay
                            // and a forced layout, the assertions read the new Bounds of the card
                            // and photo found earlier.
                            window.Width = 420;
                            await global::System.Threading.Tasks.Task.Delay(120);
                            window.UpdateLayout();
                            await NativeQa.Capture(window, profile, "office-narrow");
                            // The card may exceed the view by at most 1 px, and the photo must be
                            // at least 49 px narrower than the card.
                            check(card.Bounds.Width <= view.Bounds.Width + 1 && hero.Bounds.Width <= card.Bounds.Width - 49,
                                  "The same letter and image shrink to a narrow reader without horizontal clipping");
                        }
                        // The window is closed before the synthetic snippet is built, and that
                        // second view is never shown; the checks on it read text, fonts,
                        // alignment, line height, padding and margin, never Bounds or positions.
                        window.Close();
                        if (!baseline)
                        {
                            // The snippet packs one case per paragraph: a stylesheet inside an
                            // HTML comment with inch units and an uninstalled first font, explicit
                            // alignments, an unstyled paragraph, percentage line height, a small
                            // span inside a large paragraph, a doubled line break before a larger
                            // run, and an ordered list with start and value attributes.
                            using (var fallback = new NativeHtmlView(new global::MimeKit.MimeMessage
                            {
                                Body = new global::MimeKit.TextPart("html")
                                {
                                    Text = "<style><!-- /* Office style definitions */ .edge{margin:0in;padding:.25in;font-family:'Missing QA Family',Verdana,sans-serif} --></style>\n" +
                                           "<body style='background:#edf4fa'><div align=center><table width=420><tr><td>\n" +
                                           "<p class=edge>Fallback face and inch padding</p><p style='text-align:center'>Centered by its author</p><p style='text-align:right'>Right by its author</p><p>Default browser type</p>\n" +
                                           "<p style='font-size:20px;line-height:150%'>Percentage leading</p><p style='font-size:24px'><span style='font-size:10pt;font-family:Arial'>Small inline text</span></p>\n" +
                                           "<p><span style='font-size:12px'>First line<br><br></span><span style='font-size:32px'>Large final line</span></p>\n" +
                                           "<ol start=4><li>Fourth item</li><li value=9>Ninth item</li><li>Tenth item</li></ol>\n</td></tr></table></div></body>"
                                }
                            }, null, null, false))
                            {
                                var fallbackBlocks = fallback.GetVisualDescendants().OfType<Avalonia.Controls.SelectableTextBlock>().ToList();
                                // Finds the single block containing a fragment; a missing or
                                // repeated fragment throws and fails the run.
                                Avalonia.Controls.SelectableTextBlock Block(string value)
                                {
                                    return fallbackBlocks.Single(t => MailLayoutQa.Text(t).Contains(value));
                                }
                                var fallbackFace = Block("Fallback face");
                                // The first family in the list must be skipped, so the next one,
                                // Verdana, is the expected face.
                                check(fallbackFace.FontFamily.Name == "Verdana",
                                      "Font fallback skips an unavailable face and uses the next installed font");
                                // The check reads the nearest enclosing MailLayoutBox: .25in at 96
                                // px per inch gives the expected left padding of 24 px, and the
                                // 0in margin the expected bottom margin of 0.
                                var fallbackCard = fallbackFace.GetVisualAncestors().OfType<MailLayoutBox>().First();
                                check(fallbackCard.Padding.Left == 24 && fallbackCard.Margin.Bottom == 0,
                                      "Commented Office stylesheet rules preserve leading-decimal inch padding and zero-inch margins");
                                check(Block("Centered by").TextAlignment == Avalonia.Media.TextAlignment.Center
                                      && Block("Right by").TextAlignment == Avalonia.Media.TextAlignment.Right,
                                      "Explicit centered and right-aligned message text is preserved");
                                // Block is called twice for the same fragment, and each call
                                // returns the same control.
                                check(Block("Default browser").FontFamily.Name == "Times New Roman"
                                      && Block("Default browser").FontSize == 16,
                                      "Unstyled HTML keeps browser-like serif defaults inside a centered table");
                                // 20px at 150% gives the expected 30 px line height.
                                check(Block("Percentage leading").LineHeight == 30,
                                      "Percentage line height follows the final font size");
                                // 10pt at 96/72 px per point is 13.333 px; the span's own size
                                // must win over the enclosing paragraph's 24px.
                                check(Math.Abs(Block("Small inline").FontSize - 13.333333333333334) < 0.01,
                                      "A smaller inline font does not inherit an unused larger paragraph strut");
                                // Numbering starts at 4, jumps to 9 at value=9 and continues to
                                // 10, each written into the item's text as the number, a period
                                // and a space.
                                check(MailLayoutQa.Text(Block("Fourth item")).StartsWith("4. ")
                                      && MailLayoutQa.Text(Block("Ninth item")).StartsWith("9. ")
                                      && MailLayoutQa.Text(Block("Tenth item")).StartsWith("10. "),
                                      "Ordered list start and per-item numbering survive native rendering");
                                // The two runs must land in different blocks, and the doubled
                                // break must yield a block whose whole text is one no-break space
                                // at the first run's 12 px size.
                                check(Block("First line") != Block("Large final") && fallbackBlocks.Any(t =>
                                          MailLayoutQa.Text(t) == "\u00A0" && t.FontSize == 12),
                                      "Authored line breaks retain separate small blank lines before a large heading");
                                check(fallback.Background is Avalonia.Media.ISolidColorBrush fallbackBackground
                                      && fallbackBackground.Color == Avalonia.Media.Color.Parse("#edf4fa"),
                                      "Explicit CSS body backgrounds remain intact");
                            }
                        }
                        // Environment.Exit does not return, so the return below and the disposals
                        // of the enclosing using blocks do not run.
                        System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "office-report.json"),
                            Torterix.Core.Json.Write(new { passed = true, baseline, checks, crashLoop = false, consecutiveFailures = 0 }));
                        Environment.Exit(0);
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                // The error text carries the failing check's label as its message, or the details
                // of any other failure such as a missing fixture; checks holds only the labels
                // that passed before it.
                System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "office-report.json"),
                                            Torterix.Core.Json.Write(new { passed = false, checks, error = exception.ToString() }));
                Environment.Exit(1);
            }

            // Throwing on the first false value stops all later checks, and a label is recorded
            // only after its condition holds.
            void check(bool value, string label)
            {
                if (!value) throw new System.Exception(label);
                checks.Add(label);
            }
        }
    }
}
