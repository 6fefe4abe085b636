/*
 * Opens the tabbed creative gallery of letters, e-cards, stickers and animations and sends the
 * chosen item back to whoever asked for it. A chosen item goes to the caller's apply callback, or
 * to a registered custom stationery callback for stationery, or else starts a new composer; the
 * gallery closes after each choice. Each shelf is also registered in a shared list so stationery
 * changes can refresh every open gallery, and it is removed and disposed when its dialog closes. A
 * helper sizes and positions windows to fit the current screen.
 */
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Iterates a copy, so the shared list can change while shelves refresh.
    /// </summary>
    private void RefreshStationeryShelves() { foreach (CreativeShelf item in stationeryShelves.ToArray()) item.Refresh(); }
    private void FitCreativeWindow(Window window, double width, double height)
    {
        var target = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (target is null) return;
        var area = target.WorkingArea;
        double scale = target.Scaling;
        // Working area is in pixels; dividing by scaling gives layout units. For a 1366-pixel-wide
        // area at scale 1.25 the limit is 1366 / 1.25 - 32 = 1060.8, with 560 as the floor.
        window.MaxWidth = Math.Max(560, area.Width / scale - 32);
        window.MaxHeight = Math.Max(440, area.Height / scale - 60);
        // Lowers the minimums where needed so they never exceed the new maximums.
        window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
        window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
        window.Width = Math.Min(width, window.MaxWidth);
        window.Height = Math.Min(height, window.MaxHeight);
        // Posted after opening so Bounds hold the laid-out size; the position is clamped to keep
        // the window 12 pixels in from the right and 40 from the bottom, and pins to the area's
        // left or top edge when the window is larger than the area.
        window.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => window.Position = new Avalonia.PixelPoint(Math.Clamp(window.Position.X, area.X, Math.Max(area.X, area.Right - (int)(window.Bounds.Width * scale) - 12)), Math.Clamp(window.Position.Y, area.Y, Math.Max(area.Y, area.Bottom - (int)(window.Bounds.Height * scale) - 40))));
    }
    internal async Task OpenCreativeLibrary(string selectedKind = "Letters", Window? parent = null, Action<CreativeItem>? apply = null)
    {
        // Without a parent, the gallery reuses the owner and apply callback of the most recent
        // creative session, if any.
        if (parent is null && creativeSessions.LastOrDefault() is { Key: { } owner, Value: { } action }) { parent = owner; apply = action; }
        Window dialog = Dialog(Localization.T("Creative gallery"), 1020, 780, false);
        dialog.MinWidth = 680; FitCreativeWindow(dialog, 1020, 780);
        List<CreativeShelf> shelves = [];
        Grid root = new() { RowDefinitions = new("Auto,*,Auto") };
        StackPanel heading = Ui.Column(Ui.Text(Localization.T("THE TORTERIX CREATIVE COLLECTION"), 9, Ui.Muted), Ui.Text(Localization.T("Make their inbox smile."), 28), Ui.Text(Localization.T("Illustrated letters, thoughtful cards and characters with something to say."), 12, Ui.Muted));
        heading.Spacing = 6; heading.Margin = new(24, 20); root.Children.Add(heading);
        TabControl tabs = new() { Margin = new(12, 0) };
        foreach (string kind in new[] { "Letters", "Ecards", "Stickers", "Animations" })
        {
            // The first callback handles creative items and the second stationery templates; each
            // closes the gallery once the item has been passed on.
            CreativeShelf shelf = new(creativeLibrary, kind, item => { if (apply is not null) apply(item); else Compose(false, false, null, false, null, null, item); dialog.Close(); }, false, () => settings.CustomStationery, item => { if (parent is not null && customStationerySessions.TryGetValue(parent, out Action<StationeryTemplate>? applyCustom)) applyCustom(item); else Compose(false, false, null, false, null, null, null, item); dialog.Close(); });
            shelves.Add(shelf); stationeryShelves.Add(shelf);
            tabs.Items.Add(new TabItem { Header = Localization.T(kind), Content = shelf });
        }
        // Any kind other than the three named falls back to the first tab, Letters.
        tabs.SelectedIndex = selectedKind == "Ecards" ? 1 : selectedKind == "Stickers" ? 2 : selectedKind == "Animations" ? 3 : 0;
        Grid.SetRow(tabs, 1); root.Children.Add(tabs);
        Grid footer = new() { ColumnDefinitions = new("*,Auto"), Margin = new(24, 14) };
        TextBlock hint = Ui.Text(apply is null ? Localization.T("Choose a design to begin a letter.") : Localization.T("Your existing message stays intact. Choose a design to use it."), 11, Ui.Muted);
        hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap; hint.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; footer.Children.Add(hint);
        StackPanel actions = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(Ui.Button(Localization.T("My stationery…"), () => StationeryDialog(dialog, item => { if (parent is not null && customStationerySessions.TryGetValue(parent, out Action<StationeryTemplate>? applyCustom)) applyCustom(item); else Compose(false, false, null, false, null, null, null, item); dialog.Close(); }, null)));
        // The gallery closes first and the corporate dialog is started without awaiting it.
        actions.Children.Add(Ui.Button(Localization.T("Corporate Design Pack…"), () => { dialog.Close(); _ = CorporateSettings(); }));
        actions.Children.Add(Ui.Button(Localization.T("Close"), dialog.Close));
        Grid.SetColumn(actions, 1); footer.Children.Add(actions); Grid.SetRow(footer, 2); root.Children.Add(footer);
        dialog.Background = Ui.Pale; dialog.Content = root;
        // Unregisters this gallery's shelves so later refreshes skip them, then disposes them.
        dialog.Closed += (_, _) => { foreach (CreativeShelf shelf in shelves) { stationeryShelves.Remove(shelf); shelf.Dispose(); } };
        await dialog.ShowDialog(parent ?? this);
    }
    private static string CartoonPath(Character character, int pose) => MediaPath($"assets/cartoon-gallery/{character.Edition}/{character.Id}/{pose}.png");
    /// <summary>
    /// Wraps insert so the chosen item is turned into an inline cartoon using the app's base
    /// directory.
    /// </summary>
    internal Task CartoonGallery(Window? parent = null, Action<InlineCartoon>? insert = null) => OpenCreativeLibrary("Animations", parent, insert is null ? null : item => insert(item.Cartoon(AppContext.BaseDirectory)));
}
