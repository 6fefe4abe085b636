/*
 * Records per-connection IMAP timing and traffic for diagnostics as a MailKit protocol logger.
 * Outgoing lines are parsed for a tag and a known command name, and each match logs the time and
 * server bytes since the previous match before becoming the new baseline. Incoming data only adds
 * to a byte counter, and disposal logs total lifetime and bytes.
 */
using System.Diagnostics;
using MailKit;

namespace Torterix.Core;

internal sealed class ImapMetrics : IProtocolLogger {
    /// <summary>
    /// Shared by all instances; the atomic increment gives each connection a distinct identity
    /// suffix.
    /// </summary>
    static int next;
    readonly string identity;
    readonly long started;
    long previous;
    long received;
    long previousBytes;
    string command;

    public ImapMetrics(string role, string account)
    {
        identity = role + "." + DiagnosticLog.Reference(account) + "." + Interlocked.Increment(ref next);
        started = Stopwatch.GetTimestamp();
        previous = Stopwatch.GetTimestamp();
        command = "connect";
    }

    public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

    public void LogConnect(Uri uri)
    {
        DiagnosticLog.Event("imap.socket.open", identity);
    }

    public void LogClient(byte[] buffer, int offset, int count)
    {
        // Only the first 80 bytes are scanned; for "A12 UID FETCH 1:5 (FLAGS)" the tag ends at
        // index 3 and the name becomes "UID FETCH".
        var first = buffer.AsSpan(offset, Math.Min(count, 80));
        var sequence = first.IndexOf((byte)' ');
        // Rejects lines that start with a space, lines with no space, and tags longer than 20
        // bytes.
        if (sequence < 1 || sequence > 20) return;
        var sequenceIsWord = true;
        foreach (var ch in first[..sequence]) if (!char.IsAsciiLetterOrDigit((char)ch)) {
            sequenceIsWord = false;
            break;
        }
        if (!sequenceIsWord) return;
        var rest = first[(sequence + 1)..];
        var end = rest.IndexOfAny((byte)' ', (byte)'\r', (byte)'\n');
        if (end < 0) return;
        var name = System.Text.Encoding.ASCII.GetString(rest[..end]).ToUpperInvariant();
        // UID changes the meaning of SEARCH, FETCH, COPY, MOVE, and STORE.
        if (name == "UID") {
            rest = rest[(end + 1)..];
            end = rest.IndexOfAny((byte)' ', (byte)'\r', (byte)'\n');
            if (end < 0) return;
            name += " " + System.Text.Encoding.ASCII.GetString(rest[..end]).ToUpperInvariant();
        }
        // Unlisted names return here, before the timing and byte baseline moves.
        if (name is not ("CAPABILITY" or "UID SEARCH" or "AUTHENTICATE" or "LOGIN" or
            "XLIST" or "FETCH" or "STORE" or "CLOSE" or "NAMESPACE" or "UID FETCH" or
            "UID STORE" or "LIST" or "LSUB" or "IDLE" or "NOOP" or "STATUS" or "SELECT" or
            "SEARCH" or "APPEND" or "LOGOUT" or "ENABLE" or "EXAMINE" or "UID MOVE" or
            "UID COPY" or "UNSELECT" or "ID"))
            return;
        var now = Stopwatch.GetTimestamp();
        var bytes = Interlocked.Read(ref received);
        // Example: 150 ms after the last matched command, with received rising from 1000 to 4200,
        // this logs 150 and 3200.
        DiagnosticLog.Event("imap.command", identity + "/" + name, Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds,
            bytes - previousBytes);
        previous = now;
        previousBytes = bytes;
        command = name;
    }

    public void LogServer(byte[] buffer, int offset, int count)
    {
        Interlocked.Add(ref received, count);
    }

    public void Dispose()
    {
        // The command is "connect" if no recognised command was ever sent.
        DiagnosticLog.Event("imap.socket.closed", identity + "/" + command,
            Stopwatch.GetElapsedTime(started).TotalMilliseconds, Interlocked.Read(ref received));
    }
}
