/*
 * Shows the items of one kind from a CreativeLibrary as clickable tiles that can be searched and
 * filtered by category. For the "Letters" kind it also shows the user's own stationery templates.
 * The constructor lays out three rows: a search box, a navigation row (a combo box when compact, a
 * side list otherwise) and a status line, and then calls Fill. Each search edit, category change
 * or Refresh call runs Fill again, which clears the old tiles and disposes their bitmaps before
 * rebuilding. Stationery thumbnails are cached by template Id across fills, and Dispose releases
 * them and stops any further fills.
 */
using System.Globalization;
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

internal sealed class CreativeShelf : Grid, IDisposable
{
    private readonly CreativeLibrary library;
    private readonly string kind;
    private readonly Action<CreativeItem> apply;
    private readonly bool compact;
    private readonly Func<CreativeItem, string?> requiredFeature;
    private readonly Action<string> offerUpgrade;
    private readonly Func<StationeryTemplate, bool>? paperAvailable;
    private readonly Func<IReadOnlyList<StationeryTemplate>>? custom;
    private readonly Action<StationeryTemplate>? applyCustom;
    /// <summary>
    /// Cache keyed by template Id. Html is kept so a later fill can tell, by reference, whether the
    /// template changed. Picture is null when no thumbnail was produced or building it failed. The
    /// cache survives Clear and is released only when an entry is replaced or in Dispose.
    /// </summary>
    private readonly Dictionary<string, (string Html, Bitmap? Picture)> customPictures = new();
    private readonly WrapPanel tiles = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Bitmaps created for library tiles in the current Fill, all disposed by the next Clear.
    /// </summary>
    private readonly List<IDisposable> pictures = new();
    private readonly TextBlock result = Ui.Text("", 10, Ui.Muted);
    private readonly TextBox search = Ui.Input(Localization.T("Find a design or a mood…"));
    /// <summary>
    /// Starts as "All" and is replaced by the selected category string; a null selection falls back
    /// to "All".
    /// </summary>
    private string category = "All";
    private bool disposed;
    /// <summary>
    /// Library items plus custom templates shown by the last Fill.
    /// </summary>
    public int ResultCount { get; private set; }

