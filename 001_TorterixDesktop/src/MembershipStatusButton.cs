/*
 * Provides a compact button that summarizes membership state from a MembershipLook and runs a
 * supplied callback when clicked. The constructor sets size and styling once and leaves the button
 * empty; Update builds the symbol, text and chevron and can be called again when the look or theme
 * changes, each call replacing the whole content.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Torterix.Core;
using Button = Avalonia.Controls.Button;

namespace Torterix.Desktop;
internal sealed class MembershipStatusButton : Button
{
    /// <summary>
    /// open runs on every click with no arguments; the caller decides what it shows.
    /// </summary>
    internal MembershipStatusButton(Action open)
    {
        Classes.Add("membership-status");
        Width = 154;
        Height = 31;
        MinHeight = 31;
        Padding = new(8, 2);
        CornerRadius = new(4);
        BorderThickness = new(1);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Click += (_, _) => open();
    }

    internal void Update(MembershipLook look, bool dark)
    {
        // Dark mode swaps the look's accent for a lighter colour picked by mode (licensed,
        // expired, or any other); light mode uses look.Accent as is.
        var accent = Brush.Parse(dark
            ? look.Mode == "licensed" ? "#9FD9CB" : look.Mode == "expired" ? "#FFC2AE" : "#A9D8F3"
            : look.Accent);
        Background = Brush.Parse(dark ? "#213746" : "#FAFCFE");
        BorderBrush = Brush.Parse(dark ? "#496474" : "#C5D8E6");
        Foreground = Ui.Ink;

        // Columns: 22 px for the 20 px symbol, the remaining width for text, 10 px for the
        // chevron.
        var grid = new Grid { ColumnDefinitions = new("22,*,10"), ColumnSpacing = 6 };
        var symbol = LicenceSymbol(look.Mode == "licensed", accent, 20);
        grid.Children.Add(symbol);

        var text = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        // The look has no VIP flag, so VIP is detected by matching the eyebrow against the same
        // localized string Create uses; the two must stay in step.
        text.Children.Add(new TextBlock { Text = look.Mode == "licensed"
            ? look.Eyebrow == Torterix.Core.Localization.T("PREMIUM VIP") ? Torterix.Core.Localization.T("PREMIUM VIP") : Torterix.Core.Localization.T("TORTERIX MEMBER")
            : Torterix.Core.Localization.T("YOUR TORTERIX"), FontSize = 7.5, LetterSpacing = .9, Foreground = Ui.Muted });
        text.Children.Add(new TextBlock { Text = look.Label, TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, LineHeight = 14 });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var chevron = Ui.Icon("chevron", 9, Ui.Muted);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        Content = grid;
        // Screen readers get the label, while the tooltip adds the description for every mode
        // except licensed.
        AutomationProperties.SetName(this, look.Label);
        ToolTip.SetTip(this, look.Mode == "licensed"
            ? Torterix.Core.Localization.T("Your TORTERIX licence is active. Open account and licence details.")
            : Torterix.Core.Localization.Format("{0} Open account and licence details.", look.Description));
    }

    /// <summary>
    /// Draws on a 24×24 canvas that the Viewbox scales to size: a page with a folded corner, plus a
    /// check mark when active or two text lines otherwise.
    /// </summary>
    internal static Control LicenceSymbol(bool active, IBrush accent, double size) => new Viewbox { Width = size, Height = size,
            Child = new Canvas { Width = 24, Height = 24, Children =
            {
                new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M5 3H15L20 8V21H5Z M14 3V9H20"), Stroke = accent, StrokeThickness = 1.35 },
                new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(active ? "M8 15L11 18L17 12" : "M8 12H16 M8 16H13"), Stroke = accent, StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round }
            } } };
}
