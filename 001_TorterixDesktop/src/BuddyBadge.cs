/*
 * Shows a square badge of a fixed size for a buddy icon id and can switch to another id later. A
 * drawing is chosen by priority: a matching service brand first, then an icon whose shape is
 * "animal", and otherwise a generic drawing built from the icon and the badge's name. The tooltip
 * shows the found icon's name, or the badge's name when no icon matches.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class BuddyBadge : Border, IDisposable
{
    public string IconId { get; private set; }
    readonly string name;
    readonly double size;
    public BuddyBadge(string id, string name, double size = 26)
    {
        this.name = name;
        this.size = size;
        Width = Height = size;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        UseIcon(id);
    }
    /// <summary>
    /// Draws another icon in this badge, as the picker's preview does when a choice changes.
    /// </summary>
    public void UseIcon(string id)
    {
        IconId = BuddyIcons.Valid(id);
        var icon = BuddyIcons.Find(id);
        ToolTip.SetTip(this, icon?.Name ?? name);
        var brand = ServiceBrands.Find(id);
        if (brand is not null) { Child = new BrandDrawing(brand) { Width = size, Height = size }; return; }
        // Animal art receives the icon id with its first seven characters removed.
        if (icon?.Shape == "animal") { Child = new BuddyAnimalArt(icon.Id[7..]) { Width = size, Height = size }; return; }
        Child = new BuddyDrawing(icon, name) { Width = size, Height = size };
    }
    public void Dispose() { }
}
