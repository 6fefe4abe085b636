/*
 * Plays 16-bit PCM WAV data, renders a continuous keystroke sound stream and records microphone
 * audio through the Win32 waveOut/waveIn API, using no device callbacks. Each playback or
 * recording owns one device, a pinned managed sample array and an unmanaged header block. The
 * header is prepared and queued, and later its device-written flags are read back by polling.
 * Typing presses go through one shared stream guarded by a lock: callers enqueue events, and a
 * background task drains them into three small rotating buffers. Teardown resets the device before
 * unpreparing headers, then frees the header memory and unpins the samples.
 */
using System.Runtime.InteropServices;
using Torterix.Core;

namespace Torterix.Desktop;

/// <summary>Small Win32-only playback and recording engine (winmm).</summary>
internal static class WindowsAudio
{
    /// <summary>
    /// Mirrors the WAVEFORMATEX layout field by field; Extra is the trailing size word and stays
    /// zero here because only plain PCM is described.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Format
    {
        public ushort Tag, Channels;
        public uint Rate, BytesPerSecond;
        public ushort Align, Bits, Extra;
    }

    /// <summary>
    /// Mirrors WAVEHDR. The device updates Flags and Recorded in the unmanaged copy, so callers
    /// read them back with PtrToStructure rather than keeping a managed instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Header
    {
        public nint Data;
        public uint Length, Recorded;
        public nuint User;
        public uint Flags, Loops;
        public nint Next;
        public nuint Reserved;
    }

    /// <summary>
    /// An id of uint.MaxValue selects the wave mapper, and zero callback flags mean completion is
    /// found by polling header flags.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern uint waveOutOpen(out nint device, uint id, ref Format format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint waveOutPrepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutWrite(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutSetVolume(nint device, uint volume);
    [DllImport("winmm.dll")]
    private static extern uint waveOutReset(nint device);
    [DllImport("winmm.dll")]
    private static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutClose(nint device);

    /// <summary>
    /// typing is the one live stream, and typingLock serialises replacing and stopping it. The
    /// counters are diagnostics exposed through TypingStats. typingRetryAfter is a TickCount64
    /// deadline set after a device failure, and Type ignores presses until it passes.
    /// </summary>
    private static TypingStream? typing;
    private static readonly object typingLock = new();
    private static int typingDevices, typingBuffers, typingErrors;
    private static long typingRetryAfter;
    internal static (int Devices, int Buffers, int Errors) TypingStats => (Volatile.Read(ref typingDevices), Volatile.Read(ref typingBuffers), Volatile.Read(ref typingErrors));

    /// <summary>
    /// One-shot player: the constructor parses the WAV, opens the device and queues a single
    /// buffer. The caller polls Complete and must Dispose to release the device and the pinned
    /// samples.
    /// </summary>
    public sealed class Playback : IDisposable
    {
        private nint device, header;
        private GCHandle data;
        private bool disposed;
        public double Duration { get; }

        public Playback(string file, int volume) : this(File.ReadAllBytes(file), volume) { }

