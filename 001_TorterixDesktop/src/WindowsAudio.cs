/*
 * Plays sounds on macOS through native bridge calls and runs one background stream for typing
 * sounds. Playback owns a native player for a single clip. Play returns null off macOS, or for
 * test sounds unless "--qa-audible" was passed. Type hands strokes to a TypingStream, which is
 * created under gate and replaced once its worker has finished. That worker mixes strokes through
 * TypingAudio and feeds 240-sample buffers to the native player. A worker failure blocks new
 * streams for three seconds. Counters expose diagnostics, and WriteHeader writes a 16-bit mono WAV
 * header.
 */
using System.Collections.Concurrent;
using System.Threading;
using Torterix.Core;

namespace Torterix.Desktop;

static class WindowsAudio
{
    internal static int ClipsStarted;
    private static int devices, buffers, errors, letters, spaces, returns;
    internal static double LastClipSeconds;
    private static Torterix.Desktop.WindowsAudio.TypingStream? typing;
    /// <summary>
    /// A TickCount64 time in milliseconds; Type does nothing until it has passed.
    /// </summary>
    private static long retryAfter;
    private static readonly object gate = new();
    /// <summary>Live diagnostics for the isolated typing stream, with the letter, space and return strokes it has played.</summary>
    internal static (int Devices, int Buffers, int Errors, int Letters, int Spaces, int Returns) TypingStats => (Volatile.Read(ref devices), Volatile.Read(ref buffers), Volatile.Read(ref errors), Volatile.Read(ref letters), Volatile.Read(ref spaces), Volatile.Read(ref returns));
    /// <summary>
    /// Only key, space and return strokes are counted; other kinds change no counter.
    /// </summary>
    private static void Played(Torterix.Core.TypingStroke stroke)
    {
        if (stroke == Torterix.Core.TypingStroke.Key) Interlocked.Increment(ref letters);
        else if (stroke == Torterix.Core.TypingStroke.Space) Interlocked.Increment(ref spaces);
        else if (stroke == Torterix.Core.TypingStroke.Return) Interlocked.Increment(ref returns);
    }

    public sealed class Playback : IDisposable
    {
        private nint player;
        public double Duration { get; }

        public Playback(string file, int volume) : this(File.ReadAllBytes(file), volume) { }

        public Playback(byte[] bytes, int volume = 100)
        {
            // Volume is clamped to 0–100 and scaled to 0–1, so 150 plays at 1.0 and 40 at 0.4.
            player = MacNative.torterix_audio_play(bytes, bytes.Length, Math.Clamp(volume, 0, 100) / 100d);
            if (player == 0) throw new InvalidOperationException("The Mac audio device could not play this sound.");
            Duration = MacNative.torterix_audio_duration(player);
            LastClipSeconds = Duration;
            Interlocked.Increment(ref ClipsStarted);
        }

        /// <summary>
        /// True after Dispose, or once native reports the clip no longer playing.
        /// </summary>
        public bool Complete => player == 0 || MacNative.torterix_audio_playing(player) == 0;
        public void Dispose()
        {
            if (player != 0)
            {
                MacNative.torterix_audio_stop(player);
                player = 0;
            }
        }
    }

    // Playback goes through the macOS bridge; other systems play nothing, as the Windows copy does off Windows.
    public static Playback? Play(string file, int volume, bool test = false) =>
        OperatingSystem.IsMacOS() && (!test || Program.Args.Contains("--qa-audible")) ? new Playback(file, volume) : null;

    public static Playback? Play(byte[] wav, int volume, bool test = false) =>
        OperatingSystem.IsMacOS() && (!test || Program.Args.Contains("--qa-audible")) ? new Playback(wav, volume) : null;

    public static void Type(Torterix.Core.TypingStroke stroke, int volume)
    {
        // Returns early when volume is zero or below, or during the retry window set after a
        // worker failure.
        if (!OperatingSystem.IsMacOS() || volume <= 0 || Environment.TickCount64 < Interlocked.Read(ref retryAfter)) return;
        lock (gate)
        {
            // A finished worker, such as one that failed, is replaced on the next stroke.
            if (typing == null || typing.Finished) typing = new();
            typing.Press(stroke, volume);
        }
    }

    private sealed class TypingStream
    {
        /// <summary>
        /// Each stroke is stamped with its press time so the worker can drop stale ones.
        /// </summary>
        private readonly ConcurrentQueue<(Torterix.Core.TypingStroke Stroke, int Volume, long At)> events = new();
        private readonly AutoResetEvent wake = new(false);
        private long lastPress = Environment.TickCount64;
        private volatile bool stopping;
        public volatile bool Finished;

        public TypingStream() => Task.Run(Run);

        public void Press(Torterix.Core.TypingStroke stroke, int volume)
        {
            lastPress = Environment.TickCount64;
            // At most 32 strokes wait; extra ones are dropped but still count as activity and wake
            // the worker.
            if (events.Count < 32) events.Enqueue((stroke, volume, lastPress));
            wake.Set();
        }

        public void Stop()
        {
            stopping = true;
            wake.Set();
        }

        private void Run()
        {
            nint player = 0;
            try
            {
                var engine = new Torterix.Core.TypingAudio();
                var pcm = new short[240];
                player = MacNative.torterix_typing_create();
                if (player == 0) throw new InvalidOperationException("The Mac typing audio device is unavailable.");
                Interlocked.Increment(ref devices);
                while (!stopping)
                {
                    while (events.TryDequeue(out var e))
                    {
                        // Strokes older than 100 ms are dequeued without sounding, so a delayed
                        // worker does not play them late.
                        if (Environment.TickCount64 - e.At < 100) { engine.Press(e.Stroke, e.Volume); Played(e.Stroke); }
                    }

                    // Idle means more than one second since the last press with no voice still
                    // sounding. The worker then waits up to 100 ms for a wake.
                    var idle = Environment.TickCount64 - lastPress > 1000 && engine.ActiveVoices == 0;
                    if (idle) { wake.WaitOne(100); continue; }
                    // Keeps at most three buffers queued natively, rendering one more each 4 ms
                    // pass when fewer are waiting.
                    if (MacNative.torterix_typing_queued(player) < 3)
                    {
                        engine.Render(pcm);
                        MacNative.torterix_typing_submit(player, pcm, pcm.Length);
                        Interlocked.Increment(ref buffers);
                    }
                    Thread.Sleep(4);
                }
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref errors);
                // Blocks new streams for 3,000 ms after a failure, so strokes during that time are
                // ignored.
                Interlocked.Exchange(ref retryAfter, Environment.TickCount64 + 3000);
                DiagnosticLog.Event("typing.audio-unavailable", exception: e);
            }
            finally { if (player != 0) MacNative.torterix_typing_stop(player); Finished = true; }
        }
    }

    /// <summary>
    /// Writes PCM format 1, one channel, 24,000 Hz, 48,000 bytes per second (24,000 × 2 bytes),
    /// 2-byte blocks and 16 bits. For 48,000 data bytes the RIFF size is 48,036.
    /// </summary>
    internal static void WriteHeader(BinaryWriter writer, int bytes)
    {
        writer.Write("RIFF"u8); writer.Write(36 + bytes); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1); writer.Write(24000); writer.Write(48000);
        writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(bytes);
    }

    public static void StopAll()
    {
        // Signals the current worker to stop and drops it, so the next Type starts a new stream.
        lock (gate) { typing?.Stop(); typing = null; }
    }
}
