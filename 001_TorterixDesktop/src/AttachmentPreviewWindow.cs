/*
 * Previews one mail attachment in its own window, either as read-only text or as an audio or video
 * player, with buttons to save it or hand it to another app. Opening the window starts Load, which
 * reads the bytes off the UI thread under a size cap chosen by the attachment kind. For media it
 * builds a private stream and a player host; a 200 ms timer and the player's Changed event both
 * drive UpdateMedia, which refreshes the controls and gives up after a 20 s deadline. Closing sets
 * disposed, cancels the shared token and releases the player and stream, and every later step
 * checks disposed first.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MimeKit;

namespace Torterix.Desktop;

internal sealed class AttachmentPreviewWindow : Avalonia.Controls.Window
{
    private readonly MimeEntity part;
    /// <summary>
    /// Kind string from AttachmentPreviewData.Kind; it picks the read cap, whether the media
    /// controls show, the text wrapping and the status wording.
    /// </summary>
    private readonly string kind;
    private readonly Func<Window, Task> open;
    private readonly Func<MimeEntity, string, Window, Task> save;
    /// <summary>
    /// Cancelled from the Closed handler so a read still running stops once the window goes away.
    /// </summary>
    private readonly CancellationTokenSource closed = new();
    private readonly TextBlock status = Ui.Text(Localization.T("Opening attachment…"));
    private readonly Border body = new();
    private readonly Button play, pause, stop;
    private readonly Slider seek, volume;
    private readonly TextBlock time = Ui.Text("0:00 / 0:00", 13, Ui.Muted);
    /// <summary>
    /// Polls the player so the seek bar and clock keep moving while media plays.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Left at default until media opens, which keeps the timeout test in UpdateMedia switched off
    /// until then.
    /// </summary>
    private DateTime mediaDeadline;
    private AttachmentMediaStream? stream;
    private AttachmentMediaHost? media;
    /// <summary>
    /// updating is true only while UpdateMedia moves the seek slider itself; disposed is set once
    /// the window has closed.
    /// </summary>
    private bool updating, disposed;
    /// <summary>
    /// Becomes true once text loads or the player first reports ready, and goes back to false when
    /// playback fails or times out.
    /// </summary>
    internal bool Ready { get; private set; }
    internal string? Problem { get; private set; }
    internal AttachmentMediaHost? Media => media;
    internal AttachmentMediaStream? Stream => stream;

    /// <summary>
    /// The visible label is localized, but the automation name keeps the untranslated name, so it
    /// stays the same in every language.
    /// </summary>
    private Button Action(string name, Action action)
    {
        var item = Ui.Button(Localization.T(name), action);
        AutomationProperties.SetName(item, name);
        return item;
    }

    internal AttachmentPreviewWindow(MimeEntity part, Func<MimeEntity, string, Window, Task> save,
        Func<Window, Task>? open = null)
    {
        this.part = part;
        this.save = save;
        // A missing callback becomes a no-op, yet the "Open in another app" button below is added
        // only when the caller really passed one.
        this.open = open ?? (_ => Task.CompletedTask);
        kind = AttachmentPreviewData.Kind(part);
        Title = Localization.T("Attachment preview") + " — " + ImageAttachmentPreview.AttachmentName(part);
        Width = 960;
        Height = 720;
        MinWidth = 580;
        MinHeight = 420;
        Background = Ui.Canvas;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var name = Ui.Text(ImageAttachmentPreview.AttachmentName(part), 18);
        name.TextWrapping = TextWrapping.Wrap; name.MaxLines = 2;
        status.TextWrapping = TextWrapping.Wrap;
        var header = new StackPanel { Spacing = 8, Margin = new(22, 18), Children = { name, status } };
        play = Action("Play", () => media?.Play());
        pause = Action("Pause", () => media?.Pause());
        stop = Action("Stop", () => media?.Stop());
        foreach (var button in new[] { play, pause, stop }) button.IsEnabled = false;
        seek = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false, MinWidth = 220, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(seek, "Seek");
        // Programmatic updates from UpdateMedia set updating, so only user moves seek the player.
        seek.ValueChanged += (_, e) => { if (!updating) media?.Seek(e.NewValue); };
        volume = new Slider { Minimum = 0, Maximum = 1, Value = 1, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(volume, "Volume");
        volume.ValueChanged += (_, e) => media?.Volume(e.NewValue);
        time.VerticalAlignment = VerticalAlignment.Center;
        // The playback row is shown only for audio and video attachments.
        var controls = new Grid { ColumnDefinitions = new("Auto,Auto,Auto,*,Auto,Auto"), Margin = new(22, 10), ColumnSpacing = 10, IsVisible = kind is "audio" or "video" };
        foreach (var (control, column) in new (Control, int)[] { (play, 0), (pause, 1), (stop, 2), (seek, 3), (time, 4), (volume, 5) })
        {
            Grid.SetColumn(control, column);
            controls.Children.Add(control);
        }
        body.Background = Ui.Pale;
        // Save errors are shown in the status line rather than escaping the async handler.
        var saveButton = Action("Save attachment", async () => { try { await save(part, ImageAttachmentPreview.AttachmentName(part), this); } catch { status.Text = Localization.T("The attachment could not be saved. Try again."); } });
        var left = new WrapPanel { Children = { saveButton } };
        if (open != null) left.Children.Add(Action("Open in another app", () => this.open(this)));
        var footer = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(22, 12), Children = { left } };
        var close = Action("Close", Close);
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        var surface = new Grid { RowDefinitions = new("Auto,*,Auto,Auto"), Children = { Ui.LineBorder(header), body, controls, footer } };
        Grid.SetRow(body, 1);
        Grid.SetRow(controls, 2);
        Grid.SetRow(footer, 3);
        Content = surface;
        timer.Tick += (_, _) => UpdateMedia();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        // Load runs fire-and-forget; it catches its own errors and reports them in the status
        // line.
        Opened += (_, _) => _ = Load();
        // Closing marks the window disposed and cancels the read before the player and its private
        // stream are released.
        Closed += (_, _) =>
        {
            disposed = true;
            timer.Stop();
            closed.Cancel();
            media?.Dispose();
            stream?.Dispose();
        };
    }

    private async Task Load()
    {
        status.Text = Localization.T("Opening attachment…");
        try
        {
            // Caps are 25 MiB (26,214,400 bytes) for office and zip, 5 MiB for text and 100 MiB
            // for anything else, media included.
            byte[] bytes = await Task.Run(() => AttachmentPreviewData.Read(part, closed.Token, kind is "office" or "zip" ? 26_214_400 : kind == "text" ? 5 * 1024 * 1024 : 100 * 1024 * 1024), closed.Token);
            // The window may have closed during the read, so nothing is built into a closed
            // window.
            if (disposed) return;
            if (kind is "audio" or "video")
            {
                // Payloads shorter than 4 bytes or beginning with any of these prefixes are
                // refused before a player is created; the message reaches the user through the
                // InvalidDataException catch.
                if (bytes.Length < 4 || bytes.AsSpan().StartsWith("MZ"u8) || bytes.AsSpan().StartsWith("<"u8) || bytes.AsSpan().StartsWith("#EXTM3U"u8))
                    throw new InvalidDataException(Localization.T("This file does not contain playable media."));
                stream = new(bytes, AttachmentPreviewData.MediaExtension(part), kind == "audio");
                media = new();
                // Changed may be raised off the UI thread, so the refresh is posted to the
                // dispatcher.
                media.Changed += () => Dispatcher.UIThread.Post(UpdateMedia);
                if (kind == "audio")
                {
                    // Audio keeps the player in the tree but sizes it 1×1 and stacks a placeholder
                    // note over it in the same grid cell.
                    media.Width = 1; media.Height = 1;
                    Grid content = new() { Background = Ui.Pale };
                    content.Children.Add(media);
                    StackPanel audio = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 14 };
                    audio.Children.Add(Ui.Text("♫", 72, Ui.Blue));
                    audio.Children.Add(Ui.Text(Localization.T("Audio attachment"), 24));
                    audio.Children.Add(Ui.Text(Localization.T("Press Play to listen."), 14, Ui.Muted));
                    content.Children.Add(audio); body.Child = content;
                }
                else body.Child = media;
                // The player has 20 seconds to become ready before UpdateMedia gives up on it.
                mediaDeadline = DateTime.UtcNow.AddSeconds(20);
                media.Open(stream.Uri, Program.IsQa);
                timer.Start(); UpdateMedia(); return;
            }
            // Non-media kinds are turned into display text on the thread pool, under the same
            // cancellation token.
            string value = await Task.Run(() => AttachmentPreviewData.Text(part, bytes, closed.Token), closed.Token);
            if (disposed) return;
            body.Child = new TextBox { Text = value, IsReadOnly = true, AcceptsReturn = true, TextWrapping = kind == "zip" ? TextWrapping.NoWrap : TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), FontSize = 14, Margin = new Thickness(16), BorderThickness = new Thickness(0) };
            status.Text = Localization.T(kind == "office" ? "Text preview · use Open in another app for the original layout." : kind == "zip" ? "Archive contents · files are not extracted." : kind == "blocked" ? "Program file · preview only, never run." : kind == "other" ? "File information" : "Read-only preview");
            Ready = true;
        }
        catch (OperationCanceledException) when (closed.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (!disposed)
            {
                // An InvalidDataException carries its own user message; any other error gets a
                // generic message that still points to saving.
                Problem = Localization.T(error is InvalidDataException ? error.Message : "This attachment could not be previewed. You can still save it.");
                status.Text = Problem;
                body.Child = new TextBlock { Text = Problem, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) };
            }
        }
    }

    private void UpdateMedia()
    {
        if (disposed) return;
        bool ready = media?.Ready == true;
        // OR-ing keeps Ready true across ticks where the player is briefly not ready.
        Ready |= ready;
        foreach (var button in new[] { play, pause, stop }) button.IsEnabled = ready;
        // Seeking needs a known length, so a duration of 0 leaves the slider disabled even while
        // the play buttons work.
        seek.IsEnabled = ready && media!.Duration > 0;
        // Fires only when the deadline has passed without the player becoming ready or reporting
        // failure; it then releases the player and stream and stops polling.
        if (media is not null && !ready && !media.Failed && mediaDeadline != default && DateTime.UtcNow > mediaDeadline)
        {
            media.Dispose(); stream?.Dispose();
            Problem = Localization.T("Windows could not play this media format. Use Open in another app or save the original.");
            status.Text = Problem; timer.Stop(); Ready = false; return;
        }
        if (media?.Failed == true)
        {
            Problem = Localization.T("Windows could not play this media format. Use Open in another app or save the original.");
            status.Text = Problem; Ready = false; return;
        }
        if (ready)
        {
            status.Text = Localization.T(media!.Playing ? "Playing" : "Paused");
            // updating brackets the slider writes so ValueChanged does not seek back. The maximum
            // is at least 1 so the range is never empty.
            updating = true; seek.Maximum = Math.Max(1, media.Duration); seek.Value = media.Position; updating = false;
            time.Text = $"{Clock(media.Position)} / {Clock(media.Duration)}";
        }
    }

    /// <summary>
    /// Negative input is clamped to zero. For example, 75 gives "1:15", 3725 gives "1:02:05" and -3
    /// gives "0:00".
    /// </summary>
    private static string Clock(double seconds)
    { TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, seconds)); return value.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }
}
