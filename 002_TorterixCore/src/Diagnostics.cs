/*
 * Keeps a size-bounded diagnostic log under the profile's "diagnostics" folder. Static Event calls
 * add entries to a bounded queue, and one background thread serializes each entry to JSON, passes
 * it through LocalMailProtection.Protect and appends it as a "DPAPI:" base64 line, rotating into
 * up to four numbered generations. Measure records operation start and end and keeps open
 * operations in a shared dictionary that health and stall events list. Export and ReadText turn
 * protected lines back into text, and Export shares filesGate with the writer so a snapshot never
 * interleaves with rotation. DiagnosticGate times a one-slot semaphore, and ResponsivenessMonitor
 * probes a posting callback on a timer to report stalls.
 */
namespace Torterix.Core;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

public sealed class DiagnosticLog : IDisposable
{
    /// <summary>
    /// Active is filled only for "ui.stalled" and "health" events, and Frames only when an
    /// exception is passed to Event.
    /// </summary>
    private sealed record Entry(
        DateTimeOffset Utc, string Event, string? Operation, double? Milliseconds,
        long? Count, string? ErrorType, int? ErrorCode, string[]? Frames, string? Active);

    private readonly System.Threading.Thread writer;
    private readonly long maxBytes;
    public static DiagnosticLog? Current { get; private set; }
    /// <summary>
    /// Returns null instead of throwing when the constructor fails, for example when the
    /// diagnostics folder cannot be created.
    /// </summary>
    public static DiagnosticLog? TryStart(string profile, string version)
    {
        try { return new DiagnosticLog(profile, version); }
        catch { return null; }
    }
    public string DirectoryPath { get; }
    public string FilePath => System.IO.Path.Combine(DirectoryPath, "torterix.log");
    public long Dropped => System.Threading.Interlocked.Read(ref dropped);
    /// <summary>
    /// Capacity 2048; when full, Event does not block but counts the entry in dropped.
    /// </summary>
    private readonly BlockingCollection<Entry> queue = new(2048);
    /// <summary>
    /// Keyed by the Measure sequence id, so ordering by key lists open operations oldest first.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> active = [];
    /// <summary>
    /// Serializes the writer's append and rotation with Export, so a snapshot never sees files
    /// mid-move.
    /// </summary>
    private readonly object filesGate = new();
    private long sequence, dropped;
    private int disposed;
    /// <summary>
    /// Becomes false once the writer loop fails; the queue then fills to capacity and later entries
    /// are counted as dropped.
    /// </summary>
    public bool Available { get; private set; } = true;

