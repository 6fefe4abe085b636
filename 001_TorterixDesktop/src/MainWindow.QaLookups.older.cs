/*
 * Locates controls in a window's visual tree by content, placeholder, name or automation name,
 * raises synthetic click and key events on them, and polls a condition with fixed pauses until it
 * holds or an exception is thrown. Most lookups use Single, so finding no match or more than one
 * match throws. ButtonShowing and FirstButtonWithText take the first match instead. Several
 * lookups call UpdateLayout first so pending layout is applied before the tree is scanned. A few
 * members build small UI pieces from the Ui and Localization helpers, and the private ones read or
 * act on window state such as the selected mail row.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Net.Http;
using Torterix.Core;
using MimeKit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passes only when each of the four pixel sizes is matched by some Image whose Source is a
    /// Bitmap of exactly that size. Each size rescans the whole tree, and an image with a
    /// non-bitmap source counts for nothing.
    /// </summary>
    internal static bool LogosLoaded(Control root)
    {
        return new[] { new PixelSize(212, 35), new PixelSize(39, 43), new PixelSize(44, 43), new PixelSize(45, 45) }
            .All(size => root.GetVisualDescendants().OfType<Image>()
                .Any(i => i.Source is Bitmap b && b.PixelSize == size));
    }

    /// <summary>
    /// Single throws if no TextBox, or more than one, carries this exact placeholder, ellipsis
    /// character included, so the lookup also asserts uniqueness.
    /// </summary>
    internal static TextBox AddressBox(Window w) => w.GetVisualDescendants().OfType<TextBox>()
        .Single(t => t.PlaceholderText == "Write your message…");
    /// <summary>
    /// The event is raised directly on the box as a routed KeyDown, bypassing focus and the
    /// platform input pipeline; modifiers default to none.
    /// </summary>
    internal static void KeyDown(TextBox box, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    internal static async Task Until(Func<bool> test)
    {
        // Checks up to 100 times with 40 ms pauses, about 4 seconds in all. The test then runs
        // once more, so a condition that turns true during the last pause still passes.
        for (var i = 0; i < 100 && !test(); i++) await Task.Delay(40);
        if (!test()) throw new Exception("Compliance UI did not reach its expected state.");
    }

    internal static async Task ClickCaption(Control root, string text)
    {
        // Waits for the button to appear before clicking it. Equals compares Content with the
        // string, so a button whose content is a control wrapping the text won't match.
        await Until(() => root.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, text)));
        root.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    internal static Control OptionRow(string label, Control input, Control? extra = null)
    {
        // Three columns: a 63-pixel caption, the input stretching over the rest, and an optional
        // auto-width extra on the right.
        var g = new Grid { ColumnDefinitions = new("63,*,Auto"), Margin = new(20, 0) };
        var caption = Ui.Text(Localization.T(label), 11, Ui.Muted);
        caption.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(caption);
        // Text boxes and combo boxes lose their own border, leaving the row's line border as the
        // only frame; other control types are left as given.
        if (input is TextBox t) { t.BorderThickness = new(0); t.CornerRadius = new(0); t.MinHeight = 30; t.Padding = new(5, 6); }
        if (input is ComboBox c) { c.BorderThickness = new(0); c.Padding = new(5, 3); }
        Grid.SetColumn(input, 1); g.Children.Add(input);
        if (extra != null) { Grid.SetColumn(extra, 2); g.Children.Add(extra); }
        return Ui.LineBorder(g);
    }

    private static void Check(bool value, string label, ref PolishReport result)
    {
        // Throws with the label as its message on the first failed check, so later checks never
        // run and the report lists only labels that passed.
        if (!value) throw new Exception(label);
        result.checks.Add(label);
    }
    internal static async Task WaitForCorporateUi(Func<bool> ready)
    {
        // Up to 200 polls 30 ms apart, about 6 seconds. Unlike Until, there is no final check
        // after the last pause.
        for (var i = 0; i < 200; i++) { if (ready()) return; await Task.Delay(30); }
        throw new Exception("Corporate UI did not become ready.");
    }
    /// <summary>
    /// Includes TextBlocks that are hidden; blocks with null Text join as empty lines.
    /// </summary>
    internal static string AllText(Window w) => string.Join('\n', w.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
    /// <summary>
    /// The as-string cast means only buttons whose Content is the string itself can match.
    /// </summary>
    internal static Button ButtonWithText(Window w, string name) => w.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == name);
    internal static async Task WaitForStationeryUi(Func<bool> ready)
    {
        // 120 polls 50 ms apart, roughly 6 seconds.
        for (var i = 0; i < 120; i++) { if (ready()) return; await Task.Delay(50); }
        throw new Exception("Custom stationery UI did not finish updating.");
    }
    internal static TextBox NamedTextBox(Window w, string name) => w.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == name);
    internal static TextBox ComposeBox(Window w) => w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");
    internal static Button ButtonWithLabel(Window w, string label) => w.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label));
    internal static void ClickLabel(Window w, string label) => ButtonWithLabel(w, label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// These predicates read window fields and have the Func&lt;bool&gt; shape the polling helpers
    /// take as ready conditions.
    /// </summary>
    private bool AfterDarkDialogOpen() => afterDarkDialog != null;
    private bool PackPreviewVisible() => packPreviewWindow?.IsVisible == true;
    private bool NotifierGone() => notifier == null;
    /// <summary>
    /// Ignores the name scope and builds the row from the folder alone.
    /// </summary>
    private Control FolderTemplate(MailFolder f, INameScope scope) => FolderRow(f);
    internal static Button FindButton(Control root, string text) => root.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text));
    internal static void ClickButton(Control root, string text) => FindButton(root, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Returns the event args so the caller can inspect Handled after routing.
    /// </summary>
    internal static KeyEventArgs PressDelete(Control target, KeyModifiers modifiers = KeyModifiers.None)
    {
        var e = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete, KeyModifiers = modifiers };
        target.RaiseEvent(e);
        return e;
    }

    internal static string WindowText(Window w) => string.Join('\n', w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    internal static Button ButtonShowing(Window w, string name)
    {
        w.UpdateLayout();
        // The first button wins if its content is the name or if any TextBlock inside it shows
        // that text, so buttons with composite content are found too; throws if none matches.
        return w.GetVisualDescendants().OfType<Button>().First(b =>
            b.Content as string == name || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
    }

    internal static void ClickContent(Control root, string label) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static void ClickCreative(Window w, string name) => CreativeQa.Click(w, name);

    /// <summary>
    /// IsEffectivelyVisible also excludes blocks whose ancestors are hidden.
    /// </summary>
    internal static string VisibleText(Window w) => string.Join('\n', w.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
    internal static Button FirstButtonWithText(Window w, string name)
    {
        w.UpdateLayout(); return w.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == name);
    }
    internal static async Task WaitForCombinedInbox(Func<bool> ready)
    {
        // 100 polls 50 ms apart.
        for (var i = 0; i < 100; i++) { if (ready()) return; await Task.Delay(50); }
        throw new Exception("Combined inbox did not finish updating.");
    }
    internal static MenuItem MenuEntry(string text, Action action)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) => action();
        return item;
    }

    internal static Button ButtonNamed(Window w, string name)
    {
        w.UpdateLayout();
        // Matches either the automation name or Content's ToString, so non-string content is
        // compared through its text form. Single throws if two buttons match, for example one by
        // name and another by content.
        return w.GetVisualDescendants().OfType<Button>()
            .Single(b => b.GetValue(AutomationProperties.NameProperty) == name || b.Content?.ToString() == name);
    }
    internal static void ClickNamed(Window w, string name) => ButtonNamed(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Takes the first letters of at most the first two space-separated words, uppercased
    /// invariantly. For example, "ada  lovelace byron" gives "AL". Empty or all-space input gives
    /// an empty string.
    /// </summary>
    internal static string Initials(string value) => new(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
        .Select(p => char.ToUpperInvariant(p[0])).ToArray());

    internal static Button ButtonTitled(Control c, string title) => c.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, title));
    internal static void ClickTitled(Control c, string title) => ButtonTitled(c, title).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static T ControlNamed<T>(Window w, string name) where T : Control
    {
        w.UpdateLayout(); return w.GetVisualDescendants().OfType<T>().Single(c => c.GetValue(AutomationProperties.NameProperty) == name);
    }
    internal static void ClickControlNamed(Window w, string name) => ControlNamed<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static Border Card(Control content) => new()
    {
        Padding = new(16),
        Background = Ui.Pale,
        BorderBrush = Ui.Line,
        BorderThickness = new(1),
        CornerRadius = new(10),
        Child = content
    };
    private static void Check(bool value, string label, ref QaReport result)
    {
        // Same contract as the PolishReport overload.
        if (!value) throw new Exception(label);
        result.checks.Add(label);
    }
    internal static async Task WaitUntil(Func<bool> ready)
    {
        // 120 polls 40 ms apart, about 5 seconds.
        for (var i = 0; i < 120; i++) { if (ready()) return; await Task.Delay(40); }
        throw new Exception("Mailbox UI did not finish updating.");
    }

    /// <summary>
    /// Identifies the account picker by the type of its ItemsSource rather than by name; a null
    /// ItemsSource fails the pattern.
    /// </summary>
    internal static ComboBox FindAccountPicker(Window w) => w.GetVisualDescendants().OfType<ComboBox>()
        .Single(c => c.ItemsSource is System.Collections.Generic.IEnumerable<MailAccount>);
    internal static TextBox FindMessageBox(Window w) => w.GetVisualDescendants().OfType<TextBox>()
        .Single(t => t.PlaceholderText == "Write your message…");
    internal static string VisibleTextAfterLayout(Window window)
    {
        window.UpdateLayout();
        return string.Join('\n', window.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
    }
    internal static T FindByAutomationName<T>(Window window, string name) where T : Control
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>()
            .Single(x => x.GetValue(AutomationProperties.NameProperty) == name);
    }
    internal static void ClickByAutomationName(Window window, string name) =>
        FindByAutomationName<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// The given objects become the menu's ItemsSource as they stand, so MenuItems and other
    /// objects can be mixed.
    /// </summary>
    internal static MenuItem Menu(string name, params object[] items) => new() { Header = name, ItemsSource = items };
    /// <summary>
    /// Marks the selected row read unless it already is, in which case it marks it unread. With no
    /// selection, or a non-MailRow item, the argument is true.
    /// </summary>
    private void ToggleReadSelected() => ReadSelected((table.SelectedItem as MailRow)?.Read != true);
    private void ToggleReadSelectedAgain() => ReadSelected((table.SelectedItem as MailRow)?.Read != true);
    internal static void AddIconButton(StackPanel panel, string icon, string label, Action action)
    {
        // The button gets empty text and then an icon as content. The localized label therefore
        // reaches users only through the tooltip and the automation name, which
        // ClickByAutomationName can match.
        var b = Ui.Flat("", action); b.Content = Ui.Icon(icon, 14, Ui.Muted);
        b.Padding = new(9, 4); ToolTip.SetTip(b, Localization.T(label));
        AutomationProperties.SetName(b, Localization.T(label)); panel.Children.Add(b);
    }
    private void ToggleReadSelectedOnceMore() => ReadSelected((table.SelectedItem as MailRow)?.Read != true);
    private sealed partial record AccountListener(CancellationTokenSource Stop, Task Work);
}
