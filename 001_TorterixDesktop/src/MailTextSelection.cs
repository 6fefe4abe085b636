/*
 * Lets a user select text across several SelectableTextBlock descendants of one root control as if
 * they were one document. On a left press, tunnel handlers on the root record an anchor block and
 * character offset, snapshot the visible blocks and capture the pointer. On each move they pick
 * the snapshot block nearest the pointer and spread the selection range over the blocks between it
 * and the anchor. Release or loss of capture clears that drag state. Copy joins each block's
 * selected text, including line breaks and labels of embedded text controls, and writes it through
 * ClipboardWriter or the window clipboard; shortcuts and the context menu call Copy and SelectAll,
 * and Changed signals that the selection may have changed.
 */
using System.Text;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

/// <summary>
/// Makes read-only mail markup selectable across adjacent rich-text nodes.
/// A press in one block starts a selection that a drag extends into the
/// neighbouring blocks; copy and select-all act on all of them together.
/// </summary>
internal sealed class MailTextSelection
{
    private readonly Control root;
    public event System.Action? Changed;
    internal System.Func<System.Threading.Tasks.Task>? CopyWholeMessage { get; set; }
    /// <summary>
    /// When set, Copy writes through this delegate instead of the top level's clipboard.
    /// </summary>
    internal System.Func<string, System.Threading.Tasks.Task>? ClipboardWriter;
    private SelectableTextBlock? anchor;
    private int anchorOffset;
    /// <summary>
    /// Press position in root coordinates, used by the small movement threshold in Moved.
    /// </summary>
    private Point origin;
    /// <summary>
    /// Blocks captured at press time; non-null only while a drag is active, so Moved and
    /// HasSelection use this list instead of rescanning the tree.
    /// </summary>
    private List<SelectableTextBlock>? dragBlocks;
    /// <summary>
    /// Pointer that began the drag; moves and releases from any other pointer are ignored.
    /// </summary>
    private IPointer? pointer;

    public bool HasSelection => (dragBlocks ?? Blocks()).Any(block => block.SelectionStart != block.SelectionEnd);
    internal object Diagnostic => new { anchorOffset, selections = Blocks().Select(b => new { b.SelectionStart, b.SelectionEnd, bounds = b.Bounds.ToString() }) };

    /// <summary>
    /// Includes root itself when it is a block; SetRange treats this visual-tree order as document
    /// order.
    /// </summary>
    private List<SelectableTextBlock> Blocks() => root.GetVisualDescendants().Prepend(root)
        .OfType<SelectableTextBlock>().Where(block => block.IsEffectivelyVisible).ToList();

    public MailTextSelection(Control root)
    {
        this.root = root;
        root.Focusable = true;
        // Registered in the tunnel phase with handledEventsToo, so these handlers run before the
        // child blocks and even for events that something has already marked handled.
        root.AddHandler(InputElement.PointerPressedEvent, Pressed, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerMovedEvent, Moved, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerReleasedEvent, Released, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.KeyDownEvent, Key, RoutingStrategies.Tunnel, true);
        // Drag state is cleared only when root itself lost capture and the drag pointer no longer
        // reports root as captured.
        root.PointerCaptureLost += delegate(object? _, PointerCaptureLostEventArgs e) { if (ReferenceEquals(e.Source, root) && !ReferenceEquals(pointer?.Captured, root)) EndDrag(); };
        // Bubble-phase release lets listeners refresh after any click or drag ends, even one
        // already handled.
        root.AddHandler(InputElement.PointerReleasedEvent, delegate { Changed?.Invoke(); }, RoutingStrategies.Bubble, true);
        root.ContextMenu = Menu();
    }

    public ContextMenu Menu()
    {
        MenuItem Item(string title, System.Action action) { var item = new MenuItem { Header = Localization.T(title) }; item.Click += delegate { action(); }; return item; }
        MenuItem copy = Item("Copy", delegate { _ = Copy(); });
        MenuItem whole = Item("Copy all text", delegate { CopyWholeMessage?.Invoke(); });
        whole.IsVisible = false;
        ContextMenu menu = new() { ItemsSource = new object[] { copy, whole, Item("Select all", SelectAll) } };
        menu.Opening += delegate
        { bool selection = HasSelection; whole.IsVisible = CopyWholeMessage != null; copy.IsVisible = selection || !whole.IsVisible; copy.IsEnabled = selection; };
        return menu;
    }