    public DiagnosticLog(string profile, string version, long maxBytes = 2L * 1024 * 1024)
    {
        // Smaller requests are raised to 1024 bytes, so maxBytes 10 becomes 1024.
        this.maxBytes = Math.Max(1024, maxBytes);
        DirectoryPath = System.IO.Path.Combine(profile, "diagnostics");
        System.IO.Directory.CreateDirectory(DirectoryPath);
        // Encrypt logs written before this capability.
        foreach (var file in new System.IO.DirectoryInfo(DirectoryPath).EnumerateFiles("torterix.log*"))
        {
            var lines = System.IO.File.ReadAllLines(file.FullName);
            // A file is rewritten only when some non-empty line lacks the prefix; prefixed and
            // blank lines are kept unchanged, and '\r' endings are lost because ReadAllLines
            // strips them.
            if (lines.Any(line => line.Length > 0 && !line.StartsWith("DPAPI:", StringComparison.Ordinal)))
                Profile.AtomicWrite(file.FullName, Encoding.UTF8.GetBytes(string.Join('\n', lines.Select(line =>
                    line.Length == 0 || line.StartsWith("DPAPI:", StringComparison.Ordinal) ? line :
                    "DPAPI:" + Convert.ToBase64String(LocalMailProtection.Protect(Encoding.UTF8.GetBytes(line))))) + '\n'));
        }
        // Creates torterix.log when it is missing, so the writer and Export have a current file
        // from the start.
        using (new System.IO.FileStream(FilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read)) { }
        // Current is set before the writer starts so the two startup events below are queued; a
        // later instance replaces this one as Current.
        Current = this;
        writer = new(WriteLoop) { IsBackground = true, Name = "TORTERIX diagnostic writer" };
        writer.Start();
        Event("session.start", "version." + version);
        Event("runtime", "dotnet." + Environment.Version);
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 value, cut to its first 12 characters (48 bits).
    /// </summary>
    public static string Reference(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..12];

    /// Stream a bounded per-generation snapshot so concurrent rotation cannot
    /// make the export too large to hold in memory.
    public void Export(System.IO.Stream output)
    {
        lock (filesGate)
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
            // Oldest generation first; a missing generation is skipped by the
            // FileNotFoundException catch.
            foreach (var name in new[] { "torterix.log.4", "torterix.log.3", "torterix.log.2", "torterix.log.1", "torterix.log" })
            {
                try
                {
                    using var source = new System.IO.FileStream(System.IO.Path.Combine(DirectoryPath, name),
                        System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
                    // Takes at most the first 3 MiB of each file, so the int cast cannot overflow.
                    var copyLength = (int)Math.Min(source.Length, 3L * 1024 * 1024);
                    var buffer = new byte[copyLength];
                    source.ReadExactly(buffer);
                    // Cutting at the last newline drops a partial trailing line; a file with no
                    // newline yields an empty zip entry.
                    var boundary = Array.LastIndexOf(buffer, (byte)'\n');
                    using var entry = zip.CreateEntry(name).Open();
                    if (boundary >= 0)
                    {
                        var text = Encoding.UTF8.GetBytes(Decode(Encoding.UTF8.GetString(buffer, 0, boundary + 1)));
                        entry.Write(text);
                    }
                }
                catch (System.IO.FileNotFoundException) { }
            }
        }
    }

    public static void Event(string name, string? operation = null, double? milliseconds = null,
        long? count = null, Exception? exception = null)
    {
        // Silently records nothing when no log is current or it is disposed.
        if (Current is not { } log || Volatile.Read(ref log.disposed) != 0) return;
        // Up to 12 frames, each written as "DeclaringType.Method".
        var frames = exception is null ? null : new StackTrace(exception).GetFrames()
            .Take(12).Select(f => f.GetMethod()).Select(m => m?.DeclaringType?.FullName + "." + m?.Name).ToArray();
        var entry = new Entry(DateTimeOffset.UtcNow, name, operation, milliseconds, count,
            exception?.GetType().FullName, exception?.HResult, frames,
            name is "ui.stalled" or "health" ? string.Join(",", log.active.OrderBy(p => p.Key).Select(p => p.Value).Take(16)) : null);
        // TryAdd without a timeout returns false at once when the queue is full.
        try { if (!log.queue.TryAdd(entry)) Interlocked.Increment(ref log.dropped); }
        catch (InvalidOperationException) { } // the queue no longer accepts entries after disposal
    }

    private sealed class Scope(DiagnosticLog? log, long id, string operation) : IDisposable
    {
        readonly long started = Stopwatch.GetTimestamp();
        int ended;
        public void Dispose()
        {
            // Makes Dispose idempotent, so a second call emits no duplicate end event.
            if (Interlocked.Exchange(ref ended, 1) != 0) return;
            // log is null when no log was current at Measure time; the end event is then still
            // sent but recorded only if a log is current by then.
            log?.active.TryRemove(id, out _);
            // Duration is measured from the Scope's construction, right after the start event.
            Event("operation.end", operation, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }
    /// Record only elapsed time, start as baseline, and end/duration as
    /// confirmation. Waiting scopes are separate from their protected run.
    public static IDisposable Measure(string operation)
    {
        if (Current is not { } log) return new Scope(null, 0, operation);
        // Ids start at 1 and grow per log instance.
        var id = Interlocked.Increment(ref log.sequence);
        log.active[id] = operation;
        Event("operation.start", operation);
        return new Scope(log, id, operation);
    }

    private void WriteLoop()
    {
        System.IO.StreamWriter? output = null;
        try
        {
            foreach (var entry in queue.GetConsumingEnumerable())
            {
                lock (filesGate)
                {
                    // Opened lazily under the lock, and reopened after each rotation.
                    output ??= new(
                        new System.IO.FileStream(FilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read),
                        new UTF8Encoding(false));
                    // Size is checked before writing, so the current file can exceed maxBytes by
                    // one entry line.
                    if (output.BaseStream.Length >= maxBytes)
                    {
                        output.Dispose(); output = null;
                        // Deleting .4 first drops the oldest generation; then .3→.4, .2→.3, .1→.2
                        // and the current file becomes .1.
                        System.IO.File.Delete(FilePath + ".4");
                        for (var index = 3; index >= 1; index--)
                            if (System.IO.File.Exists(FilePath + "." + index))
                                System.IO.File.Move(FilePath + "." + index, FilePath + "." + (index + 1), true);
                        System.IO.File.Move(FilePath, FilePath + ".1", true);
                        output = new(
                            new System.IO.FileStream(FilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read),
                            new UTF8Encoding(false));
                    }
                    output.WriteLine("DPAPI:" + Convert.ToBase64String(LocalMailProtection.Protect(
                        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry)))));
                    // Flushing every entry lets Export and ReadText see complete lines while the
                    // writer keeps the file open.
                    output.Flush();
                }
            }
        }
        catch { Available = false; }
        finally { output?.Dispose(); }
    }
    public static string ReadText(string file)
    {
        // Shared read/write/delete access lets the writer keep appending and rotation keep moving
        // files while this reads.
        using var source = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        using var reader = new System.IO.StreamReader(source);
        return Decode(reader.ReadToEnd());
    }
    /// <summary>
    /// Unprefixed lines pass through unchanged; a prefixed line that fails base64 or unprotect
    /// becomes an empty line, so line count is kept, for example "DPAPI:!!" gives "".
    /// </summary>
    static string Decode(string text) => string.Join('\n', text.Split('\n').Select(line =>
    {
        var value = line.TrimEnd('\r');
        if (!value.StartsWith("DPAPI:", StringComparison.Ordinal)) return value;
        try { return Encoding.UTF8.GetString(LocalMailProtection.Unprotect(Convert.FromBase64String(value[6..]))); }
        catch (System.Security.Cryptography.CryptographicException) { return ""; }
        catch (FormatException) { return ""; }
    }));
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Lets GetConsumingEnumerable drain queued entries and then end; racing Event calls hit
        // the InvalidOperationException catch.
        queue.CompleteAdding();
        // Waits at most two seconds; the writer is a background thread, so it cannot keep the
        // process alive.
        writer.Join(TimeSpan.FromSeconds(2));   // give the writer time to flush queued entries
        // Clears Current only if no newer log has replaced this one.
        if (ReferenceEquals(Current, this)) Current = null;
    }
}

