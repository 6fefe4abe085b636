/*
 * Shows a window that pages through image attachments one at a time, decoding each off the UI
 * thread into a display bitmap that can be zoomed, turned in quarter steps or fitted to the
 * window. Load handles every switch: it bumps a generation counter, resets the view, waits on a
 * one-slot gate and runs Decode on a worker thread. It shows the result only if no newer request
 * or close happened meanwhile. Decode limits the encoded size and pixel count, shrinks the long
 * side to at most 2400 pixels and applies the file's orientation tag. Closing cancels a shared
 * token and releases the current bitmap.
 */
using System.Runtime.InteropServices;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

/// <summary>Inline presentation of an image exposed as an email attachment.</summary>
internal sealed class ImageAttachmentPreview : Window {
    private readonly IReadOnlyList<MimePart> pictures;
    private readonly Func<MimeEntity, string, Window, Task> save;
    /// <summary>
    /// Cancelled only when the window closes; its token reaches the gate wait, Task.Run and Decode,
    /// so one cancellation stops every pending load.
    /// </summary>
    private readonly CancellationTokenSource closed = new();
    /// <summary>
    /// One slot, so at most one Decode runs at a time; later loads queue here and skip decoding if
    /// they have been superseded.
    /// </summary>
    private readonly SemaphoreSlim decodeGate = new(1, 1);
    /// <summary>
    /// Stretch None makes the displayed size come only from the Width and Height that ResizePicture
    /// sets.
    /// </summary>
    private readonly Image image = new() { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Focusable = true };
    /// <summary>
    /// Sized to the turned picture's bounds, so the viewport scrolls over the rotated extent rather
    /// than the unrotated image.
    /// </summary>
    private readonly Grid frame = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer viewport = new();
    private readonly TextBlock filename = new() { MaxWidth = 420, Text = "", TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock detail = new() { Text = "" };
    private readonly TextBlock position = new() { Text = "" };
    private readonly TextBlock notice = new() { Text = "", IsVisible = false };
    private readonly TextBlock zoomLabel = new() { Text = "" };
    private readonly Button previous, next, saveButton, minus, plus, fitButton, rotateButton;
    private Bitmap? bitmap;
    /// <summary>
    /// generation goes up by one per Load, and a load whose captured value no longer matches is
    /// stale; rotation stays at 0, 90, 180 or 270.
    /// </summary>
    private int index, generation, rotation;
    /// <summary>
    /// Scale relative to the decoded bitmap's pixels; while fit is true, ResizePicture recomputes
    /// it from the viewport.
    /// </summary>
    private double zoom = 1;
    private bool fit = true;
    private bool disposed, saving;
    internal bool Loading { get; private set; }
    internal bool PreviewReady => bitmap is not null && !Loading;
    internal string? Error { get; private set; }
    internal int PictureIndex => index;
    internal int Rotation => rotation;
    internal double Zoom => zoom;
    internal Image DisplayImage => image;
    /// <summary>
    /// 25 MiB cap on decoded attachment bytes, enforced by PreviewBuffer while copying.
    /// </summary>
    internal const int MaxEncodedBytes = 26_214_400;
    /// <summary>
    /// Checked together with a 20,000-pixel limit per side, so a picture can pass both side checks
    /// and still be refused.
    /// </summary>
    internal const long MaxPixels = 32_000_000L;

    internal Bitmap? Bitmap => bitmap;

    /// <summary>
    /// If first is not in pictures, IndexOf returns -1 and the index falls back to 0. When
    /// openElsewhere is given, a footer button passes this window to it.
    /// </summary>
    internal ImageAttachmentPreview(IReadOnlyList<MimePart> pictures, MimePart? first, Func<MimeEntity, string, Window, Task> save, Func<Window, Task>? openElsewhere = null) {
        this.pictures = pictures;
        this.save = save;
        // Without a current part the gallery opens at its first picture.
        index = first is null ? 0 : Math.Max(0, pictures.ToList().IndexOf(first));
        Title = Localization.T("Image preview");
        Width = 1000; Height = 760; MinWidth = 580; MinHeight = 440;
        Background = Ui.Canvas;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        filename.FontSize = 18; filename.Foreground = Ui.Ink;
        foreach (var text in new[] { detail, position, zoomLabel }) { text.FontSize = 12; text.Foreground = Ui.Muted; }
        notice.FontSize = 13; notice.Foreground = Ui.Ink; notice.TextWrapping = TextWrapping.Wrap;
        previous = CreateButton("Previous image", () => Navigate(-1));
        next = CreateButton("Next image", () => Navigate(1));
        // Each step multiplies or divides by 1.25, so 100% becomes 125% or 80%; SetZoom leaves fit
        // mode and clamps.
        minus = CreateButton("Zoom out", () => SetZoom(zoom / 1.25));
        plus = CreateButton("Zoom in", () => SetZoom(zoom * 1.25));
        fitButton = CreateButton("Fit to window", () => { fit = true; ResizePicture(); });
        // Only the transform and frame bounds change; the decoded bitmap stays as it is, and 270
        // plus 90 wraps to 0.
        rotateButton = CreateButton("Rotate right", () => { rotation = (rotation + 90) % 360; ResizePicture(); });
        saveButton = CreateButton("Save attachment", () => _ = SaveOriginal());
        var facts = new WrapPanel { Children = { position, new TextBlock { Text = " · ", FontSize = 12, Foreground = Ui.Muted }, detail, new TextBlock { Text = " · ", FontSize = 12, Foreground = Ui.Muted }, zoomLabel } };
        var controls = new WrapPanel { Children = { previous, next, minus, plus, fitButton, rotateButton } };
        var toolbar = new StackPanel { Spacing = 10, Margin = new Thickness(22, 18), Children = { filename, facts, controls, notice } };
        frame.Children.Add(image);
        viewport.Background = Ui.Pale;
        viewport.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        viewport.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        viewport.Content = frame;
        // Fit mode follows the viewport, so resizing the window refits the picture.
        viewport.SizeChanged += (_, _) => { if (fit) ResizePicture(); };
        var left = new WrapPanel { Children = { saveButton } };
        if (openElsewhere is not null) left.Children.Add(CreateButton("Open in another app", () => openElsewhere(this)));
        var footer = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(22, 12), Children = { left } };
        var close = CreateButton("Close", Close);
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        var surface = new Grid { RowDefinitions = new("Auto,*,Auto"), Children = { Ui.LineBorder(toolbar), viewport, footer } };
        Grid.SetRow(viewport, 1);
        Grid.SetRow(footer, 2);
        Content = surface;
        KeyDown += (_, e) => {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Left) { Navigate(-1); e.Handled = true; }
            else if (e.Key == Key.Right) { Navigate(1); e.Handled = true; }
        };
        // The first decode starts once the window is shown; the task is not awaited because Load
        // reports its own errors.
        Opened += (_, _) => _ = Load();
        // Closing marks the window disposed and cancels a running decode before the bitmap is
        // released.
        Closed += (_, _) => {
            // Set first so that a Load resuming after its decode sees it and disposes the new
            // bitmap instead of showing it.
            disposed = true;
            closed.Cancel();
            image.Source = null;
            bitmap?.Dispose(); bitmap = null;
        };
    }

    internal static string AttachmentName(MimeEntity entity) => entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? Localization.T("Picture");
    /// <summary>
    /// OfType drops attachments that are not MimePart, and only parts whose kind is "image" are
    /// kept.
    /// </summary>
    internal static List<MimePart> Pictures(MimeMessage message) => message.Attachments.OfType<MimePart>().Where(p => AttachmentTypes.Kind(p) == "image").ToList();

    internal void Navigate(int delta) {
        // There is no wrap-around, and nothing moves while saving, so the part being saved stays
        // the one shown.
        if (saving || index + delta < 0 || index + delta >= pictures.Count) return;
        index += delta;
        _ = Load();
    }

    private void SetZoom(double value) {
        if (bitmap is null || Loading) return;
        fit = false;
        // Clamped to 5%–800%: zooming in from 8 gives 10, which becomes 8.
        zoom = Math.Clamp(value, 0.05, 8);
        ResizePicture();
    }

    private void ResizePicture() {
        if (bitmap is null) return;
        // At 90 or 270 the axes swap. Example: a 2400×1600 bitmap at 90 in a 1000×600 viewport
        // gives box 1600 and high 2400, and fit zoom is min(958/1600, 558/2400) = 0.2325.
        bool turned = rotation % 180 != 0;
        var box = turned ? bitmap.PixelSize.Height : bitmap.PixelSize.Width;
        var high = turned ? bitmap.PixelSize.Width : bitmap.PixelSize.Height;
        // Fit never enlarges past 100% and leaves a 42-pixel margin, with at least 40 pixels of
        // room per axis.
        if (fit) zoom = Math.Min(1, Math.Min(Math.Max(40, viewport.Bounds.Width - 42) / box, Math.Max(40, viewport.Bounds.Height - 42) / high));
        // The image keeps its unrotated size, here 558×372, and the transform turns it about its
        // centre (Avalonia's default origin), while the frame takes the turned 372×558.
        image.Width = bitmap.PixelSize.Width * zoom;
        image.Height = bitmap.PixelSize.Height * zoom;
        image.RenderTransform = new RotateTransform(rotation);
        frame.Width = box * zoom;
        frame.Height = high * zoom;
        // Shows "Fit" in fit mode, otherwise a percentage in the UI culture; 0.8 shows as 80%.
        zoomLabel.Text = fit ? Localization.T("Fit") : zoom.ToString("P0", Localization.Culture);
    }

    private void Buttons() {
        previous.IsEnabled = !saving && index > 0;
        next.IsEnabled = !saving && index + 1 < pictures.Count;
        // Zoom, fit and rotate need a shown bitmap; save only needs loading to be over, so it
        // stays available after a failed decode.
        foreach (var b in new[] { minus, plus, fitButton, rotateButton }) b.IsEnabled = PreviewReady && !saving;
        saveButton.IsEnabled = !Loading && !saving;
    }

    private async Task Load() {
        int request = ++generation;
        var part = pictures[index];
        Loading = true; Error = "";
        // Each picture opens unturned and fitted.
        rotation = 0; fit = true;
        image.Source = null;
        // Released before decoding so the previous picture never shows under the new name.
        bitmap?.Dispose(); bitmap = null;
        frame.Width = frame.Height = 0;
        notice.Text = Localization.T("Opening image…"); notice.IsVisible = true;
        filename.Text = AttachmentName(part); Title = Localization.T("Image preview") + " — " + AttachmentName(part);
        position.Text = Localization.Format("Image {0} of {1}", index + 1, pictures.Count);
        detail.Text = "";
        Buttons();
        try {
            await decodeGate.WaitAsync(closed.Token);
            PreviewImage preview;
            try {
                // A request that waited behind the gate and was superseded skips decoding
                // altogether.
                if (request != generation) return;
                // The token only reflects closing, so a decode that goes stale mid-run still
                // finishes and its result is dropped below.
                preview = await Task.Run(() => Decode(part, closed.Token), closed.Token);
            } finally { decodeGate.Release(); }
            if (disposed || request != generation) { preview.Bitmap.Dispose(); return; }
            bitmap = preview.Bitmap;
            image.Source = bitmap;
            // Reports the oriented full-resolution size, not the downscaled bitmap's size.
            detail.Text = Localization.Format("{0} × {1} pixels", preview.Width, preview.Height) + (preview.Scaled ? " · " + Localization.T("Preview scaled for display.") : "");
            notice.IsVisible = false;
            ResizePicture();
        } catch (OperationCanceledException) when (closed.IsCancellationRequested) {
        } catch (Exception ex) {
            // InvalidDataException messages are user-facing text that is localized as it is; any
            // other failure gets the generic message, and only the current request reports.
            if (!disposed && request == generation) { Error = Localization.T(ex is InvalidDataException ? ex.Message : "This image could not be previewed. You can still save the attachment."); notice.Text = Error; notice.IsVisible = true; }
        } finally {
            // Only the current request clears Loading, so an older load finishing cannot unlock
            // controls while a newer one is decoding.
            if (!disposed && request == generation) { Loading = false; Buttons(); }
        }
    }

    private async Task SaveOriginal() {
        if (Loading || saving) return;
        // While saving, navigation is disabled so the part handed to save cannot change.
        saving = true; Buttons();
        try { await save(pictures[index], AttachmentName(pictures[index]), this); }
        catch (Exception) { notice.Text = Localization.T("The attachment could not be saved. Try again."); notice.IsVisible = true; }
        finally { saving = false; if (!disposed) Buttons(); }
    }

    internal static PreviewImage Decode(MimePart part, CancellationToken token) {
        if (part.Content is null) throw new InvalidDataException("This image could not be previewed. You can still save the attachment.");
        // DecodeTo undoes the transfer encoding into a buffer capped at MaxEncodedBytes.
        using var buffer = new PreviewBuffer(token);
        part.Content.DecodeTo(buffer, token);
        token.ThrowIfCancellationRequested();
        using var encoded = new SKMemoryStream(buffer.ToArray());
        // SKCodec.Create returns null for data it cannot recognise.
        using var codec = SKCodec.Create(encoded) ?? throw new InvalidDataException("This image format is not supported in the preview. You can still save it.");
        var info = codec.Info;
        // Example: 8000×5000 is 40,000,000 pixels, over MaxPixels, although both sides are under
        // 20,000.
        if (info.Width <= 0 || info.Height <= 0 || info.Width > 20_000 || info.Height > 20_000 || (long)info.Width * info.Height > MaxPixels) throw new InvalidDataException("This image is too large to preview safely. You can still save it.");
        // The long side is cut to 2400: 4000×3000 gives 0.6, while 1200×900 stays at 1.
        double scale = Math.Min(1, 2400.0 / Math.Max(info.Width, info.Height));
        // The codec may return a size other than the exact request; the canvas scale below
        // stretches the result to the target.
        var size = codec.GetScaledDimensions((float)scale);
        var target = new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var decoded = new SKBitmap(target);
        if (codec.GetPixels(target, decoded.GetPixels()) != SKCodecResult.Success) throw new InvalidDataException("This image could not be previewed. You can still save the attachment.");
        token.ThrowIfCancellationRequested();
        // The origins LeftTop through LeftBottom swap width and height.
        bool rotated = codec.EncodedOrigin >= SKEncodedOrigin.LeftTop;
        int outputWidth = rotated ? info.Height : info.Width, outputHeight = rotated ? info.Width : info.Height;
        // Example: 4000×3000 stored as RightTop gives output 3000×4000, drawn at 1800×2400.
        int width = Math.Max(1, (int)Math.Round(outputWidth * scale)), height = Math.Max(1, (int)Math.Round(outputHeight * scale));
        using var surface = SKSurface.Create(new SKImageInfo(width, height)) ?? throw new InvalidDataException("This image could not be previewed. You can still save the attachment.");
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Maps the decoded size onto the target; for swapped origins the decoded height spans the
        // target width.
        canvas.Scale((float)width / (rotated ? size.Height : size.Width), (float)height / (rotated ? size.Width : size.Height));
        // Each case moves and flips or turns the stored pixels into upright orientation; TopLeft
        // falls through and draws as stored.
        switch (codec.EncodedOrigin) {
            case SKEncodedOrigin.TopRight: canvas.Translate(size.Width, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(size.Width, size.Height); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, size.Height); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(size.Height, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(size.Height, size.Width); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, size.Width); canvas.RotateDegrees(270); break;
        }
        canvas.DrawBitmap(decoded, 0, 0);
        using var snapshot = surface.Snapshot();
        // The PNG re-encode yields a stream that the Avalonia Bitmap constructor loads.
        using var output = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        token.ThrowIfCancellationRequested();
        // Scaled is true only when the picture was reduced, which adds a note to the detail line.
        return new PreviewImage(new Bitmap(output.AsStream()), outputWidth, outputHeight, scale < 1);
    }

    internal static Button CreateButton(string text, Action action) {
        var b = Ui.Button(Localization.T(text), action, false);
        // The accessible name keeps the untranslated text, while the visible label is localized.
        AutomationProperties.SetName(b, text);
        return b;
    }

    private sealed class PreviewBuffer(CancellationToken token) : MemoryStream {
        /// <summary>
        /// Runs before each write. Example: with 26,214,000 bytes held, writing 500 more reaches
        /// 26,214,500, which is over the cap, so it throws before writing anything.
        /// </summary>
        private void Guard(int count) { token.ThrowIfCancellationRequested(); if (Position + count > MaxEncodedBytes) throw new InvalidDataException("This image is too large to preview safely. You can still save it."); }
        public override void Write(byte[] buffer, int offset, int count) { Guard(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Guard(buffer.Length); base.Write(buffer); }
    }

    internal sealed record PreviewImage(Bitmap Bitmap, int Width, int Height, bool Scaled);
}
