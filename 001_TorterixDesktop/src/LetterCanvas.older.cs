/*
 * Shows a letter as an ordered list of pieces, each either a text box or an illustration, inside
 * scrollable paper artwork. Build cuts a body string at illustration offsets into these pieces,
 * Reflow rebuilds the visible flow from them, and Capture joins them back into a body with
 * absolute illustration offsets and format runs. Build, Insert and Remove keep a text piece on
 * both sides of every illustration, so the list starts and ends with text. Structural edits
 * (illustrations, alignment, greeting) push a whole-canvas snapshot before changing anything,
 * while plain typing relies on each text box's own history. Apply swaps paper art, card, signature
 * and custom stationery, and Dispose releases the bitmaps and animations they created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

/// <summary>The scrollable paper: one continuous text flow into which finished illustrations are placed
/// whole at the insertion point. Images are never cropped or fitted into frames.</summary>
sealed class LetterCanvas : ScrollViewer, IDisposable
{
	/// <summary>
	/// Makes the subclass use the standard ScrollViewer theme and template.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(ScrollViewer);
	public event Action Changed;
	public event Action SelectionChanged;
	/// <summary>
	/// When no rich box is active, an all-empty style is returned.
	/// </summary>
	public LetterTextStyle CurrentStyle => (active as LetterTextBox)?.CurrentStyle ?? new(0, 0, null, null, null, null, null, null, null, null, null);
	public string SelectedText => (active ?? first).SelectedText ?? "";
	public string Alignment => LetterFonts.Align(style.Alignment);
	public int IllustrationCount => pieces.Count(p => p.Art != null);
	public long IllustrationBytes => pieces.Sum(p => p.Art?.Png.Length ?? 0);
	internal IBrush PaperBackground => paper.Background;
	/// <summary>
	/// Counts header and footer animations with more than one frame; a missing animation counts as
	/// none.
	/// </summary>
	internal int AnimatedPaperParts => new[] { movingHeader, movingFooter }.Count(a => a?.FrameCount > 1);
	/// <summary>
	/// Only text pieces contribute, so every offset used elsewhere is a position in this string and
	/// illustrations occupy no characters.
	/// </summary>
	public string Body => string.Concat(pieces.Where(p => p.Text != null).Select(p => p.Text.Text));
	/// <summary>
	/// Sums text lengths of pieces before the active box, then adds its caret. For example, "Hi "
	/// (3), an illustration, then "there" with the caret at 2 gives 5. If no piece holds the active
	/// box, the result is the end of the body.
	/// </summary>
	public int CursorOffset
	{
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
	/// As built here, exactly one of Text and Art is set.
	/// </summary>
	private sealed record Piece(TextBox Text, InlineCartoon Art);
	private readonly List<Piece> pieces = [];
	/// <summary>
	/// Whole-canvas snapshots for structural undo and redo; Remember keeps at most 32 undo entries.
	/// </summary>
	private readonly List<Snapshot> undo = [], redo = [];
	/// <summary>
	/// True after a structural change, which sends the next undo to the snapshot stack instead of
	/// the text box history; any user text edit clears it.
	/// </summary>
	private bool lastMedia;
	private readonly StackPanel flow = new() { Spacing = 0 };
	/// <summary>
	/// Rows are header artwork, body paper, and footer artwork.
	/// </summary>
	private readonly Grid paper = new() { MinHeight = 660, RowDefinitions = new("Auto,Auto,Auto") };
	private readonly StackPanel content = new() { Spacing = 8 };
	private readonly Image paperHeader = new() { Stretch = Stretch.Fill };
	private readonly Image paperFooter = new() { Stretch = Stretch.Fill };
	/// <summary>
	/// bodyPaper carries the tiled centre artwork; cardFrame draws the card border and background
	/// around the content.
	/// </summary>
	private readonly Border bodyPaper = new(), cardFrame = new();
	/// <summary>
	/// Bitmaps decoded by Apply, disposed on the next Apply or on Dispose.
	/// </summary>
	private readonly List<Bitmap> backgrounds = [];
	/// <summary>
	/// Animations created by Reflow, disposed at the start of every Reflow.
	/// </summary>
	private readonly List<IDisposable> pictures = [];
	private Bitmap tile;
	private AnimatedArtwork movingHeader, movingFooter;
	private readonly Border paperShell;
	private NativeHtmlView customView;
	private Border customSlot;
	private StationeryTemplate displayedCustom;
	private readonly Action<KeyEventArgs> typing;
	private readonly TextBox first;
	private TextBox active;
	/// <summary>
	/// changing is set while the code itself rewrites text, so the text handler neither clears redo
	/// nor raises Changed. firstWired stops the reused first box from being wired twice.
	/// </summary>
	private bool changing, disposed, firstWired;
	private Draft style;
	/// <summary>
	/// Key of card id plus animation id; Apply reflows the flow only when it changes.
	/// </summary>
	private string displayedCard = "";
	private TextBox cardHeading;
	private NativeHtmlView signatureView;
	private string signatureKey = "";
	private string fallbackInk = "#294D3E";

	/// <summary>Constructs the canvas around the editor's existing first text box.</summary>
	/// <param name="draft">Draft to render.</param>
	/// <param name="first">Initially focused text editor.</param>
	public LetterCanvas(Draft draft, TextBox first, Action<KeyEventArgs> typing)
	{
		// Nesting is flow inside content inside cardFrame inside bodyPaper, placed in the middle
		// grid row.
		style = draft; this.first = first; this.typing = typing;
		HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
		VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
		Background = Brush.Parse("#E8EEF3"); Padding = new(12);
		content.Children.Add(flow);
		cardFrame.Child = content;
		bodyPaper.Child = cardFrame;
		Grid.SetRow(bodyPaper, 1); Grid.SetRow(paperFooter, 2);
		paper.Children.Add(paperHeader);
		paper.Children.Add(bodyPaper);
		paper.Children.Add(paperFooter);
		// Header, footer and tile heights depend on the paper width, so they are recomputed on
		// every resize.
		paper.SizeChanged += (_, _) => UpdateTile();
		paperShell = new Border
		{
			Child = paper, MaxWidth = 800, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
			BoxShadow = new BoxShadows(new() { Blur = 12, OffsetY = 2, Color = Color.Parse("#18000000") })
		};
		Content = paperShell;
		// Pieces must exist before formatting is distributed and before Apply styles the boxes.
		Build(draft.Body, draft.Cartoons);
		// The caller applied run formatting while the canvas was empty; distribute those ranges now.
		var offset = 0;
		foreach (var p in pieces)
			if (p.Text is LetterTextBox box)
			{
				// Each box receives the runs falling within its own span of the body, given as its
				// start offset and text length. Its history is then reset so this setup is not the
				// first undo step.
				box.SetStyles(LetterFormatting.Slice(draft.TextStyles, offset, box.Text?.Length ?? 0));
				box.ResetHistory();
				offset += box.Text?.Length ?? 0;
			}
		// displayedCard starts empty while the design key is at least ":", so this first Apply
		// always runs a full Reflow without keeping any heading.
		Apply(draft);
	}

	/// <summary>
	/// With initial set, the editor passed to the constructor is reused rather than a new rich box
	/// being created.
	/// </summary>
	private TextBox Editor(string text, bool initial = false)
	{
		var box = initial ? first : new LetterTextBox { PlaceholderText = Localization.T("Continue your letter…") };
		box.Text = text;
		if (box is LetterTextBox rich)
		{
			rich.ResetHistory();
			// Undo and redo requested from inside the box go through the canvas methods, so
			// illustrations and text share one rule.
			rich.HistoryRequested = redoRequested => { if (redoRequested) RedoEdit(); else UndoEdit(); };
		}
		box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap;
		box.BorderThickness = new(0); box.CornerRadius = new(0);
		box.Background = Brushes.Transparent; box.Padding = new(0, 4);
		box.MinHeight = 30; box.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top;
		// Inner scrolling is disabled so each box grows with its text and only the outer canvas
		// scrolls.
		box.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
			Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
		var editMenu = new ContextMenu();
		// The box is focused first so clipboard and history actions act on it.
		void item(string label, Action action)
		{
			var menuItem = new MenuItem { Header = Localization.T(label) };
			menuItem.Click += (_, _) => { box.Focus(); action(); };
			editMenu.Items.Add(menuItem);
		}
		item("Undo", UndoEdit); item("Redo", RedoEdit);
		item("Cut", box.Cut); item("Copy", box.Copy); item("Paste", box.Paste);
		item("Select all", box.SelectAll);
		box.ContextMenu = editMenu;
		box.Classes.Add("letterrun");
		// Build can pass the first box through here again; its appearance is reset but its
		// handlers stay attached once.
		if (initial && firstWired) return box;
		if (initial) firstWired = true;
		box.GotFocus += (_, _) => { active = box; SelectionChanged?.Invoke(); };
		box.PropertyChanged += (_, e) =>
		{
			// Only edits made while changing is false count as user edits: they end the structural
			// streak, drop redo and report a change.
			if (e.Property == TextBox.TextProperty && !changing)
			{
				lastMedia = false; redo.Clear(); Changed?.Invoke();
			}
			if (ReferenceEquals(box, active) && (e.Property == TextBox.SelectionStartProperty
				|| e.Property == TextBox.SelectionEndProperty || e.Property == TextBox.CaretIndexProperty))
				SelectionChanged?.Invoke();
		};
		if (box is LetterTextBox rich2)
			rich2.FormattingChanged += () => { lastMedia = false; redo.Clear(); Changed?.Invoke(); SelectionChanged?.Invoke(); };
		// Registered for the tunnelling phase, so it sees each key before the text box handles it
		// and can mark it handled.
		box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			typing(e);
			var index = pieces.FindIndex(p => ReferenceEquals(p.Text, box));
			// Undo/Redo apply to illustrations as well as writing; plain typing steps keep the
			// textbox's own per-character history intact.
			if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z && undo.Count > 0)
			{
				// The snapshot is used when the last change was structural, the box is not a rich
				// box, or the box has no undo left; otherwise the key falls through to the box's
				// own undo.
				if (lastMedia || box is not LetterTextBox richBox || !richBox.CanUndoRich)
				{
					Restore(undo, redo);
					e.Handled = true;
					return;
				}
			}
			// Canvas redo takes precedence whenever any snapshot is waiting.
			if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Y && redo.Count > 0)
			{
				Restore(redo, undo);
				e.Handled = true;
				return;
			}
			// Keys with modifiers, and keys from a box no longer among the pieces, get no
			// illustration deletion.
			if (e.KeyModifiers != KeyModifiers.None || index < 0) return;
			// A caret at the very start backspaces the illustration above it; a caret at the very end
			// deletes the illustration below it.
			if (e.Key == Key.Back && box.SelectionStart == box.SelectionEnd && box.CaretIndex == 0 && index > 0 && pieces[index - 1].Art is { } above)
			{
				// Marking it handled keeps the backspace from also editing the text.
				Remove(above.Id); e.Handled = true;
			}
			else if (e.Key == Key.Delete && box.SelectionStart == box.SelectionEnd)
			{
				// A caret at the very end removes the illustration after the text.
				if (box.CaretIndex == (box.Text?.Length ?? 0) && index + 1 < pieces.Count && pieces[index + 1].Art is { } below)
				{
					// Marking it handled keeps the delete from also editing the text.
					Remove(below.Id); e.Handled = true;
				}
			}
		}, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		return box;
	}

	/// <summary>
	/// Illustrations are taken in order of clamped offset, and each is clamped to lie between the
	/// previous cut and the body end. For body "Hello world" (11 characters) with offsets 5 and 20
	/// the pieces are "Hello", art, " world", art, "".
	/// </summary>
	private void Build(string body, List<InlineCartoon> cartoons)
	{
		changing = true; pieces.Clear();
		var cursor = 0;
		foreach (var c in cartoons.OrderBy(c => Math.Clamp(c.Offset, 0, body.Length)))
		{
			var at = Math.Clamp(c.Offset, cursor, body.Length);
			// The first text piece created reuses the constructor's editor.
			pieces.Add(new(Editor(body[cursor..at], pieces.Count == 0), null));
			pieces.Add(new(null, c));
			cursor = at;
		}
		pieces.Add(new(Editor(body[cursor..], pieces.Count == 0), null));
		// New text starts at the last text piece.
		active = pieces.Last().Text;
		changing = false;
		Reflow();
	}

	/// <summary>Captures editable prose and illustration positions for save, send, or draft switching.</summary>
	public Draft Capture(Draft draft)
	{
		// Each illustration is stamped with the length of text before it, and each box's runs are
		// shifted from box-relative to body-relative starts.
		var offset = 0;
		var cartoons = new List<InlineCartoon>();
		var runs = new List<LetterTextStyle>();
		foreach (var piece in pieces)
			if (piece.Art is { } art)
				cartoons.Add(art with { Offset = offset });
			else
			{
				if (piece.Text is LetterTextBox box) runs.AddRange(box.FormatRuns
					.Select(r => r with { Start = r.Start + offset }));
				offset += piece.Text?.Text?.Length ?? 0;
			}
		// Other draft fields are kept; the card title comes from the live heading when one is
		// shown.
		return draft with
		{
			Body = Body,
			Cartoons = cartoons,
			TextStyles = runs,
			Alignment = style.Alignment,
			CardTitle = cardHeading?.Text ?? draft.CardTitle
		};
	}

	/// <summary>Moves keyboard focus to the editable paper area.</summary>
	public void FocusWriting()
	{
		// Build ends with a text piece, so a text piece is always found.
		var first = pieces.First(p => p.Text != null).Text;
		// Paper artwork is measured during the first layout pass. Re-entering the write surface on the
		// next UI turn gives the caret keyboard ownership without stealing focus from content already
		// opened by the user or replaying keystrokes that arrived during the view transition.
		Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		{
			first.Focus();
			first.CaretIndex = 0;
			// The second post runs at background priority after layout; with card or custom paper
			// the box is brought into view below the artwork, otherwise the canvas scrolls to its
			// top.
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				if (style.Card != null || style.CustomStationery != null)
					Avalonia.Controls.ControlExtensions.BringIntoView(first);
				else
					Offset = new(0, 0);
			}, Avalonia.Threading.DispatcherPriority.Background);
		});
	}
	/// <summary>Replaces greeting without discarding the body or any later illustration.</summary>
	public void ReplaceGreeting(string value)
	{
		// The snapshot comes before any change so a single undo returns the previous pieces.
		Remember();
		var captured = Capture(style);
		// value becomes the whole body text; captured illustrations are re-placed at their offsets
		// clamped to its length, and captured runs are re-sliced over the new boxes.
		Build(value, captured.Cartoons);
		var offset = 0;
		foreach (var p in pieces)
			if (p.Text is LetterTextBox box)
			{
				box.SetStyles(LetterFormatting.Slice(captured.TextStyles, offset, box.Text?.Length ?? 0));
				box.ResetHistory();
				offset += box.Text?.Length ?? 0;
			}
		redo.Clear();
		Changed?.Invoke();
	}
	/// <summary>Applies formatting to selected text, a typing style, or paragraph alignment.</summary>
	/// <param name="property">Bold, italic, underline, color, size, font, or alignment.</param>
	/// <param name="value">New value; omitted toggles bold, italic, or underline.</param>
	public void Format(string property, string value = null)
	{
		// Alignment belongs to the whole letter, so it is stored on the draft, snapshotted and
		// marked structural instead of going to one box.
		if (property == "alignment")
		{
			var align = LetterFonts.Align(value);
			if (style.Alignment == align) return;
			Remember(); style.Alignment = align; ApplyText();
			lastMedia = true; Changed?.Invoke(); SelectionChanged?.Invoke(); FocusSelection(); return;
		}
		// Other properties go to the active box; "clear" without a value passes the ink colour,
		// taken from custom stationery, then letter art, then the fallback.
		if ((active ?? first) is LetterTextBox box)
			box.Format(property, value ?? (property == "clear" ? style.CustomStationery?.Ink ?? style.Letter?.Ink ?? fallbackInk : null), style);
	}

	/// <summary>Creates or replaces the selected text as an ordinary web or email link.</summary>
	public void Link(string label, string address)
	{
		// An address LetterFonts.Link cannot turn into a link produces a localized error before
		// anything changes.
		var url = LetterFonts.Link(address) ?? throw new InvalidDataException(Localization.T("Enter a valid website or email link."));
		var box = active ?? first;
		var start = Math.Min(box.SelectionStart, box.SelectionEnd);
		// An empty label falls back to the selected text, then to the address.
		if (string.IsNullOrWhiteSpace(label)) label = SelectedText.Length > 0 ? SelectedText : address;
		// The label replaces the selection and is reselected, so the link format covers exactly
		// it; an empty selection at caret 4 with label "site" becomes selection 4 to 8.
		if (box.SelectedText != label)
		{
			box.SelectedText = label;
			box.SelectionStart = start; box.SelectionEnd = start + label.Length;
		}
		Format("link", url);
	}

	/// <summary>Focuses the active editor without discarding the selected range.</summary>
	public void FocusSelection()
	{
		// Selection bounds are saved and restored around focusing.
		var box = active ?? first; var start = box.SelectionStart; var end = box.SelectionEnd;
		box.Focus();
		box.SelectionStart = start; box.SelectionEnd = end;
	}
	/// <summary>Reverses text typing or inserting and removing illustrations; Ctrl+Z uses the same rule.</summary>
	public void UndoEdit()
	{
		// Same rule as Ctrl+Z: snapshot when one exists and the last change was structural or the
		// box cannot undo, otherwise the box's own undo.
		if (undo.Count > 0 && (lastMedia || active is not LetterTextBox rich || !rich.CanUndoRich)) Restore(undo, redo);
		else if (active is LetterTextBox box) box.UndoEdit();
		FocusSelection();
	}
	public void RedoEdit()
	{
		// Canvas snapshots are redone first, then the box's own redo.
		if (redo.Count > 0) Restore(redo, undo);
		else if (active is LetterTextBox rich) rich.RedoEdit();
		FocusSelection();
	}
	/// <summary>Types at the end of the letter (keyboard path).</summary>
	public void Append(string value)
	{
		// The last piece is always text; changing is not set, so the text handler raises Changed.
		var last = pieces.Last().Text;
		last.Text = last.Text + value;
		last.CaretIndex = last.Text.Length;
		active = last;
	}

	/// <summary>Inserts an illustration whole at the current editing point, splitting the prose there.</summary>
	public void Insert(InlineCartoon image)
	{
		// The size and count limits are checked before the snapshot, so a rejected image leaves
		// the canvas and undo stack untouched.
		CreativeLibrary.ValidateImage(image);
		// Drafts are checked again before durable storage, but rejecting an oversized image at the
		// picker surfaces the limit with the image that caused it rather than on a later save.
		const long maximumTotal = 15L * 1024 * 1024;
		var currentTotal = pieces.Sum(p => p.Art?.Png.Length ?? 0);
		if (currentTotal + image.Png.Length > maximumTotal)
			throw new InvalidOperationException(Localization.T("Keep letter images under 15 MB in total."));
		if (IllustrationCount >= 30)
			throw new InvalidOperationException(Localization.T("Use up to 30 illustrations in a letter."));
		TextBox box = active ?? pieces.Last().Text;
		var where = pieces.FindIndex(p => ReferenceEquals(p.Text, box));
		// Selection ends are clamped and ordered, and with no selection the caret is the cut
		// point. Selected text is dropped: "Dear Ann," with 5 to 8 selected leaves "Dear " and
		// ",".
		var text = box.Text ?? ""; var start = Math.Clamp(box.SelectionStart, 0, text.Length);
		var end = Math.Clamp(box.SelectionEnd, 0, text.Length);
		if (start > end) (start, end) = (end, start);
		if (start == end) start = end = Math.Clamp(box.CaretIndex, 0, text.Length);
		Remember();
		// Runs are copied before the text is shortened, then sliced for the left part and the
		// right part.
		var formats = (box as LetterTextBox)?.FormatRuns.ToList() ?? [];
		changing = true;
		box.Text = text[..start];
		if (box is LetterTextBox left) left.SetStyles(LetterFormatting.Slice(formats, 0, start));
		var right = Editor(text[end..], false);
		if (right is LetterTextBox suffix) suffix.SetStyles(LetterFormatting.Slice(formats, end, text.Length - end));
		// The illustration and the new right box go directly after the split box, which keeps text
		// on both sides of the illustration.
		pieces.Insert(where + 1, new Piece(null, image));
		pieces.Insert(where + 2, new Piece(right, null));
		changing = false;
		active = right;
		Reflow();
		ApplyText();
		lastMedia = true; Changed?.Invoke();
		// Focus is posted so the new box is laid out before the caret moves into it.
		DispatcherFocus(right, 0);
	}
	private static void DispatcherFocus(TextBox box, int caret)
	{
		Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		{
			box.Focus(); box.CaretIndex = caret;
			Avalonia.Controls.ControlExtensions.BringIntoView(box);
		});
	}
	/// <summary>Removes the illustration piece with `id`, joining the surrounding prose.</summary>
	public void Remove(string id)
	{
		// An unknown id does nothing and pushes no snapshot.
		var index = pieces.FindIndex(p => p.Art?.Id == id);
		if (index < 0) return;
		Remember();
		// Neighbours of an illustration are text pieces.
		var before = pieces[index - 1].Text; var after = pieces[index + 1].Text;
		var caret = before.Text?.Length ?? 0;
		// Runs of the following box are shifted by the length of the preceding text; with before
		// "abc", a run at 0 in after starts at 3.
		var formats = ((before as LetterTextBox)?.FormatRuns ?? []).Concat(((after as LetterTextBox)?.FormatRuns ?? [])
			.Select(r => r with { Start = r.Start + caret })).ToList();
		changing = true;
		before.Text += after.Text;
		if (before is LetterTextBox merged) merged.SetStyles(formats);
		// The illustration and the following box leave the list; the preceding box holds the
		// joined text.
		pieces.RemoveRange(index, 2);
		changing = false;
		active = before;
		Reflow();
		lastMedia = true; Changed?.Invoke();
		// The caret is placed at the join.
		DispatcherFocus(before, caret);
	}

	/// <summary>
	/// Stores the Piece objects themselves with their text and runs at that moment, so restore
	/// reuses the same boxes and illustration records.
	/// </summary>
	private sealed record Snapshot(List<(Piece p, string text, List<LetterTextStyle> runs)> Pieces, TextBox Active, int Caret, string Alignment);
	private Snapshot State() => new(pieces.Select(p => (p, p.Text?.Text, p.Text is LetterTextBox rich ? rich.FormatRuns.ToList() : [])).ToList(), active, active?.CaretIndex ?? 0, style.Alignment);
	/// <summary>
	/// The oldest snapshot is dropped past 32, and redo is cleared because a new edit starts a new
	/// branch.
	/// </summary>
	private void Remember()
	{
		undo.Add(State());
		if (undo.Count > 32) undo.RemoveAt(0);
		redo.Clear();
	}
	/// <summary>
	/// The current state is pushed to the opposite stack first so the restore can itself be
	/// reversed. Text is written with changing set so the handler does not clear redo.
	/// </summary>
	private void Restore(List<Snapshot> source, List<Snapshot> destination)
	{
		destination.Add(State());
		var previous = source[^1]; source.RemoveAt(source.Count - 1);
		changing = true; pieces.Clear();
		foreach (var (p, text, runs) in previous.Pieces)
		{
			if (p.Text != null) p.Text.Text = text;
			if (p.Text is LetterTextBox rich) rich.SetStyles(runs);
			pieces.Add(p);
		}
		style.Alignment = previous.Alignment;
		changing = false; active = previous.Active;
		Reflow();
		lastMedia = true; Changed?.Invoke();
		if (active != null) DispatcherFocus(active, previous.Caret);
	}

	/// <summary>Re-renders paper artwork, heading, prose and illustrations.</summary>
	private void Reflow(bool keepHeading = true)
	{
		// keepHeading saves the heading typed so far; Apply passes false after a card change so
		// the draft's title is used.
		if (keepHeading && cardHeading != null) style.CardTitle = cardHeading.Text ?? style.CardTitle;
		flow.Children.Clear();
		// All artwork controls are rebuilt below, so the previous ones are disposed.
		foreach (var d in pictures) d.Dispose();
		pictures.Clear();
		cardHeading = null;
		if (style.Card is { } card)
		{
			// The card image is shorter when a card design adds a frame.
			var cardImage = new AnimatedArtwork(card.Png, true)
			{
				Height = style.CardDesign != null ? 220 : 280,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
			};
			pictures.Add(cardImage); flow.Children.Add(cardImage);
			cardHeading = Ui.Input(Localization.T("Your card heading"), style.CardTitle, false);
			cardHeading.Classes.Add("letterrun");
			cardHeading.FontSize = 28;
			cardHeading.FontFamily = new FontFamily(style.CardDesign?.Font == "sans" ? "Segoe UI"
				: style.CardDesign?.Font == "mono" ? "Consolas" : "Georgia");
			cardHeading.Foreground = Brush.Parse(style.CardDesign?.Accent ?? style.Letter?.Ink ?? "#294D3E");
			cardHeading.TextWrapping = TextWrapping.Wrap; cardHeading.AcceptsReturn = true;
			cardHeading.TextAlignment = Avalonia.Media.TextAlignment.Center;
			cardHeading.BorderThickness = new(0); cardHeading.Background = Brushes.Transparent;
			cardHeading.Margin = new(0, 12, 0, 20);
			cardHeading.TextChanged += (_, _) => Changed?.Invoke();
			flow.Children.Add(cardHeading);
		}
		foreach (var piece in pieces)
			if (piece.Text is { } text) flow.Children.Add(text);
			else
			{
				var image = piece.Art;
				// Width is clamped to 48 through 640 and height follows the image aspect.
				var inline = new AnimatedArtwork(image.Png, true) { Width = Math.Clamp(image.Width, 48, 640), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
				inline.Height = inline.Width * inline.AspectRatio;
				pictures.Add(inline); inline.HorizontalAlignment = ImageAlignment(image.Alignment);
				var group = new StackPanel { Spacing = 5, Margin = new(0, 7) };
				group.Children.Add(inline);
				var tools = new WrapPanel { IsVisible = false, Margin = new(0, 2) };
				var size = new NumericUpDown { Minimum = 48, Maximum = 640, Increment = 16, Value = (decimal)inline.Width, Width = 100, MinHeight = 29, FormatString = "0" };
				Avalonia.Automation.AutomationProperties.SetName(size, Localization.T("Image width"));
				tools.Children.Add(Ui.Text(Localization.T("Width"), 11));
				tools.Children.Add(size); tools.Children.Add(Ui.Text("px", 11));
				var align = new ComboBox { ItemsSource = new[] { Localization.T("Left"), Localization.T("Center"), Localization.T("Right") }, SelectedIndex = image.Alignment == "center" ? 1 : image.Alignment == "right" ? 2 : 0, Width = 94 };
				Avalonia.Automation.AutomationProperties.SetName(align, Localization.T("Image alignment"));
				tools.Children.Add(align);
				tools.Children.Add(Ui.Button(Localization.T("Remove image"), () => Remove(image.Id), false));
				group.Children.Add(tools);
				inline.Cursor = new Cursor(StandardCursorType.Hand);
				ToolTip.SetTip(inline, Localization.T("Click to resize, align or remove this image."));
				// A click toggles the tools and is handled so it does not reach the parent.
				inline.PointerPressed += (_, e) => { tools.IsVisible = !tools.IsVisible; e.Handled = true; };
				// Finds the piece by id because the list may have changed; snapshots, then swaps
				// in an updated record and keeps it in image for later updates.
				void update()
				{
					var i = pieces.FindIndex(p => p.Art?.Id == image.Id);
					if (i < 0) return;
					Remember();
					// A cleared width box falls back to 320.
					var width = (int)(size.Value ?? 320);
					image = image with { Width = width, Alignment = align.SelectedIndex == 1 ? "center" : align.SelectedIndex == 2 ? "right" : "left" };
					pieces[i] = new(null, image);
					inline.Width = width; inline.Height = width * inline.AspectRatio;
					inline.HorizontalAlignment = ImageAlignment(image.Alignment);
					lastMedia = true; Changed?.Invoke();
				}
				size.ValueChanged += (_, _) => update(); align.SelectionChanged += (_, _) => update();
				flow.Children.Add(group);
			}
		// A card animation, when set, goes after all pieces.
		if (style.CardAnimation is { } movingCardArtwork)
		{
			var motion = new AnimatedArtwork(movingCardArtwork.Png, true)
			{
				Height = 112, Width = 112,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
				Margin = new(0, 15, 0, 8)
			};
			pictures.Add(motion); flow.Children.Add(motion);
		}
		ApplyText();
	}
	private static Avalonia.Layout.HorizontalAlignment ImageAlignment(string v)
		=> v == "center" ? Avalonia.Layout.HorizontalAlignment.Center : v == "right" ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left;

	/// <summary>
	/// The draft's base font, size, alignment, weight, style, underline and ink are applied to
	/// every text box; run formatting inside rich boxes is refreshed on top.
	/// </summary>
	private void ApplyText()
	{
		foreach (var box in pieces.Select(p => p.Text).OfType<TextBox>())
		{
			box.FontFamily = ComposerFonts.Family(style.Font); box.FontSize = style.FontSize;
			box.TextAlignment = style.Alignment == "center" ? Avalonia.Media.TextAlignment.Center
				: style.Alignment == "right" ? Avalonia.Media.TextAlignment.Right
				: style.Alignment == "justify" ? Avalonia.Media.TextAlignment.Justify
				: Avalonia.Media.TextAlignment.Left;
			box.FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal;
			box.FontStyle = style.Italic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
			box.Foreground = Brush.Parse(style.CustomStationery?.Ink ?? style.Letter?.Ink ?? fallbackInk);
			if (box is LetterTextBox rich) { rich.Underlined = style.Underline; rich.Refresh(); }
		}
	}

	/// <summary>Applies paper, saved draft fonts and handwritten-style signature.</summary>
	public void Apply(Draft draft, Paper legacy = null)
	{
		// Changing either the card or its animation changes this key and triggers a reflow below.
		var design = draft.Card?.Id + ":" + draft.CardAnimation?.Id;
		var reflowCard = displayedCard != design;
		displayedCard = design;
		style = draft; fallbackInk = legacy?.Ink ?? "#294D3E"; ApplyText();
		// Artwork from the previous call is cleared and its bitmaps disposed before the new paper
		// is built.
		paperHeader.Source = null; paperFooter.Source = null;
		paperHeader.Height = paperFooter.Height = 0; bodyPaper.Background = null; tile = null;
		foreach (var background in backgrounds) background.Dispose();
		backgrounds.Clear();
		cardFrame.BorderThickness = new(draft.CardDesign != null ? 2 : 0);
		cardFrame.BorderBrush = draft.CardDesign is { } accentDesign ? Brush.Parse(accentDesign.Accent) : null;
		cardFrame.Background = draft.CardDesign is { } cardDesign ? Brush.Parse(cardDesign.Background) : null;
		ClearMovingPaper();
		if (draft.Letter is { } art)
		{
			var header = new Bitmap(new MemoryStream(art.Header));
			var footer = new Bitmap(new MemoryStream(art.Footer));
			// The centre tile falls back to the full image when no centre artwork exists.
			tile = new Bitmap(new MemoryStream(art.Center ?? art.Image));
			backgrounds.AddRange([header, footer, tile]);
			paperHeader.Source = header; paperFooter.Source = footer;
			// GIF header or footer is shown as an animation over its row and the static image is
			// hidden.
			if (art.HeaderMediaType == "image/gif")
			{
				movingHeader = new AnimatedArtwork(art.Header, true) { IsHitTestVisible = false };
				paper.Children.Add(movingHeader);
			}
			if (art.FooterMediaType == "image/gif")
			{
				movingFooter = new AnimatedArtwork(art.Footer, true) { IsHitTestVisible = false };
				Grid.SetRow(movingFooter, 2); paper.Children.Add(movingFooter);
			}
			paperHeader.IsVisible = movingHeader == null; paperFooter.IsVisible = movingFooter == null;
			bodyPaper.Background = new ImageBrush(tile) { Stretch = Stretch.Fill, TileMode = TileMode.Tile };
			paper.Background = Brush.Parse(art.Background);
			UpdateTile();
		}
		else
		{
			paperHeader.IsVisible = paperFooter.IsVisible = false;
			paper.Background = Brush.Parse(draft.Card != null ? "#FFFDF6" : legacy?.Bg ?? "#FFFFFF");
			content.Margin = new(30, 24);
			bodyPaper.MinHeight = 600; paper.MinHeight = 600;
		}
		if (reflowCard) Reflow(false);
		// The signature is rebuilt only when its HTML changes; it is wrapped in a MIME message for
		// the HTML view and placed after the flow.
		if (signatureKey != draft.SignatureHtml)
		{
			signatureKey = draft.SignatureHtml;
			if (signatureView != null) { content.Children.Remove(signatureView); signatureView.Dispose(); signatureView = null; }
			if (signatureKey.Length > 0)
			{
				var message = new MimeKit.MimeMessage { Body = new MimeKit.TextPart("html") { Text = signatureKey } };
				signatureView = new NativeHtmlView(message) { Padding = new(0), Margin = new(0, 22, 0, 0), Background = Brushes.Transparent };
				content.Children.Add(signatureView);
			}
		}
		ApplyCustomPaper(draft.CustomStationery);
	}

	/// <summary>
	/// When the template differs from the one shown, the content moves between the card frame and a
	/// slot hosted by the stationery preview.
	/// </summary>
	private void ApplyCustomPaper(StationeryTemplate template)
	{
		if (template != displayedCustom)
		{
			// Content is detached from the old slot before the view is disposed, so it can be
			// given a new parent.
			if (customSlot != null) customSlot.Child = null;
			customSlot = null;
			paperShell.Child = null; customView?.Dispose(); customView = null;
			displayedCustom = template;
			if (template == null)
			{
				cardFrame.Child = content;
				paperShell.Child = paper; paperShell.MaxWidth = 800;
			}
			else
			{
				cardFrame.Child = null;
				content.Margin = new(0); content.MinHeight = 280;
				customSlot = new() { Child = content };
				customView = new(StationeryTemplates.Preview(template), hostSlot: () => customSlot)
				{ Padding = new(0), CornerRadius = new(0) };
				paperShell.MaxWidth = 680; paperShell.Child = customView;
			}
		}
		// Content margin stays zero inside stationery even after Apply or UpdateTile set margins.
		if (template != null) content.Margin = new(0);
		else content.MinHeight = 0;
	}

	/// <summary>
	/// Heights follow each bitmap's pixel aspect at the current paper width, 680 before layout.
	/// With width 680, a 1360 by 200 header is ceil(680*200/1360) = 100 tall.
	/// </summary>
	private void UpdateTile()
	{
		if (style.Letter == null || tile == null || paperHeader.Source is not Bitmap header || paperFooter.Source is not Bitmap footer) return;
		var width = paper.Bounds.Width > 0 ? paper.Bounds.Width : 680; var scale = width / 680;
		var headerHeight = Math.Ceiling(width * header.PixelSize.Height / header.PixelSize.Width);
		var footerHeight = Math.Ceiling(width * footer.PixelSize.Height / footer.PixelSize.Width);
		var tileHeight = Math.Ceiling(width * tile.PixelSize.Height / tile.PixelSize.Width);
		paperHeader.Height = headerHeight; paperFooter.Height = footerHeight;
		if (movingHeader != null) movingHeader.Height = headerHeight;
		if (movingFooter != null) movingFooter.Height = footerHeight;
		var layout = LetterLayout.For(style.Letter.Id);
		// Layout margins are scaled by width/680, and the bottom margin is 30 at that width.
		content.Margin = new(layout.Left * scale, layout.Top * scale, layout.Right * scale, 30 * scale);
		paper.MinHeight = headerHeight + tileHeight + footerHeight;
		bodyPaper.MinHeight = Math.Max(140, tileHeight);
		if (bodyPaper.Background is ImageBrush brush)
			brush.DestinationRect = new(new Rect(0, 0, width, tileHeight), RelativeUnit.Absolute);
	}

	private void ClearMovingPaper()
	{
		foreach (var artwork in new[] { movingHeader, movingFooter })
			if (artwork != null)
			{
				paper.Children.Remove(artwork);
				artwork.Dispose();
			}
		movingHeader = movingFooter = null;
	}

	/// <summary>
	/// A second call does nothing; content leaves the slot before the stationery view is disposed.
	/// </summary>
	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		ClearMovingPaper();
		if (customSlot != null) customSlot.Child = null;
		customView?.Dispose(); signatureView?.Dispose();
		foreach (var d in pictures) d.Dispose();
		foreach (var b in backgrounds) b.Dispose();
		backgrounds.Clear(); tile = null;
	}
}
