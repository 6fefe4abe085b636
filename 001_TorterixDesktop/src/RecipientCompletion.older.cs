/*
 * Attaches a suggestion popup to a recipient TextBox. Text, focus and caret changes call Schedule,
 * which increments request, cancels the running search and restarts a 140 ms debounce. Debounce
 * then runs store.RecipientSuggestions off the UI thread and drops addresses parsed from the rest
 * of the text. It fills the list only if its serial still equals request. Up, Down, Enter, Tab,
 * Escape and a left click act on the open popup, and Apply replaces the token with the chosen
 * address. Dispose unhooks every handler the constructor added and removes the popup from host.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Torterix.Core;

namespace Torterix.Desktop;

// Repeat of RecipientCompletion moved out of ReceivedMessageBody.cs (RecipientCompletion.cs is built instead). Kept out of the build.
/// <summary>
/// Shows address suggestions under a recipient box for the address at the caret, leaving out the
/// user's own addresses and any already entered.
/// </summary>
internal sealed class RecipientCompletion : IDisposable
{
    private readonly Avalonia.Controls.TextBox input;
    private readonly Avalonia.Controls.Grid host;
    private readonly Torterix.Core.MailStore store;
    /// <summary>
    /// Called again for each search, so the addresses passed to RecipientSuggestions are current at
    /// that moment.
    /// </summary>
    private readonly Func<string[]> own;
    private readonly Avalonia.Controls.Primitives.Popup popup;
    private readonly Avalonia.Controls.ListBox list = new() { MaxHeight = 280, MinWidth = 320 };
    /// <summary>
    /// Source for the search in flight; a new one is made for each search and cancelled when newer
    /// input arrives.
    /// </summary>
    private CancellationTokenSource? pending;
    private readonly Avalonia.Threading.DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(140) };
    private bool disposed;
    /// <summary>
    /// True while Apply writes the text, so the change events this causes do not start a search.
    /// </summary>
    private bool changing;
    // Every input change increments a local sequence. A search may happen off the UI thread, but
    // it can render only if it is still the newest request.
    private int request;

    public RecipientCompletion(Avalonia.Controls.TextBox input, Avalonia.Controls.Grid host, Torterix.Core.MailStore store, Func<string[]> own)
    {
        this.input = input; this.host = host; this.store = store; this.own = own;
        Avalonia.Automation.AutomationProperties.SetName(list,
            Localization.Format("{0} address suggestions", input.PlaceholderText ?? Localization.T("Recipient")));
        popup = new Avalonia.Controls.Primitives.Popup
        {
            PlacementTarget = input,
            Placement = Avalonia.Controls.PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = new Avalonia.Controls.Border
            {
                Background = Avalonia.Media.Brushes.White,
                BorderBrush = Ui.Line,
                BorderThickness = new(1),
                CornerRadius = new(8),
                Padding = new(4),
                Child = list
            }
        };
        // The popup is added to host here and removed again in Dispose.
        host.Children.Add(popup);
        debounce.Tick += Debounce;
        input.TextChanged += Changed;
        input.GotFocus += Focused;
        input.PropertyChanged += PropertyChanged;
        // Tunnel routing delivers these keys before the TextBox's own handling, so Up, Down and
        // Enter can be taken for the list.
        input.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        list.PointerReleased += Picked;
    }

    private void Changed(object? s, Avalonia.Controls.TextChangedEventArgs e) => Schedule();
    private void Focused(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Schedule();
    private void PropertyChanged(object? s, Avalonia.AvaloniaPropertyChangedEventArgs e) { if (e.Property == Avalonia.Controls.TextBox.CaretIndexProperty) Schedule(); }
    private void Schedule()
    {
        if (disposed || changing) return;
        // Every call makes earlier searches stale, even when no new one starts.
        request++;
        pending?.Cancel();
        debounce.Stop();
        var token = Torterix.Core.RecipientToken.At(input.Text ?? "", input.CaretIndex);
        // An unfocused box or an empty query closes the popup at once without searching; a
        // one-character query already starts the debounce.
        if (!input.IsFocused || token.Query.Length < 1) { popup.IsOpen = false; return; }
        debounce.Start();
    }

    private async void Debounce(object? s, EventArgs e)
    {
        debounce.Stop();
        if (disposed || !input.IsFocused) return;
        // The serial, text and caret are captured now, and the result is kept only if request is
        // unchanged when the search returns.
        int serial = request;
        string text = input.Text ?? "";
        var token = Torterix.Core.RecipientToken.At(text, input.CaretIndex);
        var addresses = own();
        // The previous source is disposed here; Schedule cancelled it before starting the
        // debounce.
        pending?.Dispose();
        pending = new CancellationTokenSource();
        var cancel = pending.Token;
        try
        {
            var values = await Task.Run(() => store.RecipientSuggestions(token.Query, addresses, cancellationToken: cancel), cancel);
            // The token's span is cut out of the text and the rest is parsed as an address list;
            // addresses found there are left out case-insensitively, and if parsing fails nothing
            // is filtered.
            if (MimeKit.InternetAddressList.TryParse(text[..token.Start] + text[token.End..], out var chosen))
            {
                var existing = chosen.Mailboxes.Select(p => p.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
                values = values.Where(p => !existing.Contains(p.Email)).ToList();
            }
            // Checked after the await, because the component may have been disposed, lost focus or
            // been superseded meanwhile.
            if (disposed || cancel.IsCancellationRequested || serial != request || !input.IsFocused) return;
            list.Items.Clear();
            foreach (var value in values)
            {
                // An entry with a blank name shows its email as the title.
                var title = Ui.Text(string.IsNullOrWhiteSpace(value.Name) ? value.Email : value.Name, 13, null);
                title.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                var item = new Avalonia.Controls.ListBoxItem { Tag = value, Content = new Avalonia.Controls.StackPanel { Spacing = 2, Children =
                {
                    title,
                    Ui.Text(value.Email, 11, Ui.Muted)
                }}, Padding = new(10, 7) };
                Avalonia.Automation.AutomationProperties.SetName(item, (value.Name + " " + value.Email).Trim());
                list.Items.Add(item);
            }
            list.SelectedIndex = values.Count == 0 ? -1 : 0;
            // The popup width follows the box, clamped to between 320 and 620; a 200-wide box
            // gives 320.
            popup.Width = Math.Clamp(input.Bounds.Width, 320, 620);
            popup.IsOpen = values.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Other failures close the popup only if no newer request exists, and they are logged
            // either way.
            if (!disposed && serial == request) popup.IsOpen = false;
            DiagnosticLog.Event("recipient.suggestions-unavailable", exception: exception);
        }
    }
    private void Apply()
    {
        // Only a ListBoxItem tagged with a RecipientSuggestion can be applied.
        if (list.SelectedItem is not Avalonia.Controls.ListBoxItem { Tag: Torterix.Core.RecipientSuggestion selected }) return;
        // Completing the token invalidates any pending search so stale suggestions cannot reopen the popup.
        changing = true;
        try
        {
            // The token is read again from the current text and caret, then replaced with the
            // address; the caret moves to the position returned with the new text.
            var completed = Torterix.Core.RecipientToken.At(input.Text ?? "", input.CaretIndex).Replace(input.Text ?? "", selected.Address);
            popup.IsOpen = false;
            input.Text = completed.Text;
            input.Focus();
            input.CaretIndex = completed.Caret;
            // The selection is collapsed onto the caret so no text stays selected.
            input.SelectionStart = input.SelectionEnd = completed.Caret;
        }
        finally { changing = false; }
        request++;
        pending?.Cancel();
    }
    private void Picked(object? s, Avalonia.Input.PointerReleasedEventArgs e) { if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left) Apply(); }
    private void KeyDown(object? s, Avalonia.Input.KeyEventArgs e)
    {
        // Keys pass through untouched while the popup is closed or any modifier is held.
        if (!popup.IsOpen || e.KeyModifiers != Avalonia.Input.KeyModifiers.None) return;
        // Down stops at the last item and Up at the first, so Up from index 0 stays at 0. Enter
        // and Tab both apply, but only Enter is marked handled, so Tab keeps its normal handling.
        if (e.Key == Avalonia.Input.Key.Down) { list.SelectedIndex = Math.Min(list.ItemCount - 1, list.SelectedIndex + 1); e.Handled = true; }
        else if (e.Key == Avalonia.Input.Key.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; }
        else if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Tab) { Apply(); e.Handled = e.Key == Avalonia.Input.Key.Enter; }
        else if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Escape makes any pending search stale and closes the popup.
            request++;
            pending?.Cancel();
            debounce.Stop();
            popup.IsOpen = false;
            e.Handled = true;
        }
    }
    public void Dispose()
    {
        if (disposed) return;
        // Later calls return at once.
        disposed = true;
        request++;
        debounce.Stop();
        pending?.Cancel();
        pending?.Dispose();
        popup.IsOpen = false;
        host.Children.Remove(popup);
        input.TextChanged -= Changed;
        input.GotFocus -= Focused;
        input.PropertyChanged -= PropertyChanged;
        input.RemoveHandler(Avalonia.Input.InputElement.KeyDownEvent, KeyDown);
        list.PointerReleased -= Picked;
    }
}
