/*
 * Static helpers find controls in a window's visual tree by content, tag, automation name,
 * placeholder or style class, then raise Click or key events straight on what they find. They also
 * poll a condition until it holds or a bounded wait runs out. Most lookups use Single, so they
 * throw when no control or more than one control matches; the ones that use First force a layout
 * pass first. A few instance members read the window's own state, and RefreshPaperOrders fetches
 * stationery orders and stamps the check time, setting it back after a failure. The rest builds
 * sample messages, menu entries and a card border.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media.Transformation;
using MimeKit;
using SkiaSharp;
using System.Diagnostics;
using System.Text.Json;
using Label = Avalonia.Controls.Label;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Decodes the part's transfer encoding into raw bytes and returns a copy of the whole buffer.
    /// </summary>
    internal static byte[] DecodedBytes(MimePart part)
    {
        using var output = new MemoryStream();
        part.Content.DecodeTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Checks up to 200 times with 30 ms between checks, about six seconds in all, and then throws
    /// a plain Exception.
    /// </summary>
    internal static async Task WaitForCorporateUi(Func<bool> ready)
    {
        for (var i = 0; i < 200; i++)
        {
            if (ready())
                return;
            await Task.Delay(30);
        }
        throw new Exception("Corporate UI did not become ready.");
    }

    /// <summary>
    /// Includes hidden TextBlocks as well as visible ones; a null Text joins as an empty line.
    /// </summary>
    internal static string AllText(Window w) =>
        string.Join('\n', w.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));

    /// <summary>
    /// Matches only buttons whose Content is exactly this string, so buttons that wrap their label
    /// in a TextBlock are skipped.
    /// </summary>
    internal static Button ButtonWithText(Window w, string name) =>
        w.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content is string text && text == name);
    /// <summary>
    /// Waits for about six seconds: 120 checks with 50 ms between them.
    /// </summary>
    internal static async Task WaitForStationeryUi(Func<bool> ready)
    {
        for (var i = 0; i < 120; i++)
        {
            if (ready()) return;
            await Task.Delay(50);
        }
        throw new Exception("Custom stationery UI did not finish updating.");
    }

    internal static TextBox NamedTextBox(Window w, string name) =>
        w.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == name);

    /// <summary>
    /// The placeholder ends in a single ellipsis character, and the match must be exact.
    /// </summary>
    internal static TextBox ComposeBox(Window w) =>
        w.GetVisualDescendants().OfType<TextBox>()
            .Single(t => t.PlaceholderText == "Write your message…");

    internal static Button ButtonWithLabel(Window w, string label) =>
        w.GetVisualDescendants().OfType<Button>()
            .Single(b => Equals(b.Content, label));

    /// <summary>
    /// Raising ClickEvent runs the Click handlers without any pointer input.
    /// </summary>
    internal static void ClickLabel(Window w, string label) =>
        ButtonWithLabel(w, label).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    private bool AfterDarkDialogOpen() => afterDarkDialog != null;
    private bool PackPreviewVisible() => packPreviewWindow?.IsVisible == true;
    private bool NotifierGone() => notifier == null;
    /// <summary>
    /// Ignores the name scope and builds the row from the folder alone.
    /// </summary>
    private Control FolderTemplate(MailFolder f, INameScope scope) => FolderRow(f);

    internal static Button FindButton(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text));

    internal static void ClickButton(Control root, string text) =>
        FindButton(root, text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Reads only the bit with value 2 of the native state word; all other bits are ignored.
    /// </summary>
    internal static bool MacWindowFlagged(IntPtr handle) => (MacNative.torterix_window_state(handle) & 2) != 0;
    internal static async Task WaitUntil(Func<bool> ready, string label)
    {
        // Waits at most 200 × 25 ms, about five seconds. The check after the loop lets a condition
        // that turns true during the last delay still pass.
        for (var i = 0; i < 200 && !ready(); i++) await Task.Delay(25);
        if (!ready()) throw new TimeoutException(label);
    }

    /// <summary>
    /// Compares with Equals, so the button's Tag must be a string equal to the one given.
    /// </summary>
    internal static void ClickTag(Window owner, string tag) => owner.GetVisualDescendants().OfType<Button>()
        .Single(b => Equals(b.Tag, tag)).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    /// <summary>
    /// Searches depth-first through visible owned windows. If main owns A, which is visible but not
    /// active, and A owns the active B, the result is B. The parent itself is returned only when no
    /// visible descendant is active.
    /// </summary>
    internal static Window? FrontmostWindow(Window parent)
    {
        foreach (var child in parent.OwnedWindows.OfType<Window>().Where(w => w.IsVisible))
        {
            if (FrontmostWindow(child) is { } front) return front;
        }
        return parent.IsActive ? parent : null;
    }
    /// <summary>
    /// Bounded by five seconds of wall-clock time, so a slow ready check does not stretch the wait
    /// the way the counted loops do.
    /// </summary>
    internal static async Task WaitWithin(Func<bool> ready, string label)
    {
        var timer = Stopwatch.StartNew();
        while (!ready() && timer.ElapsedMilliseconds < 5000) await Task.Delay(25);
        if (!ready()) throw new TimeoutException(label);
    }

    internal static TextBox PlaceholderBox(Window window, string placeholder) =>
        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == placeholder);

    /// <summary>
    /// Any ItemsSource that implements IEnumerable&lt;MailAccount&gt; matches, including
    /// collections of a derived type, because the interface is covariant.
    /// </summary>
    internal static ComboBox AccountPicker(Window window) =>
        window.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => c.ItemsSource is IEnumerable<MailAccount>);
    /// <summary>
    /// The args are returned so the caller can check Handled after the handlers have run.
    /// </summary>
    internal static KeyEventArgs PressDelete(Control target, KeyModifiers modifiers = KeyModifiers.None)
    {
        var e = new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = Key.Delete,
            KeyModifiers = modifiers,
        };
        target.RaiseEvent(e);
        return e;
    }

    private async Task RefreshPaperOrders(MembershipClient account, string subject)
    {
        try
        {
            // The time is stamped before the request, so a successful run records when the check
            // began.
            lastPaperOrderCheck = DateTimeOffset.UtcNow;
            var orders = await new CorporateClient(account).Orders(lifetime.Token);
            // The owner may change, or shutdown may begin, while the request is awaited; the
            // orders are applied only if this subject still owns the paper and the window is not
            // quiescing.
            if (subject == PaperOwner && !quiescing)
                await ApplyPurchasedPaperOrders(orders, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Backdates the last check to 5 h 55 min ago, so it counts as five minutes short of
            // six hours old.
            lastPaperOrderCheck = DateTimeOffset.UtcNow - TimeSpan.FromHours(6) + TimeSpan.FromMinutes(5);
            DiagnosticLog.Event("stationery.orders-unavailable", exception: ex);
        }
    }

    internal static string WindowText(Window w) =>
        string.Join('\n', w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    internal static Button ButtonShowing(Window w, string name)
    {
        // Runs a layout pass so that button templates are applied and their inner TextBlocks exist
        // before the search.
        w.UpdateLayout();
        // && binds tighter than ||, so a button matches on exact string content or on any inner
        // TextBlock with that text. The first match in tree order wins.
        return w.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content is string text && text == name || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
    }
    internal static void ClickContent(Control root, string label) =>
        root.GetVisualDescendants().OfType<Button>()
            .Single(b => Equals(b.Content, label))
            .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static Button ButtonTitled(Control c, string title) =>
        c.GetVisualDescendants().OfType<Button>()
            .Single(b => Equals(b.Content, title));

    internal static void ClickTitled(Control c, string title) =>
        ButtonTitled(c, title).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static void ClickCreative(Window w, string name) => CreativeQa.Click(w, name);

    /// <summary>
    /// IsEffectivelyVisible also takes hidden ancestors into account, so text inside collapsed
    /// panels is left out.
    /// </summary>
    internal static string VisibleText(Window w) => string.Join('\n',
        w.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
    /// <summary>
    /// "Copy all text" is found by its reader-copy class and not by its content; every other name
    /// needs exact content.
    /// </summary>
    internal static Button ReaderButton(Control surface, string name) => name switch
    {
        "Copy all text" => surface.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("reader-copy")),
        _ => ButtonTitled(surface, name),
    };

    internal static Button FirstButtonWithText(Window w, string name)
    {
        w.UpdateLayout();
        return w.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content is string text && text == name);
    }
    /// <summary>
    /// Finds the "Supplier" cell and takes its nearest MailTableGrid, which must have at least two
    /// columns. Column 2 must be about three times as wide as column 1: 60 and 180 give 3.0 and
    /// pass, while 60 and 186 give 3.1, a gap of 0.1 that is not under 0.1, and fail. A "Dispatch
    /// update" block with LineHeight 27 must also exist.
    /// </summary>
    internal static bool HasDispatchTableLayout(NativeHtmlView? candidate)
    {
        if (candidate == null) return false;
        var table = candidate.GetVisualDescendants().OfType<SelectableTextBlock>()
            .FirstOrDefault(t => MailLayoutQa.Text(t) == "Supplier");
        if (table == null) return false;
        var grid = table.GetVisualAncestors().OfType<MailTableGrid>().First().ColumnDefinitions;
        if (grid[0].ActualWidth <= 0 || Math.Abs(grid[1].ActualWidth / grid[0].ActualWidth - 3) >= .1)
            return false;
        return candidate.GetVisualDescendants().OfType<SelectableTextBlock>()
            .Any(t => MailLayoutQa.Text(t) == "Dispatch update" && t.LineHeight == 27);
    }
    /// <summary>
    /// The caller passes the untranslated key; it is localized before the headers are compared.
    /// </summary>
    internal static MenuItem SubMenu(MenuItem parent, string label) =>
        parent.Items.OfType<MenuItem>().Single(m => Equals(m.Header, Localization.T(label)));

    /// <summary>
    /// Each item maps to its header, to "" for a null header, to "---" for a Separator and to "?"
    /// for anything else.
    /// </summary>
    internal static string[] MenuHeaders(MenuItem parent) =>
        parent.Items.Select(i => i is MenuItem m ? m.Header?.ToString() ?? "" : i is Separator ? "---" : "?").ToArray();

    internal static async Task WaitForCombinedInbox(Func<bool> ready)
    {
        for (var i = 0; i < 100; i++)
        {
            if (ready()) return;
            await Task.Delay(50);
        }
        throw new Exception("Combined inbox did not finish updating.");
    }

    /// <summary>
    /// The header is used as given; LocalizedMenuEntry translates it first.
    /// </summary>
    internal static MenuItem MenuEntry(string text, Action action)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) => action();
        return item;
    }

    internal static Button ButtonNamed(Window w, string name)
    {
        w.UpdateLayout();
        // A button can match on its automation name or on its content text. If one button matches
        // on each, Single throws.
        return w.GetVisualDescendants().OfType<Button>()
            .Single(b => AutomationProperties.GetName(b) == name
                || b.Content?.ToString() == name);
    }

    internal static void ClickNamed(Window w, string name) =>
        ButtonNamed(w, name).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    /// <summary>
    /// Splits on spaces only and takes the upper-cased first letters of the first two words: "ada
    /// lovelace byron" gives "AL", and a blank value gives "".
    /// </summary>
    internal static string Initials(string value) => string.Concat(
        value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    internal static void ClickAutomationId(Control root, string id) =>
        root.GetVisualDescendants().OfType<Button>()
            .Single(b => AutomationProperties.GetAutomationId(b) == id)
            .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Builds a message whose Disposition-Notification-To header asks for a read receipt to be sent
    /// to the reports address.
    /// </summary>
    internal static MimeMessage ReceiptRequestMessage(string id, string subject)
    {
        var message = new MimeMessage
        {
            MessageId = id + "@example.invalid", Subject = subject,
            Date = DateTimeOffset.UtcNow,
        };
        message.Body = new TextPart("plain") { Text = "A fictional message body, never included in a receipt." };
        message.From.Add(new MailboxAddress("Taylor", "taylor@example.invalid"));
        message.To.Add(MailboxAddress.Parse("owner@example.invalid"));
        message.Headers.Add("Disposition-Notification-To", "reports@example.invalid");
        return message;
    }

    internal static MenuItem LocalizedMenuEntry(string text, Action action)
    {
        var item = new MenuItem { Header = Localization.T(text) };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Same as AutomationControl, but a layout pass runs first so that templated controls are
    /// present.
    /// </summary>
    internal static T ControlNamed<T>(Window w, string name) where T : Control
    {
        w.UpdateLayout();
        return w.GetVisualDescendants().OfType<T>()
            .Single(c => AutomationProperties.GetName(c) == name);
    }

    internal static void ClickControlNamed(Window w, string name) =>
        ControlNamed<Button>(w, name).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static Border Card(Control content) => new()
    {
        Padding = new Thickness(16), Background = Ui.Pale, BorderBrush = Ui.Line,
        BorderThickness = new Thickness(1), CornerRadius = new(10), Child = content,
    };

    internal static T AutomationControl<T>(Window w, string name) where T : Control =>
        w.GetVisualDescendants().OfType<T>()
            .Single(c => AutomationProperties.GetName(c) == name);

    internal static void ClickAutomationControl(Window w, string name) =>
        AutomationControl<Button>(w, name).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static void ClickButtonText(Window w, string text) =>
        w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text))
            .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static string JoinedText(Window w) =>
        string.Join("\n", w.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));

    internal static bool FitsInWindow(Window window, Control control)
    {
        // TranslatePoint returns null when the control shares no visual root with the window, and
        // then the pattern fails. The +1 on the right and bottom edges allows for rounding: at
        // width 800, a control at X 600 that is 200.5 wide still fits.
        var p = control.TranslatePoint(default, window);
        return control.IsEffectivelyVisible && p is { X: >= 0, Y: >= 0 }
            && p.Value.X + control.Bounds.Width <= window.Bounds.Width + 1
            && p.Value.Y + control.Bounds.Height <= window.Bounds.Height + 1;
    }
}
