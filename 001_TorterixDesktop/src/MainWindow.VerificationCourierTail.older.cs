/*
 * Finishes the verification-code overlay. It adds a sign holding the code, sender, mailbox and
 * Copy and Dismiss buttons to the root canvas, anchors the window to the bottom-right of the
 * screen's working area and animates the stage artwork with a DispatcherTimer. Each tick reads a
 * Stopwatch and closes the window once the run time is up; otherwise it calls Layout, which takes
 * a pose for that elapsed time from Planner.ForWindow. Closing stops the timer, releases the
 * lifetime registration, clears codeCourierWindow and visibleCode if they still point here, calls
 * ShowNextVerificationCode and saves settings.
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

// The older tail of ShowVerificationCourier: copy through Clipboard(string), a Planner-driven layout
// and SaveSettings on close, none of which exists. MainWindow.VerificationCourier.cs drives the overlay through its
// compiled state class CopyCodeScope (MainWindow.DialogContexts.cs / MainWindow.QaScopes.cs) and the artwork's own At.
public sealed partial class MainWindow
{
    void ShowVerificationCourierOlder(VerificationCodeNotice code, bool preview, Window window, Canvas root, VerificationCourierArtwork stage,
        TextBlock heading, TextBlock digits, TextBlock sender, TextBlock mailbox, double signWidth, double width, double scale, bool reduced, Avalonia.Platform.Screen? screen)
    {
        // Declared first so the button's own handler can change its label.
        Button? copy = null;
        copy = Ui.Button(Localization.T("Copy code"), async () =>
        {
            await Clipboard(code.Code);
            if (copy is not null)
            {
                var before = copy.Content;
                copy.Content = Localization.T("Code copied");
                await Task.Delay(1200);
                // After 1.2 seconds the label is restored only if it still reads "Code copied", so
                // a label set meanwhile is not undone.
                if (copy.Content as string == Localization.T("Code copied")) copy.Content = before;
            }
        }, true);
        var dismiss = Ui.Button(Localization.T("Dismiss"), window.Close);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copy, dismiss } };
        var content = new StackPanel { Spacing = 5, Children = { heading, digits, sender, mailbox, actions } };
        var sign = new Border
        {
            Width = signWidth,
            Padding = new Thickness(19, 13, 19, 14), CornerRadius = new CornerRadius(14),
            Background = Brush.Parse("#FFFDF1"), BorderBrush = Brush.Parse("#C2CCA8"), BorderThickness = new Thickness(2),
            BoxShadow = BoxShadows.Parse("0 6 18 0 #260E423B"),
            Child = content
        };
        root.Children.Add(sign);
        window.Content = root;
        var clock = Stopwatch.StartNew();
        // With reduced set the timer ticks every 200 ms instead of every 25 ms.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(reduced ? 200 : 25) };
        void Layout(double elapsed)
        {
            // The path spans from the window's left edge less margin across the scaled width, and
            // its third argument is signTop minus plaqueLift, which is 12.
            const int margin = 24, signTop = 116, plaqueLift = 104;
            var left = window.Position.X;
            var displayWidth = width * scale;
            var surface = Planner.ForWindow(left - margin, left - margin + displayWidth, signTop - plaqueLift, 1100, 64, reduced, 2, force: preview ? 0.82 : 0);
            var pose = surface.At(elapsed);
            // The artwork counts as off to the side while its centre is left of 28% of the scaled
            // width past left - margin; for example, a scaled width of 400 gives a threshold 112
            // px in. The sign then fades to 0.18 unless this is a preview.
            var offscreen = pose.Center.X < left - margin + displayWidth * .28;
            // The pose centre less (64, margin) gives the artwork's canvas corner, and the
            // rotation turns about (64, 64).
            var corner = pose.Center - new Avalonia.Point(64, margin);
            sign.Opacity = preview || !offscreen ? 1 : .18;
            Canvas.SetLeft(stage, corner.X); Canvas.SetTop(stage, corner.Y);
            stage.RenderTransform = new RotateTransform(pose.Angle, 64, 64);
        }
        timer.Tick += (_, _) =>
        {
            var elapsed = clock.Elapsed.TotalMilliseconds;
            // Run time is 7 s with reduced and 11.5 s otherwise; reaching it closes the window.
            var durationMs = reduced ? 7000 : 11500;
            if (elapsed >= durationMs) { window.Close(); return; }
            Layout(elapsed);
        };
        // If the app's lifetime token is cancelled, the close is posted to the UI thread.
        var cancelled = lifetime.Token.Register(() => Dispatcher.UIThread.Post(window.Close));
        window.Closed += (_, _) =>
        {
            timer.Stop(); cancelled.Dispose();
            if (codeCourierWindow == window) codeCourierWindow = null;
            if (visibleCode == code) visibleCode = null;
            ShowNextVerificationCode();
            _ = SaveSettings();
        };
        window.Show();
        if (screen is not null)
            window.Position = new PixelPoint(screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(320 * scale));
        // Layout(0) places the artwork before the first tick.
        Layout(0);
        timer.Start();
    }
}
