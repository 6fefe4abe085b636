using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using Torterix.Core;

namespace Torterix.Desktop;

/// <summary>
/// One editable run of letter text. The text itself stays Avalonia's own TextBox; on top of it the
/// box keeps style runs (LetterTextStyle, offsets into its own Text) and a history that restores
/// text and runs together.
/// </summary>
internal sealed class LetterTextBox : TextBox
{
    /// <summary>
    /// Reuses the stock TextBox theme; only the template is replaced, so that its presenter shapes
    /// the style runs.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);
    /// <summary>
    /// Called with true for redo and false for undo when the user presses the history gesture, so
    /// the owner can choose which history applies.
    /// </summary>
    public Action<bool>? HistoryRequested { get; set; }
    public event Action? FormattingChanged;
    public List<LetterTextStyle> FormatRuns => runs;
    public bool CanUndoRich => undo.Count > 0;
    /// <summary>
    /// The letter-wide underline, drawn under text whose own run leaves Underline unset.
    /// </summary>
    public bool Underlined { get; set; }
    /// <summary>
    /// The style at the selection start, or of the character before the caret; a style chosen
    /// with nothing selected waits for the next typing and is reported first.
    /// </summary>
    public LetterTextStyle CurrentStyle => pending ?? LetterFormatting.At(runs, StylePosition());
    private List<LetterTextStyle> runs = new();
    private readonly List<State> undo = new(), redo = new();
    private LetterTextStyle? pending;
    private bool restoring;
    private LetterTextPresenter? presenter;
    private const int HistoryLimit = 32;