    /// <summary>
    /// Blocks with empty selections are skipped so they add no blank lines.
    /// </summary>
    public string SelectedText => string.Join(Environment.NewLine, Blocks().Select(Selected).Where(t => t.Length > 0));

    private static string Selected(SelectableTextBlock block)
    {
        // Bounds are normalised because a backward drag leaves SelectionStart after SelectionEnd;
        // cursor counts content positions walked so far.
        int start = Math.Min(block.SelectionStart, block.SelectionEnd), end = Math.Max(block.SelectionStart, block.SelectionEnd), cursor = 0;
        StringBuilder result = new();
        void Text(string? text)
        {
            // Clips this piece to the selection in its own coordinates: start 3, end 8, cursor 5
            // and a 10-character run give s 0, e 3, appending its first three characters.
            int s = Math.Max(0, start - cursor), e = Math.Min((text ?? "").Length, end - cursor);
            if (e > s) result.Append(text!.AsSpan(s, e - s));
            cursor += (text ?? "").Length;
        }
        void Walk(InlineCollection? items)
        {
            foreach (Inline item in items ?? new InlineCollection())
                if (item is Run r) Text(r.Text);
                else if (item is Span s) Walk(s.Inlines);
                else if (item is LineBreak) Text("\n");
                else if (item is InlineUIContainer c)
                {
                    // An embedded element takes exactly one position, matching the placeholder in
                    // Content; its label is copied whole when that position lies in range.
                    if (cursor >= start && cursor < end)
                    {
                        if (c.Child is Button { Content: TextBlock b }) result.Append(b.Text);
                        else if (c.Child is TextBlock t) result.Append(t.Text);
                    }
                    ++cursor;
                }
        }
        // Text wins over Inlines, as in Content, so offsets agree with Length.
        if (block.Text != null) Text(block.Text); else Walk(block.Inlines);
        return result.ToString();
    }

