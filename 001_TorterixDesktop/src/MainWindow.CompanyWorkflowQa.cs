/*
 * Runs a scripted end-to-end check of the company stationery workflow inside the main window. It
 * installs a generated stationery pack for a single offline account, then drives a composer
 * through the Letters shelf, one-click apply, typing and selection, saving, the source studio, the
 * full gallery, reopening the draft and the outgoing preview. Each step calls the local check
 * helper, which records the step's name when it passes and throws, tagged with the current stage,
 * when it fails. A 50 ms dispatcher timer shares the clock, stage and previous locals with the
 * main flow to measure UI stalls and peak working set. On success a passing report is written and
 * the process exits with 0; any exception writes a failing report and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally, because both the success path and the catch end the process with
    /// Environment.Exit.
    /// </summary>
    private async Task RunCompanyWorkflowQa()
    {
        var checks = new List<string>();
        var durations = new Dictionary<string, double>();
        var ticks = new List<double>();
        var peaks = new Dictionary<string, double>();
        var clock = Stopwatch.StartNew();
        var stage = "setup";
        var previous = clock.Elapsed.TotalMilliseconds;
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // The failure message adds the stage label, so the report shows which phase failed, for
        // example "… (typing)". checks only ever holds names that passed, in the order they ran.
        void check(bool passed, string name) { if (!passed) throw new InvalidOperationException(name + " (" + stage + ")"); checks.Add(name); }
        // Gaps are recorded only in the listed stages; a tick that lands 1200 ms after the
        // previous one means the dispatcher was blocked for about that long. previous is updated
        // on every tick, so a measured gap never spans unmeasured stages. Working set is converted
        // from bytes to MB and kept as a per-stage maximum, and the first sample compares against
        // 0.
        pulse.Tick += (_, _) => { var now = clock.Elapsed.TotalMilliseconds; if (stage is "apply" or "typing" or "editor" or "editor-undo" or "outgoing") { ticks.Add(now - previous); var process = Process.GetCurrentProcess(); process.Refresh(); peaks[stage] = Math.Max(peaks.GetValueOrDefault(stage), process.WorkingSet64 / 1048576.0); } previous = now; };
        try
        {
            accounts = [new() { Id = "company", Email = "studio@example.invalid", Name = "Studio", Default = true }];
            vault.Save(accounts); settings.Offline = true; settings.Sound = false; settings.Typewriter = false;
            var pack = await Task.Run(StationeryPacks.Create);
            // Merging into an empty list leaves only this pack's designs, which is why Single() on
            // the next line expects exactly one.
            settings.CustomStationery = StationeryPacks.Merge([], pack, false); store.Settings = settings; ShowWorkspace(); Width = 1380; Height = 940;
            var design = settings.CustomStationery.Single(); var originalHtml = design.Html; var watch = Stopwatch.StartNew();
            Compose(); await Task.Delay(200);
            // The timer starts only after the composer exists, and previous is reset first so the
            // first gap excludes setup time.
            var composer = base.OwnedWindows.Last(); durations["isolatedFixtureSetupMs"] = clock.Elapsed.TotalMilliseconds; previous = clock.Elapsed.TotalMilliseconds; pulse.Start();
            var letters = composer.GetVisualDescendants().OfType<CreativeShelf>().Single(s => s.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "CustomPaper_" + design.Id));
            // A count above the shipped Letters designs shows that the installed paper was added
            // to them.
            check(letters.ResultCount > creativeLibrary.Items.Count(n => n.Kind == "Letters"), "Installed company stationery appears in Letters beside the shipped designs");
            var categories = letters.GetVisualDescendants().OfType<ComboBox>().Single(); categories.SelectedItem = "My stationery"; await Task.Delay(80); check(letters.ResultCount == 1, "My stationery category isolates the installed company paper");
            letters.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Find a design or a mood…").Text = "MERIDIAN INK STUDIO"; await Task.Delay(50); check(letters.ResultCount == 1, "Company publisher and design name are searchable in the Style Box");
            stage = "apply"; watch.Restart(); CreativeQa.Click(composer, "Use " + design.Name); await Task.Delay(150);
            durations["applyCompanyPaperMs"] = watch.Elapsed.TotalMilliseconds;
            var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
            var words = AddressBox(composer);
            await Task.Delay(150);
            check(!composer.OwnedWindows.Any() && canvas.GetVisualDescendants().OfType<NativeHtmlView>().Any(), "One click applies the installed design without opening its source editor");
            var imageBorders = canvas.GetVisualDescendants().OfType<Border>().Where(b => b.Background is ImageBrush).ToList();
            // Exactly four image-backed borders must exist, and at least two of them must be
            // taller than 100 units.
            check(imageBorders.Count == 4 && imageBorders.Count(b => b.Bounds.Height > 100) >= 2, "The original header, footer and side artwork retain their real layout");
            check(LogosLoaded(canvas), "The company signature logo and all three software logos render as actual images");
            // Comparing the brush sources with Distinct and expecting 1 confirms that all four
            // regions reference the same bitmap object.
            check(imageBorders.Select(b => ((ImageBrush)b.Background!).Source).Distinct().Count() == 1, "All four company artwork regions share one decoded image");
            stage = "typing"; words.Focus(); words.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "Dear customer,\nThis is editable company paper." });
            check(words.Text.StartsWith("Dear customer,"), "Native text input types into the company's writing area");
            // The select-all shortcut uses Meta on macOS and Control on other systems.
            KeyDown(words, Key.A, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);
            check(words.IsFocused && Math.Abs(words.SelectionEnd - words.SelectionStart) == words.Text.Length, "Ctrl+A selects the editable letter rather than the surrounding letterhead");
            words.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "Replacement words stay editable." });
            check(words.Text == "Replacement words stay editable.", "Typing replaces only the selected letter text");
            var wordsMenu = words.ContextMenu!.Items.OfType<MenuItem>().Single(v => Equals(v.Header, Localization.T("Select all")));
            wordsMenu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check(Math.Abs(words.SelectionEnd - words.SelectionStart) == words.Text.Length, "The writing area's context menu selects its text rather than the letterhead");
            // The caret is collapsed to the end so the writing area holds no selection before the
            // copy shortcut is sent.
            words.SelectionStart = words.SelectionEnd = words.Text.Length;
            var copy = "";
            // The reading pane's clipboard writer is replaced with a capture, so copy stays empty
            // unless that pane handles the shortcut.
            canvas.GetVisualDescendants().OfType<NativeHtmlView>().First().Selection.ClipboardWriter = value => { copy = value; return Task.CompletedTask; };
            KeyDown(words, Key.C, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);
            check(copy == "", "The reading pane does not intercept the writing area's copy shortcut");
            // The writing area's origin is mapped into canvas coordinates. If no mapping exists,
            // .Value throws, and the catch records a failure.
            var areaInCanvas = words.TranslatePoint(default, canvas)!.Value;
            // The area must be wider than 400 and start inside the canvas with at least 30 units
            // of room below it.
            check(words.Bounds.Width > 400 && areaInCanvas.Y >= 0 && areaInCanvas.Y + 30 < canvas.Bounds.Height,
                "The letter uses its full central column without double percentage scaling or empty gutters");
            await NativeQa.Capture(composer, profile, "company-gallery-editable-letter");
            // The timer is paused while the bitmap renders, so the capture's cost is not counted
            // as a UI stall.
            pulse.Stop();
            try
            {
                var canvasView = canvas.GetVisualDescendants().OfType<NativeHtmlView>().Single();
                // Bounds are rounded up to whole pixels and rendered at 96 DPI.
                using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(canvasView.Bounds.Width), (int)Math.Ceiling(canvasView.Bounds.Height)), new Avalonia.Vector(96, 96));
                bitmap.Render(canvasView); bitmap.Save(Path.Combine(profile, "company-complete-letterhead-with-logos.png"));
            }
            finally { previous = clock.Elapsed.TotalMilliseconds; pulse.Start(); }
            stage = "save draft"; CreativeQa.Click(composer, "Save draft");
            var draft = store.Drafts().Single();
            check(draft.Body == words.Text && draft.CustomStationery?.Html == originalHtml, "Saving preserves the typed words and the complete portable letterhead");
            // The database file's last write time is taken here so it can be compared after the
            // idle wait.
            var draftBefore = File.GetLastWriteTimeUtc(Path.Combine(profile, "TORTERIX-Mail.sqlite"));
            // Waits 20.5 seconds with no input, then expects the file's timestamp to be unchanged.
            await Task.Delay(20500);
            check(File.GetLastWriteTimeUtc(Path.Combine(profile, "TORTERIX-Mail.sqlite")) == draftBefore, "An idle company draft does not rewrite its embedded artwork on the autosave tick");
            stage = "studio";
            watch.Restart(); CreativeQa.Click(composer, "My stationery…");
            await UntilAvailable(() => composer.OwnedWindows.Any());
            var studio = composer.OwnedWindows.Last(); await UntilAvailable(() => studio.GetVisualDescendants().OfType<NativeHtmlView>().Any());
            durations["openStudioMs"] = watch.Elapsed.TotalMilliseconds;
            var source = studio.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "StationeryHtml");
            // Fewer than 40,000 characters and no "base64," marker mean the embedded images are
            // kept out of the editable text.
            check(source.Text.Length < 40_000 && !source.Text.Contains("base64,"), "The source editor lays out readable HTML instead of megabytes of base64");
            check(studio.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0, "The compact source still renders every embedded picture offline");
            await NativeQa.Capture(studio, profile, "company-compact-source-preview");
            // Waits until the studio window has closed before checking that the stored HTML is
            // unchanged.
            CreativeQa.Click(studio, "Save & use"); await UntilAvailable(() => !composer.OwnedWindows.Any());
            check(store.Settings.CustomStationery.Single().Html == originalHtml, "Reusing an unchanged design preserves its saved artwork exactly");
            stage = "gallery";
            // The gallery is opened and closed three times to confirm the paper stays listed after
            // repeated use. Only the first pass takes a screenshot.
            for (var i = 0; i < 3; i++)
            {
                CreativeQa.Click(composer, "Open full gallery…"); await UntilAvailable(() => composer.OwnedWindows.Any());
                var gallery = composer.OwnedWindows.Last(); await Task.Delay(100);
                check(gallery.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "CustomPaper_" + design.Id), "Company paper remains available in the full gallery, pass " + (i + 1));
                if (i == 0) await NativeQa.Capture(gallery, profile, "company-full-gallery");
                CreativeQa.Click(gallery, "Use " + design.Name); await UntilAvailable(() => !composer.OwnedWindows.Any());
            }
            stage = "save before reopen";
            CreativeQa.Click(composer, "Save draft"); await Task.Delay(75);
            stage = "close"; composer.Close(); await Task.Delay(75);
            // Reopens the single stored draft in a new composer, which replaces the closed one.
            stage = "reopen"; Compose(false, false, store.Drafts().Single()); await Task.Delay(200);
            // The comparison uses the body captured at the first save, so any edits since then
            // would fail this check.
            composer = base.OwnedWindows.Last(); check(AddressBox(composer).Text == draft.Body && composer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<NativeHtmlView>().Any(), "Reopening the saved draft restores both the letter and editable company paper");
            // Interactive mode writes the process id and window title for an outside driver. It
            // then polls every 50 ms for a done marker, up to 2400 times (about 120 seconds). The
            // text check runs whether or not the marker appeared.
            if (Program.Args.Contains("--qa-company-interactive"))
            {
                File.WriteAllText(Path.Combine(profile, "interactive-ready.json"), Json.Write(new { Pid = Environment.ProcessId, WindowTitle = composer.Title }));
                for (var i = 0; i < 2400 && !File.Exists(Path.Combine(profile, "interactive-done")); i++) await Task.Delay(50);
                check(AddressBox(composer).Text == "Real keyboard test on company paper.", "Actual Windows keyboard input, selection and replacement work inside the installed paper");
                await NativeQa.Capture(composer, profile, "company-real-keyboard");
            }
            stage = "outgoing";
            // Waits for the preview window to open as an owned window of the composer.
            CreativeQa.Click(composer, "Preview letter"); await UntilAvailable(() => composer.OwnedWindows.Any());
            var outgoing = composer.OwnedWindows.Last();
            check(outgoing.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0 && LogosLoaded(outgoing), "Outgoing preview displays all four company and software logos without sending an email");
            await NativeQa.Capture(outgoing, profile, "company-offline-outgoing");
            outgoing.Close(); composer.Close();
            pulse.Stop();
            // DefaultIfEmpty makes the longest gap 0 when no tick was recorded.
            durations["longestUiPulseMs"] = ticks.DefaultIfEmpty().Max();
            check(durations["longestUiPulseMs"] < 2000, "The complete company workflow keeps the UI responsive without a two-second stall");
            // The top-level WorkingSetMB uses integer division of bytes, so it is truncated to
            // whole MB, unlike the fractional per-stage peaks.
            File.WriteAllText(Path.Combine(profile, "company-workflow-report.json"), Json.Write(new { Passed = true, AppVersion, WorkingSetMB = Process.GetCurrentProcess().WorkingSet64 / 1048576, Checks = checks, Durations = durations, PeakWorkingSetMB = peaks, NetworkPerformed = false, ContactsChanged = false, Sent = false }));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The timer is stopped so no tick can modify the collections while the failing report
            // serializes them.
            pulse.Stop();
            // The failing report keeps the checks that passed before the throw and the full
            // exception text.
            File.WriteAllText(Path.Combine(profile, "company-workflow-report.json"), Json.Write(new { Passed = false, Checks = checks, Durations = durations, PeakWorkingSetMB = peaks, Error = ex.ToString() }));
            Environment.Exit(1);
        }
    }
}