    public LetterTextBox()
    {
        // One history for text and runs: Avalonia's own text-only undo stays off.
        IsUndoEnabled = false;
        Template = new FuncControlTemplate<LetterTextBox>(Build);
    }
    public void SetStyles(List<LetterTextStyle> styles)
    {
        runs = LetterFormatting.Normalize(styles, Text?.Length ?? 0);
        pending = null;
        Refresh();
    }
    public void ResetHistory() { undo.Clear(); redo.Clear(); }
    public void Refresh() => presenter?.Reshape();
    /// <summary>
    /// Applies one formatting change to the selection. With nothing selected the change waits as
    /// the style of the next typed text. Toggles read the letter's defaults from style.
    /// </summary>
    public void Format(string property, string? value, Draft style)
    {
        var text = Text ?? "";
        var start = Math.Clamp(Math.Min(SelectionStart, SelectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(SelectionStart, SelectionEnd), 0, text.Length);
        var current = CurrentStyle;
        Func<LetterTextStyle, LetterTextStyle> change = property switch
        {
            "bold" => r => r with { Bold = !(current.Bold ?? style.Bold) },
            "italic" => r => r with { Italic = !(current.Italic ?? style.Italic) },
            "underline" => r => r with { Underline = !(current.Underline ?? style.Underline) },
            "strike" => r => r with { Strike = !(current.Strike ?? false) },
            "font" => r => r with { Font = LetterFonts.Clean(value) },
            "size" => r => r with { Size = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : null },
            "ink" => r => r with { Ink = LetterFonts.Colour(value) },
            "highlight" => r => r with { Highlight = value == "none" ? "none" : LetterFonts.Colour(value) },
            "link" => r => r with { Link = LetterFonts.Link(value) },
            "clear" => r => new LetterTextStyle(r.Start, r.Length, Ink: LetterFonts.Colour(value)),
            _ => r => r
        };
        if (start == end)
        {
            pending = change(current with { Start = start, Length = 0 });
            FormattingChanged?.Invoke();
            return;
        }
        Remember(undo);
        redo.Clear();
        runs = LetterFormatting.Apply(runs, text.Length, start, end - start, change);
        Refresh();
        FormattingChanged?.Invoke();
    }
    public void UndoEdit() => Restore(undo, redo);
    public void RedoEdit() => Restore(redo, undo);
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == TextProperty && !restoring)
        {
            var before = change.GetOldValue<string?>() ?? "";
            var after = change.GetNewValue<string?>() ?? "";
            // The text is already replaced: the entry records the old text with the runs that
            // still describe it.
            undo.Add(new(before, runs, SelectionStart, SelectionEnd));
            if (undo.Count > HistoryLimit) undo.RemoveAt(0);
            redo.Clear();
            runs = LetterFormatting.Edit(runs, before, after, pending);
            pending = null;
            Refresh();
        }
        else if (change.Property == CaretIndexProperty && !restoring && pending is { } waiting &&
            waiting.Start != change.GetNewValue<int>())
            pending = null;
        base.OnPropertyChanged(change);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var keys = Application.Current?.PlatformSettings?.HotkeyConfiguration;
        var redoGesture = keys?.Redo.Any(g => g.Matches(e)) == true;
        if (redoGesture || keys?.Undo.Any(g => g.Matches(e)) == true)
        {
            e.Handled = true;
            if (HistoryRequested is { } requested) requested(redoGesture);
            else if (redoGesture) RedoEdit();
            else UndoEdit();
            return;
        }
        base.OnKeyDown(e);
    }
    private int StylePosition()
    {
        var start = Math.Min(SelectionStart, SelectionEnd);
        return start != Math.Max(SelectionStart, SelectionEnd) ? start : Math.Max(0, CaretIndex - 1);
    }
    private void Remember(List<State> into)
    {
        into.Add(new(Text ?? "", runs, SelectionStart, SelectionEnd));
        if (into.Count > HistoryLimit) into.RemoveAt(0);
    }
    private void Restore(List<State> source, List<State> destination)
    {
        if (source.Count == 0) return;
        Remember(destination);
        var state = source[^1]; source.RemoveAt(source.Count - 1);
        restoring = true;
        try
        {
            runs = state.Runs; pending = null;
            Text = state.Text;
            CaretIndex = state.SelectionEnd;
            SelectionStart = state.SelectionStart; SelectionEnd = state.SelectionEnd;
        }
        finally { restoring = false; }
        Refresh();
        FormattingChanged?.Invoke();
    }
    /// <summary>
    /// The style runs as text-run overrides for the presenter, over the letter-wide font, size,
    /// ink and underline the box itself carries.
    /// </summary>
    internal IReadOnlyList<ValueSpan<TextRunProperties>> Spans(int length, Typeface typeface, double size, IBrush? ink)
    {
        var spans = new List<ValueSpan<TextRunProperties>>();
        foreach (var run in LetterFormatting.Normalize(runs, length))
        {
            var face = new Typeface(run.Font is null ? typeface.FontFamily : ComposerFonts.Family(run.Font),
                run.Italic is bool italic ? italic ? FontStyle.Italic : FontStyle.Normal : typeface.Style,
                run.Bold is bool bold ? bold ? FontWeight.Bold : FontWeight.Normal : typeface.Weight, typeface.Stretch);
            var decorations = new TextDecorationCollection();
            if ((run.Underline ?? Underlined) || run.Link is not null)
                foreach (var line in TextDecorations.Underline) decorations.Add(line);
            if (run.Strike == true)
                foreach (var line in TextDecorations.Strikethrough) decorations.Add(line);
            var foreground = run.Ink is { } colour ? Brush.Parse(colour) : run.Link is not null ? Ui.Blue : ink;
            var background = run.Highlight is { } mark && mark != "none" ? Brush.Parse(mark) : null;
            spans.Add(new(run.Start, run.Length, new GenericTextRunProperties(face, run.Size ?? size,
                decorations.Count > 0 ? decorations : null, foreground, background)));
        }
        return spans;
    }
    /// <summary>
    /// The stock TextBox template, with a LetterTextPresenter as its text presenter.
    /// </summary>
    private static Control Build(LetterTextBox box, INameScope scope)
    {
        static void From(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source,
            BindingMode mode = BindingMode.OneWay) => target.Bind(property, new TemplateBinding(source) { Mode = mode });
        var border = new Border { Name = "PART_BorderElement" };
        From(border, Border.BackgroundProperty, BackgroundProperty);
        From(border, Border.BorderBrushProperty, BorderBrushProperty);
        From(border, Border.BorderThicknessProperty, BorderThicknessProperty);
        From(border, Border.CornerRadiusProperty, CornerRadiusProperty);
        From(border, MinWidthProperty, MinWidthProperty);
        From(border, MinHeightProperty, MinHeightProperty);
        var placeholder = new TextBlock { Name = "PART_Placeholder", Opacity = 0.5 };
        From(placeholder, TextBlock.TextProperty, PlaceholderTextProperty);
        From(placeholder, TextBlock.ForegroundProperty, PlaceholderForegroundProperty);
        From(placeholder, TextBlock.TextAlignmentProperty, TextAlignmentProperty);
        From(placeholder, TextBlock.TextWrappingProperty, TextWrappingProperty);
        From(placeholder, HorizontalAlignmentProperty, HorizontalContentAlignmentProperty);
        From(placeholder, VerticalAlignmentProperty, VerticalContentAlignmentProperty);
        placeholder.Bind(IsVisibleProperty, new TemplateBinding(TextProperty) { Converter = Avalonia.Data.Converters.StringConverters.IsNullOrEmpty });
        var presenter = new LetterTextPresenter { Name = "PART_TextPresenter" };
        From(presenter, TextPresenter.TextProperty, TextProperty, BindingMode.TwoWay);
        From(presenter, TextPresenter.CaretIndexProperty, CaretIndexProperty);
        From(presenter, TextPresenter.SelectionStartProperty, SelectionStartProperty);
        From(presenter, TextPresenter.SelectionEndProperty, SelectionEndProperty);
        From(presenter, TextPresenter.TextAlignmentProperty, TextAlignmentProperty);
        From(presenter, TextPresenter.TextWrappingProperty, TextWrappingProperty);
        From(presenter, TextPresenter.LineHeightProperty, LineHeightProperty);
        From(presenter, TextPresenter.LetterSpacingProperty, LetterSpacingProperty);
        From(presenter, TextPresenter.PasswordCharProperty, PasswordCharProperty);
        From(presenter, TextPresenter.RevealPasswordProperty, RevealPasswordProperty);
        From(presenter, TextPresenter.SelectionBrushProperty, SelectionBrushProperty);
        From(presenter, TextPresenter.SelectionForegroundBrushProperty, SelectionForegroundBrushProperty);
        From(presenter, TextPresenter.CaretBrushProperty, CaretBrushProperty);
        From(presenter, TextPresenter.CaretBlinkIntervalProperty, CaretBlinkIntervalProperty);
        From(presenter, HorizontalAlignmentProperty, HorizontalContentAlignmentProperty);
        From(presenter, VerticalAlignmentProperty, VerticalContentAlignmentProperty);
        var scroll = new ScrollViewer { Name = "PART_ScrollViewer", Content = new Panel { Children = { placeholder, presenter } } };
        From(scroll, ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollViewer.HorizontalScrollBarVisibilityProperty);
        From(scroll, ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollViewer.VerticalScrollBarVisibilityProperty);
        From(scroll, ScrollViewer.AllowAutoHideProperty, ScrollViewer.AllowAutoHideProperty);
        From(scroll, ScrollViewer.IsScrollChainingEnabledProperty, ScrollViewer.IsScrollChainingEnabledProperty);
        var inner = new Border { Child = scroll };
        From(inner, MarginProperty, BorderThicknessProperty);
        From(scroll, MarginProperty, PaddingProperty);
        foreach (var (name, part) in new (string, StyledElement)[] { ("PART_BorderElement", border),
            ("PART_Placeholder", placeholder), ("PART_TextPresenter", presenter), ("PART_ScrollViewer", scroll) })
            scope.Register(name, part);
        box.presenter = presenter;
        return new Panel { Children = { border, inner } };
    }
    private sealed record State(string Text, List<LetterTextStyle> Runs, int SelectionStart, int SelectionEnd);
}

/// <summary>
/// A TextPresenter whose layout carries the style runs of its LetterTextBox, so bold, fonts, sizes,
/// ink, highlight and underline are shaped in the editable line itself.
/// </summary>
internal sealed class LetterTextPresenter : TextPresenter
{
    internal void Reshape() { InvalidateTextLayout(); InvalidateMeasure(); }
    protected override TextLayout CreateTextLayout()
    {
        var layout = base.CreateTextLayout();
        var text = Text ?? "";
        // Password and composition (IME) text do not line up with the runs: the stock layout stays.
        if (TemplatedParent is not LetterTextBox box || text.Length == 0 || PasswordChar != default ||
            !string.IsNullOrEmpty(PreeditText)) return layout;
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var styled = new TextLayout(text, typeface, FontSize, Foreground, TextAlignment, TextWrapping, TextTrimming.None,
            box.Underlined ? TextDecorations.Underline : null, FlowDirection, layout.MaxWidth, layout.MaxHeight,
            layout.LineHeight, layout.LetterSpacing, layout.MaxLines, FontFeatures,
            box.Spans(text.Length, typeface, FontSize, Foreground));
        layout.Dispose();
        return styled;
    }
}