public sealed class DiagnosticGate
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private IDisposable? held;
    public async Task WaitAsync(CancellationToken ct = default,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // The wait scope covers only acquiring the semaphore; if ct cancels, the exception
        // propagates and no run scope starts.
        using (DiagnosticLog.Measure("mail.wait." + caller)) await gate.WaitAsync(ct).ConfigureAwait(false);
        held = DiagnosticLog.Measure("mail.run." + caller);
    }
    /// <summary>
    /// Timed overload records no wait scope and returns false on timeout without starting a run
    /// scope.
    /// </summary>
    public async Task<bool> WaitAsync(int milliseconds,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        if (!await gate.WaitAsync(milliseconds).ConfigureAwait(false)) return false;
        held = DiagnosticLog.Measure("mail.run." + caller);
        return true;
    }
    public void Release()
    {
        // Exchange ends the run scope at most once before the slot is freed; one field suffices
        // because the semaphore admits one holder.
        Interlocked.Exchange(ref held, null)?.Dispose();
        gate.Release();
    }
    public void Dispose() => gate.Dispose();
}

// Centralize stall diagnostics here.
public sealed class ResponsivenessMonitor : IDisposable
{
    readonly Action<Action> post;
    readonly Timer timer;
    readonly double threshold;
    /// <summary>
    /// Stopwatch timestamp of the outstanding probe, or 0 when none is pending.
    /// </summary>
    long pending;
    /// <summary>
    /// stalled ensures one "ui.stalled" per stall and pairs it with one "ui.recovered".
    /// </summary>
    int stalled, disposed, ticks;
    public ResponsivenessMonitor(Action<Action> post, System.TimeSpan? threshold = null, System.TimeSpan? interval = null)
    {
        this.post = post;
        this.threshold = (threshold ?? System.TimeSpan.FromSeconds(5)).TotalMilliseconds;
        timer = new Timer(Check, null, interval ?? System.TimeSpan.FromSeconds(1), interval ?? System.TimeSpan.FromSeconds(1));
    }
    void Check(object? state)
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // Every 30th tick, about 30 seconds at the default 1-second interval, logs working set
        // plus open operations.
        if (Interlocked.Increment(ref ticks) % 30 == 0)
            DiagnosticLog.Event("health", count: Environment.WorkingSet);
        var started = Volatile.Read(in pending);
        if (started != 0)
        {
            var latency = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // A probe posted 6 seconds ago with the default 5-second threshold logs "ui.stalled"
            // with about 6000 ms, once.
            if (latency >= threshold && Interlocked.CompareExchange(ref stalled, 1, 0) == 0)
                DiagnosticLog.Event("ui.stalled", milliseconds: latency);
            return;
        }
        var now = Stopwatch.GetTimestamp();
        // Claims pending only if still zero, so concurrent ticks post at most one probe.
        if (Interlocked.CompareExchange(ref pending, now, 0) != 0) return;
        try
        {
            post(() =>
            {
                if (Volatile.Read(ref disposed) != 0) return;
                var latency = Stopwatch.GetElapsedTime(now).TotalMilliseconds;
                if (Interlocked.Exchange(ref stalled, 0) != 0)
                    DiagnosticLog.Event("ui.recovered", milliseconds: latency);
                // Clearing pending last lets the next tick post a fresh probe.
                Interlocked.Exchange(ref pending, 0);
            });
        }
        catch (Exception error)
        {
            DiagnosticLog.Event("ui.probe.failed", exception: error);
            Interlocked.Exchange(ref pending, 0);   // never left in a false stalled state
        }
    }

    public void Dispose()
    {
        // disposed is set before stopping the timer so in-flight ticks and late probes return
        // early.
        Interlocked.Exchange(ref disposed, 1);
        timer.Dispose();
    }
}
