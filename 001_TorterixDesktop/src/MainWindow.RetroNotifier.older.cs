/*
 * Opens a borderless, transparent notifier window that pairs an animated character stage with a
 * speech bubble and a context menu. The window and its delivery object are kept in the shared
 * notifier and retroDelivery fields, so the buttons and menu items act on whichever notifier is
 * current. A 16 ms timer redraws the frame for the elapsed time, or for a fixed test time, and
 * stops when the window closes. Presses other than right-clicks go to the delivery object first,
 * then into a click that can switch the more-mail flag and play a tap. The window is shown before
 * it is positioned, and the stopwatch starts only after that.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

// The older body of ShowRetroNotifier from its window on: it answers presses through a
// RetroDelivery API (Response, Click, Respond, RetroInput) and menu actions (OpenLatestDelivery,
// ToggleNotifierSound) that exist nowhere. MainWindow.RetroNotifier.cs drives the delivery through its
// compiled state class NotifierWindowState (MainWindow.NotifierAndCleanupStates.cs / MainWindow.ReadReceiptActions.cs).
public sealed partial class MainWindow : Window
{
    void ShowRetroNotifierOlder(Character character, int count, bool preview, IReadOnlyList<MailRow> rows, RetroNotifier item, bool moreMail,
        double width, double height, double artX, double artY, double artWidth, double artHeight, double scale, Avalonia.Platform.Screen? display, Func<string, Action, MenuItem> Menu)
    {
        // Transparent and undecorated, the window is not activated when shown and stays off the
        // taskbar; staying on top follows the setting.
        var window = new Window
        {
            Title = character.Name + " — IncrediMail Retro Notifiers",
            Width = width,
            Height = height,
            CanResize = false,
            WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Topmost = settings.NotifierAlwaysOnTop,
            ShowInTaskbar = false,
            ShowActivated = false,
            Icon = Icon
        };
        // Dismiss and the menu items close through this field, so they act on the notifier current
        // at press time.
        notifier = window;
        // The stage has the art size and sits at artX, artY on a canvas that spans the whole
        // window.
        var stage = new RetroNotifierStage(item) { Width = artWidth, Height = artHeight };
        var delivery = new RetroDelivery(window, character, stage);
        retroDelivery = delivery;
        var canvas = new Canvas { Width = width, Height = height };
        canvas.Children.Add(stage);
        Canvas.SetLeft(stage, artX);
        Canvas.SetTop(stage, artY);

        var watch = new Stopwatch();
        // A count of 1 uses the singular line; otherwise the count is formatted with N0, for
        // example 1200 becomes "1,200 new emails!" in an English culture.
        var heading = Ui.Text(
            count == 1
                ? Localization.T("You've got new mail!")
                : Localization.F($"{count:N0} new emails!"),
            20);
        heading.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        var details = Ui.Text(DeliveryDetails(rows, preview), 12, Ui.Muted);
        details.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var open = Ui.Button(Localization.T("Open mail"), () => OpenLatestDelivery(), true);
        AutomationProperties.SetAutomationId(open, "RetroOpenMail");
        var dismiss = Ui.Button(Localization.T("Dismiss"), () => notifier?.Close());
        AutomationProperties.SetAutomationId(dismiss, "RetroDismiss");
        var name = Ui.Text(character.Name.ToUpperInvariant(), 10, Ui.Coral);
        name.LetterSpacing = 1;
        var bubble = new Border
        {
            Width = Math.Min(300, Math.Max(130, artX - 20)),
            Padding = new Avalonia.Thickness(17),
            CornerRadius = new Avalonia.CornerRadius(12),
            Background = Avalonia.Media.Brush.Parse("#FFFCF6"),
            BorderBrush = Avalonia.Media.Brush.Parse("#E5CFB2"),
            BorderThickness = new Avalonia.Thickness(1),
            Child = Ui.Column(name, heading, details,
                new WrapPanel { Children = { open, dismiss } },
                Ui.Text("IncrediMail Retro Notifiers", 10, Ui.Muted))
        };
        canvas.Children.Add(bubble);
        Canvas.SetLeft(bubble, 10);
        // The bubble sits 45 below the art's top, but never higher than 8.
        Canvas.SetTop(bubble, Math.Max(8, artY + 45));
        window.Content = canvas;

        window.ContextMenu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Menu("Open mail", () => OpenLatestDelivery()),
                Menu("Dismiss notifier", () => notifier?.Close()),
                new Separator(),
                Menu("Replay this performance", () => notifier?.Close()),
                Menu("Notifier sounds on/off", () => ToggleNotifierSound()),
                Menu("Always on top", () => ToggleAlwaysOnTop()),
                Menu("Choose notifier…", () => ChooseNotifier())
            }
        };

        // Reduced motion applies when animations are off in settings or in the system, and every
        // timeline lookup receives it.
        var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        // 16 ms gives roughly 60 frames a second.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        void Tick(object? _, EventArgs __) => Refresh();
        void Refresh()
        {
            // When notifierQaMilliseconds is set, it replaces the stopwatch, so every frame is
            // drawn at that fixed time.
            var elapsed = notifierQaMilliseconds ?? watch.Elapsed.TotalMilliseconds;
            delivery.Frame = RetroTimeline.At(
                item,
                elapsed,
                moreMail,
                false,
                0,
                reduced);
        }
        void Select(object? _, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Right presses are left unhandled, so the context menu still opens.
            if (!e.GetCurrentPoint(stage).Properties.IsRightButtonPressed)
            {
                var t = TimeSpan.FromMilliseconds(notifierQaMilliseconds ?? watch.Elapsed.TotalMilliseconds);
                // Touch and pen are named; any other pointer type is reported as mouse.
                var channel = e.Pointer.Type == PointerType.Touch
                    ? "touch"
                    : e.Pointer.Type == PointerType.Pen
                        ? "pen"
                        : "mouse";
                // If the delivery handles the press itself, redraw and stop there.
                if (delivery.Response(t, RetroInput.Press, null, channel))
                {
                    Refresh();
                    e.Handled = true;
                    return;
                }
                var (playOriginal, playInteraction) = delivery.Click(t);
                // Overwrites the captured moreMail, so later Refresh calls draw the timeline with
                // the new flag.
                moreMail = playOriginal;
                // The release is sent only if the press was accepted, because && stops at the
                // first false.
                if (playInteraction &&
                    delivery.Respond("tap", t, 0, 0, channel, "press") &&
                    delivery.Respond("tap", t, 0, 0, channel, "release"))
                {
                    Refresh();
                    e.Handled = true;
                    return;
                }
                // Even when nothing responded, the frame is redrawn and the press is marked
                // handled.
                Refresh();
                e.Handled = true;
            }
        }
        void StopTimer(object? _, EventArgs __) => timer.Stop();
        timer.Tick += Tick;
        stage.PointerPressed += Select;
        // Stopping on close keeps Tick from redrawing a closed window.
        window.Closed += StopTimer;
        // The stage is given the frame at time zero before the window appears.
        stage.Show(RetroTimeline.At(item, 0, moreMail, false, 0, reduced));
        window.Show();
        if (display != null)
            window.Position = new PixelPoint(display.WorkingArea.Right - (int)(width * scale), display.WorkingArea.Bottom - (int)(height * scale));
        // The clock starts after showing and placing, so elapsed time counts from when the window
        // is visible.
        watch.Start();
        Refresh();
        timer.Start();
    }
}
