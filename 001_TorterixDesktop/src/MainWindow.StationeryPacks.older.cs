/*
 * Shows two modal dialogs for company stationery packs. One reads a pack file off the UI thread,
 * previews its designs, and on confirmation merges them into the shared settings' custom
 * stationery and saves through the store. The other lets the user tick designs from that same
 * list, derives stable hashed ids, validates the pack and writes it to a chosen file. In both
 * dialogs an exception raised by the action button shows its message in an inline coral text and
 * leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Torterix.Core;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private readonly MailStore store;
    private List<MailAccount> accounts;
    private UserSettings settings;
    private readonly ObservableCollection<MailRow> rows = [];

    /// <summary>
    /// When running under Program.IsQa and set, export calls this for the target path instead of
    /// showing the save-file dialog.
    /// </summary>
    internal Func<System.Threading.Tasks.Task<string>>? QaStationeryPicker;

    internal async System.Threading.Tasks.Task<bool> InstallStationeryPack(string path, Window? owner = null)
    {
        // The pack is read on the thread pool. A read failure is thrown from this method before
        // any dialog appears, because it is outside the button's try block.
        var pack = await System.Threading.Tasks.Task.Run(() => StationeryPacks.Read(path));
        // Designs already installed from a pack with this id. They are used only to decide whether
        // the replace option is offered.
        var same = this.settings.CustomStationery.Where(d => d.PackId == pack.Id).ToList();
        var dialog = this.Dialog(Localization.T("Install company stationery"), 700, 660, false);
        var problem = Ui.Text("", 12, Ui.Coral);
        problem.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var name = Ui.Text(pack.Name, 26);
        name.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var list = new StackPanel { Spacing = 10 };
        foreach (var design in pack.Designs)
            list.Children.Add(Ui.LineBorder(Ui.Column(Ui.Text(design.Name, 16), Ui.Text(Localization.T("Reusable letterhead · embedded artwork · editable writing area"), 11, Ui.Muted)), null));
        // The checkbox is hidden when nothing from this pack is installed, so Merge then always
        // receives false.
        var replace = new CheckBox { Content = Localization.T("Replace existing designs from this pack"), IsChecked = false, IsVisible = same.Count > 0 };
        var note = Ui.Text(Localization.T("Your accounts, licence, personal designs and existing drafts stay unchanged. New messages still start on blank paper. Choose your company paper in Gallery → Letters → My stationery when you want it."), 12, Ui.Muted);
        note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var body = Ui.Column(Ui.Text(Localization.T("A LITTLE MORE YOU. READY TO INSTALL."), 10, Ui.Blue), name, Ui.Text($"{pack.Publisher} · v{pack.Version}", 12, Ui.Muted), Ui.Text(pack.Description, 13)
            , new ScrollViewer { Content = list, MaxHeight = 240 }, replace,
            note, problem);
        body.Margin = new Thickness(26); body.Spacing = 16;
        var commands = new WrapPanel();
        commands.Children.Add(Ui.Button(Localization.T("Cancel"), () => dialog.Close(false)));
        commands.Children.Add(Ui.Button(Localization.T("Install designs"), () => {
            try {
                // Keep the previous list so a failed save can restore it. In-memory settings then
                // keep matching what the store holds before the error reaches the message text.
                var original = settings.CustomStationery;
                var merged = StationeryPacks.Merge(original, pack, replace.IsChecked == true);
                settings.CustomStationery = merged;
                try { store.Settings = settings; } catch { settings.CustomStationery = original; throw; }
                // Shelves refresh only after the save succeeded.
                this.RefreshStationeryShelves();
                dialog.Close(true);
            } catch (Exception ex) { problem.Text = ex.Message; }
        }, true));
        body.Children.Add(commands);
        dialog.Content = new ScrollViewer { Content = body };
        // Yields true only after a successful install. Cancel closes with false.
        return await dialog.ShowDialog<bool>(owner ?? this);
    }

    internal async System.Threading.Tasks.Task ExportStationeryPack(Window owner, StationeryTemplate chosen)
    {
        var dialog = this.Dialog(Localization.T("Create a company stationery pack"), 650, 640, false);
        var title = Ui.Input(Localization.T("Pack name"), chosen.Name, false);
        var publisher = Ui.Input(Localization.T("Company / publisher"), "", false);
        var version = Ui.Input("1.0.0", "1.0.0", false);
        var problem = Ui.Text("", 12, Ui.Coral);
        problem.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        // This local list shadows the rows field. Only the design passed in starts checked.
        var rows = this.settings.CustomStationery.Select(d => { var c = new CheckBox { Content = d.Name, IsChecked = d.Id == chosen.Id }; return new { Design = d, Check = c }; }).ToList();
        var list = new StackPanel { Spacing = 7 }; foreach (var r in rows) list.Children.Add(r.Check);
        var intro = Ui.Text(Localization.T("Select up to 20 designs. Customers can open the pack in TORTERIX, review its contents and install it. Artwork travels with the file; no email accounts or credentials are included."), 12, Ui.Muted);
        intro.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var body = Ui.Column(Ui.Text(Localization.T("Their company. Their own paper."), 25), intro,
            Ui.Text(Localization.T("PACK NAME"), 10, Ui.Muted), title, Ui.Text(Localization.T("COMPANY / PUBLISHER"), 10, Ui.Muted), publisher, Ui.Text(Localization.T("PACK VERSION"), 10, Ui.Muted), version,
            new ScrollViewer { Content = list, MaxHeight = 150 }, problem);
        body.Margin = new Thickness(26); body.Spacing = 9;
        var commands = new WrapPanel();
        commands.Children.Add(Ui.Button(Localization.T("Cancel"), () => dialog.Close()));
        commands.Children.Add(Ui.Button(Localization.T("Export pack…"), async () => {
            try {
                var publisherText = (publisher.Text ?? "").Trim();
                // The pack id comes from the trimmed, lower-cased publisher and title joined by a
                // newline. SHA-256 hashes them, and the first 20 lowercase hex characters are
                // kept. The same publisher and name therefore always give the same id, which
                // install compares with existing designs' PackId.
                var idSource = (publisherText.ToLowerInvariant() + "\n" + (title.Text ?? "").Trim().ToLowerInvariant());
                var id = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(idSource));
                var packId = Convert.ToHexString(id).ToLowerInvariant()[..20];
                // Each exported design gets an id hashed the same way from its local id, so it
                // differs from the local one but repeats across exports. Its own pack fields are
                // cleared.
                var designs = rows.Where(r => r.Check.IsChecked == true).Select(r => r.Design with { Id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(r.Design.Id))).ToLowerInvariant()[..20], PackId = "", PackVersion = "", PackPublisher = "" }).ToList();
                // Validation runs before the file prompt, so invalid input is reported without
                // asking for a path.
                var pack = StationeryPacks.Validate(new StationeryPack("TORTERIX.StationeryPack", 1, "company-" + packId, (title.Text ?? "").Trim(), publisherText, (version.Text ?? "").Trim(), "Reusable company stationery with embedded artwork.", designs));
                string? path = Program.IsQa && this.QaStationeryPicker != null ? await this.QaStationeryPicker() : await Ui.File(dialog, true, Localization.T("Export company stationery pack"), "torterixstationery");
                // A null path means the user dismissed the picker. The dialog stays open and
                // nothing is written.
                if (path == null) return;
                // Writing happens off the UI thread, and the dialog closes only once the file is
                // written.
                await System.Threading.Tasks.Task.Run(() => StationeryPacks.Write(path, pack));
                dialog.Close();
            } catch (Exception ex) { problem.Text = ex.Message; }
        }, true));
        body.Children.Add(commands);
        dialog.Content = new ScrollViewer { Content = body };
        await dialog.ShowDialog(owner);
    }
}
