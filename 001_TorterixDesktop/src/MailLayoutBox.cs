using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Torterix.Desktop;

/// <summary>
/// Avalonia's Border does not widen a constrained child to its padded content
/// box. Prepared emails rely on that final margin box for HTML and CSS tables.
/// </summary>
internal sealed class MailLayoutBox : Border
{
    /// <summary>
    /// CSS table-column widths are hard constraints, but mailbox width comes from
    /// the pane rather than from a parent table. Preserve the declared edges so
    /// the email mirrors the sender instead of forcing every layout to fill.
    /// </summary>
    public double? PreferredWidth;

    public double? WidthPercent;

    /// <summary>
    /// CSS resolves vertical padding against the available inline width. Keep
    /// height deterministic after the renderer has applied its max-width clamp.
    /// </summary>
    public double? PaddingTopPercent;

    protected override Size MeasureOverride(Size available)
    {
        // A percentage is applied only when the pane width is finite; under infinite width an
        // authored pixel width is used alone, so 60% of 500 capped at 250 gives 250, while no
        // width at all leaves the measure unbounded.
        var width = available.Width;
        if (double.IsFinite(width))
        {
            if (WidthPercent is { } percent) width *= percent / 100;
            if (PreferredWidth is { } preferred) width = Math.Min(width, preferred);
        }
        else if (PreferredWidth is { } preferredWidth)
        {
            width = preferredWidth;
        }

        // The padding percentage follows the resolved width, so 400px at 50% gives a MinHeight of
        // 200, held between 0 and 1200.
        if (PaddingTopPercent is { } percentage && double.IsFinite(width))
            MinHeight = Math.Clamp(width * percentage / 100, 0, 1200);

        var measured = base.MeasureOverride(new Size(width, available.Height));
        // With no width rule the child's own size is returned; otherwise the resolved width is
        // reported even when the content measured narrower.
        return PreferredWidth is null && WidthPercent is null
            ? measured
            : new Size(double.IsFinite(width) ? width : measured.Width, measured.Height);
    }
}

/// <summary>
/// Email layouts often declare fixed columns totalling 700-760px. Avalonia's
/// table Grid otherwise keeps the declared width in a 560px reading pane too.
/// When the declared widths cannot fit, proportionally resize only hard layout
/// widths (e.g. fixed columns); when the email has auto/star content columns,
/// keep them so they fill the pane horizontally, consistent with web behaviour.
/// </summary>
internal sealed class MailTableGrid : Avalonia.Controls.Grid
{
    /// <summary>
    /// NaN never equals any width, so the first measure always resets the overflow flag.
    /// </summary>
    private double lastWidth = double.NaN;
    private bool compressAuto;

    public bool HasDeclaredWidth { get; init; }

    public List<GridLength> ColumnWidths { get; } = [];

    protected override Size MeasureOverride(Size available)
    {
        // A new pane width gets a fresh try at natural auto sizing before auto columns are forced
        // to stars again.
        if (available.Width != lastWidth)
        {
            lastWidth = available.Width;
            compressAuto = false;
        }

        // Width left for columns after the spacing between them, never below zero.
        var gaps = Math.Max(0, available.Width - ColumnSpacing * Math.Max(0, ColumnWidths.Count - 1));
        var absolute = ColumnWidths.Where(c => c.IsAbsolute).Sum(c => c.Value);
        // When any column is auto or star, fixed columns may use only 85% of the pane. For
        // example, 700px of fixed columns in 560px gives 476/700 = 0.68 compression.
        var safeBudget = gaps * (ColumnWidths.Any(c => !c.IsAbsolute) ? 0.85 : 1);
        var compression = double.IsFinite(safeBudget) && absolute > safeBudget ? safeBudget / absolute : 1;
        var authoredStars = ColumnWidths.Where(c => c.IsStar).Sum(c => c.Value);
        var autoColumnCount = ColumnWidths.Count(c => c.IsAuto);

        // Prepared Torterix marketing emails often combine absolute left/right
        // columns with star image columns. The stars need a measurable width;
        // otherwise Avalonia reduces them to 1px fragments and the card shifts.
        // Convert authored star intent into available star weights when present.
        var remainingWidth = double.IsFinite(gaps) && gaps > 0
            ? 100 * (1 - absolute * compression / gaps)
            : 100;
        remainingWidth -= authoredStars;
        var autosReplaceAuthoredStars = remainingWidth > 0;
        var autoWidth = authoredStars > 0 && autoColumnCount > 0
            ? (autosReplaceAuthoredStars ? remainingWidth : authoredStars * 0.15 / 0.85) / autoColumnCount
            : 1;

        // Auto columns become star weights when the email declared a width, has
        // star columns, or already overflowed the pane at this width.
        for (var i = 0; i < ColumnWidths.Count; i++)
        {
            var width = ColumnWidths[i];
            if (width.IsAbsolute) width = new GridLength(width.Value * compression);
            else if (width.IsAuto)
            {
                // Fixed columns are always scaled, but auto columns stay auto unless a conversion
                // condition holds.
                var convertWidth = HasDeclaredWidth || authoredStars > 0 || compressAuto;
                if (convertWidth)
                    width = new GridLength(autoWidth, GridUnitType.Star);
            }
            // ColumnDefinitions must already have one entry per ColumnWidths item, or this
            // indexing throws.
            ColumnDefinitions[i].Width = width;
        }

        var measured = base.MeasureOverride(available);
        // This runs once per width. If natural auto sizing overflows by more than half a pixel,
        // the auto columns become equal stars and the grid is measured again.
        if (!compressAuto && !HasDeclaredWidth && authoredStars == 0 && autoColumnCount > 0 &&
            double.IsFinite(available.Width) && measured.Width > available.Width + .5)
        {
            compressAuto = true;
            for (var i = 0; i < ColumnWidths.Count; i++)
                if (ColumnWidths[i].IsAuto)
                    ColumnDefinitions[i].Width = new GridLength(1, GridUnitType.Star);
            measured = base.MeasureOverride(available);
        }
        return measured;
    }
}
