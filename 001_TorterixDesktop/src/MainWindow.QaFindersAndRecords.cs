/*
 * Helpers for driving and checking the main window in automated runs. Finders search the visual
 * tree for a control by placeholder, content, automation name or bound item type, and click
 * helpers raise Button.ClickEvent on the match. Geometry checks test whether a control fits its
 * window or scroll viewport, WaitUntil polls a condition, Check records labels that passed, and
 * RunProcess runs an external command and captures its output. Small records and HTTP handlers
 * carry listener, delivery, plan and mail-entry data, or answer every request with fixed content.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.IO.Pipes;
using System.Text.Json;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using System.Collections;
using System.IO.Compression;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    internal static bool IsFullyVisibleInScroll(Control control)
    {
        // Only the nearest ScrollViewer ancestor is checked; a control with no such ancestor
        // counts as fully visible.
        var scroll = control.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
        if (scroll is null) return true;
        var origin = control.TranslatePoint(new Point(), scroll);
        // A null origin fails the pattern and gives false, and the extra pixel absorbs rounding at
        // the bottom edge.
        return origin is { Y: >= 0 } && origin.Value.Y + control.Bounds.Height <= scroll.Bounds.Height + 1;
    }
    private static void Check(bool value, string label, ref List<string> report)
    {
        // The throw comes before the add, so the report lists only the checks that passed before
        // the first failure.
        if (!value) throw new Exception(label);
        report.Add(label);
    }
    internal static async Task WaitUntil(Func<bool> ready)
    {
        // 120 tries 40 ms apart give roughly 4.8 seconds, plus the time spent in the condition,
        // before the timeout exception.
        for (var i = 0; i < 120; i++)
        {
            if (ready()) return;
            await Task.Delay(40);
        }
        throw new Exception("Mailbox UI did not finish updating.");
    }
    internal static ComboBox FindAccountPicker(Window w) =>
        w.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<MailAccount>);
    internal static TextBox FindMessageBox(Window w) =>
        w.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");
    internal static T FindByAutomationName<T>(Window window, string name) where T : Control
    {
        // Layout is updated first so the search runs against the current visual tree.
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>()
            .Single(x => AutomationProperties.GetName(x) == name);
    }
    /// <summary>
    /// The routed click event is raised directly on the button rather than through pointer input.
    /// </summary>
    internal static void ClickByAutomationName(Window window, string name) => FindByAutomationName<Button>(window, name)
        .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    internal static MenuItem Menu(string name, params object[] items) => new()
    { Header = name, ItemsSource = items };
    internal static void AddIconButton(Panel panel, string icon, string label, Action action) => panel.Children.Add(
        ReaderToolButton(label, action, icon, ReaderButtonKind.Icon, null));
    internal static Button FindButton(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text));
    internal static void ClickButton(Window window, string text) =>
        FindButton(window, text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    internal static TextBox FindTextBox(Window window, string placeholder) =>
        window.GetVisualDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == placeholder);
    internal static bool IsInsideWindow(Window window, Control control)
    {
        var point = control.TranslatePoint(new Point(), window);
        // The control must be effectively visible, and all four of its edges must lie inside the
        // window, with one pixel of slack.
        return control.IsEffectivelyVisible && point is { X: >= 0, Y: >= 0 }
            && point.Value.X + control.Bounds.Width <= window.Bounds.Width + 1
            && point.Value.Y + control.Bounds.Height <= window.Bounds.Height + 1;
    }
    internal static async Task<(int ExitCode, string Output)> RunProcess(string command, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(command)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        // Both streams are read before waiting, so a child that fills its output pipe is not
        // blocked while the caller waits.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // WaitAsync throws TimeoutException if the process has not exited within 20 seconds.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
        // Standard output comes first, then standard error, joined with no separator.
        return (process.ExitCode, await stdout + await stderr);
    }

    private sealed record AccountListener(CancellationTokenSource Stop, Task Work);
    private sealed record AiSpamStrengthChoice(double Score, string Caption)
    { public override string ToString() => Torterix.Core.Localization.T(Caption); }
    private sealed class UpdatePolishHttp(string envelope, byte[] installer) : HttpMessageHandler
    {
        /// <summary>
        /// A request for the update feed URL gets the envelope string; a request for any other URL
        /// gets the installer bytes.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = request.RequestUri!.AbsoluteUri == NativeUpdates.Feed
                ? new StringContent(envelope) : new ByteArrayContent(installer) });
    }
    private sealed class CorporateDeliveryFixture(byte[] bytes, Action requested) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The callback runs on every request before the response is built, so the caller can
            // observe each fetch.
            requested();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        }
    }

    private sealed record DeliveryInfo(DateTimeOffset Due, Draft Draft);
    private sealed record MailboxPlan(bool Multiple, string FreeId)
    { public bool Allows(string id) => Multiple || id == FreeId; }
    private sealed partial record LocalMailEntry(string Id, string AccountId, string Account, string To,
        string Subject, string Preview, string Saved, string State, string Detail, DateTimeOffset Date, Draft? Draft = null,
        string Kind = "draft", bool HasAttachments = false);
}
