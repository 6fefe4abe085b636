/*
 * Shows two modal dialogs for company stationery packs: one installs a pack file into the user's
 * custom stationery, and the other lets the user pick custom designs to export as a pack.
 * Installation first checks for a subscription or purchased paper orders, then loads the pack on a
 * background thread. It then hands the delivery, the pack and the dialog's controls to a
 * StationeryImportFlow, whose Cancel and Import methods drive the buttons. Export collects the
 * pack details and design checkboxes and passes them to an ExportStationeryHandler, which does the
 * work when its button is clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns the dialog's boolean result, so callers learn whether an install completed. It
    /// returns false at once when an entitlement check fails. The dialog is owned by owner, or by
    /// this window when none is given.
    /// </summary>
    internal async Task<bool> InstallStationeryPack(string path, Window? owner = null)
    {
        // Receipts are refreshed only when the user has no subscription and no known orders, so
        // other users skip the refresh. The check that follows then runs on the refreshed state.
        if (!HasSubscriptionFeatures)
            if (PaperReceipts?.HasOrders != true)
                await RefreshPurchasedPaperOrders(true);
        if (!HasSubscriptionFeatures && PaperReceipts?.HasOrders != true)
        {
            await OfferUpgrade("Stationery");
            return false;
        }

        // The flow carries every value its Cancel and Import handlers need later. Each field is
        // assigned as soon as its value exists, before the buttons can be clicked.
        var flow = new StationeryImportFlow { path = path, root = this };
        StationeryDelivery? delivery = await Task.Run(flow.Reload);
        flow.delivery = delivery;
        // Load runs off the UI thread; the pack must still pass the entitlement check against the
        // current subscription state and the receipts for this delivery's hash.
        if (!flow.HasRightToImport())
        {
            await OfferUpgrade("Stationery");
            return false;
        }
        StationeryPack pack = delivery.Pack; flow.pack = pack;
        // Designs already installed from this same pack; when there are none, the replace checkbox
        // stays hidden.
        var existing = settings.CustomStationery.Where(flow.IsFromThisPack).ToList();
        Window dialog = Dialog(
            Localization.T("Install company stationery"),
            700,
            660,
            false); flow.dialog = dialog;
        TextBlock problem = Ui.Text("", 12, Ui.Coral); flow.problem = problem;
        problem.TextWrapping = TextWrapping.Wrap;
        var title = Ui.Text(pack.Name, 26);
        title.TextWrapping = TextWrapping.Wrap;
        var previews = new StackPanel { Spacing = 10 };
        // Each design gets its name and a fixed description line; no artwork is rendered here.
        foreach (StationeryTemplate design in pack.Designs)
        {
            var name = Ui.Text(design.Name, 16);
            var note = Ui.Text(Localization.T("Reusable letterhead · embedded artwork · editable writing area"), 11, Ui.Muted);
            previews.Children.Add(Ui.LineBorder(Ui.Column(name, note), null));
        }
        CheckBox replace = new CheckBox
        {
            Content = Localization.T("Replace existing designs from this pack"),
            IsChecked = false,
            IsVisible = existing.Count > 0
        }; flow.replace = replace;
        var privacy = Ui.Text(Localization.T("Your accounts, licence, personal designs and existing drafts stay unchanged. New messages still start on blank paper. Choose your company paper in Gallery → Letters → My stationery when you want it."), 12, Ui.Muted);
        privacy.TextWrapping = TextWrapping.Wrap;
        StackPanel panel = Ui.Column(
            Ui.Text(Localization.T("A LITTLE MORE YOU. READY TO INSTALL."), 10, Ui.Blue), title,
            Ui.Text(pack.Publisher + " · v" + pack.Version, 12, Ui.Muted),
            Ui.Text(pack.Description, 13), new ScrollViewer { Content = previews, MaxHeight = 240 },
            replace, privacy, problem);
        panel.Margin = new Thickness(26);
        panel.Spacing = 16;
        var done = new WrapPanel();
        // Both buttons are wired to the flow, and the boolean this dialog returns comes from
        // whatever closes it.
        done.Children.Add(Ui.Button(Localization.T("Cancel"), flow.Cancel, false));
        done.Children.Add(Ui.Button(Localization.T("Install designs"), flow.Import, true));
        panel.Children.Add(done);
        dialog.Content = new ScrollViewer { Content = panel };
        return await dialog.ShowDialog<bool>(owner ?? this);
    }

    /// <summary>
    /// Returns early without a dialog when AllowCreative refuses. Nothing is returned because the
    /// export itself runs from the button handler.
    /// </summary>
    internal async Task ExportStationeryPack(Window owner, StationeryTemplate chosen)
    {
        if (!AllowCreative(null)) return;
        Window dialog = Dialog(
            Localization.T("Create a company stationery pack"), 650, 640, false);
        TextBox title = Ui.Input(Localization.T("Pack name"), chosen.Name, false);
        TextBox publisher = Ui.Input(Localization.T("Company / publisher"), "", false);
        TextBox version = Ui.Input("1.0.0", "1.0.0", false);
        TextBlock problem = Ui.Text("", 12, Ui.Coral);
        problem.TextWrapping = TextWrapping.Wrap;
        // Pairs every custom design with its checkbox so checked boxes can be mapped back to
        // designs. Only the design whose Id matches chosen starts checked.
        var rows = settings.CustomStationery.Select(design =>
        {
            var box = new CheckBox
            {
                Content = design.Name,
                IsChecked = design.Id == chosen.Id
            };
            return (design, box);
        }).ToList();
        StackPanel list = new() { Spacing = 7 };
        foreach (var row in rows) list.Children.Add(row.box);
        var intro = Ui.Text(Localization.T("Select up to 20 designs. Customers can open the pack in TORTERIX, review its contents and install it. Artwork travels with the file; no email accounts or credentials are included."), 12, Ui.Muted);
        intro.TextWrapping = TextWrapping.Wrap;
        StackPanel panel = Ui.Column(
            Ui.Text(Localization.T("Their company. Their own paper."), 25),
            intro,
            Ui.Text(Localization.T("PACK NAME"), 10, Ui.Muted), title,
            Ui.Text(Localization.T("COMPANY / PUBLISHER"), 10, Ui.Muted), publisher,
            Ui.Text(Localization.T("PACK VERSION"), 10, Ui.Muted), version,
            new ScrollViewer { Content = list, MaxHeight = 150 },
            problem);
        panel.Margin = new Thickness(26);
        panel.Spacing = 9;
        var done = new WrapPanel();
        done.Children.Add(Ui.Button(Localization.T("Cancel"), () => { dialog.Close(); }, false));
        // The handler reads the text boxes and checkboxes when clicked rather than now, so edits
        // made in the dialog are included.
        var export = new ExportStationeryHandler { Owner = this, title = title, publisher = publisher, version = version, problem = problem, rows = rows, dialog = dialog };
        done.Children.Add(Ui.Button(Localization.T("Export pack…"), export.ExportCompanyStationery, true));
        panel.Children.Add(done);
        dialog.Content = new ScrollViewer { Content = panel };
        await dialog.ShowDialog(owner);
    }
}
