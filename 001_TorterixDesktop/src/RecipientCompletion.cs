/*
 * Shows address suggestions in a popup under a recipient TextBox and inserts the picked one at the
 * caret. Text, focus and caret changes restart a 140 ms debounce; when it fires, the store is
 * queried on a worker thread, addresses already in the field are dropped and the list is filled. A
 * request counter and a cancellation source discard results overtaken by newer input. The changing
 * flag keeps Apply's own edits from starting a query.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using MimeKit;
namespace Torterix.Desktop;
sealed class RecipientCompletion : IDisposable
{
    readonly TextBox input;
    readonly Grid host;
    readonly MailStore store;
    readonly Func<string[]> own;
    readonly Popup popup;
    readonly ListBox list = new() { MaxHeight = 280, MinWidth = 320 };
    readonly Avalonia.Threading.DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(140) };
    /// <summary>
    /// request is bumped on new input, a pick, Escape and Dispose; a query compares its captured
    /// value after awaiting to know whether it is still current.
    /// </summary>
    CancellationTokenSource? pending; bool disposed, changing; int request;
    public RecipientCompletion(TextBox input, Grid host, MailStore store, Func<string[]> own)
    {
        this.input = input; this.host = host; this.store = store; this.own = own;
        AutomationProperties.SetName(list, Localization.Format("{0} address suggestions", input.PlaceholderText ?? Localization.T("Recipient")));
        popup = new() { PlacementTarget = input, Placement = PlacementMode.Bottom, IsLightDismissEnabled = true, Child = new Border { Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new(1), CornerRadius = new(8), Padding = new(4), Child = list } };
        host.Children.Add(popup);
        // The tunnel phase lets Up, Down, Enter, Tab and Escape reach the popup before the TextBox
        // acts on them.
        debounce.Tick += Debounce; input.TextChanged += Changed; input.GotFocus += Focused; input.PropertyChanged += PropertyChanged; input.AddHandler(InputElement.KeyDownEvent, KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel); list.PointerReleased += Picked;
    }
    void Changed(object? s, TextChangedEventArgs e) => Schedule();
    void Focused(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Schedule();
    void PropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e) { if (e.Property == TextBox.CaretIndexProperty) Schedule(); }
    void Schedule()
    {
        if (disposed || changing) return;
        request++; pending?.Cancel(); debounce.Stop();
        var token = RecipientToken.At(input.Text ?? "", input.CaretIndex);
        if (!input.IsFocused || token.Query.Length < 1) { popup.IsOpen = false; return; }
        debounce.Start();
    }
    async void Debounce(object? s, EventArgs e)
    {
        // Serial, text and token are captured before the await, so later typing cannot change what
        // this query works from.
        debounce.Stop(); if (disposed || !input.IsFocused) return; var serial = request; var text = input.Text ?? ""; var token = RecipientToken.At(text, input.CaretIndex); var addresses = own();
        pending?.Dispose(); pending = new();
        var cancel = pending.Token;
        try
        {
            var rows = await Task.Run(() => store.RecipientSuggestions(token.Query, addresses, cancel), cancel);
            // The field is reparsed with the caret's token cut out; if that parses, addresses
            // already present are removed from the suggestions, ignoring case.
            if (InternetAddressList.TryParse(text[..token.Start] + text[token.End..], out var combined))
            {
                var existing = combined.Mailboxes.Select(p => p.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
                rows = rows.Where(p => !existing.Contains(p.Email)).ToList();
            }
            // Results are used only if no newer request replaced this one and the box still has
            // focus.
            if (disposed || cancel.IsCancellationRequested || serial != request || !input.IsFocused) return;
            list.Items.Clear();
            foreach (var row in rows)
            {
                var name = Ui.Text(string.IsNullOrWhiteSpace(row.Name) ? row.Email : row.Name, 13, null); name.FontWeight = FontWeight.SemiBold;
                var item = new ListBoxItem { Content = new StackPanel { Spacing = 2, Children = { name, Ui.Text(row.Email, 11, Ui.Muted) } }, Padding = new(10, 7), Tag = row };
                AutomationProperties.SetName(item, (row.Name + " " + row.Email).Trim());
                list.Items.Add(item);
            }
            list.SelectedIndex = rows.Count > 0 ? 0 : -1;
            // The popup width follows the input but stays between 320 and 620, e.g. a 200-wide box
            // gets a 320-wide popup.
            popup.Width = Math.Clamp(input.Bounds.Width, 320, 620);
            popup.IsOpen = rows.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!disposed && serial == request) popup.IsOpen = false; DiagnosticLog.Event("recipient.suggestions-unavailable", exception: ex); }
    }
    void Apply()
    {
        if (list.SelectedItem is not ListBoxItem item || item.Tag is not RecipientSuggestion suggestion) return;
        // While set, the text and caret events raised below return from Schedule without querying.
        changing = true;
        try
        {
            var token = RecipientToken.At(input.Text ?? "", input.CaretIndex);
            var next = token.Replace(input.Text ?? "", suggestion.Address);
            popup.IsOpen = false; input.Text = next.Text; input.Focus(); input.CaretIndex = next.Caret; input.SelectionStart = input.SelectionEnd = next.Caret;
        }
        finally { changing = false; }
        // Invalidates any query still running for the text before the replacement.
        request++; pending?.Cancel();
    }
    void Picked(object? sender, Avalonia.Input.PointerReleasedEventArgs e) { if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left) Apply(); }
    void KeyDown(object? s, Avalonia.Input.KeyEventArgs e)
    {
        // Keys with modifiers, and every key while the popup is closed, go on to the TextBox.
        if (!popup.IsOpen || e.KeyModifiers != Avalonia.Input.KeyModifiers.None) return;
        if (e.Key == Avalonia.Input.Key.Down) { list.SelectedIndex = Math.Min(list.ItemCount - 1, list.SelectedIndex + 1); e.Handled = true; }
        else if (e.Key == Avalonia.Input.Key.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; }
        else if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Tab) { Apply(); e.Handled = e.Key == Avalonia.Input.Key.Tab; }
        else if (e.Key == Avalonia.Input.Key.Escape) { request++; pending?.Cancel(); debounce.Stop(); popup.IsOpen = false; e.Handled = true; }
    }
    public void Dispose()
    {
        // Repeated calls return at once; bumping request and cancelling make any query in flight
        // discard its result.
        if (disposed) return; disposed = true; request++; debounce.Stop(); pending?.Cancel(); pending?.Dispose();
        popup.IsOpen = false; host.Children.Remove(popup);
        input.TextChanged -= Changed; input.GotFocus -= Focused; input.PropertyChanged -= PropertyChanged; input.RemoveHandler(InputElement.KeyDownEvent, KeyDown); list.PointerReleased -= Picked;
    }
}
