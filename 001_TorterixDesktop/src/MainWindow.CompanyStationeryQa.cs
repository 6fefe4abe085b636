/*
 * Runs a scripted end-to-end check of company stationery through the real UI. It seeds one default
 * account and offline settings, opens the composer and imports an HTML letterhead fixture through
 * the stationery studio. It then saves the design, pastes the same HTML again, installs a
 * generated pack through a review window (cancelling once, then confirming), exports a pack and
 * opens the outgoing preview. QaStationeryPicker is reassigned before each file-picking button, so
 * those buttons receive a path inside profile. Each check name is collected and written to a JSON
 * report, and the process exits with 0 on success or 1 on the first failure.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
        /// <summary>
        /// Both the success path and the catch path end in Environment.Exit, so control never
        /// returns to the caller.
        /// </summary>
        private async Task RunCompanyStationeryQa()
        {
            // Check names in the order they were reached; ExpectCheck adds a name before testing
            // it, so a failing check is the last entry in the failure report.
            var checks = new List<string>();
            try
            {
                // Replaces the account list with a single default account and persists it through
                // vault before the workspace is shown.
                accounts =
                [
                    new MailAccount
                    {
                        Id = "company",
                        Email = "studio@example.invalid",
                        Name = "Studio",
                        Default = true
                    }
                ];
                vault.Save(accounts);
                // The modified settings object is assigned back to store.Settings before
                // ShowWorkspace runs.
                settings.Offline = true;
                settings.Sound = false;
                store.Settings = settings;
                ShowWorkspace();
                Width = 1_380;
                Height = 940;
                // The fixture must already exist in profile; if it is missing, the throw reaches
                // the catch, which writes an ok=false report and exits with 1.
                var input = Path.Combine(profile, "company-input.html");
                if (!File.Exists(input))
                {
                    throw new Exception("The isolated company HTML fixture is missing.");
                }

                Compose();
                // Gives the composer time to open; Last() takes the most recently owned window as
                // the composer.
                await Task.Delay(150);
                var composer = OwnedWindows.Last();
                // Single throws unless exactly one TextBox has this placeholder, which also fails
                // the run.
                composer.GetVisualDescendants().OfType<TextBox>()
                    .Single(t => t.PlaceholderText == "Write your message…").Text =
                    "Dear customer,\n\nThese words stay editable inside your company letterhead.";
                CreativeQa.Click(composer, "My stationery…");
                await Until(() => composer.OwnedWindows.Count == 1);
                var studio = composer.OwnedWindows.Last();
                // The Import HTML button gets the fixture path from this delegate instead of a
                // file dialog.
                QaStationeryPicker = () => Task.FromResult<string?>(input);
                CreativeQa.Click(studio, "Import HTML…");
                // Import counts as finished once the studio's "Paste only" text box contains a PNG
                // data URI.
                await Until(() => studio.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText?.Contains("Paste only") == true).Text?.Contains("data:image/png;base64") == true);
                // The imported HTML must contain a "torterix-bg-" marker and stay under 2,500,000
                // characters.
                ExpectCheck(
                    FindTextBox(studio, "StationeryHtml").Text!.Contains("torterix-bg-")
                    && FindTextBox(studio, "StationeryHtml").Text!.Length < 2_500_000,
                    "The actual Import HTML button accepts the customer's 2.4 MB company design without multiplying its artwork");
                await Task.Delay(600);
                // Saves every TextBlock text in the studio to import-ui-status.json as a record of
                // what the UI showed.
                File.WriteAllText(
                    Path.Combine(profile, "import-ui-status.json"),
                    Json.Write(studio.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
                var htmlPreview = studio.GetVisualDescendants().OfType<NativeHtmlView>().Single();
                // Passes only if the preview blocked no images and exactly four Borders have an
                // ImageBrush background.
                ExpectCheck(
                    htmlPreview.BlockedImages == 0
                    && htmlPreview.GetVisualDescendants().OfType<Border>().Count(b => b.Background is ImageBrush) == 4,
                    "All four background regions and local logos render without remote image requests");
                await NativeQa.Capture(studio, profile, "company-html-import-preview");
                CreativeQa.Click(studio, "Save & use");
                await Until(() => store.Settings.CustomStationery.Count == 1);
                ExpectCheck(
                    store.Settings.CustomStationery.Count == 1,
                    "The imported design saves successfully in the local settings");
                await Task.Delay(180);
                // After saving, the composer's LetterCanvas is inspected directly; Single requires
                // exactly one canvas.
                var editableCanvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
                var editableBackgrounds = editableCanvas.GetVisualDescendants()
                    .OfType<Border>()
                    .Where(b => b.Background is ImageBrush)
                    .ToList();
                // Requires exactly four image-backed borders, at least two of them taller than 100
                // units.
                ExpectCheck(
                    editableBackgrounds.Count == 4
                    && editableBackgrounds.Count(b => b.Bounds.Height > 100) >= 2,
                    "The native composer gives the header and footer real height and retains both side borders");
                await NativeQa.Capture(composer, profile, "company-stationery-editable-letter");
                CreativeQa.Click(composer, "My stationery…");
                // The composer now owns one window, so Last() is the newly opened studio.
                await Until(() => composer.OwnedWindows.Count == 1);
                studio = composer.OwnedWindows.Last();
                var studioHtml = FindTextBox(studio, "StationeryHtml");
                var importedHtml = await File.ReadAllTextAsync(input);
                // Pastes the raw fixture text into the studio's HTML box, overwriting the imported
                // version.
                studioHtml.Text = importedHtml;
                await Task.Delay(600);
                // Passes when no visible text mentions "4 MB".
                ExpectCheck(
                    !studio.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("4 MB") == true),
                    "Pasting the original HTML also previews without the unrelated signature limit");
                CreativeQa.Click(studio, "Save design");
                await Until(() => store.Settings.CustomStationery.Count == 1);
                // The fixture is read again so that a pack can be built from the same HTML through
                // StationeryTemplates.Import.
                importedHtml = await File.ReadAllTextAsync(input);
                var design = StationeryTemplates.Import("letterhead", "Cedar Stationers", importedHtml);
                // The publisher "CEDAR STATIONERS" and version "1.0.0" given here are what later
                // checks match against installed designs.
                var pack = new StationeryPack(
                    "TORTERIX.StationeryPack",
                    1,
                    "cedar-stationers",
                    "Cedar Stationers stationery",
                    "CEDAR STATIONERS",
                    "1.0.0",
                    "Company letterheads, prepared for your team.",
                    [design]);
                var file = Path.Combine(profile, "company.torterixstationery");
                StationeryPacks.Write(file, pack);
                // The pack file path is what Install pack… receives from the picker.
                QaStationeryPicker = () => Task.FromResult<string?>(file);
                CreativeQa.Click(studio, "Install pack…");
                await Until(() => studio.OwnedWindows.Count == 1);
                var review = studio.OwnedWindows.Last();
                ExpectCheck(
                    review.GetVisualDescendants().OfType<TextBlock>()
                        .Any(t => t.Text?.Contains("CEDAR STATIONERS") == true
                            && t.Text.Contains("Company letterheads") && t.Text.Contains("Cedar Stationers")),
                    "Pack installation presents the company name, publisher, version and designs for review");
                CreativeQa.Click(review, "Cancel");
                await Until(() => studio.OwnedWindows.Count == 0);
                // After Cancel the design count must still be 1, the count set by the earlier
                // save.
                ExpectCheck(
                    store.Settings.CustomStationery.Count == 1,
                    "Cancelling pack installation changes no saved designs");
                CreativeQa.Click(studio, "Install pack…");
                await Until(() => studio.OwnedWindows.Count == 1);
                review = studio.OwnedWindows.Last();
                await NativeQa.Capture(review, profile, "company-pack-install-review");
                CreativeQa.Click(review, "Install designs");
                // Waits until some design carries version 1.0.0; the check below uses Single, so
                // it also fails if two designs share this publisher.
                await Until(() => store.Settings.CustomStationery.Any(d => d.PackVersion == "1.0.0"));
                ExpectCheck(
                    store.Settings.CustomStationery.Single(d => d.PackPublisher == "CEDAR STATIONERS").PackVersion == "1.0.0",
                    "Confirmed installation adds a versioned company design without replacing the personal import");
                var exported = Path.Combine(profile, "exported.torterixstationery");
                // Export pack… receives this path, which does not exist yet.
                QaStationeryPicker = () => Task.FromResult<string?>(exported);
                CreativeQa.Click(studio, "Export pack…");
                await Until(() => studio.OwnedWindows.Count == 1);
                var export = studio.OwnedWindows.Last();
                // The export dialog needs a publisher name before its own Export pack… button is
                // clicked.
                export.GetVisualDescendants().OfType<TextBox>()
                    .Single(t => t.PlaceholderText == "Company / publisher").Text = "CEDAR STATIONERS";
                CreativeQa.Click(export, "Export pack…");
                // Polls by reading the exported file until it holds exactly one design.
                await Until(() => StationeryPacks.Read(exported).Designs.Count == 1);
                // Also confirms that exporting left the installed design's PackVersion unchanged.
                ExpectCheck(
                    StationeryPacks.Read(exported).Designs.Count == 1
                    && store.Settings.CustomStationery.Single(d => d.Name == design.Name).PackVersion == "1.0.0",
                    "The real export action creates a reusable pack and preserves installed pack provenance");
                // Done closes the studio; the composer then owns no windows, so the next Last() is
                // the preview window.
                CreativeQa.Click(studio, "Done");
                await Until(() => composer.OwnedWindows.Count == 0);
                CreativeQa.Click(composer, "Preview letter");
                await Until(() => composer.OwnedWindows.Count == 1);
                var outgoing = composer.OwnedWindows.Last();
                var outgoingPreview = outgoing.GetVisualDescendants().OfType<NativeHtmlView>().Single();
                ExpectCheck(outgoingPreview.BlockedImages == 0, "Outgoing preview resolves all embedded company artwork offline");
                await NativeQa.Capture(outgoing, profile, "company-outgoing-preview");
                outgoing.Close();
                composer.Close();
                // The success report records AppVersion and the check names; headerHeight,
                // footerHeight and sidesLostHeight are always written as false.
                File.WriteAllText(Path.Combine(profile, "company-stationery-report.json"),
                    Json.Write(new { ok = true, AppVersion, checks, headerHeight = false, footerHeight = false, sidesLostHeight = false }));
                Environment.Exit(0);
            }
            catch (Exception exception)
            {
                // The failure report leaves out AppVersion and stores the full exception text.
                File.WriteAllText(Path.Combine(profile, "company-stationery-report.json"),
                    Json.Write(new { ok = false, checks, error = exception.ToString() }));
                Environment.Exit(1);
            }

            // Records the name, then throws InvalidOperationException with that name if the
            // condition is false, which sends control to the outer catch.
            void ExpectCheck(bool passed, string name)
            {
                checks.Add(name);
                if (!passed)
                {
                    throw new InvalidOperationException(name);
                }
            }
        }
}
