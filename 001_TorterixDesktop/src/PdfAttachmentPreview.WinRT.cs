/*
 * Shows a PDF attachment in its own window, rasterizing one page at a time through the Windows PDF
 * API into an Avalonia bitmap. When the window opens, Open reads the attachment bytes, checks for
 * a PDF header, copies them into an in-memory WinRT stream and loads the document with whatever
 * password is typed. The navigation, zoom and fit buttons change page, zoom or fit and then call
 * Render. Render lets one page render run at a time through a semaphore and uses a request counter
 * so that only the newest render updates the image. Closing the window cancels pending work and
 * frees the bitmap and stream.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MimeKit;
using System.IO;
using Windows.Data.Pdf;

namespace Torterix.Desktop;

/// <summary>
/// Offline PDF viewer with Windows WinRT rasterization and accessible controls.
/// </summary>
internal sealed class PdfAttachmentPreview : Window
{
    private readonly MimeEntity part;
    private readonly Func<MimeEntity, string, Window, Task> save;
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Lets only one page render run at a time; a later Render waits here until the earlier one
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim renderGate = new(1);
    private readonly Image image = new()
    {
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly ScrollViewer viewport;
    private readonly TextBlock state = Ui.Text("", 12, Ui.Muted);
    private readonly TextBlock notice = Ui.Text("", 13);
    private readonly TextBox password = Ui.Input(Localization.T("PDF password"), "", true);
    private readonly StackPanel unlock = new() { Spacing = 8 };
    private readonly Button previous;
    private readonly Button next;
    private readonly Button zoomIn;
    private readonly Button zoomOut;
    private readonly Button fitButton;
    private Bitmap? bitmap;
    private PdfDocument? document;
    private Windows.Storage.Streams.InMemoryRandomAccessStream? source;
    /// <summary>
    /// Zero-based index of the page being shown.
    /// </summary>
    private uint page;
    /// <summary>
    /// Scale factor for rendering; while fit is true, each Render recalculates it from the viewport
    /// size.
    /// </summary>
    private double zoom = 1;
    private bool fit = true;
    private bool disposed;
    /// <summary>
    /// Increases by one for each Render call and when the window closes; a render whose number no
    /// longer matches is dropped.
    /// </summary>
    private int request;

    internal bool Ready => bitmap is not null && !Busy;
    internal bool Busy { get; private set; }
    internal uint Page => page;
    internal uint PageCount => document?.PageCount ?? 0;
    internal double Zoom => zoom;
    internal string Problem => notice.Text ?? "";

    /// <summary>
    /// The button text is localized, but the automation name is the untranslated key.
    /// </summary>
    private Button Action(string name, Action action)
    {
        var button = Ui.Button(Localization.T(name), action, false);
        Avalonia.Automation.AutomationProperties.SetName(button, name); return button;
    }

    internal PdfAttachmentPreview(
        MimeEntity part,
        Func<MimeEntity, string, Window, Task> save,
        Func<Window, Task>? open = null)
    {
        this.part = part; this.save = save;
        Title = Localization.T("PDF preview") + " — " + ImageAttachmentPreview.AttachmentName(part);
        Width = 960; Height = 780; MinWidth = 580; MinHeight = 440;
        Background = Ui.Canvas; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var heading = Ui.Text(ImageAttachmentPreview.AttachmentName(part), 18);
        heading.TextWrapping = TextWrapping.Wrap; heading.MaxLines = 2;
        previous = Action("Previous page", () => Navigate(-1));
        next = Action("Next page", () => Navigate(1));
        zoomOut = Action("Zoom out", () => SetZoom(zoom / 1.25));
        zoomIn = Action("Zoom in", () => SetZoom(zoom * 1.25));
        // Fit mode replaces any manual zoom on the next render.
        fitButton = Action("Fit to window", () => { fit = true; _ = Render(); });
        var controls = new WrapPanel { Children = { previous, next, zoomOut, zoomIn, fitButton } };
        var top = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(22, 18), Children = { heading, state, controls } };
        viewport = new ScrollViewer
        {
            Background = Ui.Pale,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Avalonia.Thickness(16), Child = image }
        };
        notice.TextWrapping = TextWrapping.Wrap; notice.MaxWidth = 450;
        unlock.Children.Add(new TextBlock
        {
            Text = Localization.T("If this PDF is password protected, enter its password and try again."),
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12
        });
        unlock.Children.Add(password);
        unlock.Children.Add(Action("Open PDF", () => _ = Open()));
        unlock.IsVisible = false;
        var message = new StackPanel
        {
            Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 450,
            Children = { notice, unlock }
        };
        var content = new Grid { Children = { viewport, message } };
        var actions = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), Margin = new Avalonia.Thickness(22, 12) };
        var save2 = Action("Save attachment", async () =>
        {
            try { await save(part, ImageAttachmentPreview.AttachmentName(part), this); }
            catch { notice.Text = Localization.T("The attachment could not be saved. Try again."); }
        });
        save2.HorizontalAlignment = HorizontalAlignment.Left;
        var left = new WrapPanel { Children = { save2 } };
        if (open is not null)
            left.Children.Add(Action("Open in another app", () => open(this)));
        actions.Children.Add(left);
        var close = Action("Close", Close);
        Grid.SetColumn(close, 1); actions.Children.Add(close);
        var shell = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto") };
        shell.Children.Add(Ui.LineBorder(top));
        Grid.SetRow(content, 1); shell.Children.Add(content);
        Grid.SetRow(actions, 2); shell.Children.Add(actions);
        Content = shell;
        KeyDown += (_, e) =>
        {
            // Arrow keys are left to the password box while it has focus, so the caret can still
            // move in it.
            if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; }
            else if (!password.IsFocused && e.Key == Avalonia.Input.Key.Left) { Navigate(-1); e.Handled = true; }
            else if (!password.IsFocused && e.Key == Avalonia.Input.Key.Right) { Navigate(1); e.Handled = true; }
        };
        Opened += (_, _) => _ = Open();
        // Setting disposed and increasing request makes any render still running throw away its
        // bitmap; cancelling the token stops awaits on the gate, the WinRT calls and the
        // background work.
        Closed += (_, _) =>
        {
            disposed = true; request++; closing.Cancel(); password.Text = "";
            image.Source = null; bitmap?.Dispose(); bitmap = null;
            source?.Dispose(); source = null; document = null;
        };
    }

    internal void Navigate(int delta)
    {
        // The sum is worked out as a long, so going back from page 0 returns early instead of
        // wrapping around the uint index.
        if (document is null || (long)page + delta < 0 || page + delta >= document.PageCount) return;
        page = (uint)((long)page + delta); _ = Render();
    }

    private void SetZoom(double value)
    {
        // Any manual zoom leaves fit mode. Each step multiplies or divides by 1.25 (1 → 1.25 →
        // 1.5625), kept between 0.25 and 3.
        if (document is null) return; fit = false; zoom = Math.Clamp(value, .25, 3); _ = Render();
    }

    private void Buttons()
    {
        previous.IsEnabled = document is not null && page > 0;
        next.IsEnabled = document is not null && page + 1 < document.PageCount;
        zoomIn.IsEnabled = zoomOut.IsEnabled = fitButton.IsEnabled = document is not null;
    }

    private async Task Open()
    {
        try
        {
            // Hides the unlock panel and disables the controls while loading. A failed load shows
            // them again with an error message.
            Busy = true; notice.Text = Localization.T("Opening PDF…"); unlock.IsVisible = false; Buttons();
            var currentPassword = password.Text ?? "";
            // The typed password is cleared from the box before loading, so a retry needs it typed
            // again.
            password.Text = "";
            var data = await Task.Run(() => AttachmentPreviewData.Read(part, closing.Token, 100 * 1024 * 1024), closing.Token);
            // The file must be at least 5 bytes long and contain "%PDF-" within its first 1024
            // bytes, or it is rejected before the PDF API sees it.
            if (data.Length < 5 || data.AsSpan(0, Math.Min(1024, data.Length)).IndexOf("%PDF-"u8) < 0)
                throw new InvalidDataException(Localization.T("This file is not a readable PDF."));
            // Any earlier stream, for example from a failed password attempt, is disposed before
            // the bytes are copied into a new one.
            source?.Dispose(); source = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var writer = new Windows.Storage.Streams.DataWriter(source);
            // DetachStream makes sure that disposing the writer leaves the stream itself open.
            try { writer.WriteBytes(data); await writer.StoreAsync(); writer.DetachStream(); }
            finally { writer.Dispose(); }
            // Rewinds to the start so the PDF loader reads the data from the beginning.
            source.Seek(0);
            document = await PdfDocument.LoadFromStreamAsync(source, currentPassword).AsTask(closing.Token);
            if (document.PageCount == 0) throw new InvalidDataException(Localization.T("This PDF has no pages."));
            page = 0; await Render();
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception e)
        {
            if (!disposed)
            {
                Busy = false;
                // Only messages from InvalidDataException are shown as they are. Every other
                // error, including a wrong password, shows the general message next to the
                // password box.
                notice.Text = Localization.T(e is InvalidDataException ? e.Message : "This PDF could not be opened.");
                unlock.IsVisible = true; Buttons();
            }
        }
    }

    private async Task Render()
    {
        if (document is null || disposed) return;
        // Takes a sequence number and saves the page index now, so that later navigation does not
        // change which page this call draws.
        int current = ++request;
        uint number = page;
        Busy = true;
        notice.Text = Localization.T("Rendering page…");
        Buttons();
        Bitmap? rendered = null;
        try
        {
            await renderGate.WaitAsync(closing.Token);
            try
            {
                // A newer Render was called while this one waited, so this call stops and the
                // newer one draws its page.
                if (current != request) return;
                using var pdfPage = document.GetPage(number);
                var size = pdfPage.Size;
                // A page with a size that is zero, negative, NaN or infinite cannot be scaled and
                // is reported as unreadable.
                if (size.Width <= 0 || size.Height <= 0 || !double.IsFinite(size.Width) || !double.IsFinite(size.Height))
                    throw new InvalidDataException(Localization.T("This PDF page cannot be displayed."));
                if (fit)
                    zoom = Math.Min(1, Math.Min(Math.Max(100, viewport.Bounds.Width - 44) / size.Width, Math.Max(100, viewport.Bounds.Height - 32) / size.Height));
                // Caps the output at 2400×3000 pixels whatever the zoom. Continuing the example:
                // min(0.717, 3.92, 3.79) = 0.717, which renders 439×568 pixels.
                double effective = Math.Min(zoom, Math.Min(2400 / size.Width, 3000 / size.Height));
                uint width = (uint)Math.Clamp(Math.Round(size.Width * effective), 1, 2400);
                uint height = (uint)Math.Clamp(Math.Round(size.Height * effective), 1, 3000);
                using var pixels = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await pdfPage.RenderToStreamAsync(pixels,
                    new PdfPageRenderOptions { DestinationWidth = width, DestinationHeight = height })
                    .AsTask(closing.Token);
                pixels.Seek(0);
                using var read = pixels.AsStreamForRead();
                // Decoding the pixels runs on a worker thread; the bitmap stays unused until the
                // check below passes.
                rendered = await Task.Run(() => new Bitmap(read), closing.Token);
            }
            finally { renderGate.Release(); }
            // If the window closed or a newer render started while this one was drawing, the new
            // bitmap is disposed and the screen is left alone.
            if (disposed || current != request)
            {
                rendered?.Dispose(); return;
            }
            // The image is cleared before the old bitmap is disposed, so the image never shows a
            // disposed bitmap.
            image.Source = null;
            bitmap?.Dispose(); bitmap = rendered;
            image.Source = bitmap;
            image.Width = bitmap.PixelSize.Width; image.Height = bitmap.PixelSize.Height;
            // Scrolls back to the top-left corner for the new page or zoom.
            viewport.Offset = default;
            state.Text = Localization.Format("Page {0} of {1}", number + 1, document.PageCount)
                + " · " + (fit ? Localization.T("Fit") : zoom.ToString("P0", Localization.Culture));
            notice.Text = "";
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch
        {
            if (!disposed && current == request) notice.Text = Localization.T("This PDF page cannot be displayed.");
        }
        finally
        {
            // Only the newest render clears Busy and re-enables the controls; a replaced render
            // leaves that to the one that replaced it.
            if (!disposed && current == request) { Busy = false; Buttons(); }
        }
    }
}
