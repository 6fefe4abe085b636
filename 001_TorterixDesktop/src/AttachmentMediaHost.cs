/*
 * Hosts a native media player view inside an Avalonia control and mirrors its playback state into
 * managed properties. Open accepts only loopback HTTP attachment stream URIs and remembers the
 * last one, so a URI given before the native view exists is opened once CreateNativeControlCore
 * builds it. While the view exists, a 100 ms timer pulls state from native code and raises Changed
 * when anything differs. Transport commands also refresh at once.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia;

namespace Torterix.Desktop;

internal sealed class AttachmentMediaHost : NativeControlHost, IDisposable
{
    /// <summary>
    /// Filled in place by torterix_media_state: 0 ready, 1 failed, 2 playing, 3 duration, 4
    /// position, 5 width, 6 height; flags count as true when nonzero.
    /// </summary>
    private readonly double[] values = new double[7];
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private nint native;
    private Uri? pending;
    private bool silent;
    private bool disposed;

    internal event Action? Changed;
    internal int VideoWidth => (int)values[5];
    internal int VideoHeight => (int)values[6];
    internal bool Ready => values[0] != 0;
    internal bool Failed => values[1] != 0;
    internal bool Playing => values[2] != 0;
    internal double Duration => values[3];
    internal double Position => values[4];

    internal AttachmentMediaHost() =>
        poll.Tick += (_, _) => Refresh();

    private void Refresh()
    {
        if (native == 0 || disposed) return;
        // Copied first because the native call overwrites the array in place, and the comparison
        // needs the old values.
        var previous = values.ToArray();
        MacNative.torterix_media_state(native, values);
        if (!previous.SequenceEqual(values)) Changed?.Invoke();
    }

    internal void Open(Uri uri, bool silent)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttp || uri.Host != IPAddress.Loopback.ToString()
            || uri.Port <= 0 || !Regex.IsMatch(uri.AbsolutePath, "^/[0-9a-f]{48}/attachment\\.[a-z0-9]+$"))
            throw new InvalidDataException("Attachment playback requires its private loopback stream.");
        pending = uri;
        this.silent = silent;
        if (native != 0) MacNative.torterix_media_open(native, uri.AbsoluteUri, silent ? 1 : 0);
    }

    internal bool NativeVideoVisible => native != 0 && MacNative.torterix_media_visible(native) != 0;

    internal void CaptureNative(string file)
    {
        if (native == 0 || MacNative.torterix_media_capture(native, file) == 0)
            throw new IOException("The current native decoder frame is unavailable.");
    }

    internal void Play()
    {
        // Within 0.05 s of the end (for example position 9.96 of 10.0), rewind first so playback
        // starts again from the beginning.
        if (Duration > 0 && Position >= Duration - 0.05) Seek(0);
        Action(1);
    }

    internal void Pause() => Action(2);

    internal void Stop() => Action(3);

    internal void Seek(double seconds) => Action(4, Math.Clamp(seconds, 0, Duration));

    internal void Volume(double volume) => Action(5, Math.Clamp(volume, 0, 1));

    private void Action(int kind, double value = 0)
    {
        // Commands issued before the native view exists are dropped, unlike Open, which is
        // replayed at creation.
        if (native == 0) return;
        MacNative.torterix_media_action(native, kind, value);
        Refresh();
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        native = MacNative.torterix_media_create();
        if (pending != null)
            MacNative.torterix_media_open(native, pending.AbsoluteUri, silent ? 1 : 0);
        poll.Start();
        return new PlatformHandle(native, "NSView");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        poll.Stop();
        if (native != 0)
        {
            MacNative.torterix_media_action(native, 3, 0);
            MacNative.torterix_release(native);
            native = 0;
        }
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        poll.Stop();
        if (native != 0)
        {
            MacNative.torterix_media_action(native, 3, 0);
            MacNative.torterix_release(native);
            native = 0;
        }
    }
}
