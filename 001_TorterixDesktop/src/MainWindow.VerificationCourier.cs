/*
 * Shows detected verification codes one at a time in a borderless courier window in the
 * bottom-right corner of the screen, and builds the settings dialog for the feature.
 * QueueVerificationCode filters and de-duplicates incoming codes into waitingCodes, and
 * ShowNextVerificationCode pops them into ShowVerificationCourier. While codeCourierWindow is set,
 * ordinary mail arrivals are only counted and buffered. They are released as one notifier once no
 * code remains to show. ClearVerificationCodes and StopVerificationCourier reset the shared queue,
 * buffers and window.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Torterix.Core;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Re-evaluated on every read, so a code that was allowed when queued is checked again before
    /// it is shown; all five conditions must hold.
    /// </summary>
    private bool CodeNoticesAllowed => settings.VerificationCodeCourier
        && !quiescing && !lifetime.IsCancellationRequested
        && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now))
        && privateCodeDesktop();

    private void QueueVerificationCode(VerificationCodeNotice code)
    {
        // Codes are rejected outright when notices are not allowed or the code has already
        // expired, so nothing is recorded for them.
        if (!CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow) return;
        courierArrivalMessages.Add(code.MessageId);
        // Drops expired entries and any older code from the same account and sender, so only the
        // newest code per account and sender can wait.
        waitingCodes.RemoveAll(x => x.ExpiresAt <= DateTimeOffset.UtcNow || (x.AccountId == code.AccountId && x.Sender == code.Sender));
        // A newer code for the account and sender currently on screen goes to the head of the
        // queue and the visible window is closed, instead of being appended behind other codes.
        if (visibleCode?.AccountId == code.AccountId && visibleCode.Sender == code.Sender)
        {
            waitingCodes.Insert(0, code);
            codeCourierWindow?.Close();
            return;
        }
        // Caps the queue at three by discarding the oldest entry: with [A, B, C] waiting, a new D
        // leaves [B, C, D].
        if (waitingCodes.Count >= 3) waitingCodes.RemoveAt(0);
        waitingCodes.Add(code);
        ShowNextVerificationCode();
    }

    private void ShowNextVerificationCode()
    {
        // Only one courier window exists at a time; while one is open, queued codes stay in
        // waitingCodes.
        if (codeCourierWindow is not null) return;
        // Pops from the head and silently discards codes that expired, or became disallowed, while
        // waiting; the first still-valid code is shown and the method stops there.
        while (waitingCodes.Count > 0)
        {
            var code = waitingCodes[0];
            waitingCodes.RemoveAt(0);
            if (CodeNoticesAllowed && code.ExpiresAt > DateTimeOffset.UtcNow)
            {
                ShowVerificationCourier(code);
                return;
            }
        }
        // Reached only when no code was shown: buffered mail counts and rows are taken and reset
        // before ShowNotifier runs, so they cannot be shown twice.
        var waiting = ordinaryMailWaiting;
        ordinaryMailWaiting = 0;
        var arrivalRows = ordinaryArrivalRows.ToList();
        ordinaryArrivalRows.Clear();
        if (waiting > 0 && settings.Notifier && !quiescing && !lifetime.IsCancellationRequested) ShowNotifier(waiting, false, arrivalRows);
    }

    private void ShowArrivalNotifier(int count, IReadOnlyList<MailRow>? rows = null)
    {
        if (count <= 0 || !settings.Notifier) return;
        // While a code is on screen, ordinary arrivals are buffered rather than shown. The count
        // is capped at 9999 and rows at 100 in total; with 95 rows buffered and 10 arriving, only
        // the first 5 are kept.
        if (codeCourierWindow is not null)
        {
            ordinaryMailWaiting = Math.Min(9999, ordinaryMailWaiting + count);
            if (rows is not null) ordinaryArrivalRows.AddRange(rows.Take(Math.Max(0, 100 - ordinaryArrivalRows.Count)));
            return;
        }
        ShowNotifier(count, false, rows);
    }

    private void ClearVerificationCodes()
    {
        // Clears everything pending, including buffered ordinary mail, which is discarded rather
        // than shown, and closes any visible courier.
        codeEpoch++;
        ordinaryMailWaiting = 0;
        ordinaryArrivalRows.Clear();
        waitingCodes.Clear();
        codeArrivals.Clear();
        codeCourierWindow?.Close();
    }

    private async Task StopVerificationCourier()
    {
        // Cancels before clearing and awaiting, so the worker sees cancellation while the queue is
        // emptied. Only OperationCanceledException is swallowed; any other exception leaves this
        // method before the token source is disposed.
        codeCancellation?.Cancel();
        ClearVerificationCodes();
        try { await codeWorker; }
        catch (OperationCanceledException) { }
        codeCancellation?.Dispose();
        codeCancellation = null;
    }

    /// <summary>
    /// Passes the playable notifier with Id "butler-bob", or null when none matches, to the
    /// artwork.
    /// </summary>
    private VerificationCourierArtwork CodeCourierArtwork(double width, double signWidth, bool reduced)
        => new(retroCollection.Notifiers.FirstOrDefault(n => n.Id == "butler-bob" && n.Playable), width, signWidth, reduced);

    internal void ShowVerificationCourier(VerificationCodeNotice code, bool preview = false)
    {
        // A preview skips the permission and expiry checks and leaves the ordinary notifier open.
        // A real code closes it.
        if (!preview && (!CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)) return;
        if (!preview) notifier?.Close();
        afterDarkNotice?.Close();
        // Showing a code directly replaces any visible courier and empties the waiting queue, so
        // codes queued behind it are discarded.
        if (codeCourierWindow is not null)
        {
            waitingCodes.Clear();
            codeCourierWindow.Close();
        }
        var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var scale = screen?.Scaling ?? 1;
        // Width is in device-independent units, clamped to 360–1100. A 1920-pixel working area at
        // scaling 1.5 gives 1280, clamped to 1100; with no screen, 1100 is used.
        var width = Math.Clamp((screen?.WorkingArea.Width ?? 1100) / scale, 360, 1100);
        var narrow = width < 540;
        // Narrow windows shrink the sign to leave 116 units beside it, never below 230. For
        // example, width 400 gives 284 and width 360 gives 244; wider windows use a fixed 334.
        var signWidth = narrow ? Math.Max(230, width - 116) : 334;
        var window = new Window
        {
            Title = preview ? Localization.T("Verification courier — preview") : Localization.T("Verification courier — TORTERIX"),
            Width = width, Height = 320,
            CanResize = false, ShowInTaskbar = false, ShowActivated = false,
            Topmost = settings.NotifierAlwaysOnTop,
            WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Icon = Icon
        };
        // Set before anything else is built, so ShowArrivalNotifier starts buffering at once and a
        // second call replaces this window.
        codeCourierWindow = window;
        visibleCode = code;
        var root = new Canvas { ClipToBounds = true };
        var stage = CodeCourierArtwork(width, signWidth, reduced);
        root.Children.Add(stage);
        var ink = Brush.Parse("#284F48");
        var muted = Brush.Parse("#6D8072");
        var teal = Brush.Parse("#236B61");
        var line = Brush.Parse("#D8DFCB");
        var heading = Ui.Text(preview ? Localization.T("PRACTICE DELIVERY") : Localization.T("YOUR SIGN-IN CODE"), 10, teal);
        heading.LetterSpacing = 1.4; heading.FontWeight = FontWeight.Bold;
        // Codes longer than eight characters get size 30 and spacing 1 instead of 38 and 3, so
        // they fit the sign.
        var digits = Ui.Text(code.Code, code.Code.Length > 8 ? 30 : 38, ink);
        digits.FontFamily = new FontFamily("Consolas"); digits.FontWeight = FontWeight.Bold;
        digits.LetterSpacing = code.Code.Length > 8 ? 1 : 3;
        AutomationProperties.SetName(digits, preview ? Localization.T("Example verification code") : Localization.T("Detected verification code"));
        var sender = Ui.Text(preview ? Localization.T("A demo code. No email scanned.") : code.Sender, 11, muted);
        sender.MaxWidth = signWidth - 40;
        var mailbox = Ui.Text(preview ? Localization.T("NOT A REAL SIGN-IN") : MailboxLabel(code.AccountId), 10, muted);
        mailbox.MaxWidth = signWidth - 40;
        // The overlay's state and handlers live in CopyCodeScope.
        var scope = new CopyCodeScope { Host = this, code = code, preview = preview, window = window, stage = stage, signWidth = signWidth,
            InkBrush = ink, teal = teal, line = line, digits = digits, sender = sender, mailbox = mailbox };
        scope.copy = scope.CreateButton(Localization.T("Copy code"), scope.CopyCode, true);
        var dismiss = scope.CreateButton(Localization.T("Dismiss"), window.Close);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { scope.copy, dismiss } };
        var content = new StackPanel { Spacing = 5, Children = { heading, digits, sender, mailbox, actions } };
        var sign = scope.sign = new Border
        {
            Width = signWidth,
            Padding = new Thickness(19, 13, 19, 14), CornerRadius = new CornerRadius(14),
            Background = Brush.Parse("#FFFDF1"), BorderBrush = Brush.Parse("#C2CCA8"), BorderThickness = new Thickness(2),
            BoxShadow = BoxShadows.Parse("0 6 18 0 #260E423B"),
            Child = content
        };
        root.Children.Add(sign);
        window.Content = root;
        scope.clock = Stopwatch.StartNew();
        // Frames tick every 25 ms normally, or every 200 ms under reduced motion. The lifetime
        // registration lets shutdown close the window through CloseLater.
        scope.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(reduced ? 200 : 25) };
        scope.timer.Tick += scope.OnFrame;
        scope.cancelled = lifetime.Token.Register(scope.CloseLater);
        window.Closed += scope.OnClosed;
        // Position is set after Show, converting units to pixels with the screen scaling. At width
        // 1100 and scale 1.5, the window starts 1650 px left of the working area's right edge and
        // 480 px above its bottom.
        window.Show();
        if (screen is not null)
            window.Position = new PixelPoint(screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(320 * scale));
        // Places the sign for time zero so it is positioned before the first timer tick.
        scope.PositionSign(0);
        scope.timer.Start();
    }

    internal async Task VerificationCourierDialog()
    {
        // Keeps a single settings dialog: a second call only brings the open one forward. The
        // Closed handler clears the field so a later call builds a new dialog.
        if (codeCourierSettings is not null)
        {
            codeCourierSettings.Activate();
            return;
        }
        var dialog = Dialog(Localization.T("Verification code courier"), 780, 630, true);
        codeCourierSettings = dialog;
        dialog.Closed += (_, _) => codeCourierSettings = null;
        var ink = Brush.Parse("#284F48");
        var teal = Brush.Parse("#236B61");
        var enabled = new CheckBox { Content = Localization.T("Let the courier bring my verification codes"), IsChecked = settings.VerificationCodeCourier };
        AutomationProperties.SetName(enabled, Localization.T("Enable verification code courier"));
        // The sample artwork is always built in reduced mode. Its layout at 1800 supplies the
        // point where the example card sits, and the artwork is disposed when the dialog closes.
        var sample = CodeCourierArtwork(640, 290, true);
        var layout = sample.At(1800, HasSubscriptionFeatures);
        dialog.Closed += (_, _) => sample.Dispose();
        var card = new Border
        {
            Width = 290, Height = 164,
            Background = Brush.Parse("#FFFDF1"), BorderBrush = Brush.Parse("#C2CCA8"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(17, 20),
            Child = new StackPanel { Spacing = 9, Children =
            {
                new TextBlock { Text = Localization.T("SPECIAL DELIVERY · EXAMPLE"), FontSize = 9, Foreground = teal, LetterSpacing = 1.2 },
                new TextBlock { Text = "482 619", FontSize = 34, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Consolas"), Foreground = ink },
                new TextBlock { Text = Localization.T("A little sprint. A simpler sign-in."), FontSize = 11, Foreground = ink }
            } }
        };
        Canvas.SetLeft(card, layout.Item2.X); Canvas.SetTop(card, layout.Item2.Y);
        var preview = new Canvas { Height = 320, Width = 640, ClipToBounds = true, Children =
        {
            sample,
            card
        } };
        var heading = Ui.Text(Localization.T(HasSubscriptionFeatures ? "A fox with a very important delivery." : "Butler Bob brings your verification codes."), 25, ink);
        var sub = Ui.Text(Localization.T("New email. Tiny footsteps. Your code on a sign, ready to copy."), 13, teal);
        var body = Ui.Text(Localization.T("Works with your receiving Gmail, Microsoft and IMAP accounts. Codes are detected locally in fresh Inbox mail. The sign shows the sender and mailbox, then the courier runs away. Older mail, replies, ambiguous codes and junk folders do not trigger it."), 12, Ui.Muted);
        body.TextWrapping = TextWrapping.Wrap;
        var desktop = Ui.Text(Localization.T("Verification codes will be visible on your desktop. Nothing is copied until you click Copy code. Quiet mode, quiet hours and the Windows lock screen suppress deliveries. Reduced motion keeps the courier still. No code is spoken or included in installation reports or diagnostic logs."), 12, Ui.Muted);
        desktop.TextWrapping = TextWrapping.Wrap;
        // The preview uses a fixed sample code expiring five minutes ahead and passes preview
        // true, so it shows even when the courier is disabled or quiet.
        var test = Ui.Button(Localization.T("Preview the courier"), () => ShowVerificationCourier(new("482619", "courier@example.invalid", "preview", "preview", DateTimeOffset.UtcNow.AddMinutes(5)), true));
        AutomationProperties.SetName(test, Localization.T("Preview verification courier"));
        var save = Ui.Button(Localization.T("Save courier settings"), () =>
        {
            // Saving writes the checkbox to settings and assigns them back to the store. Turning
            // the courier off also clears any pending and visible codes.
            settings.VerificationCodeCourier = enabled.IsChecked == true;
            store.Settings = settings;
            if (!settings.VerificationCodeCourier) ClearVerificationCodes();
            dialog.Close();
        }, true);
        AutomationProperties.SetName(save, Localization.T("Save courier settings"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { test, save } };
        var content = new StackPanel { Spacing = 15, Children =
        {
            heading, sub,
            new Border { Background = Brush.Parse("#EDF3E5"), CornerRadius = new CornerRadius(16), Child = new Viewbox { Height = 224, Stretch = Stretch.Uniform, Child = preview } },
            enabled, body, desktop
        } };
        // The star row holds the scrolling content and the Auto row holds the buttons, so Preview
        // and Save stay visible however long the text grows.
        var scroll = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 14,
            Children =
            {
                new ScrollViewer { Content = content }
            }
        };
        Grid.SetRow(actions, 1);
        scroll.Children.Add(actions);
        dialog.Content = scroll;
        // The dialog is modal to this window; the task completes when it closes.
        await dialog.ShowDialog(this);
    }
}
