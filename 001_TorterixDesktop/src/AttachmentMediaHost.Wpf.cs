/*
 * Embeds a WPF MediaElement in an HwndSource child window that Avalonia's NativeControlHost places
 * in the layout. It exposes play, pause, stop, seek and volume controls along with state flags.
 * MediaElement events set Ready, Failed and Playing and raise Changed, which Play, Pause and Stop
 * also raise. Open loads media paused, and duration and position read as 0 until media has opened.
 * Destroying the native control disposes the player, after which Play, Pause and Stop do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Torterix.Desktop;

/// <summary>
/// Avalonia has no media playback control on this platform. A WPF media
/// player lives inside its own HWND host embedded in the Avalonia layout.
/// </summary>
internal sealed class AttachmentMediaHost : NativeControlHost, IDisposable
{
    /// <summary>
    /// Manual loading lets the Play and Pause calls control playback. Unloading closes the media.
    /// </summary>
    private readonly MediaElement player = new()
    { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
      Stretch = System.Windows.Media.Stretch.Uniform, Volume = .6 };
    private HwndSource? source;
    private bool disposed;
    internal bool Ready { get; private set; }
    internal bool Failed { get; private set; }
    internal bool Playing { get; private set; }
    internal int VideoWidth => player.NaturalVideoWidth;
    internal int VideoHeight => player.NaturalVideoHeight;
    internal double Duration => player.NaturalDuration.HasTimeSpan
        ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
    internal double Position => Ready ? player.Position.TotalSeconds : 0;
    internal event Action? Changed;

    internal AttachmentMediaHost()
    {
        player.MediaOpened += (_, _) => { Ready = true; Failed = false; Changed?.Invoke(); };
        player.MediaFailed += (_, _) => { Ready = false; Failed = true; Playing = false; Changed?.Invoke(); };
        // At the end of the media, playback is marked stopped and paused, and a later Play
        // rewinds.
        player.MediaEnded += (_, _) => { Playing = false; player.Pause(); Changed?.Invoke(); };
    }

    internal void Open(Uri uri, bool silent)
    {
        // A silent open sets volume to 0, where it stays until Volume is called.
        if (silent) player.Volume = 0;
        player.Source = uri;
        player.Pause();
    }
    internal void Play()
    {
        if (disposed) return;
        // Playing within 0.05 s of the end restarts from zero; for example, a 10 s clip at 9.97 s
        // rewinds.
        if (Ready && Duration > 0 && Position >= Duration - .05)
            player.Position = TimeSpan.Zero;
        player.Play(); Playing = true; Changed?.Invoke();
    }
    internal void Pause()
    {
        if (disposed) return;
        player.Pause(); Playing = false; Changed?.Invoke();
    }
    internal void Stop()
    {
        if (disposed) return;
        player.Stop(); Playing = false; Changed?.Invoke();
    }
    internal void Seek(double seconds)
    {
        // Ignored until media is ready. The target is clamped to 0..Duration, so seeking to 15 on
        // a 10 s clip lands at 10.
        if (Ready) player.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Duration));
    }
    internal void Volume(double value) => player.Volume = Math.Clamp(value, 0, 1);

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        source = new HwndSource(new HwndSourceParameters("TORTERIX attachment player")
        {
            ParentWindow = parent.Handle, WindowStyle = 0x50010000,
            Width = Math.Max(1, (int)Bounds.Width), Height = Math.Max(1, (int)Bounds.Height)
        });
        source.RootVisual = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.Black, Child = player };
        return new PlatformHandle(source.Handle, "HWND");
    }

    /// <summary>
    /// Tearing down the native window fully disposes the player, and a later native control does
    /// not revive it.
    /// </summary>
    protected override void DestroyNativeControlCore(IPlatformHandle control) => Dispose();

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        player.Close();
        player.Source = null;
        Playing = false;
        if (source != null)
        {
            source.RootVisual = null;
            source.Dispose();
            source = null;
        }
    }
}
