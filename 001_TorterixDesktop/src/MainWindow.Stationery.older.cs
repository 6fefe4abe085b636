/*
 * Shows modal dialogs that install a stationery pack file into the user's custom stationery and
 * export selected custom designs as a signed pack, with the work done inline in button handlers.
 * Installation checks for a subscription or purchased paper orders and loads the pack on a
 * background thread. On confirmation it validates the designs, optionally removes replaceable
 * ones, works out how many fit and adds them with fresh signed Ids before saving settings. Export
 * copies the chosen designs, checks their artwork and copies it into a temporary folder, then
 * writes a manifest. It requests a signature over the content hash and packs the folder into the
 * file the user picked.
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
    /// Resolves to true only when the install handler closes the dialog with true. Cancelling, a
    /// failed entitlement check or closing the window gives false.
    /// </summary>
    internal async Task<bool> InstallStationeryPack(string path, Window? owner = null)
    {
        // The refresh is attempted only for users with neither a subscription nor known orders.
        // The second check then decides on the refreshed receipts.
        if (!HasSubscriptionFeatures)
            if (PaperReceipts?.HasOrders != true)
                await RefreshPurchasedPaperOrders(true);
        if (!HasSubscriptionFeatures && PaperReceipts?.HasOrders != true)
        {
            await OfferUpgrade("Stationery");
            return false;
        }

        // Loading runs off the UI thread. CanInstall then judges entitlement from the pack, the
        // subscription flag and any purchased order numbers.
        StationeryDelivery? delivery = await Task.Run(() => StationeryPackArchive.Load(path));
        if (!StationeryPackArchive.CanInstall(delivery!.Pack, HasSubscriptionFeatures, PaperReceipts?.OrderNumbers))
        {
            await OfferUpgrade("Stationery");
            return false;
        }
        StationeryPack pack = delivery.Pack;
        // Every custom design except those whose BuiltInId is "blank" counts as existing here, and
        // this only decides whether the replace checkbox is shown.
        var existing = settings.CustomStationery.Where(design => design.BuiltInId != "blank").ToList();
        Window dialog = Dialog(
            Localization.T("Install company stationery"),
            700,
            660,
            false);
        TextBlock problem = Ui.Text("", 12, Ui.Coral);
        problem.TextWrapping = TextWrapping.Wrap;
        var title = Ui.Text(pack.Name, 26);
        title.TextWrapping = TextWrapping.Wrap;
        var previews = new StackPanel { Spacing = 10 };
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
        };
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
        // Closing with false makes the awaited ShowDialog below yield false.
        done.Children.Add(Ui.Button(Localization.T("Cancel"), () => { dialog.Close(false); }, false));
        done.Children.Add(Ui.Button(Localization.T("Install designs"), async () =>
        {
            try
            {
                // Subscribers validate against the full MaxCustomStationery limit, and others
                // against the number of current designs that CanOverrideOnTransactionOnly matches.
                // This runs before the replace removal below, so those designs are still counted.
                int limit = HasSubscriptionFeatures ? UserSettings.MaxCustomStationery
                    : settings.CustomStationery.Count(StationeryPolicy.CanOverrideOnTransactionOnly);
                IReadOnlyList<StationeryTemplate> accepted = StationeryPackArchive.ValidateDesigns(pack, limit);
                // Removal uses the same predicate as the limit above, so only designs the policy
                // marks as overridable are dropped.
                if (replace.IsChecked == true)
                    settings.CustomStationery.RemoveAll(StationeryPolicy.CanOverrideOnTransactionOnly);
                // Subscribers get the whole maximum as free space; others get the maximum minus
                // the designs left after any removal.
                int room = HasSubscriptionFeatures ? UserSettings.MaxCustomStationery
                    : UserSettings.MaxCustomStationery - settings.CustomStationery.Count;
                // Scales down only when fewer slots remain than accepted designs; for example,
                // room 3 with 4 accepted designs gives 0.75. Math.Max keeps the divisor at least
                // one.
                double priceMultiplier = HasSubscriptionFeatures ? 1 : room < accepted.Count
                    ? (double)room / Math.Max(1, accepted.Count) : 1;
                // Every installed design gets a new Id from NextSignedId before it joins the
                // settings list, so pack Ids never reach settings.
                void Add(StationeryTemplate design)
                {
                    design.Id = NextSignedId();
                    settings.CustomStationery.Add(design);
                }
                // The store's requirement, the subscription and the snapshot's entitlement decide
                // whether the signed complete install runs. That path receives room, the
                // multiplier and Add, and adds the designs itself. Otherwise Take(room) adds at
                // most room designs in pack order, and none when room is zero or less.
                if (StationeryPackArchive.ShouldSignInstall(
                        stationeryStore.ShouldRequireSignedCompleteInstall(),
                        HasSubscriptionFeatures,
                        delivery.Snapshot.Entitlement))
                    await InstallCompleteSignedPack(
                        delivery, accepted, room, priceMultiplier, Add);
                else
                    foreach (var design in accepted.Take(room)) Add(design);
                // Settings are saved before the dialog closes, so a failed save leaves the dialog
                // open with its message.
                await Save();
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // Any failure in validation, signing or saving is reported here, and the dialog
                // stays open for another try.
                Problem(ex.Message);
            }
        }, true));
        panel.Children.Add(done);
        dialog.Content = new ScrollViewer { Content = panel };
        return await dialog.ShowDialog<bool>(owner ?? this);
    }

    /// <summary>
    /// Nothing is returned because the export button's handler writes the file and closes the
    /// dialog itself.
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
        // Each label combines the design's name, Layout and FlightDate. Only the design matching
        // chosen by Id starts checked.
        var rows = settings.CustomStationery.Select(design =>
        {
            var box = new CheckBox
            {
                Content = $"{design.Name} · {design.Layout} · {design.FlightDate}",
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
        done.Children.Add(Ui.Button(Localization.T("Export pack…"), async () =>
        {
            try
            {
                // Checked designs are taken in list order and cut to
                // StationeryPack.MaximumDesigns; any further checked designs are dropped without
                // notice.
                List<StationeryTemplate> designs = rows.Where(row => row.box.IsChecked == true)
                    .Select(row => row.design).Take(StationeryPack.MaximumDesigns).ToList();
                StationeryPack pack = new()
                {
                    Name = title.Text ?? "", Publisher = publisher.Text ?? "",
                    Version = version.Text ?? "1.0.0",
                    Description = Localization.T("A complete House of Torterix stationery collection ready to install and keep."),
                    Designs = designs
                };
                IStorageFile? file = await StorageProvider.SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = Localization.T("Export stationery pack"),
                        DefaultExtension = "torterix-paper",
                        ShowOverwritePrompt = true
                    });
                // A null file means the picker was cancelled. The handler returns with the dialog
                // still open, and the finally block still runs.
                if (file == null) return;
                // A fresh Guid per export keeps staging folders apart.
                string folder = Path.Combine(Path.GetTempPath(), "torterix-pack-" + Guid.NewGuid());
                Directory.CreateDirectory(folder);
                List<StationeryTemplate> ready = [];
                foreach (StationeryTemplate design in designs)
                {
                    // The JSON round trip gives an independent copy, so rewriting BrandingImage
                    // below never touches the design stored in settings.
                    StationeryTemplate copy = StationeryTemplate.FromJson(design.ToJson())!;
                    // Only the branding image is collected, and only when it is not blank; a
                    // design without one is packed with no artwork.
                    HashSet<string> artwork = [];
                    if (!string.IsNullOrWhiteSpace(copy.BrandingImage))
                        artwork.Add(copy.BrandingImage);
                    foreach (string path in artwork)
                    {
                        string local = Helper.LocalPath(path);
                        // The extension is lowercased and stripped of its dot, so Logo.PNG becomes
                        // png for the format check.
                        string extension = Path.GetExtension(local).TrimStart('.').ToLowerInvariant();
                        // The archive name is the first 16 of the 32 hex digits of a fresh Guid
                        // plus the extension, so the local file name is not carried into the pack.
                        string arcName = Guid.NewGuid().ToString("N")[..16]
                                         + "." + extension;
                        string target = Path.Combine(folder, arcName);
                        if (!File.Exists(local)) throw new FileNotFoundException();
                        // Size is checked against MaximumLogoBytes before any decoding.
                        if (new FileInfo(local).Length > StationeryBrandingStore.MaximumLogoBytes)
                            throw new InvalidDataException(
                                Localization.T("Company artwork must be 2 MB or smaller. Resize the logo and try again."));
                        SkiaSharp.SKCodecResult probe;
                        using (var stream = File.OpenRead(local))
                        using (var codec = SkiaSharp.SKCodec.Create(stream,
                            out probe))
                        {
                            // The decoded format must match the one implied by extension and frame
                            // count: png and jpg or jpeg only as single frames, and gif with any
                            // frame count. Every other pair maps to null, which never equals a
                            // real format. A two-frame png or a webp file is therefore rejected.
                            if (probe != SkiaSharp.SKCodecResult.Success || codec == null
                                || codec.Info.Width <= 0 || codec.Info.Height <= 0
                                || codec.EncodedFormat
                                    != ((extension, codec.FrameCount) switch
                                    {
                                        ("png", 1) => SkiaSharp.SKEncodedImageFormat.Png,
                                        ("jpg" or "jpeg", 1) => SkiaSharp.SKEncodedImageFormat.Jpeg,
                                        ("gif", _) => SkiaSharp.SKEncodedImageFormat.Gif,
                                        _ => (SkiaSharp.SKEncodedImageFormat?)null
                                    }))
                                throw new InvalidDataException(
                                    Localization.T("Sealed stationery packs need PNG, JPEG or animated GIF artwork."));
                        }
                        using (var bitmap = SkiaSharp.SKBitmap.Decode(local))
                        {
                            // The product is taken as long so width times height cannot overflow
                            // int. For example, 8000 by 8000 is exactly 64,000,000 and still
                            // passes.
                            if (bitmap == null || bitmap.Width * (long)bitmap.Height > 64_000_000)
                                throw new InvalidDataException(
                                    Localization.T("Sealed stationery packs need artwork of 64 megapixels or less."));
                        }
                        File.Copy(local, target);
                        // The sum covers every file in the staging folder, so the limit applies to
                        // all artwork copied so far across designs, not just this one.
                        if (artwork.Count > 0 && new DirectoryInfo(folder).GetFiles()
                            .Sum(file => file.Length)
                            > StationeryPackArchive.MaximumPackedArtworkBytes)
                            throw new InvalidDataException(
                                Localization.T("Reduce the artwork before creating this sealed pack."));
                        // The copy now points at the embedded archive name instead of the local
                        // file.
                        string url = StationeryBrandingStore.EmbeddedUrl(arcName);
                        if (artwork.Contains(copy.BrandingImage))
                            copy.BrandingImage = url;
                    }
                    ready.Add(copy);
                }
                // The manifest is first written unsigned. The content hash below is computed from
                // the pack object and the compact design JSON.
                File.WriteAllText(Path.Combine(folder, Helper.PackManifestFile),
                    JsonSerializer.Serialize(pack, Helper.IndentedJson));
                byte[] designJson = JsonSerializer.SerializeToUtf8Bytes(ready, Helper.CompactJson);
                // The final argument is one plus the summed byte lengths of the archive files that
                // EmbeddedUrls and ArchiveSource resolve from the pack's designs.
                StationeryPackSignature? signature = await SignByHouseOfTorterix(
                    StationeryPackArchive.ContentHash(pack, designJson),
                    Torterix.Core.Strings.LicensedTo(settings.CompanyName),
                    pack.Name, StationeryPack.MaximumDesigns,
                    1L + pack.Designs.Sum(design =>
                        StationeryBrandingStore.EmbeddedUrls(design.BrandingImage)
                            .Sum(url => new FileInfo(
                                StationeryBrandingStore.ArchiveSource(folder, url)).Length)));
                // Without a signature nothing is packed, and the handler returns with the dialog
                // open.
                if (signature == null) return;
                // The manifest is rewritten with the signature attached, replacing the unsigned
                // file.
                pack.Signature = signature;
                File.WriteAllText(Path.Combine(folder, Helper.PackManifestFile),
                    JsonSerializer.Serialize(pack, Helper.IndentedJson));
                foreach (string leftover in Directory.GetFiles(folder, "*.wa.png")
                    .Concat(Directory.GetFiles(folder, "*.wa.jpg"))
                    .Concat(Directory.GetFiles(folder, "*.wa.gif")))
                    File.Delete(leftover);
                // The designs file is produced the same way as designJson above, from the same
                // ready list and options.
                File.WriteAllBytes(
                    Path.Combine(folder, Helper.PackDesignsFile),
                    JsonSerializer.SerializeToUtf8Bytes(ready, Helper.CompactJson));
                // A local path is written directly. Otherwise the pack is built in memory and
                // copied to the storage stream, where SetLength(0) truncates earlier content so a
                // shorter pack leaves no trailing bytes.
                if (file.TryGetLocalPath() is string destination)
                {
                    using var stream = File.Create(destination);
                    Helper.WriteRedeemablePack(folder, stream);
                }
                else
                {
                    using var buffer = new MemoryStream();
                    Helper.WriteRedeemablePack(folder, buffer);
                    using var stream = await file.OpenWriteAsync();
                    stream.SetLength(0);
                    buffer.Position = 0;
                    await buffer.CopyToAsync(stream);
                }
                // The dialog closes only on success. Exceptions are shown through Problem and
                // leave it open, and App.DeleteTemporaryRoot runs on every exit from the handler,
                // including the early returns.
                dialog.Close();
            }
            catch (Exception ex) { Problem(ex.Message); }
            finally { App.DeleteTemporaryRoot(); }
        }, true));
        panel.Children.Add(done);
        dialog.Content = new ScrollViewer { Content = panel };
        await dialog.ShowDialog(owner);
    }
}