    public async System.Threading.Tasks.Task Copy()
    {
        string text = SelectedText;
        if (text.Length <= 0) return;
        if (ClipboardWriter != null) await ClipboardWriter(text);
        else if (TopLevel.GetTopLevel(root)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
    }

    public void SelectAll()
    {
        // Root takes focus so later key presses tunnel through the Key handler.
        root.Focus();
        foreach (SelectableTextBlock block in Blocks()) { block.SelectionStart = 0; block.SelectionEnd = Length(block); }
        Changed?.Invoke();
    }

    private static int Length(SelectableTextBlock block)
        => Content(block.Inlines, block.Text).Length;

    /// <summary>
    /// Each InlineUIContainer counts as one placeholder character, keeping lengths in step with the
    /// cursor in Selected.
    /// </summary>
    private static string Content(InlineCollection? inlines, string? text = null)
        => text ?? (inlines == null ? "" : string.Concat(inlines.Select(i => i is Run r ? r.Text : i is Span s ? Content(s.Inlines) : i is LineBreak ? "\n" : i is InlineUIContainer ? "￼" : "")));

    /// <summary>
    /// Clamped so a hit outside the text still yields a valid selection index.
    /// </summary>
    private static int Offset(SelectableTextBlock block, Point point)
        => Math.Clamp(block.TextLayout.HitTestPoint(point).TextPosition, 0, Length(block));

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed || Editing(e.Source)) return;
        if (e.Source is not Visual source) return;
        SelectableTextBlock? block = source as SelectableTextBlock ?? source.FindAncestorOfType<SelectableTextBlock>();
        // Presses on buttons inside a block keep their own click behaviour.
        if (block == null || source is Button || source.FindAncestorOfType<Button>() != null) return;
        List<SelectableTextBlock> blocks = Blocks();
        // Other blocks are cleared on any click count, but repeated clicks return unhandled,
        // leaving the block's own handling in place.
        foreach (SelectableTextBlock item in blocks.Where(item => item != block)) item.ClearSelection();
        if (e.ClickCount != 1) return;
        root.Focus(NavigationMethod.Pointer);
        anchor = block;
        anchorOffset = Offset(block, e.GetPosition(block));
        origin = e.GetPosition(root);
        dragBlocks = blocks;
        pointer = e.Pointer;
        block.SelectionStart = block.SelectionEnd = anchorOffset;
        // Capturing on root keeps moves arriving here once the pointer leaves the pressed block.
        pointer.Capture(root);
        e.Handled = true;
        Changed?.Invoke();
    }

    private void Moved(object? sender, PointerEventArgs e)
    {
        if (!ReferenceEquals(pointer, e.Pointer) || anchor == null || dragBlocks == null || !e.GetCurrentPoint(root).Properties.IsLeftButtonPressed) return;
        Point position = e.GetPosition(root);
        // Below 2 pixels of Manhattan movement with nothing selected, a plain click never turns
        // into a selection.
        if (Math.Abs(position.X - origin.X) + Math.Abs(position.Y - origin.Y) < 2 && !HasSelection) return;
        // Squared distance from the pointer to each block's rectangle, zero inside it; 10 px left
        // of and 5 px below a block gives 100 + 25 = 125.
        SelectableTextBlock? target = dragBlocks.MinBy(block =>
        {
            Point topLeft = block.TranslatePoint(default, root) ?? default;
            Rect bounds = new(topLeft, block.Bounds.Size);
            double x = Math.Max(bounds.Left - position.X, Math.Max(0, position.X - bounds.Right));
            double y = Math.Max(bounds.Top - position.Y, Math.Max(0, position.Y - bounds.Bottom));
            return x * x + y * y;
        });
        if (target == null) return;
        Point point = root.TranslatePoint(position, target) ?? default;
        bool wasSelected = HasSelection;
        // The point may lie outside the target; Offset clamps the hit into its text.
        SetRange(dragBlocks, anchor, anchorOffset, target, Offset(target, point));
        if (HasSelection != wasSelected) Changed?.Invoke();
        e.Handled = true;
        // Within 24 px of the scroll viewport's top or bottom edge, each move scrolls 18 px, never
        // above offset 0.
        if (root.FindAncestorOfType<ScrollViewer>() is { } scroller && root.TranslatePoint(position, scroller) is { } edge)
        {
            if (edge.Y > scroller.Bounds.Height - 24) scroller.Offset = scroller.Offset.WithY(scroller.Offset.Y + 18);
            else if (edge.Y < 24) scroller.Offset = scroller.Offset.WithY(Math.Max(0, scroller.Offset.Y - 18));
        }
    }

    internal void Select(SelectableTextBlock first, int start, SelectableTextBlock last, int end)
    {
        SetRange(Blocks(), first, start, last, end); Changed?.Invoke();
    }

    private static void SetRange(List<SelectableTextBlock> blocks, SelectableTextBlock first, int start, SelectableTextBlock last, int end)
    {
        int firstIndex = blocks.IndexOf(first), lastIndex = blocks.IndexOf(last);
        // A block missing from the list leaves every selection unchanged.
        if (firstIndex < 0 || lastIndex < 0) return;
        // Swaps so first precedes last, and within one block so start is not after end.
        if (firstIndex > lastIndex || (firstIndex == lastIndex && start > end)) { (firstIndex, lastIndex) = (lastIndex, firstIndex); (start, end) = (end, start); }
        for (int i = 0; i < blocks.Count; ++i)
        {
            SelectableTextBlock block = blocks[i];
            // Blocks A, B, C with first A at 4 and last C at 2 become A 4..length, B 0..length, C
            // 0..2; blocks outside the range get 0..0.
            block.SelectionStart = i < firstIndex || i > lastIndex ? 0 : i == firstIndex ? start : 0;
            block.SelectionEnd = i < firstIndex || i > lastIndex ? 0 : i == lastIndex ? end : Length(block);
        }
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        // InitialPressMouseButton is checked because no button is pressed any more during a
        // release.
        if (!ReferenceEquals(pointer, e.Pointer) || e.InitialPressMouseButton != MouseButton.Left) return;
        EndDrag(); e.Pointer.Capture(null); e.Handled = true;
    }

    private void EndDrag()
    {
        // Once cleared, Moved ignores further moves and HasSelection rescans the tree.
        pointer = null; anchor = null; dragBlocks = null;
    }

    private static bool Editing(object? source) => source is TextBox || source is Visual v && v.FindAncestorOfType<TextBox>() != null;

    private void Key(object? sender, KeyEventArgs e)
    {
        // Key presses inside text boxes keep their normal editing shortcuts.
        if (Editing(e.Source) || !Ui.Command(e.KeyModifiers, true)) return;
        if (e.Key == Avalonia.Input.Key.C) { _ = Copy(); e.Handled = true; }
        else if (e.Key == Avalonia.Input.Key.A) { SelectAll(); e.Handled = true; }
    }
}
