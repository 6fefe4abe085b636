/*
 * Shows a non-modal progress window for one long mailbox job and implements IProgress so a worker
 * thread can report into it. Report and Finish re-post themselves onto the UI thread, so any
 * thread may call them. After the first Finish, Busy is false and later Report and Finish calls
 * are ignored. A stop, whether from the button or from closing the window while Busy, sets
 * StopRequested, invokes CancelRead and cancels the token exposed as Cancellation. finished runs
 * once, at the first Finish.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Torterix.Desktop;

/// <summary>
/// Progress window of one mailbox operation (move, delete, empty folder). The worker reports
/// progress, polls StopRequested between batches and ends the window with Finish; the owner's
/// refresh runs once when the work has finished.
/// </summary>
internal sealed class MailboxWorkWindow : Avalonia.Controls.Window, IProgress<MailboxWorkProgress>
{
    private readonly Action finished;
    private readonly CancellationTokenSource stop = new();
    private readonly TextBlock stage = Ui.Text("", 15);
    private readonly TextBlock detail = Ui.Text("", 12, Ui.Muted);
    private readonly TextBlock counts = Ui.Text("", 12, Ui.Muted);
    /// <summary>
    /// Stays indeterminate until a report arrives with a positive Total.
    /// </summary>
    private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 8, IsIndeterminate = true };
    private readonly Button stopButton, close;
    internal bool Busy { get; private set; } = true;
    internal bool StopRequested { get; private set; }
    internal MailboxWorkProgress? Displayed { get; private set; }
    internal Action? CancelRead { get; set; }
    internal CancellationToken Cancellation => stop.Token;

    internal MailboxWorkWindow(Window owner, string title, Action finished)
    {
        this.finished = finished;
        Title = title; Width = 460; Height = 230; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Canvas; Foreground = Ui.Ink; FontSize = 13;
        stage.TextWrapping = TextWrapping.Wrap; detail.TextWrapping = TextWrapping.Wrap;
        stopButton = Ui.Button(Localization.T("Stop after current batch"), RequestStop);
        AutomationProperties.SetName(stopButton, "Stop after current batch");
        close = Ui.Button(Localization.T("Close"), Close, true);
        close.IsVisible = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(stopButton); buttons.Children.Add(close);
        var column = Ui.Column(Ui.Text(title, 17), stage, bar, counts, detail, buttons);
        column.Margin = new Thickness(22);
        Content = column;
        // A window that is closed while its work still runs asks the work to stop.
        Closing += (_, _) => { if (Busy) RequestStop(); };
        // Show(owner), unlike ShowDialog, returns at once. The window is therefore open when the
        // constructor ends, and the caller can go on to start the work.
        Show(owner);
    }

    public void Report(MailboxWorkProgress progress)
    {
        // Off the UI thread, the call posts itself to the UI thread and returns at once.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => Report(progress)); return; }
        if (!Busy) return;
        Displayed = progress;
        stage.Text = Localization.T(progress.Stage);
        detail.Text = progress.Detail;
        bar.IsIndeterminate = progress.Total <= 0;
        // The percentage is clamped at 100. For example, Completed 30 of Total 40 gives 75, while
        // 50 of 40 would give 125 and shows as 100.
        if (progress.Total > 0) bar.Value = Math.Min(100, progress.Completed * 100.0 / progress.Total);
        counts.Text = progress.Total > 0 ? Localization.Format("{0} of {1}", progress.Completed, progress.Total) : "";
    }

    /// <summary>Stop is honoured between batches: the running batch finishes, then the worker ends.</summary>
    internal void RequestStop()
    {
        // Only the first request counts. A button press followed by closing the window runs
        // CancelRead and Cancel only once.
        if (StopRequested) return;
        StopRequested = true;
        stopButton.IsEnabled = false;
        stage.Text = Localization.T("Stopping after the current batch…");
        CancelRead?.Invoke();
        stop.Cancel();
    }

    internal void Finish(bool ok, string text, bool stopped = false)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => Finish(ok, text, stopped)); return; }
        // Busy going false also makes the Closing handler skip RequestStop when the user closes
        // the finished window.
        if (!Busy) return;
        Busy = false;
        bar.IsIndeterminate = false;
        if (ok) bar.Value = 100;
        stage.Text = ok ? Localization.T("Done.") : stopped ? Localization.T("Stopped.") : Localization.T("The mailbox operation needs attention.");
        detail.Text = text;
        stopButton.IsVisible = false;
        close.IsVisible = true;
        finished();
    }
}
