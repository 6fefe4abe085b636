/*
 * Shows a library's items of one kind as clickable tiles in a Grid, filtered by a category
 * selector and a search box, and hands the clicked item to the apply callback. Every search edit
 * or category change calls Fill, which throws away the current tiles and their bitmaps and builds
 * them again. For "Letters", custom stationery templates get their own tiles first, with
 * thumbnails rendered from their HTML and cached by id. The shelf owns every bitmap it loads; it
 * releases them on each rebuild and on Dispose, and after Dispose Fill does nothing.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torterix.Core;

namespace Torterix.Desktop;

// Older CreativeShelf (6-parameter constructor) moved out of CreativeRepairQa.cs (CreativeShelf.cs is built instead). Kept out of the build.
internal sealed class CreativeShelf : Grid, System.IDisposable
{
	/// <summary>
	/// Number of tiles from the last Fill: library matches plus custom papers.
	/// </summary>
	public int ResultCount { get; private set; }

	/// <summary>
	/// Thumbnail cache keyed by template id. It keeps the HTML each picture was made from, so an
	/// edited template is rendered again. These pictures outlive Fill and are disposed only when
	/// replaced or on Dispose.
	/// </summary>
	private readonly Dictionary<string, (string Html, Avalonia.Media.Imaging.Bitmap? Picture)> customPictures = new();
	private readonly CreativeLibrary library;
	private readonly string kind;
	private readonly Action<CreativeItem> apply;
	private readonly bool compact;
	private readonly Func<IReadOnlyList<StationeryTemplate>>? custom;
	private readonly Action<StationeryTemplate>? applyCustom;
	private readonly WrapPanel tiles = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
	/// <summary>
	/// Bitmaps of the library tiles; every Clear disposes them.
	/// </summary>
	private readonly List<IDisposable> pictures = new();
	private readonly TextBlock result = Ui.Text(string.Empty, 10, Ui.Muted);
	private readonly TextBox search = Ui.Input(Localization.T("Find a design or a mood…"), String.Empty);
	private string category = "All";
	private bool disposed;

	public CreativeShelf(CreativeLibrary library, string kind, Action<CreativeItem> apply, bool compact,
		Func<IReadOnlyList<StationeryTemplate>>? custom = null, Action<StationeryTemplate>? applyCustom = null) {
		this.library = library;
		this.kind = kind;
		this.apply = apply;
		this.compact = compact;
		// Custom templates are kept only for "Letters". For any other kind this is null, so there
		// is no "My stationery" category and there are no custom tiles.
		this.custom = kind == "Letters" ? custom : null;
		this.applyCustom = applyCustom;
		// Rows: search box, category browser with tiles, result line.
		RowDefinitions = new("Auto,*,Auto");
		Background = Ui.Pale;
		search.MinHeight = 32; search.FontSize = 11; search.Margin = new(10);
		search.TextChanged += (_, _) => Fill();
		Children.Add(search);
		var browser = new Grid { ColumnDefinitions =
			new(compact ? "*" : "155,*") };
		var scroller = new ScrollViewer { Content = tiles, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
		// Compact layout puts a combo box above the tiles in one column; the full layout puts a
		// list in a 155-wide column left of them.
		if (compact) {
			var categories = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = Categories(), SelectedIndex = 0,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Margin = new(10, 0, 10, 9) };
			var inner = new Grid { RowDefinitions = new("Auto,*") };
			inner.Children.Add(categories);
			Grid.SetRow(scroller, 1); inner.Children.Add(scroller);
			browser.Children.Add(inner);
			categories.SelectionChanged += (_, _) => { category = categories.SelectedItem as string ?? "All"; Fill(); };
		} else {
			var categories = new ListBox { ItemsSource = Categories(), SelectedIndex = 0,
				Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new(0), Margin = new(6, 3),
				ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((value, _) => {
					var text = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 9, Margin = new(3, 7) };
					text.Children.Add(Ui.Icon("folder", 15));
					text.Children.Add(Ui.Text(Localization.T(value ?? "All"), 12));
					return text;
				}) };
			categories.SelectionChanged += (_, _) => { category = categories.SelectedItem as string ?? "All"; Fill(); };
			browser.Children.Add(categories);
			Grid.SetColumn(scroller, 1); scroller.Margin = new(12, 0);
			browser.Children.Add(scroller);
		}
		Grid.SetRow(browser, 1); Children.Add(browser);
		result.Margin = new(12, 8); Grid.SetRow(result, 2); Children.Add(result);
		Fill();
	}

	private List<string> Categories() {
		var all = library.Categories(kind).ToList();
		// "My stationery" goes second, after the library's first category; Math.Min puts it at 0
		// when the list is empty. Example: ["All", "Paper"] becomes ["All", "My stationery",
		// "Paper"].
		if (custom != null) all.Insert(Math.Min(1, all.Count), "My stationery");
		return all;
	}

	public void Refresh() => Fill();

	private void Clear() {
		// Tiles are removed before their bitmaps are disposed, so no Image still shows a released
		// bitmap.
		tiles.Children.Clear(); foreach (var i in pictures) i.Dispose(); pictures.Clear();
	}

	private void Fill() {
		if (disposed) return;
		Clear();
		var term = search.Text ?? "";
		// A second pass over the whole category (empty term) matches the search against the
		// localized name, category and description. It ignores case and accents, so "cafe" finds a
		// translated "Café" that the library's own search would miss.
		var ambiguousFields = library.Find(kind, category, "")
			.Where(i => Localization.Culture.CompareInfo.IndexOf(Localization.T(i.Name) + " " + Localization.T(i.Category) + " " + Localization.T(i.Description), term,
				CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
		// Library hits come first; DistinctBy keeps the first copy of an id found by both passes.
		var found = library.Find(kind, category, term).Concat(ambiguousFields).DistinctBy(i => i.Id).ToList();
		// "My stationery" lists custom papers only.
		if (category == "My stationery") found.Clear();
		// Custom papers appear only under "All" or "My stationery" and are matched on name plus
		// publisher; without a custom source the list is empty.
		var customPapers = (category is "All" or "My stationery" ? custom?.Invoke() : null)?.Where(i =>
			Localization.Culture.CompareInfo.IndexOf(i.Name + " " + i.PackPublisher, term,
				CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList() ?? [];
		ResultCount = found.Count + customPapers.Count;
		// Custom tiles go before the library tiles.
		foreach (var item in customPapers) CustomTile(item);
		var hasCoverGifEmail = kind is "Letters" or "Ecards";
		var hasCoverGifWeb = kind is "Stickers" or "Animations";

		foreach (var item in found) {
			var bitmap = new Avalonia.Media.Imaging.Bitmap(
				System.IO.Path.Combine(AppContext.BaseDirectory, item.Thumbnail));
			pictures.Add(bitmap);
			// Example: compact Stickers tiles are 88 wide with 70-high art; full-size Letters are
			// 204 wide with 220-high art.
			var width = compact ? (hasCoverGifWeb ? 88 : 140) : hasCoverGifWeb ? 142 : 204;
			var height = hasCoverGifEmail ? (compact ? 158 : 220) : hasCoverGifWeb ? (compact ? 70 : 114) : compact ? 94 : 136;
			var artwork = new Image { Source = bitmap,
				Height = height, Stretch = Avalonia.Media.Stretch.Uniform,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
			var gif = new Border { Child = artwork, Background = Avalonia.Media.Brushes.White, CornerRadius = new(5), ClipToBounds = true };
			var title = Ui.Text(Localization.T(item.Name), compact ? 10 : 13); title.TextWrapping = Avalonia.Media.TextWrapping.Wrap; title.MaxWidth = width - 16;
			var body = new StackPanel { Spacing = 7 }; body.Children.Add(gif); body.Children.Add(title);
			// Compact tiles show the GIF note only for an animated header or footer. Full tiles
			// always get a badge: the GIF note (for every Animations item as well) or else the
			// category.
			if (compact && (item.HeaderMediaType == "image/gif" || item.FooterMediaType == "image/gif"))
				body.Children.Add(Ui.Text(Localization.T("▶  Animated GIF"), 9, Ui.Muted));
			if (!compact) {
				var badge = Ui.Text(kind == "Animations" || item.HeaderMediaType == "image/gif" || item.FooterMediaType == "image/gif"
					? Localization.T("▶  Animated GIF") : Localization.T(item.Category), 10, Ui.Muted);
				body.Children.Add(badge);
			}
			// A failing apply shows its message in the result line instead of escaping the click
			// handler.
			var button = Ui.Button("", () => {
				try { apply(item); result.Text = Localization.Format(kind == "Letters" ? "Applied: {0}" :
					kind == "Ecards" ? "Card ready: {0}" : "Inserted: {0}", Localization.T(item.Name)); }
				catch (Exception x) { result.Text = x.Message; }
			});
			button.Content = body; button.Width = width; button.Margin = new(5); button.Padding = new(8); button.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top;
			button.Background = Ui.Canvas; button.CornerRadius = new(7); button.BorderThickness = new(1);
			Avalonia.Automation.AutomationProperties.SetName(button, Localization.Format("Use {0}", item.Id));
			ToolTip.SetTip(button, Localization.T(item.Description));
			tiles.Children.Add(button);
		}
		// The summary counts the same tiles as ResultCount and names the click action for the
		// kind.
		result.Text = ResultCount == 0 ? Localization.T("No matches. Try another category or search.") :
			Localization.F($"{ResultCount} {Localization.T(kind)} · click to {(kind == "Letters" ? Localization.T("apply") : Localization.T("insert"))}");
	}

	private void CustomTile(StationeryTemplate item) {
		var width = compact ? 140 : 204;
		Avalonia.Media.Imaging.Bitmap? picture = null;
		try {
			// The cached picture is reused only while the template's HTML is unchanged.
			if (customPictures.TryGetValue(item.Id, out var cached) && cached.Html == item.Html)
				picture = cached.Picture;
			else {
				// The stale picture is disposed before it is replaced; with no cache entry, cached
				// is default and Picture is null.
				cached.Picture?.Dispose();
				var source = new StationerySource();
				source.Compact(item.Html);
				var bytes = source.Thumbnail();
				if (bytes is not null) {
					using var stream = new MemoryStream(bytes);
					// Decodes the rendered thumbnail at 240 pixels wide. When no bytes come back,
					// null is cached and the tile shows a file icon.
					picture = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 240);
				}
				customPictures[item.Id] = (item.Html, picture);
			}
		} catch { customPictures[item.Id] = (item.Html, null); }
		Control preview = picture is null
			? new Border { Child = Ui.Icon("file", 42, Ui.Blue), Height = compact ? 158 : 220, Background = Avalonia.Media.Brushes.White }
			: new Image { Source = picture, Height = compact ? 158 : 220, Stretch = Avalonia.Media.Stretch.Uniform };
		var title = Ui.Text(item.Name, compact ? 10 : 13); title.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		var body = new StackPanel { Spacing = 7 }; body.Children.Add(preview); body.Children.Add(title);
		var author = Ui.Text(string.IsNullOrEmpty(item.PackPublisher) ? Localization.T("My stationery") : item.PackPublisher,
			compact ? 9 : 10, Ui.Muted);
		author.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		body.Children.Add(author);
		var button = Ui.Button("", () => {
			try { applyCustom?.Invoke(item); result.Text = Localization.Format("Applied: {0}", item.Name); }
			catch (Exception x) { result.Text = x.Message; }
		});
		button.Name = "CustomPaper_" + item.Id;
		Avalonia.Automation.AutomationProperties.SetName(button, "Use " + item.Name);
		button.Content = body; button.Width = width; button.Margin = new(5); button.Padding = new(8); button.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top;
		button.Background = Ui.Canvas; button.CornerRadius = new(7); button.BorderThickness = new(1);
		ToolTip.SetTip(button, item.Name + " · " + Localization.T("Click to write on this paper"));
		tiles.Children.Add(button);
	}

	/// <summary>
	/// Calling Dispose twice is harmless. Setting disposed first turns any later Fill into a no-op,
	/// and then both the tile bitmaps and the cached custom pictures are released.
	/// </summary>
	public void Dispose() {
		if (disposed) return;
		disposed = true;
		Clear();
		foreach (var cached in customPictures.Values) cached.Picture?.Dispose();
		customPictures.Clear();
	}
}
