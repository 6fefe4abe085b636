/*
 * Shows a PDF attachment in its own window, one rendered page at a time, with page navigation,
 * zoom, save and an optional open-elsewhere action. Opening the window starts Open, which reads
 * the attachment off the UI thread, checks it looks like a PDF, opens it with any typed password
 * and renders the first page. Each navigation or zoom change calls Render again. A request counter
 * and a one-slot gate make sure only the newest render replaces the visible bitmap. Closing bumps
 * the counter, cancels pending work and frees the native document only after any render holding
 * the gate has finished.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Torterix.Core;
using MimeKit;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Torterix.Desktop;

internal sealed class PdfAttachmentPreview : Window
{
    private readonly MimeEntity part;
    private readonly Func<MimeEntity, string, Window, Task> save;
    /// <summary>
    /// Cancelled by the Closed handler so pending reads, gate waits and renders stop.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Lets only one size-and-render step run against the native document at a time; the Closed
    /// handler also takes it before disposing the document.
    /// </summary>
    private readonly SemaphoreSlim renderGate = new(1);
    private readonly Image image;
    private readonly ScrollViewer viewport;
    private readonly TextBlock state = Ui.Text("", 12, Ui.Muted), notice = Ui.Text("", 13);
    private readonly TextBox password = Ui.Input(Localization.T("PDF password"), "", true);
    private readonly StackPanel unlock = new() { Spacing = 8 };
    private readonly Button previous, next, zoomIn, zoomOut, fitButton;
    private Bitmap? bitmap;
    private MacPdfDocument? document;
    private MemoryStream? source;
    private uint page;
    private double zoom = 1;
    /// <summary>
    /// When fit is true, Render recomputes zoom from the viewport; explicit zoom changes clear it.
    /// </summary>
    private bool fit = true, disposed;
    /// <summary>
    /// Increased by every Render call and by closing; a render whose captured value no longer
    /// matches is stale and drops its result.
    /// </summary>
    private int request;
    /// <summary>
    /// True only once a page bitmap is shown and no open or render is in progress.
    /// </summary>
    internal bool Ready => bitmap != null && !Busy;
    internal bool Busy { get; private set; }
    internal uint Page => page;
    internal uint PageCount => document?.PageCount ?? 0;
    internal double Zoom => zoom;
    internal string Problem => notice.Text ?? "";

    /// <summary>
    /// Sets the automation name to the untranslated name, while the visible caption is translated.
    /// </summary>
    private Button Action(string name, Action action)
    {
        var button = Ui.Button(Localization.T(name), action);
        AutomationProperties.SetName(button, name);
        return button;
    }

    internal PdfAttachmentPreview(MimeEntity part, Func<MimeEntity, string, Window, Task> save,
        Func<Window, Task>? open = null)
    {
        this.part = part;
        this.save = save;
        Title = Localization.T("PDF preview") + " — " + ImageAttachmentPreview.AttachmentName(part);
        Width = 960;
        Height = 780;
        MinWidth = 580;
        MinHeight = 440;
        Background = Ui.Canvas;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var name = Ui.Text(ImageAttachmentPreview.AttachmentName(part), 18);
        name.TextWrapping = TextWrapping.Wrap; name.MaxLines = 2;
        previous = Action("Previous page", () => Navigate(-1));
        next = Action("Next page", () => Navigate(1));
        // Each step scales zoom by 1.25, e.g. 1 becomes 1.25 and then 1.5625, and SetZoom keeps
        // the result within 0.25 to 3.
        zoomOut = Action("Zoom out", () => SetZoom(zoom / 1.25));
        zoomIn = Action("Zoom in", () => SetZoom(zoom * 1.25));
        fitButton = Action("Fit to window", () => { fit = true; Render(); });
        var controls = new WrapPanel { Children = { previous, next, zoomOut, zoomIn, fitButton } };
        var header = new StackPanel { Spacing = 10, Margin = new(22, 18), Children = { name, state, controls } };
        image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        viewport = new ScrollViewer { Background = Ui.Pale, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = new Border { Padding = new(16), Child = image } };
        notice.TextWrapping = TextWrapping.Wrap; notice.MaxWidth = 450;
        unlock.Children.Add(new TextBlock { Text = Localization.T("If this PDF is password protected, enter its password and try again."), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
        unlock.Children.Add(password);
        unlock.Children.Add(Action("Open PDF", () => _ = Open()));
        unlock.IsVisible = false;
        var center = new StackPanel { Spacing = 14, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MaxWidth = 450, Children = { notice, unlock } };
        var body = new Grid { Children = { viewport, center } };
        // Any failure while saving is caught and shown as a notice, so a failed save never leaves
        // the window.
        var save_button = Action("Save attachment", async () => { try { await save(part, ImageAttachmentPreview.AttachmentName(part), this); } catch { notice.Text = Localization.T("The attachment could not be saved. Try again."); } });
        save_button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        var left = new WrapPanel { Children = { save_button } };
        if (open != null) left.Children.Add(Action("Open in another app", () => open(this)));
        var footer = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(22, 12), Children = { left } };
        var close = Action("Close", Close);
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        var surface = new Grid { RowDefinitions = new("Auto,*,Auto"), Children = { Ui.LineBorder(header), body, footer } };
        Grid.SetRow(body, 1);
        Grid.SetRow(footer, 2);
        Content = surface;
        KeyDown += (_, e) =>
        {
            // Arrow keys are left to the password box while it has focus, so caret movement there
            // does not turn pages.
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (!password.IsFocused && e.Key == Key.Left) { Navigate(-1); e.Handled = true; }
            else if (!password.IsFocused && e.Key == Key.Right) { Navigate(1); e.Handled = true; }
        };
        Opened += (_, _) => _ = Open();
        Closed += async (_, _) =>
        {
            // Setting disposed and bumping request make any render still in flight discard its
            // bitmap instead of showing it.
            disposed = true;
            ++request;
            closing.Cancel();
            password.Text = "";
            image.Source = null;
            bitmap?.Dispose(); bitmap = null;
            source?.Dispose(); source = null;
            // The native document is released only once no render holds the gate.
            await renderGate.WaitAsync();
            try { document?.Dispose(); document = null; }
            finally { renderGate.Release(); }
        };
    }

    internal void Navigate(int delta)
    {
        // page is uint and delta is int, so the sum is computed as long; page 0 with delta -1
        // gives -1 and is rejected instead of wrapping around.
        if (document == null || page + delta < 0L || page + delta >= document.PageCount) return;
        page = (uint)(page + delta);
        _ = Render();
    }

    private void SetZoom(double value)
    {
        if (document == null) return;
        fit = false;
        zoom = Math.Clamp(value, .25, 3);
        _ = Render();
    }

    private void Buttons()
    {
        // Previous is off on the first page, next is off on the last, and all buttons are off
        // while no document is open.
        previous.IsEnabled = document != null && page != 0;
        next.IsEnabled = document != null && page + 1 < document.PageCount;
        foreach (var b in new[] { zoomIn, zoomOut, fitButton }) b.IsEnabled = document != null;
    }

    private async Task Open()
    {
        Busy = true;
        notice.Text = Localization.T("Opening PDF…"); unlock.IsVisible = false; Buttons();
        // The typed password is read and the box cleared at once, so a failed attempt requires
        // typing it again.
        var pass = password.Text ?? "";
        password.Text = "";
        try
        {
            var data = await Task.Run(() => AttachmentPreviewData.Read(part, closing.Token, 104857600), closing.Token);
            // A PDF header is looked for only within the first 1024 bytes, and data under five
            // bytes is rejected outright.
            if (data.Length < 5 || data.AsSpan(0, Math.Min(1024, data.Length)).IndexOf("%PDF-"u8) < 0)
                throw new InvalidDataException(Localization.T("This file is not a readable PDF."));
            // document is set to null before reopening, so if opening throws, no disposed document
            // stays referenced and the buttons turn off.
            document?.Dispose();
            document = null;
            document = MacPdfDocument.Open(data, pass);
            if (document.PageCount == 0) throw new InvalidDataException(Localization.T("This PDF has no pages."));
            page = 0;
            await Render();
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // InvalidDataException messages are shown as written; any other failure gets a generic
            // message, and the password panel is offered either way.
            if (!disposed) { Busy = false; notice.Text = Localization.T(exception is InvalidDataException ? exception.Message : "This PDF could not be opened."); unlock.IsVisible = true; Buttons(); }
        }
    }

    private async Task Render()
    {
        if (document == null || disposed) return;
        // Page and request are captured now, because later clicks may change both before the gate
        // is entered.
        int current = ++request;
        var rendered_page = page;
        Busy = true; notice.Text = Localization.T("Rendering page…"); Buttons();
        Bitmap? loaded = null;
        try
        {
            // Size, native render and bitmap load as one atomic step. Newer page/zoom/close requests wait,
            // then stale work exits before it can replace, dispose or fit the visible page.
            await renderGate.WaitAsync(closing.Token);
            try
            {
                if (current != request) return;
                var size = document.Size(rendered_page);
                if (size.Width <= 0 || size.Height <= 0 || !double.IsFinite(size.Width) || !double.IsFinite(size.Height))
                    throw new InvalidDataException(Localization.T("This PDF page cannot be displayed."));
                // Example: a 944×700 viewport and a 612×792 page give min(900/612, 668/792) =
                // 0.843, capped at 1, so the page never fits above full size.
                if (fit) zoom = Math.Min(1, Math.Min((Math.Max(100, viewport.Bounds.Width - 44) / size.Width), (Math.Max(100, viewport.Bounds.Height - 32) / size.Height)));
                // Pixel size is held to 2400×3000; at zoom 3, a 1224×1584 page renders at 1.894,
                // i.e. 2318×3000.
                var actual = Math.Min(zoom, Math.Min(2400 / size.Width, 3000 / size.Height));
                var width = (uint)Math.Clamp(Math.Round(size.Width * actual), 1, 2400);
                var height = (uint)Math.Clamp(Math.Round(size.Height * actual), 1, 3000);
                // The native render runs on the thread pool, and its bytes are decoded into an
                // Avalonia bitmap while the gate is still held.
                using var bytes = new MemoryStream(await Task.Run(() => document.Render(rendered_page, (int)width, (int)height), closing.Token));
                loaded = new Bitmap(bytes);
            }
            finally { renderGate.Release(); }
            // A render that finished after a newer request or after closing disposes its own
            // bitmap rather than replacing the visible one.
            if (disposed || current != request) { loaded?.Dispose(); return; }
            // The image is detached before the old bitmap is disposed, so the control never holds
            // a disposed bitmap.
            image.Source = null;
            bitmap?.Dispose(); bitmap = loaded;
            image.Source = bitmap;
            image.Width = bitmap.PixelSize.Width; image.Height = bitmap.PixelSize.Height; viewport.Offset = new();
            // Example: third page of ten at zoom 1.25 reads "Page 3 of 10 · 125%", or "Fit" when
            // fitting.
            state.Text = Localization.Format("Page {0} of {1}", rendered_page + 1, document.PageCount) + " · " + (fit ? Localization.T("Fit") : zoom.ToString("P0", Localization.Culture));
            notice.Text = "";
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch
        {
            if (!disposed && current == request) notice.Text = Localization.T("This PDF page cannot be displayed.");
        }
        finally
        {
            // Only the newest request clears Busy, so a stale render cannot re-enable controls
            // while a newer one is still running.
            if (!disposed && current == request) { Busy = false; Buttons(); }
        }
    }
}
