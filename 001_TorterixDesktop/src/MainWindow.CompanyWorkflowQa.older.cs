/*
 * Runs an automated end-to-end check of company stationery: it builds a stationery pack from a
 * sample workbook, installs it, and applies it in the composer. It then types into the letter,
 * saves and reopens the draft, round-trips the source editor and full gallery, and previews the
 * outgoing letter. A 50 ms DispatcherTimer runs alongside the stages and records UI lateness and
 * peak memory and cache sizes into dictionaries shared with the final report. The local Check
 * function throws on the first failed condition, which skips every later stage and lands in the
 * catch block. Both the success path and the failure path write a JSON report into the profile and
 * end the process.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stages run in order on the UI thread and each relies on windows left open by the one before.
    /// The method never returns normally, because both paths call Environment.Exit.
    /// </summary>
    private async Task RunCompanyWorkflowQa()
    {
        var durations = new Dictionary<string, double>();
        var checks = new List<string>();
        var ticks = new List<double>();
        var peaks = new Dictionary<string, double>();
        var stage = "setup";
        var clock = Stopwatch.StartNew();
        var previous = clock.Elapsed.TotalMilliseconds;
        // Each tick should come about 50 ms after the previous one, so only the excess is kept as
        // a stall; a tick arriving 130 ms after the last records 80.
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        pulse.Tick += (_, _) =>
        {
            var now = clock.Elapsed.TotalMilliseconds;
            var delta = now - previous;
            previous = now;
            if (delta > 50) ticks.Add(delta - 50);
            // GetValueOrDefault returns 0 for a missing key, so the first positive sample always
            // becomes the peak.
            var workingSet = Process.GetCurrentProcess().WorkingSet64 / 1024d / 1024d;
            if (workingSet > peaks.GetValueOrDefault("workingSetMB")) peaks["workingSetMB"] = workingSet;
            var letters = System.IO.Path.Combine(this.profile, "TORTERIX-Designs", "Letters");
            if (Directory.Exists(letters))
            {
                // Rescans the Letters folder recursively on every tick; the temporary figure
                // covers only files whose names start with the asset prefix.
                var files = new DirectoryInfo(letters).GetFiles("*", SearchOption.AllDirectories);
                double size = files.Sum(f => (double)f.Length) / 1024d / 1024d;
                if (size > peaks.GetValueOrDefault("lettersCacheMB")) peaks["lettersCacheMB"] = size;
                double temporary = files.Where(f => f.Name.StartsWith(".asset-k-", StringComparison.OrdinalIgnoreCase)).Sum(f => (double)f.Length) / 1024d / 1024d;
                if (temporary > peaks.GetValueOrDefault("temporaryAssetMaxMB")) peaks["temporaryAssetMaxMB"] = temporary;
            }
        };
        // Only passing checks are added, so the report's checks list holds the passed messages in
        // order up to any failure.
        void Check(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
            checks.Add(message);
        }

        try
        {
        // Replaces the accounts with one default account and persists it before any settings
        // change or window opens.
        accounts = [new() { Id = "company", Email = "studio@example.invalid", Name = "Studio", Default = true }];
        vault.Save(accounts);
        settings.Offline = true;
        settings.Sound = false;
        settings.Typewriter = false;
        // The pack is built on the thread pool so the UI thread keeps pumping while the workbook
        // is processed.
        var pack = await Task.Run(() => StationeryAi.BuildCompanyStationery(Torterix.Core.SampleAssets.Path("Lantern-Bay-Studio-letter-design.xlsm")));
        // Merging into an empty list lets the Single call below succeed only when the pack yields
        // exactly one design.
        settings.CustomStationery = StationeryPacks.Merge([], pack, false);
        store.Settings = settings;
        ShowWorkspace();
        Width = 1380;
        Height = 940;
        var design = settings.CustomStationery.Single();
        // Kept so that later saves and the studio round trip can be compared against the installed
        // HTML exactly.
        var originalHtml = design.Html;
        var watch = Stopwatch.StartNew();

        Compose();
        await Task.Delay(200);
        // Assumes the composer is the newest owned window once the 200 ms delay has passed.
        var composer = OwnedWindows.Last();
        // Measured from the overall clock, so this figure includes building the pack.
        durations["isolatedFixtureSetupMs"] = clock.Elapsed.TotalMilliseconds;
        // Resets the tick baseline so the first pulse does not count setup time as a stall.
        previous = clock.Elapsed.TotalMilliseconds;
        pulse.Start();
        // Picks the shelf that contains this design's button, matched by its name.
        var letters = composer.GetVisualDescendants().OfType<CreativeShelf>()
            .Single(s => s.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "CustomPaper_" + design.Id));
        // Showing more results than the shipped Letters items means the installed design was added
        // on top of them.
        Check(letters.ResultCount > creativeLibrary.Items.Count(n => n.Kind == "Letters"),
            "Installed company stationery appears in Letters beside the shipped designs");
        letters.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = "My stationery";
        await Task.Delay(80);
        Check(letters.ResultCount == 1, "My stationery category isolates the installed company paper");
        letters.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Find a design or a mood…").Text = "LANTERN BAY STUDIO";
        await Task.Delay(50);
        Check(letters.ResultCount == 1, "Company publisher and design name are searchable in the Style Box");

        stage = "apply";
        watch.Restart();
        CreativeQa.Click(composer, "Use " + design.Name);
        await Task.Delay(150);
        durations["applyCompanyPaperMs"] = watch.Elapsed.TotalMilliseconds;
        var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
        var words = ComposeBody(composer);
        await Task.Delay(150);
        Check(!composer.OwnedWindows.Any() && canvas.GetVisualDescendants().OfType<NativeHtmlView>().Any(),
            "One click applies the installed design without opening its source editor");
        var blockHeader = canvas.GetVisualDescendants().OfType<Border>().Where(b => b.Background is ImageBrush).ToList();
        // Requires exactly four image-backed borders, at least two of them taller than 100.
        Check(blockHeader.Count == 4 && !(blockHeader.Count(r => r.Bounds.Height > 100) < 2),
            "The original header, footer and side artwork retain their real layout");
        Check(ShowsCompanyLogos(canvas), "The company signature logo and all three software logos render as actual images");
        // One distinct brush source across all four regions means they share a single decoded
        // bitmap.
        Check(blockHeader.Select(b => ((ImageBrush)b.Background!).Source).Distinct().Count() == 1,
            "All four company artwork regions share one decoded image");

        stage = "typing";
        // Avalonia dispatches committed native text through InputElement.TextInputEvent.
        words.Focus();
        words.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "Dear customer,\nThis is editable company paper." });
        Check(words.Text.StartsWith("Dear customer,"), "Native text input types into the company's writing area");
        // Sends Ctrl+A so the next check can confirm the selection covers the whole writing area.
        PressChord(words, Key.A, KeyModifiers.Control);
        Check(words.IsFocused && Math.Abs(words.SelectionEnd - words.SelectionStart) == words.Text.Length,
            "Ctrl+A selects the editable letter rather than the surrounding letterhead");
        words.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "Replacement words stay editable." });
        Check(words.Text == "Replacement words stay editable.", "Typing replaces only the selected letter text");
        var selectAll = words.ContextMenu.Items.OfType<MenuItem>().Single(v => Equals(v.Header, Localization.T("Select all")));
        selectAll.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Check(Math.Abs(words.SelectionEnd - words.SelectionStart) == words.Text.Length,
            "The writing area's context menu selects its text rather than the letterhead");
        // Collapses the selection to the end, so Ctrl+C in the writing area has nothing to copy.
        // The hook below captures anything the reading pane copies, so copy stays empty unless
        // that pane handles the shortcut.
        words.SelectionStart = words.SelectionEnd = words.Text.Length;
        string copy = "";
        canvas.GetVisualDescendants().OfType<NativeHtmlView>().First().Selection.ClipboardWriter = value =>
        {
            copy = value;
            return Task.CompletedTask;
        };
        PressChord(words, Key.C, KeyModifiers.Control);
        Check(copy == "", "The reading pane does not intercept the writing area's copy shortcut");
        // Converts the writing area's origin into canvas coordinates for the bounds check.
        var wordsPoint = words.TranslatePoint(new Point(), canvas)!.Value;
        Check(words.Bounds.Width > 400 && wordsPoint.Y >= 0 && wordsPoint.Y + 30 < canvas.Bounds.Height,
            "The letter uses its full central column without double percentage scaling or empty gutters");
        await ShowShot(composer, profile, "company-gallery-editable-letter");
        // Pauses the pulse while the letterhead renders, so the rendering time is not counted as a
        // UI stall. The finally block restarts the pulse with a fresh baseline even if rendering
        // throws.
        pulse.Stop();
        try
        {
            var letterhead = canvas.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            // Pixel size is the view's bounds rounded up, rendered at 96 DPI.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(letterhead.Bounds.Width), (int)Math.Ceiling(letterhead.Bounds.Height)), new Vector(96, 96));
            bitmap.Render(letterhead);
            bitmap.Save(System.IO.Path.Combine(profile, "company-complete-letterhead-with-logos.png"), new PngBitmapEncoderOptions());
        }
        finally
        {
            previous = clock.Elapsed.TotalMilliseconds;
            pulse.Start();
        }

        stage = "save draft";
        CreativeQa.Click(composer, "Save draft");
        var draft = store.Drafts().Single();
        Check(draft.Body == words.Text && draft.CustomStationery?.Html == originalHtml,
            "Saving preserves the typed words and the complete portable letterhead");
        // The database's write time is captured before waiting a little over twenty seconds. An
        // unchanged time afterwards shows the idle draft caused no write.
        var draftBefore = File.GetLastWriteTimeUtc(System.IO.Path.Combine(profile, "TORTERIX-Mail.sqlite"));
        await Task.Delay(20500);
        Check(File.GetLastWriteTimeUtc(System.IO.Path.Combine(profile, "TORTERIX-Mail.sqlite")) == draftBefore,
            "An idle company draft does not rewrite its embedded artwork on the autosave tick");

        stage = "studio";
        watch.Restart();
        CreativeQa.Click(composer, "My stationery…");
        await WaitFor(() => composer.OwnedWindows.Any());
        var studio = composer.OwnedWindows.Last();
        await WaitFor(() => studio.GetVisualDescendants().OfType<NativeHtmlView>().Any());
        durations["openStudioMs"] = watch.Elapsed.TotalMilliseconds;
        var html = studio.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "StationeryHtml");
        // The editor text must stay under 40,000 characters and contain no base64 payload.
        Check(html.Text.Length < 40_000 && !html.Text.Contains("base64,"), "The source editor lays out readable HTML instead of megabytes of base64");
        Check(studio.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0, "The compact source still renders every embedded picture offline");
        await ShowShot(studio, profile, "company-compact-source-preview");
        CreativeQa.Click(studio, "Save & use");
        await WaitFor(() => !composer.OwnedWindows.Any());
        // After Save & use, the stored HTML must still match the originally installed HTML.
        Check(store.Settings.CustomStationery.Single().Html == originalHtml, "Reusing an unchanged design preserves its saved artwork exactly");

        stage = "gallery";
        // Opens the gallery and applies the design three times; a screenshot is taken only on the
        // first pass.
        for (var i = 0; i < 3; i++)
        {
            CreativeQa.Click(composer, "Open full gallery…");
            await WaitFor(() => composer.OwnedWindows.Any());
            var gallery = composer.OwnedWindows.Last();
            await Task.Delay(100);
            Check(gallery.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "CustomPaper_" + design.Id), "Company paper remains available in the full gallery, pass " + (i + 1));
            if (i == 0) await ShowShot(gallery, profile, "company-full-gallery");
            CreativeQa.Click(gallery, "Use " + design.Name);
            await WaitFor(() => !composer.OwnedWindows.Any());
        }
        stage = "save before reopen";
        CreativeQa.Click(composer, "Save draft");
        await Task.Delay(75);
        stage = "close";
        composer.Close();
        await Task.Delay(75);

        stage = "reopen";
        // Reopens the single stored draft and compares its body with the draft captured at the
        // first save.
        Compose(false, false, store.Drafts().Single());
        await Task.Delay(200);
        composer = OwnedWindows.Last();
        Check(ComposeBody(composer).Text == draft.Body
              && composer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(),
            "Reopening the saved draft restores both the letter and editable company paper");

        // In interactive mode the test writes a ready file with the process id and window title.
        // It then polls every 50 ms, up to 2400 times (about two minutes), for a done file, and
        // checks the expected text whether or not that file appeared.
        if (Program.Args.Contains("--qa-company-interactive"))
        {
            File.WriteAllText(System.IO.Path.Combine(profile, "interactive-ready.json"), Json.Write(new { process = Environment.ProcessId, window = composer.Title }));
            for (var attempt = 0; attempt < 2400 && !File.Exists(System.IO.Path.Combine(profile, "interactive-done")); attempt++) await Task.Delay(50);
            Check(ComposeBody(composer).Text == "Real keyboard test on company paper.", "Actual Windows keyboard input, selection and replacement work inside the installed paper");
            await ShowShot(composer, profile, "company-real-keyboard");
        }

        stage = "outgoing";
        CreativeQa.Click(composer, "Preview letter");
        await WaitFor(() => composer.OwnedWindows.Any());
        var outgoing = composer.OwnedWindows.Last();
        Check(outgoing.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0
              && ShowsCompanyLogos(outgoing),
            "Outgoing preview displays all four company and software logos without sending an email");
        await ShowShot(outgoing, profile, "company-offline-outgoing");
        outgoing.Close();
        composer.Close();
        pulse.Stop();
        // DefaultIfEmpty(0) reports 0 when no tick ran late.
        durations["longestUiPulseMs"] = ticks.DefaultIfEmpty(0).Max();
        Check(durations["longestUiPulseMs"] < 2000,
            "The complete company workflow keeps the UI responsive without a two-second stall");
        // The success report records memory with integer division, so it is whole megabytes. The
        // three PDF flags are fixed at false.
        File.WriteAllText(System.IO.Path.Combine(profile, "company-workflow-report.json"), Json.Write(new
        {
            ok = true,
            version = AppVersion,
            processMemoryMB = Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024,
            checks,
            durations,
            peaks,
            directPdfScreenshotUsed = false,
            directPdfScreenshotReady = false,
            pdfResultLimitApplied = false
        }));
        // Exits with code 0 from inside the try block, so code after it never runs.
        Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Any exception lands here, including those thrown by Check and by Single lookups. The
            // pulse is stopped, and the report keeps the passed checks, durations and peaks
            // gathered so far along with the error text, before exiting with code 1.
            pulse.Stop();
            File.WriteAllText(System.IO.Path.Combine(profile, "company-workflow-report.json"), Json.Write(new { ok = false, checks, durations, peaks, error = ex.ToString() }));
            Environment.Exit(1);
        }
    }
}
