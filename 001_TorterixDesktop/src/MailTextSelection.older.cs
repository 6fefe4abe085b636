/*
 * Adds mouse-drag and keyboard text selection across every visible SelectableTextBlock under one
 * root control, with copy and select-all. A left press records an anchor block and character
 * offset. Pointer moves past a small threshold pick the block nearest the pointer, capture the
 * pointer and call Select, which sets ranges across the blocks in visual-tree order. Release ends
 * the drag. Copy joins each block's selected text, walking inlines with the same position counting
 * that Length uses.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Documents; using Avalonia.Input; using Avalonia.Input.Platform; using Avalonia.Interactivity; using Avalonia.VisualTree; using System.Text;
namespace Torterix.Desktop;
/// <summary>Native text selection across SelectableTextBlocks.</summary>
internal sealed class MailTextSelection
{
    /// <summary>
    /// ClipboardWriter, when set, replaces the system clipboard in Copy; Diagnostic is a snapshot
    /// of the current drag state and per-block selections.
    /// </summary>
    private readonly Control root; private SelectableTextBlock? anchor; private int anchorOffset; private Avalonia.Point origin; private bool dragging, down; private IPointer? pointer; internal Func<string,Task>? ClipboardWriter; internal object Diagnostic=>new{down,dragging,anchor=((TextBlock?)anchor)?.Text,anchorOffset,blocks=Blocks().Select(b=>new{b.SelectionStart,b.SelectionEnd,text=b.SelectedText,bounds=((Avalonia.Visual)b).Bounds.ToString()})};
    /// <summary>
    /// Root comes first and descendants follow in tree order, so list indexes give document order,
    /// which Select depends on.
    /// </summary>
    private List<SelectableTextBlock> Blocks()=>root.GetVisualDescendants().Prepend((Avalonia.Visual)root).OfType<SelectableTextBlock>().Where(b=>b.IsEffectivelyVisible).ToList();
    /// <summary>
    /// Handlers pass handledEventsToo as true, so they still run when child controls mark pointer
    /// or key events handled. A lost capture clears down only when the root raised it and no longer
    /// holds the pointer.
    /// </summary>
    public MailTextSelection(Control root){this.root=root; root.Focusable=true; root.AddHandler(InputElement.PointerPressedEvent,Pressed,RoutingStrategies.Bubble,true); root.AddHandler(InputElement.PointerMovedEvent,Moved,RoutingStrategies.Bubble,true); root.AddHandler(InputElement.PointerReleasedEvent,Released,RoutingStrategies.Bubble,true); root.AddHandler(InputElement.KeyDownEvent,Key,RoutingStrategies.Bubble,true); root.PointerCaptureLost+=(_,e)=>{ if(ReferenceEquals(e.Source,root) && !ReferenceEquals(pointer?.Captured,root)) down=false; }; root.ContextMenu=Menu();}
    public ContextMenu Menu(){MenuItem Item(string title,Action action){var item=new MenuItem{Header=Torterix.Core.Localization.T(title)}; item.Click+=(_,_)=>action(); return item;} return new ContextMenu{ItemsSource=new object[]{Item("Copy",()=>Copy()),Item("Select all",SelectAll)}};}
    public string SelectedText=>string.Join(Environment.NewLine,Blocks().Select(Selected).Where(t=>t.Length>0));
    private static string Selected(SelectableTextBlock block)
    {
        // The range is normalized, so a block whose SelectionStart exceeds SelectionEnd still
        // yields its text.
        int start=Math.Min(block.SelectionStart,block.SelectionEnd),end=Math.Max(block.SelectionStart,block.SelectionEnd),cursor=0; var result=new StringBuilder();
        // Each chunk is clipped to the window. For example, with start 3, end 7 and cursor 5, the
        // text "abcdef" gives a=0 and b=2, appends "ab", and moves cursor to 11.
        void Text(string text){int a=Math.Max(0,start-cursor),b=Math.Min(text.Length,end-cursor); if(b>a)result.Append(text.AsSpan(a,b-a)); cursor+=text.Length;}
        // An embedded container takes one position, matching the placeholder in Content. When that
        // position is selected, the text of its button or text block is emitted.
        void Walk(InlineCollection items){foreach(var inline in items) switch(inline){case Run r:Text(r.Text??""); break; case Span s:Walk(s.Inlines); break; case LineBreak:Text("\n"); break; case InlineUIContainer u: if(cursor>=start&&cursor<end){ if(u.Child is Button{Content:TextBlock t})result.Append(t.Text); else if(u.Child is TextBlock tb)result.Append(tb.Text);} cursor++; break; default:break;}}
        // Plain Text takes priority over Inlines, the same rule Content applies.
        if(block.Text is not null)Text(block.Text);
        else if(block.Inlines is not null)Walk(block.Inlines);
        return result.ToString();
    }
    /// <summary>
    /// An empty selection returns without touching either clipboard path.
    /// </summary>
    public async Task Copy(){ var text=SelectedText; if(string.IsNullOrEmpty(text))return; if(ClipboardWriter is not null) await ClipboardWriter(text); else if(TopLevel.GetTopLevel(root)?.Clipboard is {} clipboard)await clipboard.SetTextAsync(text);}
    /// <summary>Select the whole visible message.</summary>
    public void SelectAll()
    {
        foreach(var block in Blocks())
        {
            block.SelectionStart = 0;
            block.SelectionEnd = Length(block);
        }
        root.Focus();
    }
    private static int Length(SelectableTextBlock block) => Content(block.Inlines, block.Text).Length;
    private static string Content(InlineCollection? inlines, string? text = null) => text is not null ? text : inlines is null ? "" : string.Concat(inlines.Select(i => i switch { Run r => r.Text, Span s => Content(s.Inlines), LineBreak => "\n", InlineUIContainer => "\uFFFC", _ => "" }));
    private static int Offset(SelectableTextBlock block, Avalonia.Point point)
    {
        var hit=block.TextLayout.HitTestPoint(ref point).TextPosition;
        return Math.Clamp(hit, 0, Length(block));
    }
    private void Pressed(object? sender,PointerPressedEventArgs e){
        // Only left presses reset state, so a right click for the context menu keeps the current
        // selection.
        if(!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed)return; down=false; dragging=false;
        if(Editing(e.Source) || e.Source is not Avalonia.Visual visual) return;
        // Presses outside any block or inside a Button leave down false, so no drag starts.
        var block=visual as SelectableTextBlock??visual.FindAncestorOfType<SelectableTextBlock>(); if(block is null || visual.FindAncestorOfType<Button>()is not null)return;
        anchor=block; anchorOffset=Offset(block,e.GetPosition(block)); origin=e.GetPosition(root); down=true; pointer=e.Pointer;
        // Other blocks are cleared, and the pressed block keeps its own native selection handling.
        foreach(var other in Blocks().Where(b=>!ReferenceEquals(b,block)))other.SelectionStart=other.SelectionEnd=0;
    }
    private void Moved(object? sender,PointerEventArgs e){
        if(!down||anchor is null||e.GetCurrentPoint(root) is not {Properties.IsLeftButtonPressed:true})return;
        // Moves within 4 pixels of the press, measured as Manhattan distance, are ignored until
        // dragging starts.
        var point=e.GetPosition(root); if(!dragging&&Math.Abs(point.X-origin.X)+Math.Abs(point.Y-origin.Y)<4)return;
        var blocks=Blocks(); if(!blocks.Contains(anchor)){down=false;return;}
        // The squared distance to each block's rectangle is zero inside it. A point 10 px left of
        // a block and 5 px above it scores 125.
        var target=blocks.OrderBy(b=>{var p=b.TranslatePoint(new Avalonia.Point(),root)??new Avalonia.Point();var bounds=new Avalonia.Rect(p,b.Bounds.Size);var dx=Math.Max(bounds.Left-point.X,Math.Max(0,point.X-bounds.Right));var dy=Math.Max(bounds.Top-point.Y,Math.Max(0,point.Y-bounds.Bottom));return dy*dy+dx*dx;}).FirstOrDefault();
        // Before a drag starts, movement inside the anchor block is left to the native control.
        if(target is null||target==anchor&&!dragging)return;
        dragging=true; e.Pointer.Capture(root); ((Control)root).Focus(); var page=root.TranslatePoint(point,target).GetValueOrDefault(); Select(anchor,anchorOffset,target,Offset(target,page)); e.Handled=true;
        // The view auto-scrolls by 18 px while the pointer is within 24 px of its top or bottom
        // edge.
        if(root.FindAncestorOfType<ScrollViewer>() is {} view && root.TranslatePoint(point,view) is {} view0) { if(view0.Y>view.Bounds.Height-24) view.Offset=view.Offset.WithY(view.Offset.Y+18); else if(view0.Y<24) view.Offset=view.Offset.WithY(Math.Max(0,view.Offset.Y-18)); }
    }
    /// <summary>
    /// The ends are swapped so a&lt;=b and start&lt;=end, and blocks between them are fully
    /// selected. With first at index 2, offset 5, and last at index 0, offset 1, block 0 gets
    /// 1..Length, block 1 gets 0..Length, block 2 gets 0..5, and later blocks get 0..0.
    /// </summary>
    internal void Select(SelectableTextBlock first,int start,SelectableTextBlock last,int end){var blocks=Blocks();var a=blocks.IndexOf(first);var b=blocks.IndexOf(last); if(a<0||b<0)return; if(a>b||(a==b&&start>end))(a,b,start,end)=(b,a,end,start); for(int i=0;i<blocks.Count;i++){var r=blocks[i];r.SelectionStart=i<a||i>b?0:i==a?start:0;r.SelectionEnd=i<a||i>b?0:i==b?end:Length(r);}}
    /// <summary>
    /// Capture is released only after a real drag, so plain clicks stay unhandled.
    /// </summary>
    private void Released(object? sender,PointerReleasedEventArgs e){ if(!down)return; down=false; if(dragging){e.Handled=true; pointer?.Capture(null); dragging=false;} }
    private static bool Editing(object? source) => source is TextBox || source is Avalonia.Visual visual && visual.FindAncestorOfType<TextBox>() is not null;
    /// <summary>
    /// Ctrl+C and Ctrl+A inside a TextBox keep their editing behavior; Copy runs without being
    /// awaited.
    /// </summary>
    private void Key(object? sender,KeyEventArgs e){if(Editing(e.Source)||!e.KeyModifiers.HasFlag(KeyModifiers.Control))return; if(e.Key==Avalonia.Input.Key.C){ Copy(); e.Handled=true;} else if(e.Key==Avalonia.Input.Key.A){ SelectAll(); e.Handled=true;} }
}
