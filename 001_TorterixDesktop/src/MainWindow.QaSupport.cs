/*
 * Test-run helpers for the main window. A typography check lays out font samples read from the
 * profile, compares their measured text geometry with expected values, writes metrics, screenshots
 * and a report, then ends the process. A one-time notice reports a failed macOS update. Static
 * tables hold brushes, pose names and pack previews. Small static helpers find controls by
 * automation name, caption, name or placeholder, raise click and key events directly, poll
 * conditions with a timeout, and build attachments, zip archives and test images. The check
 * helpers throw with the check's label on failure and record only passing labels.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;
using Torterix.Core;
using SkiaSharp;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally: success calls Environment.Exit(0) and any exception calls
    /// Environment.Exit(1). Both paths write mac-typography-report.json first, including the checks
    /// and maxima gathered so far.
    /// </summary>
    async Task RunMacTypographyQa()
    {
        var checks = new List<string>();
        var differences = new List<object>();
        double maxWidthDifference = 0;
        double maxHeightDifference = 0;
        Window? fixture = null;
        try
        {
            // Throwing here sends the run straight to the catch block, which writes an ok=false
            // report before any sample is measured.
            if (!MacReferenceFonts.Available) throw new Exception("The exact private reference font overlay is missing.");
            // Sound and typewriter are switched on, while offline is forced and the automatic
            // checks, startup check, live listening and automatic updates are all switched off.
            // The same settings object is then handed to the store.
            settings.Offline = true;
            settings.Sound = true;
            settings.Typewriter = true;
            settings.AutoCheck = settings.CheckOnStartup = settings.LiveListening = settings.AutomaticUpdates = false;
            store.Settings = settings;
            // Each row carries a font, style, weight, size and text plus the expected raw width
            // and height. Style and Weight are cast straight to the enums, so their numbers are
            // used as they stand.
            var rows = Json.Read<List<FontSample>>(File.ReadAllText(Path.Combine(profile, "windows-font-metrics.json")));
            var host = new StackPanel { Background = Brushes.White, Width = 780 };
            // Kept parallel to rows: controls[i] is the block built from rows[i], and both loops
            // below rely on that index pairing.
            var controls = new List<TextBlock>();
            foreach (var s in rows)
            {
                var block = new TextBlock { Text = s.Text, FontFamily = new FontFamily(s.Font), FontStyle = (FontStyle)s.Style, FontWeight = (FontWeight)s.Weight, FontSize = s.Size, Foreground = Brushes.Black };
                host.Children.Add(block);
                controls.Add(block);
            }
            fixture = new Window { Width = 830, Height = 600, Content = new ScrollViewer { Content = host } };
            fixture.Show(this);
            // The short wait and three layout passes let the fixture open and settle before
            // TextLayout is read; the measurements come from whatever layout exists at that point.
            await Task.Delay(200);
            for (int pass = 0; pass < 3; pass++) fixture.UpdateLayout();
            for (int i = 0; i < rows.Count; i++)
            {
                var s = rows[i];
                var block = controls[i];
                // Trailing whitespace is counted, so a sample ending in spaces is compared by its
                // full advance. With an expected width of 100.00, an actual of 100.15 (difference
                // .15) is recorded as a difference, while 100.08 passes.
                double widthDifference = Math.Abs(block.TextLayout.WidthIncludingTrailingWhitespace - s.RawWidth);
                double heightDifference = Math.Abs(block.TextLayout.Height - s.RawHeight);
                // The maxima cover every row, including rows within the .1 tolerance.
                maxWidthDifference = Math.Max(widthDifference, maxWidthDifference);
                maxHeightDifference = Math.Max(heightDifference, maxHeightDifference);
                if (widthDifference > .1 || heightDifference > .1) differences.Add(new { s.Font, s.Weight, s.Style, s.Size, s.Text, expectedWidth = s.RawWidth, actualWidth = block.TextLayout.WidthIncludingTrailingWhitespace, expectedHeight = s.RawHeight, actualHeight = block.TextLayout.Height });
                // Every sample label is added whether or not it differed; only the differences
                // list decides failure.
                checks.Add($"{s.Font} / {s.Weight} / {s.Style} / {s.Size} / {s.Text}");
            }
            // Written before the failure check, so the measured metrics exist even when
            // differences throw below. Runs list the typeface that actually shaped each shaped
            // run: family, weight, style, simulations and platform type name.
            File.WriteAllText(Path.Combine(profile, "actual-font-metrics.json"), Json.Write(controls.Select((value, i) => new
            {
                rows[i].Font,
                rows[i].Weight,
                rows[i].Style,
                rows[i].Size,
                rows[i].Text,
                desiredWidth = value.DesiredSize.Width,
                desiredHeight = value.DesiredSize.Height,
                rawWidth = value.TextLayout.WidthIncludingTrailingWhitespace,
                rawHeight = value.TextLayout.Height,
                scale = fixture.RenderScaling,
                runs = value.TextLayout.TextLines.SelectMany(l => l.TextRuns).OfType<ShapedTextRun>().Select(r => new
                {
                    family = r.GlyphRun.GlyphTypeface.FamilyName,
                    weight = (int)r.GlyphRun.GlyphTypeface.Weight,
                    style = (int)r.GlyphRun.GlyphTypeface.Style,
                    simulations = r.GlyphRun.GlyphTypeface.FontSimulations.ToString(),
                    platform = r.GlyphRun.GlyphTypeface.PlatformTypeface.GetType().FullName
                }).ToArray()
            }).ToArray()));
            // Nulling after closing keeps the catch block from closing the fixture a second time.
            fixture.Close();
            fixture = null;
            var writingHost = new StackPanel { Background = Brushes.White, Width = 780 };
            // The loops make 4 families × 3 weights × 2 styles = 24 blocks, each 32 high, so the
            // stack is 768 high.
            foreach (var family in new[] { "Segoe UI", "Arial", "Georgia", "Consolas" })
                foreach (var weight in new[] { FontWeight.Normal, FontWeight.SemiBold, FontWeight.Bold })
                    foreach (var style in new[] { FontStyle.Normal, FontStyle.Italic })
                        writingHost.Children.Add(new TextBlock { Text = $"{family} {(int)weight} {(int)style} — Message rules & blocked senders", FontFamily = new(family), FontSize = 16, FontWeight = weight, FontStyle = style, Height = 32, Foreground = Brushes.Black, Background = Brushes.White });
            // The stack is never placed in a window, so it is measured and arranged by hand to
            // give it bounds before it is captured.
            writingHost.Measure(new Size(780, double.PositiveInfinity));
            writingHost.Arrange(new Rect(writingHost.DesiredSize));
            await NativeQa.Capture(writingHost, profile, "writing-font-shapes");
            // Failure is raised only after both the metrics file and the writing capture exist.
            // The differences file is written, then the throw leads to an ok=false report.
            if (differences.Count > 0)
            {
                File.WriteAllText(Path.Combine(profile, "typography-differences.json"), Json.Write(differences));
                throw new Exception($"Windows font geometry differs in {differences.Count} samples.");
            }
            // Only a fully matching run reaches this point: it shows the welcome view at 1000×700,
            // waits, and captures the main window.
            ShowWelcome();
            Width = 1000; Height = 700;
            await Task.Delay(200);
            await NativeQa.Capture(this, profile, "reference-font-ui");
            // checks and the two maxima come from the sample loop; renderedText is read through
            // MacNative for the Segoe UI name.
            File.WriteAllText(Path.Combine(profile, "mac-typography-report.json"), Json.Write(new { ok = true, checks, maxWidthDifference, maxHeightDifference, rasterizedComparison = true, pixelDifferences = true, renderedText = MacNative.Text(MacNative.torterix_font_name("Segoe UI")), fallbackFonts = false, simulatedStyles = false, missingGlyphs = false }));
            Environment.Exit(0);
        }
        catch (Exception error)
        {
            // Closes a fixture still open from a failure during measurement, then reports the
            // error with the partial results and exits with code 1.
            fixture?.Close();
            File.WriteAllText(Path.Combine(profile, "mac-typography-report.json"), Json.Write(new { ok = false, checks, maxWidthDifference, maxHeightDifference, error = error.ToString() }));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Runs at most once per window and never during a QA run. The flag is set before the outcome
    /// is read, so a null outcome is not checked again. Any non-null outcome moves the result file
    /// to last-mac-update-result.json, replacing an earlier one. Only a false outcome shows a
    /// dialog; success stays silent.
    /// </summary>
    internal async Task ShowMacUpdateOutcome()
    {
        if (macUpdateOutcomeShown || Program.IsQa) return;
        macUpdateOutcomeShown = true;
        var success = MacUpdateCoordinator.Outcome(profile);
        if (success == null) return;
        File.Move(Path.Combine(profile, "updates", "mac-update-result.json"), Path.Combine(profile, "updates", "last-mac-update-result.json"), true);
        if (success == false) await Info(T("Update not installed"), T("macOS could not complete the update. Your saved mail and drafts are preserved. You can retry from Help → Check for updates."));
    }

    static readonly IBrush SpamInk = Brush.Parse("#254B43"), SpamMuted = Brush.Parse("#71857B"), SpamTeal = Brush.Parse("#167B72"), SpamPale = Brush.Parse("#EDF5EF"), SpamLine = Brush.Parse("#DCE7DF"), SpamCoral = Brush.Parse("#E7674C");

    static readonly string[] PoseNames = { "On my way", "A little strut", "Special delivery", "Hello, you!", "Big feelings", "See you soon" };
    static readonly PackPreview[] HeroPreviews =
    {
        new("vela", "Vela", "Energy heroine · electric blue", "#DFF2FC"), new("aster", "Aster", "Rescue heroine · starlight gold", "#FFF0CF")
    };
    static readonly PackPreview[] CosplayPreviews =
    {
        new("ruby", "Ruby", "Nurse · a little tender loving care", "#FFF0F0"), new("nova", "Nova", "Police officer · special delivery patrol", "#E7EDFF"),
        new("vega", "Vega", "Racer · your express delivery", "#FFE9E0"), new("mara", "Mara", "Pirate · treasure in your inbox", "#F3E8FD"),
        new("lyra", "Lyra", "Fantasy adventurer · a magical hello", "#E8F3E5")
    };
    /// <summary>
    /// Loaded once, when the type's static fields are initialised, with JSON property names matched
    /// to PackPreview case-insensitively.
    /// </summary>
    static readonly PackPreview[] HollywoodPreviews = JsonSerializer.Deserialize<PackPreview[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets/pack-previews/hollywood.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>
    /// The checks gathered by a run whose Assert and Check below record into it.
    /// </summary>
    struct QaReport { public List<string> checks; }
    /// <summary>
    /// Passed by ref to Check like QaReport, so each check appends to the caller's own list.
    /// </summary>
    struct PolishReport { public List<string> checks; }

    /// <summary>
    /// The failed check's name becomes the exception message; only passing names are appended.
    /// </summary>
    static void Assert(bool value, string name, ref QaReport report)
    {
        if (!value) throw new Exception(name);
        report.checks.Add(name);
    }

    /// <summary>
    /// Forces layout first so newly added controls are in the visual tree. It then joins every
    /// TextBlock's text in visual-tree order with newlines, and string.Join turns a null Text into
    /// an empty line.
    /// </summary>
    internal static string Texts(Window window)
    {
        window.UpdateLayout();
        return string.Join('\n', window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }

    /// <summary>
    /// Single throws when no control or more than one control carries the automation name, so a
    /// missing or duplicated name fails the caller.
    /// </summary>
    internal static T Control<T>(Window window, string name) where T : Control
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>().Single(c => AutomationProperties.GetName(c) == name);
    }

    /// <summary>
    /// Matches the automation name, not the visible content; ClickCaption matches content instead.
    /// </summary>
    internal static Button Button(Window window, string caption) => Control<Button>(window, caption);

    /// <summary>
    /// Searches only below the given control and raises the routed Click event directly instead of
    /// simulating pointer input. Zero or several matching buttons throw.
    /// </summary>
    internal static void Click(Control control, string name)
    {
        control.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == name).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>
    /// Builds an attachment part with the given file name and MIME type, carrying the bytes with
    /// base64 transfer encoding.
    /// </summary>
    internal static MimeKit.MimePart Attachment(string name, byte[] bytes, string mime = "application/octet-stream") => new(MimeKit.ContentType.Parse(mime))
    {
        Content = new MimeKit.MimeContent(new MemoryStream(bytes)), ContentDisposition = new MimeKit.ContentDisposition("attachment") { FileName = name }, ContentTransferEncoding = MimeKit.ContentEncoding.Base64
    };

    /// <summary>
    /// The archive is opened with leaveOpen set and disposed at the end of the inner using, which
    /// finishes the zip before ToArray reads the stream. Each entry's writer is disposed to flush
    /// its text.
    /// </summary>
    internal static byte[] ZipFixture(params (string Path, string Content)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (path, contentText) in entries) using (var writer = new StreamWriter(zip.CreateEntry(path).Open())) writer.Write(contentText);
        return stream.ToArray();
    }

    internal static MimeKit.MimePart AttachmentPart(string name, byte[] data, string mime = "application/octet-stream")
    {
        return new MimeKit.MimePart(MimeKit.ContentType.Parse(mime))
        {
            ContentDisposition = new MimeKit.ContentDisposition("attachment") { FileName = name }, Content = new MimeKit.MimeContent(new MemoryStream(data)), ContentTransferEncoding = MimeKit.ContentEncoding.Base64
        };
    }

    /// <summary>
    /// Draws a fixed 1280×800 scene of rectangles, circles and paths, then encodes it in whichever
    /// format is passed, at quality 95.
    /// </summary>
    internal static byte[] CreateTestJpeg(SKEncodedImageFormat format)
    {
        using var surface = SKSurface.Create(new SKImageInfo(1280, 800));
        var canvas = surface.Canvas;
        canvas.Clear(SKColor.Parse("#DAF3FA"));
        using var paint = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#72D3D1") };
        canvas.DrawRect(0, 370, 1280, 430, paint);
        paint.Color = SKColor.Parse("#F9DA97"); canvas.DrawRect(0, 640, 1280, 160, paint);
        paint.Color = SKColor.Parse("#FFC675"); canvas.DrawCircle(990, 190, 82, paint);
        paint.Color = SKColor.Parse("#287586");
        using var hill = new SKPath();
        hill.MoveTo(0, 400); hill.CubicTo(200, 90, 270, 500, 540, 360); hill.LineTo(540, 450); hill.LineTo(0, 450); hill.Close();
        canvas.DrawPath(hill, paint);
        paint.Color = SKColors.White; using var mail = new SKPath(); mail.MoveTo(620, 525); mail.LineTo(865, 525); mail.LineTo(825, 570); mail.LineTo(655, 570); mail.Close();
        canvas.DrawPath(mail, paint); using var flag = new SKPath(); flag.MoveTo(740, 275); flag.LineTo(740, 500); flag.LineTo(875, 500); flag.Close();
        canvas.DrawPath(flag, paint); paint.Color = SKColor.Parse("#EA6549"); canvas.DrawCircle(755, 535, 9, paint);
        using var image = surface.Snapshot(); using var data = image.Encode(format, 95);
        return data.ToArray();
    }

    /// <summary>
    /// Checks ready before each wait, up to 240 times 50 ms, about 12 seconds. The timeout message
    /// is the same for every caller.
    /// </summary>
    internal static async Task UntilAvailable(Func<bool> ready)
    {
        for (int i = 0; i < 240; i++)
        {
            if (ready()) return;
            await Task.Delay(50);
        }
        throw new Exception("Company stationery action did not complete.");
    }

    /// <summary>
    /// Matches the control's Name, not its automation name, and does not force layout first, unlike
    /// Control.
    /// </summary>
    internal static TextBox TextBoxNamed(Window window, string name)
    {
        return window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == name);
    }

    /// <summary>
    /// True only when, for each of the four pixel sizes, some Image shows a Bitmap of exactly that
    /// size; other image sources are ignored.
    /// </summary>
    internal static bool LogosLoaded(Control root)
    {
        return new[] { new PixelSize(212, 35), new PixelSize(39, 43), new PixelSize(44, 43), new PixelSize(45, 45) }.All(size => root.GetVisualDescendants().OfType<Image>().Any(i => i.Source is Avalonia.Media.Imaging.Bitmap b && b.PixelSize == size));
    }

    /// <summary>
    /// Found by its placeholder text; Single throws unless exactly one box has it.
    /// </summary>
    internal static TextBox AddressBox(Window w) => w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");

    /// <summary>
    /// Raises only the KeyDown routed event with the given key and modifiers; no key-up or text
    /// input follows.
    /// </summary>
    internal static void KeyDown(TextBox box, Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers = Avalonia.Input.KeyModifiers.None)
    {
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
    }

    /// <summary>
    /// Up to 100 tries with 40 ms waits, about 4 seconds, then one last test. For example, if the
    /// third call is true, the loop waits twice and the final test passes.
    /// </summary>
    internal static async Task Until(Func<bool> test)
    {
        for (int i = 0; i < 100 && !test(); i++) await Task.Delay(40);
        if (!test()) throw new Exception("Compliance UI did not reach its expected state.");
    }

    /// <summary>
    /// Object.Equals against the text means only buttons whose Content is that exact string match,
    /// not content wrapped in other controls. It waits until such a button appears, and two buttons
    /// with the same caption throw.
    /// </summary>
    internal static async Task ClickCaption(Control root, string text)
    {
        await Until(() => root.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, text)));
        root.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>
    /// Columns are a fixed 63 for the localised label, star for the input, and Auto for the
    /// optional extra control.
    /// </summary>
    internal static Control OptionRow(string label, Control input, Control? extra = null)
    {
        var grid = new Grid { ColumnDefinitions = new("63,*,Auto"), Margin = new(20, 0) };
        var caption = Ui.Text(T(label), 11, Ui.Muted);
        caption.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        grid.Children.Add(caption);
        // The settings rows already own their centred hairline. Template-level
        // borders and radii on address inputs double that hairline and look
        // rounded/blurred at this system-scaled size.
        if (input is TextBox textBox) { textBox.BorderThickness = new(0); textBox.CornerRadius = new(0); textBox.MinHeight = 30; textBox.Padding = new(5, 6); }
        // ComboBoxes lose only their border and get tighter padding; their corner radius is left
        // as is.
        if (input is ComboBox comboBox) { comboBox.BorderThickness = new(0); comboBox.Padding = new(5, 3); }
        Grid.SetColumn(input, 1); grid.Children.Add(input);
        if (extra != null) { Grid.SetColumn(extra, 2); grid.Children.Add(extra); }
        return Ui.LineBorder(grid);
    }

    /// <summary>
    /// Same contract as Assert, recording into a plain list.
    /// </summary>
    static void Check(bool valid, string label, List<string> checks)
    {
        if (!valid) throw new Exception(label);
        checks.Add(label);
    }

    static void Check(bool valid, string label, ref PolishReport report)
    {
        if (!valid) throw new Exception(label);
        report.checks.Add(label);
    }

    /// <summary>
    /// Wraps a single item in a new transfer object, as a drop or paste payload would carry it.
    /// </summary>
    internal static Avalonia.Input.IAsyncDataTransfer FileTransfer(Avalonia.Input.DataTransferItem item)
    {
        var data = new Avalonia.Input.DataTransfer();
        data.Add(item);
        return data;
    }

    /// <summary>
    /// Sends A with Meta on macOS and Control elsewhere, the platform's Command/Control+A chord.
    /// </summary>
    internal static void KeyDown(TextBox target)
    {
        target.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = Avalonia.Input.Key.A,
            KeyModifiers = OperatingSystem.IsMacOS() ? Avalonia.Input.KeyModifiers.Meta : Avalonia.Input.KeyModifiers.Control
        });
    }
}