        public Playback(byte[] bytes, int volume)
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(Localization.T("Not a WAV sound."));
            r.ReadUInt32(); // container size
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(Localization.T("Not a WAV sound."));
            Format format = default;
            byte[]? samples = null;
            // Walks RIFF chunks: each has a 4-character id and a 32-bit size, and odd sizes are
            // padded to even length.
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                var id = new string(r.ReadChars(4));
                var size = r.ReadUInt32();
                // Adds the pad byte, so a 5-byte chunk ends 6 bytes on. The +1 tolerance on the
                // next line accepts a file that omits its final pad byte.
                var end = r.BaseStream.Position + size + size % 2;
                if (end > r.BaseStream.Length + 1) throw new InvalidDataException(Localization.T("Truncated sound."));
                if (id == "fmt ")
                {
                    format.Tag = r.ReadUInt16(); format.Channels = r.ReadUInt16(); format.Rate = r.ReadUInt32();
                    format.BytesPerSecond = r.ReadUInt32(); format.Align = r.ReadUInt16(); format.Bits = r.ReadUInt16();
                }
                else if (id == "data") samples = r.ReadBytes(checked((int)size));
                // The clamp keeps the loop condition true to the end when that last pad byte is
                // absent.
                r.BaseStream.Position = Math.Min(end, r.BaseStream.Length);
            }
            // Only 16-bit integer PCM (tag 1) is accepted. BytesPerSecond must be non-zero because
            // it is the divisor below.
            if (samples == null || format.Tag != 1 || format.Bits != 16 || format.BytesPerSecond == 0)
                throw new InvalidDataException(Localization.T("Unsupported PCM sound."));
            // For example, 96000 bytes at 48000 bytes per second gives 2.0 seconds.
            Duration = (double)samples.Length / format.BytesPerSecond;
            // A failure partway through setup releases whatever was acquired so far. Dispose
            // tolerates zero handles and an unallocated GCHandle.
            try
            {
                Check(waveOutOpen(out device, uint.MaxValue, ref format, 0, 0, 0));
                // Maps 0–100 to 0–65535; 50 gives 3276750 / 100 = 32767. The same value goes in
                // the low and high words, which set the left and right channels.
                var gain = (uint)(Math.Clamp(volume, 0, 100) * 65535 / 100);
                waveOutSetVolume(device, gain | (gain << 16));
                // The samples stay pinned until Dispose because the device reads them in place.
                data = GCHandle.Alloc(samples, GCHandleType.Pinned);
                header = Marshal.AllocHGlobal(Marshal.SizeOf<Header>());
                Marshal.StructureToPtr(new Header { Data = data.AddrOfPinnedObject(), Length = (uint)samples.Length }, header, false);
                Check(waveOutPrepareHeader(device, header, (uint)Marshal.SizeOf<Header>()));
                Check(waveOutWrite(device, header, (uint)Marshal.SizeOf<Header>()));
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Bit 1 is WHDR_DONE, set by the device once the buffer has played. The disposed test must
        /// come first because the header memory is freed by then.
        /// </summary>
        public bool Complete => disposed || (Marshal.PtrToStructure<Header>(header).Flags & 1) != 0;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (device != 0)
            {
                // Reset hands the queued buffer back so that unprepare and close can succeed.
                waveOutReset(device);
                if (header != 0) waveOutUnprepareHeader(device, header, (uint)Marshal.SizeOf<Header>());
                waveOutClose(device);
            }
            if (header != 0) Marshal.FreeHGlobal(header);
            if (data.IsAllocated) data.Free();
            device = header = 0;
        }
    }

    /// <summary>Throws when a winmm call reports a failure.</summary>
    internal static void Check(uint code)
    {
        if (code != 0) throw new InvalidOperationException(Localization.Format("Windows audio device unavailable ({0}). Check your audio/microphone settings.", code));
    }

    /// <summary>
    /// Returns null in test mode or off Windows, so callers must accept a null playback.
    /// </summary>
    public static Playback? Play(string file, int volume, bool test = false)
        => test || !OperatingSystem.IsWindows() ? null : new Playback(file, volume);

    public static Playback? Play(byte[] wav, int volume, bool test = false)
        => test || !OperatingSystem.IsWindows() ? null : new Playback(wav, volume);

    /// <summary>Starts or updates the continuous typing voice.</summary>
    public static void Type(TypingStroke stroke, int volume)
    {
        // Presses are dropped when muted, off Windows, or within 3 seconds of a device failure.
        if (!OperatingSystem.IsWindows() || volume <= 0 || Environment.TickCount64 < Interlocked.Read(ref typingRetryAfter)) return;
        lock (typingLock)
        {
            // A stream whose worker has exited, through an error or Stop, is replaced on the next
            // press; this is how a failed device is retried once the backoff ends.
            if (typing == null || typing.Finished) typing = new();
            typing.Press(stroke, volume);
        }
    }

    /// <summary>Silences the typing voice immediately.</summary>
    public static void StopAll()
    {
        lock (typingLock)
        {
            // Stop only signals the worker. The device is released in the worker's finally, and a
            // later Type starts a new stream.
            typing?.Stop();
            typing = null;
        }
    }

    /// <summary>One callback-free waveOut device, recreated only while typing is still wanted.</summary>
    private sealed class TypingStream
    {
        /// <summary>
        /// These are set on one thread and read on another; volatile keeps each side seeing the
        /// other's writes.
        /// </summary>
        private volatile bool stopping;
        public volatile bool Finished;
        private readonly System.Collections.Concurrent.ConcurrentQueue<(TypingStroke Stroke, int Volume, long At)> events = new();
        private readonly AutoResetEvent wake = new(false);
        /// <summary>
        /// Starts at creation time so the idle test cannot trip before the first press is dequeued.
        /// </summary>
        private long lastPress = Environment.TickCount64;

        public TypingStream() => System.Threading.Tasks.Task.Run(Run);

        public void Press(TypingStroke stroke, int volume)
        {
            lastPress = Environment.TickCount64;
            // At most 32 presses wait in the queue and extra ones are discarded, yet lastPress and
            // the wake signal still update.
            if (events.Count < 32) events.Enqueue((stroke, volume, lastPress));
            wake.Set();
        }

        public void Stop()
        {
            stopping = true;
            wake.Set();
        }

        /// <summary>
        /// Worker: opens a 24 kHz mono 16-bit device and keeps three buffers cycling. It feeds
        /// queued presses to the engine until Stop is called or a winmm call fails.
        /// </summary>
        private void Run()
        {
            nint device = 0;
            var buffers = new List<(short[] Samples, GCHandle Data, nint Header)>();
            try
            {
                var engine = new TypingAudio();
                // 24000 samples per second × 2 bytes = 48000 bytes per second; Align 2 is one
                // 16-bit mono frame.
                var format = new Format { Tag = 1, Channels = 1, Rate = 24000, BytesPerSecond = 48000, Align = 2, Bits = 16 };
                Check(waveOutOpen(out device, uint.MaxValue, ref format, 0, 0, 0));
                Interlocked.Increment(ref typingDevices);
                for (var i = 0; i < 3; i++)
                {
                    // 240 samples at 24 kHz is 10 ms. The header Length is in bytes, hence the ×2.
                    var samples = new short[240];
                    var data = GCHandle.Alloc(samples, GCHandleType.Pinned);
                    var header = Marshal.AllocHGlobal(Marshal.SizeOf<Header>());
                    buffers.Add((samples, data, header));
                    Marshal.StructureToPtr(new Header { Data = data.AddrOfPinnedObject(), Length = (uint)samples.Length * 2 }, header, false);
                    Check(waveOutPrepareHeader(device, header, (uint)Marshal.SizeOf<Header>()));
                }
                while (!stopping)
                {
                    // Only stale queued work is dropped.
                    while (events.TryDequeue(out var press))
                    {
                        // A press older than 100 ms is skipped rather than played late.
                        if (Environment.TickCount64 - press.At < 100) engine.Press(press.Stroke, press.Volume);
                    }
                    // Goes idle once a second has passed since the last press and no voice is
                    // sounding. The wait ends early on a new press or on Stop.
                    if (Environment.TickCount64 - lastPress > 1000 && engine.ActiveVoices == 0)
                    {
                        wake.WaitOne(500); // An idle session does not keep rendering.
                        continue;
                    }
                    foreach (var item in buffers)
                    {
                        var header = Marshal.PtrToStructure<Header>(item.Header);
                        // A buffer is refilled when it is not queued (the 0x10 in-queue bit is
                        // clear, as before its first write) or when the device has marked it done
                        // (bit 1).
                        if ((header.Flags & 0x10) == 0 || (header.Flags & 1) != 0)
                        {
                            engine.Render(item.Samples);
                            Check(waveOutWrite(device, item.Header, (uint)Marshal.SizeOf<Header>()));
                            Interlocked.Increment(ref typingBuffers);
                        }
                    }
                    // A short sleep between polls, because no device callback signals a finished
                    // buffer.
                    Thread.Sleep(4);
                }
            }
            catch (Exception ex)
            {
                // Any failure blocks Type for 3 seconds and ends this stream; the first press
                // after that creates a fresh one.
                Interlocked.Exchange(ref typingRetryAfter, Environment.TickCount64 + 3000);
                Interlocked.Increment(ref typingErrors);
                DiagnosticLog.Event("typing.audio-unavailable", exception: ex);
            }
            finally
            {
                // Runs on every exit. Buffers added before an exception are still freed, and if
                // the open failed, device stays 0 and no winmm call is made on it.
                if (device != 0) waveOutReset(device);
                foreach (var item in buffers)
                {
                    var value = item;
                    if (device != 0) waveOutUnprepareHeader(device, value.Header, (uint)Marshal.SizeOf<Header>());
                    Marshal.FreeHGlobal(value.Header);
                    if (value.Data.IsAllocated) value.Data.Free();
                }
                if (device != 0) waveOutClose(device);
                // Set last, so when Type sees it and replaces the stream, this device is already
                // released.
                Finished = true;
            }
        }
    }
}