    public CreativeShelf(CreativeLibrary library, string kind, Action<CreativeItem> apply, bool compact, Func<CreativeItem, string?> requiredFeature, Action<string> offerUpgrade, Func<IReadOnlyList<StationeryTemplate>>? custom = null, Action<StationeryTemplate>? applyCustom = null, Func<StationeryTemplate, bool>? paperAvailable = null)
    {
        this.library = library;
        this.kind = kind;
        this.apply = apply;
        this.compact = compact;
        this.requiredFeature = requiredFeature;
        this.offerUpgrade = offerUpgrade;
        this.paperAvailable = paperAvailable;
        // Custom templates are kept only for "Letters", so other kinds get no "My stationery"
        // category and no custom tiles.
        this.custom = kind == "Letters" ? custom : null;
        this.applyCustom = applyCustom;
        RowDefinitions = new("Auto,*,Auto");
        Background = Ui.Pale;
        search.MinHeight = 32;
        search.FontSize = 11;
        search.Margin = new(10);
        // Every keystroke rebuilds the whole tile set.
        search.TextChanged += (_, _) => Fill();
        Children.Add(search);

        var navigation = new Grid { ColumnDefinitions = new(compact ? "*" : "155,*") };
        var scroller = new ScrollViewer { Content = tiles, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        if (compact)
        {
            var categories = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = Categories(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(10, 0, 10, 9) };
            var stack = new Grid { RowDefinitions = new("Auto,*") };
            stack.Children.Add(categories);
            Grid.SetRow(scroller, 1);
            stack.Children.Add(scroller);
            navigation.Children.Add(stack);
            // The category must be updated before Fill, because Fill reads it.
            categories.SelectionChanged += (_, _) => { category = categories.SelectedItem as string ?? "All"; Fill(); };
        }
        else
        {
            var categories = new ListBox { ItemsSource = Categories(), SelectedIndex = 0, Background = Brushes.Transparent, BorderThickness = new(0), Margin = new(6, 3) };
            categories.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((value, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 9, Margin = new(3, 7),
                Children = { Ui.Icon("folder", 15), Ui.Text(Localization.T(value ?? "All"), 12) }
            });
            categories.SelectionChanged += (_, _) => { category = categories.SelectedItem as string ?? "All"; Fill(); };
            navigation.Children.Add(categories);
            Grid.SetColumn(scroller, 1);
            scroller.Margin = new(12, 0);
            navigation.Children.Add(scroller);
        }
        Grid.SetRow(navigation, 1);
        Children.Add(navigation);
        result.Margin = new(12, 8);
        Grid.SetRow(result, 2);
        Children.Add(result);
        // The first fill runs only after search, tiles and result are all in place, since Fill
        // reads or writes each of them.
        Fill();
    }

    private List<string> Categories()
    {
        var values = library.Categories(kind).ToList();
        // Inserts after the first entry, so ["All","Birthday"] becomes ["All","My
        // stationery","Birthday"]; on an empty list it becomes the only entry.
        if (custom is not null) values.Insert(Math.Min(1, values.Count), "My stationery");
        return values;
    }
    public void Refresh() => Fill();

    /// <summary>
    /// Returns true when no feature is required; otherwise it offers the upgrade for that feature
    /// and returns false so the click does nothing else.
    /// </summary>
    private bool Allow(CreativeItem item)
    {
        var feature = requiredFeature(item);
        if (feature is null) return true;
        offerUpgrade(feature);
        return false;
    }

    /// <summary>
    /// Only the library tiles' bitmaps are disposed here; cached custom thumbnails stay alive for
    /// reuse.
    /// </summary>
    private void Clear()
    {
        tiles.Children.Clear();
        foreach (var picture in pictures) picture.Dispose();
        pictures.Clear();
    }

    private void Fill()
    {
        // Keeps late search or selection events from rebuilding tiles after Dispose.
        if (disposed) return;
        Clear();
        var term = search.Text ?? "";
        // A second match over the translated name, category and description, ignoring case and
        // diacritics in the current culture, so text typed in the interface language finds items
        // too.
        var exact = library.Find(kind, category, "").Where(i => Localization.Culture.CompareInfo.IndexOf(Localization.T(i.Name) + " " + Localization.T(i.Category) + " " + Localization.T(i.Description), term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        // Library matches come first, then local matches, with duplicates by Id dropped, so an
        // item found both ways appears once.
        var items = library.Find(kind, category, term).Concat(exact).DistinctBy(i => i.Id).ToList();
        // "My stationery" is a pseudo-category that shows only custom templates.
        if (category == "My stationery") items.Clear();
        // Custom templates appear only under "All" or "My stationery" and match on their
        // untranslated name and publisher; with no custom source the list is empty.
        var papers = category is "All" or "My stationery"
            ? custom?.Invoke().Where(i => Localization.Culture.CompareInfo.IndexOf(i.Name + " " + i.PackPublisher, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList() ?? new List<StationeryTemplate>()
            : new List<StationeryTemplate>();
        ResultCount = items.Count + papers.Count;
        // Custom tiles are added ahead of all library tiles.
        foreach (var item in papers) CustomTile(item);
        var letters = kind is "Letters" or "Ecards";
        var small = kind is "Stickers" or "Animations";
        // OrderBy is stable, so free items come before subscription items while each group keeps
        // its library order.
        foreach (var item in items.OrderBy(item => requiredFeature(item) is not null))
        {
            var picture = new Bitmap(Path.Combine(AppContext.BaseDirectory, item.Thumbnail));
            pictures.Add(picture);
            // For example, a compact sticker tile is 88 wide and a full-size letter tile 204.
            var width = compact ? (small ? 88 : 140) : (small ? 142 : 204);
            // For example, a full-size letter is 220 high, a compact animation 70 and a compact
            // item of another kind 94.
            var pictureHeight = letters ? (compact ? 158 : 220) : small ? (compact ? 70 : 114) : compact ? 94 : 136;
            var visual = new Image { Source = picture, Height = pictureHeight, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch };
            var framedVisual = new Border { Child = visual, Background = Brushes.White, CornerRadius = new(5), ClipToBounds = true };
            var name = Ui.Text(Localization.T(item.Name), compact ? 10 : 13);
            name.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            // Leaves room for the button's 8-unit padding on each side.
            name.MaxWidth = width - 16;
            var details = new StackPanel { Spacing = 7, Children = { framedVisual, name } };
            // In mail-width tiles the secondary category line is left out. Keep
            // animated-file information so people know that applying a GIF
            // inserts a genuine animated image.
            if (compact && (item.HeaderMediaType == "image/gif" || item.FooterMediaType == "image/gif"))
                details.Children.Add(Ui.Text(Localization.T("▶  Animated GIF"), 9, Ui.Muted));
            if (!compact)
            {
                // Full-size tiles show "Animated GIF" for the Animations kind or any GIF header or
                // footer, and the category otherwise.
                var secondary = Ui.Text(kind == "Animations" || item.HeaderMediaType == "image/gif" || item.FooterMediaType == "image/gif"
                    ? Localization.T("▶  Animated GIF") : Localization.T(item.Category), 10, Ui.Muted);
                details.Children.Add(secondary);
            }
            if (requiredFeature(item) is not null) details.Children.Add(Ui.Text(Localization.T("Subscription"), 10, Ui.Muted));
            var button = Ui.Button("", () =>
            {
                if (!Allow(item)) return;
                // The status wording depends on kind; if apply throws, its message replaces the
                // status instead.
                try { apply(item); result.Text = Localization.Format(kind == "Letters" ? "Applied: {0}" : kind == "Ecards" ? "Card ready: {0}" : "Inserted: {0}", Localization.T(item.Name)); }
                catch (Exception exception) { result.Text = exception.Message; }
            });
            button.Content = details;
            button.Width = width;
            button.Margin = new(5);
            button.Padding = new(8);
            button.VerticalContentAlignment = VerticalAlignment.Top;
            button.Background = Ui.Canvas;
            button.CornerRadius = new(7);
            button.BorderThickness = new(1);
            // The automation name uses the item Id, not the translated name, so it stays the same
            // in every language.
            AutomationProperties.SetName(button, Localization.Format("Use {0}", item.Id));
            Avalonia.Controls.ToolTip.SetTip(button, Localization.T(item.Description));
            tiles.Children.Add(button);
        }
        // For example, 12 Stickers show "12 Stickers · click to insert"; 0 shows the no-matches
        // hint.
        result.Text = ResultCount == 0 ? Localization.T("No matches. Try another category or search.") : Localization.F($"{ResultCount} {Localization.T(kind)} · click to {(kind == "Letters" ? Localization.T("apply") : Localization.T("insert"))}");
    }

    private void CustomTile(StationeryTemplate item)
    {
        var width = compact ? 140 : 204;
        Bitmap? picture = null;
        // Any failure while building the thumbnail caches a null picture, so the placeholder is
        // shown and no retry happens until the Html reference changes.
        try
        {
            // Rebuilding and decoding an uploaded design while the
            // picker opens makes it feel sluggish and can process
            // deliberately hostile art on the UI thread.
            if (customPictures.TryGetValue(item.Id, out var cached) && ReferenceEquals(cached.Html, item.Html)) picture = cached.Picture;
            else
            {
                // When the Id is not found, cached is the default value and nothing is disposed;
                // otherwise the old bitmap is released before it is replaced.
                cached.Picture?.Dispose();
                var stationery = new StationerySource();
                stationery.Compact(item.Html);
                // A null thumbnail leaves picture null, which shows the file icon below.
                var thumbnail = stationery.Thumbnail();
                if (thumbnail is not null)
                {
                    using var stream = new MemoryStream(thumbnail);
                    picture = Bitmap.DecodeToWidth(stream, 240, BitmapInterpolationMode.HighQuality);
                }
                // The cache entry is written even with a null picture, so an unchanged template is
                // not rendered again.
                customPictures[item.Id] = (item.Html, picture);
            }
        }
        catch { customPictures[item.Id] = (item.Html, null); }
        Control visual = picture is null
            ? new Border { Child = Ui.Icon("file", 42, Ui.Blue), Height = compact ? 158 : 220, Background = Brushes.White }
            : new Image { Source = picture, Height = compact ? 158 : 220, Stretch = Stretch.Uniform };
        var name = Ui.Text(item.Name, compact ? 10 : 13);
        name.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var details = new StackPanel { Spacing = 7, Children = { visual, name } };
        var source = Ui.Text(string.IsNullOrEmpty(item.PackPublisher) ? Localization.T("My stationery") : item.PackPublisher, compact ? 9 : 10, Ui.Muted);
        source.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        details.Children.Add(source);
        // When paperAvailable is missing or returns false, the tile is marked as Subscription and
        // clicking it offers the "Stationery" upgrade.
        if (paperAvailable?.Invoke(item) != true) details.Children.Add(Ui.Text(Localization.T("Subscription"), 10, Ui.Muted));
        var button = Ui.Button("", () =>
        {
            if (paperAvailable?.Invoke(item) != true) { offerUpgrade("Stationery"); return; }
            try { applyCustom?.Invoke(item); result.Text = Localization.Format("Applied: {0}", item.Name); }
            catch (Exception exception) { result.Text = exception.Message; }
        });
        // The button name is derived from the template Id, so each custom tile can be found by
        // name.
        button.Name = "CustomPaper_" + item.Id;
        AutomationProperties.SetName(button, "Use " + item.Name);
        button.Content = details;
        button.Width = width;
        button.Margin = new(5);
        button.Padding = new(8);
        button.VerticalContentAlignment = VerticalAlignment.Top;
        button.Background = Ui.Canvas;
        button.CornerRadius = new(7);
        button.BorderThickness = new(1);
        Avalonia.Controls.ToolTip.SetTip(button, item.Name + " · " + Localization.T("Click to write on this paper"));
        tiles.Children.Add(button);
    }

    /// <summary>
    /// Repeated calls do nothing. Setting disposed first also blocks later Fill calls.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; Clear();
        foreach (var cached in customPictures.Values) cached.Picture?.Dispose();
        customPictures.Clear();
    }
}
