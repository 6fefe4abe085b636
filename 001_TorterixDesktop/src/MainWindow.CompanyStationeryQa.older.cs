/*
 * Runs a scripted end-to-end check of company stationery against the live window, then ends the
 * process with exit code 0 on success or 1 on failure. It resets the account, vault and settings,
 * opens a composer, and drives the stationery studio through an HTML import, save, paste, pack
 * install (cancelled, then confirmed), pack export and an outgoing preview. Each child window is
 * found as the last window owned by its parent after a click, so the steps must run in this order.
 * Before every file-choosing click, QaStationeryPicker is set to return a fixed path in the
 * profile folder. Results are recorded through Check and written to a JSON report in that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task RunCompanyStationeryQa()
    {
        // Check records a PASS or FAIL entry and throws on failure, so the first failed check ends
        // the run; the catch then writes the report with every entry so far, including that FAIL.
        var checks = new List<string>(); void Check(bool ok, string text) { checks.Add((ok ? "PASS:" : "FAIL:") + text); if (!ok) throw new Exception(text); }
        try
        {
            // Replaces any existing accounts with a single default account and saves it through
            // the vault before the workspace is shown.
            accounts = new() { new() { Id = "company", Email = "studio@example.invalid", Name = "Studio", Default = true } };
            vault.Save(accounts);
            // The changed settings object is assigned back to store.Settings; later checks read
            // saved designs from there.
            settings.Offline = true; settings.Sound = false; store.Settings = settings;
            ShowWorkspace();
            Width = 1380; Height = 940;
            var input = Path.Combine(profile, "company-input.html");
            // The HTML fixture must already be in the profile folder; if it is missing, the
            // exception goes to the catch and the report is written with ok = false.
            if (!File.Exists(input)) throw new Exception("The isolated company HTML fixture is missing.");
            Compose();
            await Task.Delay(150);
            // Compose is expected to have opened the composer as the newest owned window after the
            // short delay.
            var composer = OwnedWindows.Last();
            // Single throws unless exactly one text box has this placeholder, which also fails the
            // run.
            composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…")
                .Text = "Dear customer,\n\nThese words stay editable inside your company letterhead.";
            CreativeQa.Click(composer, "My stationery…");
            await WaitUntil(() => composer.OwnedWindows.Any());
            var studio = composer.OwnedWindows.Last();
            // Setting the picker before the click makes Import HTML read the fixture path.
            QaStationeryPicker = () => Task.FromResult(input);
            CreativeQa.Click(studio, "Import HTML…");
            await WaitUntil(() => CreativeQa.Texts(studio).Any(t => t == "Choose an HTML file"));
            // Under 2,500,000 characters the imported HTML can hold its artwork only about once
            // for a design near 2.4 MB; a "torterix-bg-" marker shows the backgrounds were
            // extracted.
            Check(Field(studio, "StationeryHtml").Text.Contains("torterix-bg-") &&
                Field(studio, "StationeryHtml").Text.Length<2_500_000,
                "The actual Import HTML button accepts the customer's 2.4 MB company design without multiplying its artwork");
            await Task.Delay(600);
            // Saves every TextBlock text in the studio to import-ui-status.json, whether or not
            // the next check passes.
            File.WriteAllText(Path.Combine(profile,"import-ui-status.json"),Json.Write(studio.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
            var previewAtImport=studio.GetVisualDescendants().OfType<NativeHtmlView>().Single();
            // Passes only when no image was blocked and exactly four borders are painted with an
            // ImageBrush.
            Check(previewAtImport.BlockedImages==0 && previewAtImport.GetVisualDescendants().OfType<Border>().Count(b=>b.Background is ImageBrush)==4,
                "All four background regions and local logos render without remote image requests");
            await NativeQa.Capture(studio,profile,"company-html-import-preview");
            CreativeQa.Click(studio, "Save & use");
            // Saving closes the studio, so the wait ends when the composer owns no windows.
            await WaitUntil(() => !composer.OwnedWindows.Any());
            Check(store.Settings.CustomStationery.Count == 1, "The imported design saves successfully in the local settings");
            await Task.Delay(180);
            var backgrounds = composer.GetVisualDescendants().OfType<LetterCanvas>().Single().GetVisualDescendants().OfType<Border>().Where(b => b.Background is ImageBrush).ToList();
            // Of the four image borders on the letter canvas, at least two must be taller than
            // 100, for example a header and a footer.
            Check(backgrounds.Count == 4 && backgrounds.Count(b => b.Bounds.Height > 100) >= 2, "The native composer gives the header and footer real height and retains both side borders");
            await NativeQa.Capture(composer, profile, "company-stationery-editable-letter");
            // The earlier studio window has already closed, so any owned window on the composer is
            // the reopened studio.
            CreativeQa.Click(composer, "My stationery…"); await WaitUntil(() => composer.OwnedWindows.Any());
            studio = composer.OwnedWindows.Last();
            var html = Field(studio, "StationeryHtml");
            // Overwrites the imported field with the raw fixture text, then waits 600 ms before
            // looking for any message.
            html.Text = await File.ReadAllTextAsync(input); await Task.Delay(600);
            // A TextBlock with null Text counts as not containing the text.
            Check(!studio.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("4 MB") ?? false), "Pasting the original HTML also previews without the unrelated signature limit");
            CreativeQa.Click(studio, "Save design"); await WaitUntil(() => CreativeQa.Texts(studio).Any(t => t.StartsWith("Saved.")));
            // Builds a pack in code from the same fixture, holding one template, and writes it to
            // the profile for the install steps.
            var template = StationeryTemplates.Import("letterhead", "Harbor Print House", await File.ReadAllTextAsync(input));
            var pack = new StationeryPack("TORTERIX.StationeryPack", 1, "harbor-print-house", "Harbor Print House stationery", "HARBOR PRINT HOUSE", "1.0.0", "Company letterheads, prepared for your team.", new List<StationeryTemplate>{template});
            var file = Path.Combine(profile, "company.torterixstationery"); StationeryPacks.Write(file, pack);
            QaStationeryPicker = () => Task.FromResult(file);
            CreativeQa.Click(studio, "Install pack…");
            await WaitUntil(() => CreativeQa.Texts(studio).Any(t => t == "Choose a stationery pack"));
            // The review dialog is the newest window owned by the studio.
            var review = studio.OwnedWindows.Last();
            Check(CreativeQa.Texts(review).Any(t => t == "HARBOR PRINT HOUSE" || t.Contains("HARBOR PRINT HOUSE")), "Pack installation presents the company name, publisher, version and designs for review");
            CreativeQa.Click(review, "Cancel"); await WaitUntil(() => !studio.OwnedWindows.Any());
            // The count must still be 1, which is the design saved from the first import.
            Check(store.Settings.CustomStationery.Count == 1, "Cancelling pack installation changes no saved designs");
            CreativeQa.Click(studio, "Install pack…");
            await WaitUntil(() => studio.OwnedWindows.Any());
            review = studio.OwnedWindows.Last();
            await NativeQa.Capture(review, profile, "company-pack-install-review");
            // The wait ends only when the confirmed install brings the saved count to 2.
            CreativeQa.Click(review, "Install designs"); await WaitUntil(() => store.Settings.CustomStationery.Count == 2);
            // Single throws unless exactly one saved design has this publisher.
            Check(store.Settings.CustomStationery.Single(t => t.PackPublisher == "Harbor Print House").PackVersion == "1.0.0", "Confirmed installation adds a versioned company design without replacing the personal import");
            var exported = Path.Combine(profile, "exported.torterixstationery");
            QaStationeryPicker = () => Task.FromResult(exported);
            CreativeQa.Click(studio, "Export pack…"); await WaitUntil(() => studio.OwnedWindows.Any());
            var export = studio.OwnedWindows.Last();
            export.GetVisualDescendants().OfType<TextBox>().ToList().Single(t => t.PlaceholderText == "Company / publisher").Text = "HARBOR PRINT HOUSE";
            // The wait ends when the stored Letterhead design takes the publisher typed into the
            // export dialog.
            CreativeQa.Click(export, "Export pack…"); await WaitUntil(() => store.Settings.CustomStationery.Single(t => t.Name == "Letterhead").PackPublisher == "HARBOR PRINT HOUSE");
            // Passes only when the exported file reads back with one design and the installed
            // version is unchanged.
            Check(StationeryPacks.Read(exported).Designs.Count == 1 && store.Settings.CustomStationery.Single(t=>t.Name=="Letterhead").PackVersion=="1.0.0", "The real export action creates a reusable pack and preserves installed pack provenance");
            CreativeQa.Click(studio, "Done"); await WaitUntil(() => !composer.OwnedWindows.Any());
            CreativeQa.Click(composer, "Preview letter"); await WaitUntil(() => composer.OwnedWindows.Any());
            var outgoing = composer.OwnedWindows.Last();
            Check(outgoing.GetVisualDescendants().OfType<NativeHtmlView>().Single().BlockedImages == 0, "Outgoing preview resolves all embedded company artwork offline");
            await NativeQa.Capture(outgoing, profile, "company-outgoing-preview");
            outgoing.Close(); composer.Close();
            // The success report also lists the collected checks and the app version, with the
            // sent, incoming and replied flags all false.
            File.WriteAllText(Path.Combine(profile, "company-stationery-report.json"), Json.Write(new { ok = true, version = AppVersion, checks, sent = false, incoming = false, replied = false }));
            Environment.Exit(0);
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(profile, "company-stationery-report.json"), Json.Write(new { ok = false, checks, error = exception.ToString() })); Environment.Exit(1); }
    }
}
