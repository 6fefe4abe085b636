/*
 * Hosts an editable letter as a vertical run of text boxes and inline images on a styled paper,
 * inside a scroll viewer. The letter lives in pieces, a list that alternates text box, image, text
 * box and starts and ends with a text box; Build, InsertAtCursor and Remove keep that shape, and
 * Capture flattens it back into one body string with image offsets and shifted format runs. Apply
 * sets paper, card, signature, quote and custom stationery from a draft, and Reflow rebuilds the
 * visible children from pieces. Canvas-level changes are stored as Remember/Restore snapshots,
 * while plain typing stays in each box's own history. Async paste and picker results are inserted
 * only if the caret has not moved while they were awaited.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

internal sealed partial class LetterCanvas : ScrollViewer, IDisposable
{
    /// <summary>
    /// Returning ScrollViewer makes the theme apply its ScrollViewer template and styles to this
    /// subclass, instead of looking for styles keyed to LetterCanvas.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    public event Action? Changed;
    public event Action? SelectionChanged;
    /// <summary>
    /// Falls back to a zero style when no rich box is active, for example before any box has had
    /// focus.
    /// </summary>
    public LetterTextStyle CurrentStyle =>
        (active as LetterTextBox)?.CurrentStyle ?? new(0, 0);
    /// <summary>
    /// Before any box has had focus, active is null, so the first box supplied to the constructor
    /// answers.
    /// </summary>
    public string SelectedText => (active ?? first).SelectedText ?? "";
    public string Alignment => LetterFonts.Align(style.Alignment);
    /// <summary>
    /// Both totals are checked against MaxLetterImages and MaxLetterImageBytes before new images
    /// are read or inserted.
    /// </summary>
    public int IllustrationCount => pieces.Count(p => p.Art != null);
    public long IllustrationBytes => pieces.Sum(p => p.Art?.Png.Length ?? 0L);
    internal IBrush? PaperBackground => paper.Background;
    /// <summary>
    /// Counts the GIF header and footer overlays that really animate, so the result is 0, 1 or 2.
    /// </summary>
    internal int AnimatedPaperParts => new[] { movingHeader, movingFooter }.Count(a => a?.FrameCount > 1);
    /// <summary>
    /// Images add no characters, so image offsets in Capture are positions in this string.
    /// </summary>
    public string Body => string.Concat(pieces.Where(p => p.Text != null).Select(p => p.Text!.Text));
    public int CursorOffset
    {
        // Adds the lengths of the text pieces before the active box, then its caret. For example,
        // "Hello" (5), an image, then " world" with the caret at 3 gives 5 + 3 = 8. If no piece
        // holds the active box, the end of the body is returned.
        get
        {
            var offset = 0;
            foreach (var piece in pieces)
            {
                if (ReferenceEquals(piece.Text, active)) return offset + (active?.CaretIndex ?? 0);
                offset += piece.Text?.Text?.Length ?? 0;
            }
            return Body.Length;
        }
    }
    /// <summary>
    /// Carries user-facing messages, including the messages of exceptions caught while pasting or
    /// picking images.
    /// </summary>
    public event Action<string>? Notice;
    // Test hooks for the clipboard and the image picker.
    internal Func<Task<IAsyncDataTransfer?>>? ClipboardFixture { get; set; }
    internal Func<FilePickerOpenOptions, Task<IReadOnlyList<IStorageFile>>>? ImagePickerFixture { get; set; }
    /// <summary>
    /// The per-image limit is 8 MiB. A letter may hold 30 images and 15 MiB of image data in all,
    /// counting the images it already has.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;
    private const int MaxLetterImages = 30;
    private const int MaxLetterImageBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Canvas snapshots with the newest last; Remember keeps at most 32 undo entries and clears
    /// redo.
    /// </summary>
    private readonly List<Snapshot> undo = new();
    private readonly List<Snapshot> redo = new();
    /// <summary>
    /// changing is set while the canvas itself rewrites box text, so the text handler does not
    /// treat that as typing. lastMedia is true when the newest change came through the canvas
    /// (image, alignment, restore, quote) and sends Ctrl+Z to canvas history. disposed stops
    /// Dispose from running twice and makes pending async results be dropped.
    /// </summary>
    private bool changing, lastMedia, disposed;
    /// <summary>
    /// Kept as text, image, text, …, text; Remove reads the neighbours at index - 1 and index + 1
    /// of an image and relies on this.
    /// </summary>
    private readonly List<Piece> pieces = new();
    /// <summary>
    /// flow holds the card picture, heading and pieces; content holds flow first, then the
    /// signature at index 1 and the quote panel after it.
    /// </summary>
    private readonly StackPanel flow = new() { Spacing = 0 }, content;
    /// <summary>
    /// Rows 0, 1 and 2 hold the header image, the body paper and the footer image.
    /// </summary>
    private readonly Grid paper = new() { MinHeight = 660, RowDefinitions = new("Auto,Auto,Auto") };
    private readonly Image paperHeader = new() { Stretch = Stretch.Fill }, paperFooter = new() { Stretch = Stretch.Fill };
    private readonly Border bodyPaper = new(), paperShell, cardFrame = new();
    /// <summary>
    /// Owns the bitmaps decoded in Apply; they are disposed on the next Apply and in Dispose.
    /// </summary>
    private readonly List<Avalonia.Media.Imaging.Bitmap> backgrounds = new();
    private Avalonia.Media.Imaging.Bitmap? tile;
    private AnimatedArtwork? movingHeader, movingFooter;
    private NativeHtmlView? customView;
    private Avalonia.Controls.Border? customSlot;
    /// <summary>
    /// Owns the artwork controls made by Reflow; each Reflow disposes the previous set before
    /// building new ones.
    /// </summary>
    private readonly List<IDisposable> pictures = new();
    /// <summary>
    /// Receives each key that reaches a box, except paste keys, before the canvas applies its own
    /// undo, redo and image-removal rules.
    /// </summary>
    private readonly Action<Avalonia.Input.KeyEventArgs> typing;
    private readonly TextBox first;
    private TextBox? active;
    /// <summary>
    /// Sets up the paper chain (content in cardFrame, in bodyPaper, in paper, in paperShell),
    /// builds pieces from the draft, gives each box its slice of the saved formatting, then applies
    /// the draft's look.
    /// </summary>
    public LetterCanvas(Draft draft, TextBox first, Action<Avalonia.Input.KeyEventArgs> typing)
    {
        style = draft; displayedCard = ""; quote = draft.Quote; this.first = first; this.typing = typing;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        Background = Brush.Parse("#E8EEF3"); Padding = new(12);
        content = new StackPanel { Spacing = 8, Children = { flow } };
        cardFrame.Child = content;
        bodyPaper.Child = cardFrame;
        Grid.SetRow(bodyPaper, 1); Grid.SetRow(paperFooter, 2);
        paper.Children.Add(paperHeader); paper.Children.Add(bodyPaper); paper.Children.Add(paperFooter);
        // Paper width decides header, footer and tile heights, so every resize recomputes them.
        paper.SizeChanged += (_, _) => UpdateTile();
        paperShell = new() { Child = paper, MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Stretch, BoxShadow = new(new() { Blur = 12, OffsetY = 2, Color = Color.Parse("#18000000") }) };
        Content = paperShell;
        Build(draft.Body, draft.Cartoons);
        // Saved styles cover the whole body, so each box gets the runs from its own start. For
        // example, a second box starting at offset 5 with 6 characters receives the slice from 5
        // of length 6.
        var offset = 0;
        foreach (var piece in pieces)
        {
            if (piece.Text is not LetterTextBox box) continue;
            box.SetStyles(LetterFormatting.Slice(draft.TextStyles, offset, box.Text?.Length ?? 0));
            // History is reset after the styles are set, so loading the draft is not an undoable
            // edit.
            box.ResetHistory();
            offset += box.Text?.Length ?? 0;
        }
        // displayedCard starts empty, and the card key always contains ":", so this first Apply
        // always rebuilds the flow.
        Apply(draft);
    }
    /// <summary>
    /// Makes or reuses a text piece and wires its menu, paste, focus, change and key handling. The
    /// initial box is the caller's first box; every other call makes a new LetterTextBox.
    /// </summary>
    private TextBox Editor(string value, bool initial = false)
    {
        var box = initial ? first : new LetterTextBox { PlaceholderText = Localization.T("Continue your letter…") };
        box.Text = value;
        if (box is LetterTextBox keyboard)
        {
            keyboard.ResetHistory();
            // Let Avalonia's editor change the text; only choose which history
            // participates before its normal gesture is processed.
            keyboard.HistoryRequested = redoRequested =>
            {
                if (redoRequested) RedoEdit();
                else UndoEdit();
            };
        }
        // When Build runs again (ReplaceGreeting), the first box already carries the class and
        // handlers, so it returns early instead of attaching them twice.
        if (initial && box.Classes.Contains("letterrun")) return box;
        box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.BorderThickness = new(0);
        box.CornerRadius = new(0); box.Background = Brushes.Transparent; box.Padding = new(0, 4);
        box.MinHeight = 30; box.VerticalContentAlignment = VerticalAlignment.Top;
        // The selection outlives focus moving to the toolbar's lists and colour prompts, so their
        // choice formats the selected words rather than only the next typing.
        box.ClearSelectionOnLostFocus = false;
        box.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        // Each menu item focuses its box before acting, so the command applies to this box and
        // updates active.
        var editMenu = new ContextMenu();
        void edit(string label, Action action)
        {
            var m = new MenuItem { Header = Localization.T(label) };
            m.Click += (_, _) =>
            {
                box.Focus();
                action();
            };
            editMenu.Items.Add(m);
        }
        edit("Undo", UndoEdit); edit("Redo", RedoEdit);
        edit("Cut", box.Cut); edit("Copy", box.Copy); edit("Paste", () => PasteInLetter(box));
        edit("Select all", box.SelectAll);
        box.ContextMenu = editMenu;
        // Clipboard pastes are taken over by PasteInLetter, which can also insert images.
        box.PastingFromClipboard += (_, e) => { e.Handled = true; _ = PasteInLetter(box); };
        box.Classes.Add("letterrun");
        // Selections outlive focus (above), so the piece left behind drops its own: one shows at a time.
        box.GotFocus += (_, _) => { if (active != box) active?.ClearSelection(); active = box; SelectionChanged?.Invoke(); };
        // Typing outside a canvas rewrite clears redo and marks the last change as text, so the
        // next Ctrl+Z goes to the box's own history.
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !changing)
            { lastMedia = false; redo.Clear(); Changed?.Invoke(); }
            if (ReferenceEquals(box, active) && (e.Property == TextBox.SelectionStartProperty ||
                e.Property == TextBox.SelectionEndProperty || e.Property == TextBox.CaretIndexProperty))
                SelectionChanged?.Invoke();
        };
        // Rich formatting edits count as text changes as well: redo is cleared and canvas history
        // stops taking Ctrl+Z.
        if (box is LetterTextBox rich) rich.FormattingChanged += () =>
        {
            lastMedia = false; redo.Clear(); Changed?.Invoke(); SelectionChanged?.Invoke();
        };
        // Tunnel routing runs this before the TextBox handles the key, so the canvas can take
        // paste, undo, redo and image removal first.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Ctrl/Cmd+V and, outside macOS, Shift+Insert are sent to the canvas paste, which can
            // insert images.
            if (Ui.Command(e.KeyModifiers) && e.Key == Key.V || (!OperatingSystem.IsMacOS() && e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Insert))
            {
                e.Handled = true; _ = PasteInLetter(box);
                return;
            }
            typing(e);
            // -1 when the box is no longer in pieces; the image-removal rules below then do
            // nothing.
            var index = pieces.FindIndex(p => ReferenceEquals(p.Text, box));
            // Canvas history takes Ctrl+Z when the last change was canvas-level, the box is not
            // rich, or the rich box has nothing left to undo. Otherwise the key falls through to
            // the box's own undo.
            if (Ui.Command(e.KeyModifiers) && e.Key == Key.Z && undo.Count > 0)
            {
                if (lastMedia || box is not LetterTextBox rich || !rich.CanUndoRich)
                {
                    Restore(undo, redo);
                    e.Handled = true;
                    return;
                }
            }
            // On macOS, Cmd+Shift+Z redoes from canvas history whenever it holds an entry.
            if (OperatingSystem.IsMacOS() && e.Key == Key.Z && e.KeyModifiers == (KeyModifiers.Meta | KeyModifiers.Shift) && redo.Count > 0)
            {
                Restore(redo, undo);
                e.Handled = true;
                return;
            }
            if (Ui.Command(e.KeyModifiers) && e.Key == Key.Y && redo.Count > 0)
            {
                Restore(redo, undo);
                e.Handled = true;
                return;
            }
            // Only keys without modifiers, in a box that belongs to the letter, reach the
            // image-removal rules.
            if (e.KeyModifiers != KeyModifiers.None || index < 0) return;
            // Backspace at the start of a letter removes its immediately preceding image
            // and joins the surrounding text, preserving the existing letter order.
            if (e.Key == Key.Back && box.SelectionStart == box.SelectionEnd && box.CaretIndex == 0 && index > 0 &&
                pieces[index - 1].Art is { } previous)
            {
                Remove(previous.Id); e.Handled = true; return;
            }
            // Delete at the end of a letter removes its immediately following image
            // without losing surrounding writing.
            if (e.Key == Key.Delete && box.SelectionStart == box.SelectionEnd &&
                box.CaretIndex == (box.Text?.Length ?? 0) && index + 1 < pieces.Count &&
                pieces[index + 1].Art is { } following)
            {
                Remove(following.Id); e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        return box;
    }
    /// <summary>
    /// Splits the body at each image offset into alternating pieces. For example, "Hello world"
    /// with images at 5 and 20 gives "Hello", image, " world", image, "", because 20 is clamped to
    /// the length 11.
    /// </summary>
    private void Build(string body, List<InlineCartoon> cartoons)
    {
        // The reused first box already has a text handler, so changing stops its new text from
        // counting as typing.
        changing = true; pieces.Clear();
        var position = 0;
        foreach (var cartoon in cartoons.OrderBy(c => Math.Clamp(c.Offset, 0, body.Length)))
        {
            // Clamping from position up keeps the slices in order even when offsets are out of
            // range.
            var offset = Math.Clamp(cartoon.Offset, position, body.Length);
            pieces.Add(new(Editor(body[position..offset], pieces.Count == 0), null));
            pieces.Add(new(null, cartoon));
            position = offset;
        }
        pieces.Add(new(Editor(body[position..], pieces.Count == 0), null));
        active = pieces.Last().Text!;
        changing = false; Reflow();
    }
    /// <summary>
    /// Walks pieces with a running text position. Each image gets Offset equal to the text before
    /// it, and each box's runs are shifted by its start. The card heading text replaces the stored
    /// title when a heading exists.
    /// </summary>
    public Draft Capture(Draft draft)
    {
        var position = 0; var images = new List<InlineCartoon>(); var formats = new List<LetterTextStyle>();
        foreach (var piece in pieces)
        {
            if (piece.Art is { } art) images.Add(art with { Offset = position });
            else if (piece.Text is LetterTextBox box)
                formats.AddRange(box.FormatRuns.Select(r => r with { Start = r.Start + position }));
            position += piece.Text?.Text?.Length ?? 0;
        }
        return draft with
        {
            Body = Body, Cartoons = images, TextStyles = formats,
            Alignment = style.Alignment, Quote = quote,
            CardTitle = cardHeading?.Text ?? draft.CardTitle
        };
    }
    /// <summary>
    /// Focus is posted so it happens after pending UI work. The scroll decision is posted again at
    /// Background priority, so pending layout settles before it.
    /// </summary>
    public void FocusWriting()
    {
        var first = pieces.First(p => p.Text != null).Text!;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            first.Focus();
            first.CaretIndex = 0;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // For a blank plain letter, start from the paper top. Otherwise
                // the generated ScrollViewer may centre a shorter document and
                // reveal an apparently unrelated empty paragraph before the note.
                if (style.Card is not null || style.CustomStationery is not null) first.BringIntoView();
                else Offset = new Avalonia.Vector(0, 0);
            }, Avalonia.Threading.DispatcherPriority.Background);
        });
    }
    /// <summary>
    /// Remember runs first so the greeting can be undone. Images keep their offsets and are clamped
    /// into the new text; an image at 40 with a 12-character greeting lands after the greeting.
    /// </summary>
    public void ReplaceGreeting(string value)
    {
        // Preserve media, but remove a pristine prompt/greeting by default.
        Remember();
        var media = Capture(style).Cartoons;
        Build(value, media); redo.Clear(); Changed?.Invoke();
    }
    /// <summary>
    /// Alignment belongs to the whole letter and is stored in canvas history. Other properties go
    /// to the active rich box.
    /// </summary>
    public void Format(string property, string? value = null)
    {
        if (property == "alignment")
        {
            var next = LetterFonts.Align(value);
            if (style.Alignment == next) return;
            Remember(); style.Alignment = next; ApplyText();
            lastMedia = true; Changed?.Invoke(); SelectionChanged?.Invoke();
            FocusSelection();
            return;
        }
        if ((active ?? first) is LetterTextBox box)
            box.Format(property, value ?? (property == "clear" ?
                style.CustomStationery?.Ink ?? style.Letter?.Ink ?? fallbackInk : null), style);
    }
    /// <summary>
    /// An address that LetterFonts.Link rejects throws InvalidDataException with a user message,
    /// and nothing changes. An empty label falls back to the selected text, then to the address.
    /// </summary>
    public void Link(string label, string address)
    {
        var safe = LetterFonts.Link(address) ?? throw new InvalidDataException(
            Localization.T("Enter a valid website or email link."));
        var box = active ?? first;
        // Min handles backward selections, where SelectionEnd is before SelectionStart.
        var position = Math.Min(box.SelectionStart, box.SelectionEnd);
        if (string.IsNullOrWhiteSpace(label))
            label = SelectedText.Length > 0 ? SelectedText : address;
        if (box.SelectedText != label)
        {
            // Avalonia replaces the entire TextBox.Text for SelectedText.
            // Preselect explicitly so a Rich TextBox edit applies to its
            // span bindings, including documents with existing bold/italic.
            box.SelectedText = label;
            box.SelectionStart = position;
            box.SelectionEnd = position + label.Length;
        }
        Format("link", safe);
    }
    /// <summary>
    /// Focusing can move the caret, so the selection is read before Focus and written back after
    /// it.
    /// </summary>
    public void FocusSelection()
    {
        var box = active ?? first;
        var start = box.SelectionStart; var end = box.SelectionEnd;
        box.Focus();
        box.SelectionStart = start; box.SelectionEnd = end;
    }
    /// <summary>
    /// Uses canvas history under the same rule as the Ctrl+Z key handler; otherwise it asks the
    /// active rich box to undo. Either way focus and selection return to the active box.
    /// </summary>
    public void UndoEdit()
    {
        // Native editors keep their own per-box changes. Only mixed changes
        // (image, theme, alignment, Apply) use the canvas history.
        if (undo.Count > 0 && (lastMedia || active is not LetterTextBox rich || !rich.CanUndoRich))
            Restore(undo, redo);
        else if (active is LetterTextBox native) native.UndoEdit();
        FocusSelection();
    }
    /// <summary>
    /// Canvas redo wins whenever it has entries; typing clears it, so box redo is used only after
    /// text edits.
    /// </summary>
    public void RedoEdit()
    {
        if (redo.Count > 0) Restore(redo, undo);
        else if (active is LetterTextBox box) box.RedoEdit();
        FocusSelection();
    }
    /// <summary>
    /// Adds to the last text piece and moves the caret to its end without pushing a canvas
    /// snapshot.
    /// </summary>
    public void Append(string value)
    {
        var last = pieces.Last().Text!;
        last.Text += value; last.CaretIndex = last.Text.Length; active = last;
    }
    public void Insert(InlineCartoon image) => InsertAtCursor(new[] { image });
    /// <summary>
    /// Posted so focus and scrolling happen after a Reflow has put the box back into the tree.
    /// </summary>
    private static void DispatcherFocus(TextBox box, int caret)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            box.Focus(); box.CaretIndex = caret; box.BringIntoView();
        });
    }
    /// <summary>
    /// Removes the image and joins its neighbours into the left box. For example, "Hi " + image +
    /// "there" becomes "Hi there", the right box's run at 0 moves to 3, and the caret is placed at
    /// 3. Unknown ids do nothing.
    /// </summary>
    public void Remove(string id)
    {
        var index = pieces.FindIndex(p => p.Art?.Id == id); if (index < 0) return;
        Remember();
        var left = pieces[index - 1].Text!; var right = pieces[index + 1].Text!;
        var caret = left.Text?.Length ?? 0;
        var joined = ((left as LetterTextBox)?.FormatRuns ?? new())
            .Concat(((right as LetterTextBox)?.FormatRuns ?? new()).Select(r => r with { Start = r.Start + caret })).ToList();
        changing = true; left.Text += right.Text;
        if (left is LetterTextBox rich) rich.SetStyles(joined);
        pieces.RemoveRange(index, 2); changing = false; active = left; Reflow();
        lastMedia = true; Changed?.Invoke();
        DispatcherFocus(left, caret);
    }
    /// <summary>
    /// Keeps the piece references, so the same box objects come back on restore, and copies their
    /// text and format runs as they are now.
    /// </summary>
    private Snapshot State() => new(pieces.Select(p =>
        (p, p.Text?.Text, (p.Text as LetterTextBox)?.FormatRuns.ToList() ?? new())).ToList(),
        active, active?.CaretIndex ?? 0, style.Alignment, quote);
    private void Remember()
    {
        // At most 32 undo entries; the oldest is dropped first.
        undo.Add(State()); if (undo.Count > 32) undo.RemoveAt(0); redo.Clear();
    }
    private void Restore(List<Snapshot> source, List<Snapshot> destination)
    {
        // The current state goes to the other list first, so the step can be reversed.
        destination.Add(State());
        var snapshot = source[^1]; source.RemoveAt(source.Count - 1);
        changing = true; pieces.Clear();
        // The stored boxes get back their text and runs, which were set while changing was true,
        // so no typing events fire.
        foreach (var (piece, text, runs) in snapshot.Pieces)
        {
            if (piece.Text != null) piece.Text.Text = text;
            if (piece.Text is LetterTextBox rich) rich.SetStyles(runs);
            pieces.Add(piece);
        }
        style.Alignment = snapshot.Alignment; quote = snapshot.Quote; changing = false; active = snapshot.Active;
        Reflow();
        RefreshQuote();
        lastMedia = true; Changed?.Invoke();
        if (active is not null) DispatcherFocus(active, snapshot.Caret);
    }
    /// <summary>
    /// Rebuilds the visible flow from scratch: the card picture and heading, then each piece, then
    /// the card animation. Image controls from the last pass are disposed.
    /// </summary>
    private void Reflow(bool keepHeading = true)
    {
        // Copies the old heading text into style before the heading is replaced. Apply passes
        // false because style has just been replaced by the new draft.
        if (keepHeading && cardHeading is not null) style.CardTitle = cardHeading.Text ?? style.CardTitle;
        flow.Children.Clear(); foreach (var p in pictures) p.Dispose(); pictures.Clear(); cardHeading = null;
        if (style.Card is { } card)
        {
            // The card picture is shorter (220) when a card design also draws a frame.
            var image = new AnimatedArtwork(card.Png, true)
            { Height = style.CardDesign is null ? 280 : 220, HorizontalAlignment = HorizontalAlignment.Stretch };
            pictures.Add(image);
            flow.Children.Add(image);
            cardHeading = Ui.Input(Localization.T("Your card heading"), style.CardTitle);
            cardHeading.Classes.Add("letterrun");
            cardHeading.FontSize = 28;
            cardHeading.FontFamily = new(style.CardDesign?.Font == "sans" ? "Segoe UI" :
                style.CardDesign?.Font == "mono" ? "Consolas" : "Georgia");
            cardHeading.Foreground = Brush.Parse(style.CardDesign?.Accent ?? style.Letter?.Ink ?? "#294D3E");
            cardHeading.TextWrapping = TextWrapping.Wrap;
            cardHeading.AcceptsReturn = true;
            cardHeading.TextAlignment = TextAlignment.Center;
            cardHeading.BorderThickness = new(0);
            cardHeading.Background = Brushes.Transparent;
            cardHeading.Margin = new(0, 12, 0, 20);
            cardHeading.TextChanged += (_, _) => Changed?.Invoke();
            flow.Children.Add(cardHeading);
        }
        foreach (var piece in pieces)
        {
            if (piece.Text is TextBox box) flow.Children.Add(box);
            else if (piece.Art is { } image)
            {
                // Display width is kept within 48–640, the same range as the width spinner; height
                // follows from the image's aspect ratio.
                var animated = new AnimatedArtwork(image.Png, true) { Width = Math.Clamp(image.Width, 48, 640), HorizontalAlignment = HorizontalAlignment.Left };
                animated.Height = animated.Width * animated.AspectRatio;
                pictures.Add(animated); animated.HorizontalAlignment = ImageAlignment(image.Alignment);
                var wrap = new StackPanel { Spacing = 5, Margin = new(0, 7) };
                wrap.Children.Add(animated);
                var tools = new WrapPanel { IsVisible = false, Margin = new(0, 2) };
                var size = new NumericUpDown { Minimum = 48, Maximum = 640, Increment = 16, Value = (decimal)animated.Width, Width = 100, MinHeight = 29, FormatString = "0" };
                AutomationProperties.SetName(size, Localization.T("Image width"));
                tools.Children.Add(Ui.Text(Localization.T("Width"), 11));
                tools.Children.Add(size);
                tools.Children.Add(Ui.Text("px", 11));
                var align = new ComboBox { ItemsSource = new[] { Localization.T("Left"), Localization.T("Center"), Localization.T("Right") }, SelectedIndex = image.Alignment == "center" ? 1 : image.Alignment == "right" ? 2 : 0, Width = 94 };
                AutomationProperties.SetName(align, Localization.T("Image alignment"));
                tools.Children.Add(align); tools.Children.Add(Ui.Button(Localization.T("Remove image"), () => Remove(image.Id)));
                wrap.Children.Add(tools);
                animated.Cursor = new(StandardCursorType.Hand);
                ToolTip.SetTip(animated, Localization.T("Click to resize, align or remove this image."));
                // Clicking the image shows or hides its tools; Handled keeps the click from going
                // further.
                animated.PointerPressed += (_, e) => { tools.IsVisible = !tools.IsVisible; e.Handled = true; };
                // Looks the image up by id each time, because pieces may have shifted since this
                // closure was made. It replaces that piece with an updated record and resizes the
                // control in place, without a full Reflow.
                void Size()
                {
                    var index = pieces.FindIndex(p => p.Art?.Id == image.Id); if (index < 0) return;
                    Remember();
                    // 320 is used if the spinner is cleared.
                    var width = (int)(size.Value ?? 320);
                    image = image with { Width = width, Alignment = align.SelectedIndex == 1 ? "center" : align.SelectedIndex == 2 ? "right" : "left" };
                    pieces[index] = new(null, image); animated.Width = width;
                    animated.Height = width * animated.AspectRatio; animated.HorizontalAlignment = ImageAlignment(image.Alignment);
                    lastMedia = true; Changed?.Invoke(); FocusSelection();
                }
                size.ValueChanged += (_, _) => Size();
                align.SelectionChanged += (_, _) => Size();
                flow.Children.Add(wrap);
            }
        }
        if (style.CardAnimation is { } extra)
        {
            var image = new AnimatedArtwork(extra.Png, true) { Height = 112, Width = 112, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 15, 0, 8) };
            pictures.Add(image); flow.Children.Add(image);
        }
        ApplyText();
    }
    private static HorizontalAlignment ImageAlignment(string value) =>
        value == "center" ? HorizontalAlignment.Center :
        value == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    /// <summary>
    /// Gives every text box the letter-wide font, size, alignment, weight, slant and ink. Rich
    /// boxes also get underline, and Refresh reapplies their own runs on top.
    /// </summary>
    private void ApplyText()
    {
        foreach (var box in pieces.Select(p => p.Text).OfType<TextBox>())
        {
            box.FontFamily = ComposerFonts.Family(style.Font); box.FontSize = style.FontSize;
            box.TextAlignment = style.Alignment == "center" ? TextAlignment.Center :
                style.Alignment == "right" ? TextAlignment.Right :
                style.Alignment == "justify" ? TextAlignment.Justify : TextAlignment.Left;
            box.FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal;
            box.FontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal;
            box.Foreground = Brush.Parse(style.CustomStationery?.Ink ?? style.Letter?.Ink ?? fallbackInk);
            if (box is LetterTextBox rich)
            {
                rich.Underlined = style.Underline;
                rich.Refresh();
            }
        }
    }
    /// <summary>
    /// Set on each Apply from the legacy paper's ink, or the default.
    /// </summary>
    private string fallbackInk = "#294D3E";
    /// <summary>
    /// Card id and animation id joined by ":"; the flow is rebuilt only when this key changes.
    /// </summary>
    private string displayedCard;
    private Draft style;
    private TextBox? cardHeading;
    private NativeHtmlView? signatureView;
    private string signatureKey = "";
    /// <summary>
    /// Resets the paper to empty, then builds the letter art or plain background, the card frame,
    /// signature, quote and custom stationery from the draft. Bitmaps and overlays from the last
    /// call are disposed first.
    /// </summary>
    public void Apply(Draft draft, Paper? legacy = null)
    {
        var card = draft.Card?.Id + ":" + draft.CardAnimation?.Id;
        var rebuild = displayedCard != card;
        displayedCard = card;
        style = draft; fallbackInk = legacy?.Ink ?? "#294D3E"; ApplyText();
        paperHeader.Source = paperFooter.Source = null;
        paperHeader.Height = paperFooter.Height = 0;
        bodyPaper.Background = null; tile = null;
        foreach (var background in backgrounds) background.Dispose();
        backgrounds.Clear();
        cardFrame.BorderThickness = new(draft.CardDesign is null ? 0 : 2);
        cardFrame.BorderBrush = draft.CardDesign is null ? null : Brush.Parse(draft.CardDesign.Accent);
        cardFrame.Background = draft.CardDesign is null ? null : Brush.Parse(draft.CardDesign.Background);
        ClearMovingPaper();
        // Decodes header, footer and body tile. GIF headers and footers also get an animated
        // overlay, and the matching static image is hidden.
        if (draft.Letter is { } art)
        {
            var top = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(art.Header));
            var bottom = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(art.Footer));
            tile = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(art.Center ?? art.Image));
            backgrounds.AddRange(new[] { top, bottom, tile });
            paperHeader.Source = top; paperFooter.Source = bottom;
            if (art.HeaderMediaType == "image/gif") { movingHeader = new(art.Header, true) { IsHitTestVisible = false }; paper.Children.Add(movingHeader); }
            if (art.FooterMediaType == "image/gif") { movingFooter = new(art.Footer, true) { IsHitTestVisible = false }; Grid.SetRow(movingFooter, 2); paper.Children.Add(movingFooter); }
            paperHeader.IsVisible = movingHeader is null;
            paperFooter.IsVisible = movingFooter is null;
            bodyPaper.Background = new ImageBrush(tile) { Stretch = Stretch.Fill, TileMode = TileMode.Tile };
            paper.Background = Brush.Parse(art.Background);
            UpdateTile();
        }
        else
        {
            paperHeader.IsVisible = paperFooter.IsVisible = false;
            // Without letter art, cards use a cream colour and plain letters use the legacy paper
            // colour or white.
            paper.Background = Brush.Parse(draft.Card is null ? legacy?.Bg ?? "#FFFFFF" : "#FFFDF6");
            content.Margin = new(30, 24); bodyPaper.MinHeight = 600; paper.MinHeight = 600;
        }
        // A rebuild drops the flow's controls, so it runs only when the card or its animation
        // changed.
        if (rebuild) Reflow(false);
        // The signature view is rebuilt only when its HTML string changes; it goes in at index 1,
        // just after the flow.
        if (signatureKey != draft.SignatureHtml)
        {
            signatureKey = draft.SignatureHtml;
            if (signatureView is not null)
            {
                content.Children.Remove(signatureView);
                signatureView.Dispose();
                signatureView = null;
            }
            if (signatureKey.Length > 0)
            {
                signatureView = new(new() { Body = new TextPart("html") { Text = signatureKey } }, null, null, false)
                { Padding = new(0), Margin = new(0, 22, 0, 0), Background = Brushes.Transparent };
                content.Children.Insert(1, signatureView);
            }
        }
        RefreshQuote();
        ApplyCustomPaper(draft.CustomStationery);
    }
    /// <summary>
    /// quote is what the letter holds; shownQuote is what the panel currently shows.
    /// </summary>
    private QuotedLetter? quote, shownQuote;
    private StackPanel? quotePanel;
    private NativeHtmlView? quoteView;
    // Quoted mail is deliberately displayed as the original headers and HTML,
    // isolated from the editable reply. Editing converts only this quotation.
    private void RefreshQuote()
    {
        // Compared by reference, so the view is rebuilt only when another quote object, or null,
        // is set.
        if (ReferenceEquals(shownQuote, quote)) return;
        if (quotePanel is not null) content.Children.Remove(quotePanel);
        quoteView?.Dispose(); quotePanel = null; quoteView = null;
        shownQuote = quote;
        if (quote is null) return;
        quoteView = new(new() { Body = new TextPart("html") { Text = quote.ToHtml() } }, null, null, false) { Padding = new(0) };
        var edit = Ui.Flat(Localization.T("Edit quoted text"), EditQuote);
        edit.HorizontalAlignment = HorizontalAlignment.Left;
        quotePanel = new StackPanel { Margin = new(0, 12, 0, 0) };
        quotePanel.Children.Add(quoteView); quotePanel.Children.Add(edit);
        content.Children.Add(quotePanel);
    }
    /// <summary>
    /// Replaces the quoted block with its plain text, placed after a blank line at the end of the
    /// last box. Remember runs first, so the conversion can be undone. The caret goes 2 past the
    /// old end, to the first quoted character.
    /// </summary>
    private void EditQuote()
    {
        if (quote is null) return;
        Remember();
        var text = quote.PlainText; quote = null;
        RefreshQuote();
        var box = pieces.Last().Text!;
        var caret = box.Text?.Length ?? 0;
        Append("\n\n" + text);
        lastMedia = true; Changed?.Invoke();
        DispatcherFocus(box, caret + 2);
    }
    private StationeryTemplate? displayedCustom;
    // The same final Design sheet/stationery as Send and Preview, with the
    // editor mounted as its composition slot rather than duplicated above it.
    private void ApplyCustomPaper(StationeryTemplate? template)
    {
        if (template != displayedCustom)
        {
            if (customSlot is not null) customSlot.Child = null;
            customSlot = null;
            paperShell.Child = null; customView?.Dispose(); customView = null;
            displayedCustom = template;
            if (template is null)
            {
                cardFrame.Child = content; paperShell.Child = paper;
                paperShell.MaxWidth = 800;
            }
            else
            {
                cardFrame.Child = null; content.Margin = new(0);
                content.MinHeight = 280;
                customSlot = new() { Child = content };
                customView = new(StationeryTemplates.Preview(template),
                    null, null, false, () => customSlot) { Padding = new(0), CornerRadius = new(0) };
                paperShell.MaxWidth = 680; paperShell.Child = customView;
            }
        }
        // Stationery controls its own margins, so content gets none; without a template UpdateTile
        // or Apply set them.
        if (template is not null) { content.Margin = new(0); return; }
        content.MinHeight = 0;
    }
    private void UpdateTile()
    {
        // Runs only when letter art has loaded header, footer and tile bitmaps.
        if (style.Letter is null || tile is null || paperHeader.Source is not Avalonia.Media.Imaging.Bitmap header ||
            paperFooter.Source is not Avalonia.Media.Imaging.Bitmap footer) return;
        // 680 is the reference width for the art and the layout margins. For example, at width 340
        // the ratio is 0.5, and a 1360×200 header becomes ceil(340 × 200 / 1360) = 50 high.
        var width = paper.Bounds.Width > 0 ? paper.Bounds.Width : 680;
        var ratio = width / 680;
        var headerHeight = Math.Ceiling(width * header.PixelSize.Height / header.PixelSize.Width);
        var footerHeight = Math.Ceiling(width * footer.PixelSize.Height / footer.PixelSize.Width);
        var bodyHeight = Math.Ceiling(width * tile.PixelSize.Height / tile.PixelSize.Width);
        paperHeader.Height = headerHeight; paperFooter.Height = footerHeight;
        if (movingHeader is not null) movingHeader.Height = headerHeight;
        if (movingFooter is not null) movingFooter.Height = footerHeight;
        var layout = LetterLayout.For(style.Letter.Id);
        // Layout margins scale with the paper; the bottom margin is 30 at full width, 15 at half.
        content.Margin = new(layout.Left * ratio, layout.Top * ratio, layout.Right * ratio, 30 * ratio);
        paper.MinHeight = headerHeight + bodyHeight + footerHeight;
        // The body keeps at least 140 height even when the tile is very short.
        bodyPaper.MinHeight = Math.Max(140, bodyHeight);
        // The tile brush repeats one scaled tile height down the body.
        if (bodyPaper.Background is ImageBrush brush)
            brush.DestinationRect = new RelativeRect(new Rect(0, 0, width, bodyHeight), RelativeUnit.Absolute);
    }
    /// <summary>
    /// Overlays are removed from the grid and disposed; clearing the fields lets UpdateTile and
    /// AnimatedPaperParts ignore them.
    /// </summary>
    private void ClearMovingPaper()
    {
        foreach (var item in new[] { movingHeader, movingFooter })
            if (item is not null) { paper.Children.Remove(item); item.Dispose(); }
        movingHeader = movingFooter = null;
    }
    /// <summary>
    /// A second call does nothing. The stationery slot lets go of content before the views and
    /// images it owns are disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        ClearMovingPaper();
        if (customSlot is not null) customSlot.Child = null;
        customView?.Dispose(); signatureView?.Dispose(); quoteView?.Dispose();
        foreach (var picture in pictures) picture.Dispose();
        foreach (var background in backgrounds) background.Dispose();
        backgrounds.Clear(); tile = null;
    }
    /// <summary>
    /// The caret is recorded before any await, so a paste that finishes after the user has moved on
    /// is dropped. Errors become a Notice instead of an exception.
    /// </summary>
    private async Task PasteInLetter(TextBox box)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard; if (clipboard == null && ClipboardFixture == null) return;
            var atSelection = CurrentPosition(box);
            // The test fixture replaces the system clipboard. The transfer is disposed after
            // PasteData returns.
            using var data = ClipboardFixture is null ? await clipboard!.TryGetDataAsync() : await ClipboardFixture();
            await PasteData(box, data, atSelection);
        }
        catch (Exception e) { Notice?.Invoke(e.Message); }
    }
    /// <summary>
    /// Checks the image count before reading. It then streams each file in 64 KiB chunks and stops
    /// as soon as one file passes 8 MiB or the letter total passes 15 MiB. For example, with 14 MiB
    /// already in the letter, a 2 MiB file fails partway through.
    /// </summary>
    private async Task<List<InlineCartoon>?> ReadImages(IReadOnlyList<IStorageFile> files)
    {
        if (files.Count + IllustrationCount > MaxLetterImages)
            throw new InvalidDataException(Localization.T("Use up to 30 illustrations in a letter."));
        var images = new List<InlineCartoon>();
        var total = IllustrationBytes;
        var buffer = new byte[64 * 1024];
        foreach (var file in files)
        {
            await using var input = await file.OpenReadAsync();
            using var bytes = new MemoryStream();
            int count;
            while ((count = await input.ReadAsync(buffer)) != 0)
            {
                if (bytes.Length + count > MaxImageBytes)
                    throw new InvalidDataException(Localization.T("Choose images under 8 MB each."));
                total += count;
                if (total > MaxLetterImageBytes)
                    throw new InvalidDataException(Localization.T("Keep letter images under 15 MB in total."));
                bytes.Write(buffer, 0, count);
            }
            images.Add(PrepareImage(bytes.ToArray(), file.Name));
        }
        return images;
    }
    /// <summary>
    /// Accepts only PNG, JPEG and GIF as detected from the bytes; a null codec also reaches the
    /// throwing arm. Width is clamped to 48–560, so a 1200-pixel-wide picture starts at 560.
    /// </summary>
    private static InlineCartoon? PrepareImage(byte[] bytes, string name)
    {
        if (bytes.Length > MaxImageBytes)
            throw new InvalidDataException(Localization.T("Choose images under 8 MB each."));
        using var memory = new SkiaSharp.SKMemoryStream(bytes);
        using var source = SkiaSharp.SKCodec.Create(memory);
        var mime = source?.EncodedFormat switch
        {
            SkiaSharp.SKEncodedImageFormat.Png => "image/png",
            SkiaSharp.SKEncodedImageFormat.Jpeg => "image/jpeg",
            SkiaSharp.SKEncodedImageFormat.Gif => "image/gif",
            _ => throw new InvalidDataException(Localization.T("The illustration cannot be opened.")),
        };
        // Offset starts at 0; Capture sets the real one from the image's place in the letter.
        var image = new InlineCartoon(Guid.NewGuid().ToString("N"), name, bytes, 0)
        {
            MediaType = mime, Width = Math.Clamp(source!.Info.Width, 48, 560)
        };
        CreativeLibrary.ValidateImage(image);
        // The artwork is built and disposed here, so an exception from its constructor reaches the
        // caller before anything is inserted.
        using var animation = new AnimatedArtwork(bytes, false);
        return image;
    }
    /// <summary>
    /// Captures the box's text, selection and caret now. The returned check is false once the
    /// canvas is disposed, another box has become active, or any of these values has changed.
    /// </summary>
    private Func<bool> CurrentPosition(TextBox box)
    {
        var text = box.Text; var start = box.SelectionStart; var end = box.SelectionEnd; var caret = box.CaretIndex;
        return () => !disposed && ReferenceEquals(active, box) && box.Text == text &&
            box.SelectionStart == start && box.SelectionEnd == end && box.CaretIndex == caret;
    }
    private void InsertImages(IReadOnlyList<InlineCartoon> images)
    {
        if (images.Count == 0) return;
        InsertAtCursor(images);
        Notice?.Invoke(Localization.T("Image inserted at the cursor. Click the image to resize or align it; keep writing below it."));
    }
    /// <summary>
    /// Checks the limits and validates every image before Remember, so a rejected insert leaves
    /// history and pieces untouched. It then splits the active box at the selection and places the
    /// images after the left part.
    /// </summary>
    private void InsertAtCursor(IReadOnlyList<InlineCartoon> images)
    {
        if (IllustrationCount + images.Count > MaxLetterImages)
            throw new InvalidDataException(Localization.T("Use up to 30 illustrations in a letter."));
        if (IllustrationBytes + images.Sum(i => (long)i.Png.Length) > MaxLetterImageBytes)
            throw new InvalidDataException(Localization.T("Keep letter images under 15 MB in total."));
        foreach (var image in images) CreativeLibrary.ValidateImage(image);
        var box = active ?? pieces.Last().Text!;
        var index = pieces.FindIndex(piece => ReferenceEquals(piece.Text, box));
        var text = box.Text ?? "";
        // A selection from 4 back to 2 in "abcdef" gives start 2 and end 4. The box keeps "ab",
        // the rest "ef" moves after the images, and "cd" is dropped.
        var start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, text.Length);
        if (start == end) start = end = Math.Clamp(box.CaretIndex, 0, text.Length);
        // Split prose at the caret. Subsequent paragraphs remain in
        // a new editable piece after the attached image.
        var formats = (box as LetterTextBox)?.FormatRuns.ToList() ?? new();
        Remember();
        changing = true; box.Text = text[..start];
        if (box is LetterTextBox before) before.SetStyles(LetterFormatting.Slice(formats, 0, start));
        var remainder = Editor(text[end..]);
        if (remainder is LetterTextBox after) after.SetStyles(LetterFormatting.Slice(formats, end, text.Length - end));
        // Each image is followed by a text piece: a new empty box between images, and the
        // remainder after the last one. Two images give "ab", image, "", image, "ef".
        for (var i = 0; i < images.Count; i++)
        {
            index++;
            pieces.Insert(index, new(null, images[i]));
            index++;
            // A single Editor instance cannot sit twice in the control tree.
            pieces.Insert(index, new(i == images.Count - 1 ? remainder : Editor(""), null));
        }
        changing = false;
        Reflow(); ApplyText();
        // The caret goes to the start of the text after the last image.
        var focus = remainder;
        remainder.SelectionStart = remainder.SelectionEnd = 0;
        remainder.CaretIndex = 0;
        active = focus;
        lastMedia = true; Changed?.Invoke();
        DispatcherFocus(focus, 0);
    }
    /// <summary>
    /// Records the caret before the picker opens. It inserts the read images only if the canvas is
    /// still open and the caret has not moved; errors are shown as a Notice.
    /// </summary>
    internal async Task PickImages(Window owner)
    {
        try
        {
            var atSelection = CurrentPosition(active ?? first);
            var options = new FilePickerOpenOptions
            {
                Title = Localization.T("Insert image in your letter"),
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType(Localization.T("Images"))
                    { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif" }, MimeTypes = new[] { "image/png", "image/jpeg", "image/gif" }, AppleUniformTypeIdentifiers = new[] { "public.png", "public.jpeg", "com.compuserve.gif" }}},
            };
            // The test fixture replaces the system picker.
            var files = ImagePickerFixture is null ? await owner.StorageProvider.OpenFilePickerAsync(options) : await ImagePickerFixture(options);
            if (disposed || files.Count == 0) return;
            var images = await ReadImages(files);
            if (atSelection()) InsertImages(images!);
        } catch (Exception e) { Notice?.Invoke(e.Message); }
    }
    /// <summary>
    /// Tries sources in order: image files, the macOS native pasteboard, then a bitmap, and plain
    /// text only when no images were found. Everything is read before the caret check, so nothing
    /// is inserted if the user moved on.
    /// </summary>
    private async Task PasteData(TextBox box, IAsyncDataTransfer? data, Func<bool> stillAtSelection)
    {
        Avalonia.Media.Imaging.Bitmap? bitmap = null; List<InlineCartoon>? images = null;
        // Files are used only when every one has a PNG, JPEG or GIF extension; any other file
        // makes this source be skipped.
        if (data?.Contains(DataFormat.File) == true && await data.TryGetFilesAsync() is { Length: > 0 } files && files.All(file => file is IStorageFile && Path.GetExtension(file.Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif"))
            images = await ReadImages(files.Cast<IStorageFile>().ToList());
        // Avalonia exposes no Finder/file-manager TIFF. On macOS, read the
        // native pasteboard representation and let SkiaSharp normalize it
        // before it is embedded in the letter.
        if (images is null && OperatingSystem.IsMacOS())
        {
            var native = MacNative.torterix_clipboard_read(4, out var size);
            if (size < 0) throw new InvalidDataException(Localization.T("The illustration is too large."));
            if (native != 0) images = new() { PrepareImage(MacNative.Bytes(native, size), Localization.T("Picture"))! };
        }
        if (images is null && data?.Contains(DataFormat.Bitmap) == true && (bitmap = await data.TryGetBitmapAsync()) is not null)
        {
            var size = bitmap.PixelSize;
            // Pasted bitmaps are limited to 8000 pixels a side and 16 million pixels in all, so
            // 5000×4000 is rejected. They are re-encoded as PNG before being checked as images.
            if (size.Width > 8000 || size.Height > 8000 || (long)size.Width * size.Height > 16_000_000L)
                throw new InvalidDataException(Localization.T("The illustration is too large."));
            using var png = new MemoryStream(); bitmap.Save(png, PngBitmapEncoderOptions.Default);
            images = new() { PrepareImage(png.ToArray(), Localization.T("Picture"))! };
        }
        var text = images is null && data is not null ? await data.TryGetTextAsync() : null;
        if (!stillAtSelection()) return;
        if (images is not null) InsertImages(images);
        else if (!string.IsNullOrEmpty(text)) box.SelectedText = text;
    }
    /// <summary>
    /// Each piece built here sets exactly one of Text and Art.
    /// </summary>
    private sealed record Piece(TextBox? Text, InlineCartoon? Art);
    /// <summary>
    /// A canvas history entry: pieces with their text and runs, the active box and its caret,
    /// alignment, and quote.
    /// </summary>
    private sealed record Snapshot(List<(Piece Piece, string? Text, List<LetterTextStyle> Runs)> Pieces,
        TextBox? Active, int Caret, string Alignment, QuotedLetter? Quote);
}