/// <summary>16-bit mono WAV recorder using the default microphone.</summary>
internal sealed class VoiceRecorder : IDisposable
{
    [DllImport("winmm.dll")]
    private static extern uint waveInOpen(out nint device, uint id, ref WindowsAudio.Format format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint waveInPrepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInAddBuffer(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInStart(nint device);
    [DllImport("winmm.dll")]
    private static extern uint waveInStop(nint device);
    [DllImport("winmm.dll")]
    private static extern uint waveInReset(nint device);
    [DllImport("winmm.dll")]
    private static extern uint waveInUnprepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInClose(nint device);

    private nint device, header;
    private GCHandle data;
    /// <summary>
    /// A single fixed buffer of 24000 × 2 × 60 = 2,880,000 bytes, which holds at most 60 seconds of
    /// audio.
    /// </summary>
    private readonly byte[] buffer = new byte[24000 * 2 * 60];
    private bool disposed;

    /// <summary>
    /// Recording starts at construction into the single queued buffer; Save stops it and writes
    /// whatever was captured.
    /// </summary>
    public VoiceRecorder()
    {
        var format = new WindowsAudio.Format { Tag = 1, Channels = 1, Rate = 24000, BytesPerSecond = 48000, Align = 2, Bits = 16 };
        try
        {
            WindowsAudio.Check(waveInOpen(out device, uint.MaxValue, ref format, 0, 0, 0));
            data = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            header = Marshal.AllocHGlobal(Marshal.SizeOf<WindowsAudio.Header>());
            Marshal.StructureToPtr(new WindowsAudio.Header { Data = data.AddrOfPinnedObject(), Length = (uint)buffer.Length }, header, false);
            WindowsAudio.Check(waveInPrepareHeader(device, header, (uint)Marshal.SizeOf<WindowsAudio.Header>()));
            WindowsAudio.Check(waveInAddBuffer(device, header, (uint)Marshal.SizeOf<WindowsAudio.Header>()));
            WindowsAudio.Check(waveInStart(device));
        }
        catch { Dispose(); throw; }
    }

    public void Save(string file)
    {
        if (disposed) throw new ObjectDisposedException(nameof(VoiceRecorder));
        // Stop and then reset, so the device returns the buffer and Recorded holds the final byte
        // count.
        waveInStop(device);
        waveInReset(device);
        var length = (int)Marshal.PtrToStructure<WindowsAudio.Header>(header).Recorded;
        // 4800 bytes is 0.1 s at 48000 bytes per second.
        if (length < 4800) throw new InvalidOperationException(Localization.T("Record a little longer before saving."));
        using var wav = new MemoryStream();
        using var memory = new BinaryWriter(wav);
        // Writes a 44-byte header. The RIFF size is 36 + data length: 4 bytes for WAVE, 24 for the
        // fmt chunk and 8 for the data chunk header. The format fields match the constructor's
        // recording format.
        memory.Write("RIFF"u8);
        memory.Write(36 + length);
        memory.Write("WAVEfmt "u8);
        memory.Write(16);
        memory.Write((short)1);
        memory.Write((short)1);
        memory.Write(24000);
        memory.Write(48000);
        memory.Write((short)2);
        memory.Write((short)16);
        memory.Write("data"u8);
        memory.Write(length);
        memory.Write(buffer, 0, length);
        memory.Flush();
        AttachmentFiles.Write(file, wav.ToArray());
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (device != 0)
        {
            waveInStop(device);
            waveInReset(device);
            if (header != 0) waveInUnprepareHeader(device, header, (uint)Marshal.SizeOf<WindowsAudio.Header>());
            waveInClose(device);
        }
        if (header != 0) Marshal.FreeHGlobal(header);
        if (data.IsAllocated) data.Free();
        device = header = 0;
    }
}
