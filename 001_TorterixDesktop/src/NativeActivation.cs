/*
 * Lets a later launch pass its arguments to a running instance through a per-user named pipe whose
 * name comes from the profile path and user name. Send writes a 4-byte length and then the JSON
 * array as UTF-8. Listen runs a loop that accepts one client at a time, reads that frame under a
 * 5-second limit and passes the decoded array to the callback. Both sides must use the same
 * profile path to reach the same pipe.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torterix.Core;

namespace Torterix.Desktop;

internal static class NativeActivation
{
    // Profiles can be user-selected; keep the Windows pipe name fixed-length.
    private static string Name(string profile)
    {
        // Uppercasing the full path makes profile paths that differ only in letter case share one
        // pipe; the user name keeps different accounts apart.
        var key = Path.GetFullPath(profile).ToUpperInvariant() + Environment.UserName;
        // macOS: AF_UNIX sun_path is 104 bytes; 32 hex chars = 42-byte name.
        // Windows named-pipe paths have no such ceiling (keep the existing form).
        return (OperatingSystem.IsMacOS() ? "A." : "TORTERIX.Native.")
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
    }

    /// <summary>
    /// Returns false when no listener connects within 2000 ms, when the payload is too large, or
    /// when anything throws.
    /// </summary>
    public static bool Send(string profile, string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name(profile), PipeDirection.Out, System.IO.Pipes.PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            var payload = Encoding.UTF8.GetBytes(Json.Write(args));
            // The 64 KiB cap matches the largest length the listener accepts.
            if (payload.Length > 65536) return false;
            using var writer = new BinaryWriter(pipe);
            // BinaryWriter writes a 4-byte little-endian length, which ListenCore reads back with
            // BitConverter.
            writer.Write(payload.Length);
            writer.Write(payload);
            writer.Flush();
            return true;
        }
        catch { return false; }
    }

    public static Task Listen(string profile, Action<string[]> received, CancellationToken ct) => Task.Run(() => ListenCore(profile, received, ct), ct);

    private static async Task ListenCore(string profile, Action<string[]> received, CancellationToken ct)
    {
        var name = Name(profile);
        DiagnosticLog.Event("activation.listener.start");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh single-instance server is created on each pass and disposed at the end
                // of that pass.
                await using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // The 5-second limit covers both reads but not the wait for a client.
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct); read.CancelAfter(TimeSpan.FromSeconds(5));
                var size = new byte[4]; await pipe.ReadExactlyAsync(size, read.Token).ConfigureAwait(false);
                var length = BitConverter.ToInt32(size);
                // Frames outside 2..65536 bytes are dropped; 2 is the size of "[]", the shortest
                // JSON array.
                if (length < 2 || length > 65536) continue;
                var bytes = new byte[length]; await pipe.ReadExactlyAsync(bytes, read.Token).ConfigureAwait(false);
                // The callback runs on this background task. An exception it throws of a type not
                // listed below ends the loop.
                received(Json.Read<string[]>(Encoding.UTF8.GetString(bytes)));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or JsonException)
            {
                // Pipe errors, read timeouts and bad JSON are logged, and the loop waits one
                // second before listening again.
                DiagnosticLog.Event("activation.listener.retry", exception: exception);
                try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
            catch (Exception exception)
            {
                // Never die silently.
                DiagnosticLog.Event("activation.listener.failed", exception: exception);
                break;
            }
        }
        DiagnosticLog.Event("activation.listener.stop");
    }
}
