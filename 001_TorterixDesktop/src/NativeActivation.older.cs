/*
 * Passes command-line arguments from a second launch to the instance already running for the same
 * profile, over a named pipe. Both sides derive the pipe name from a SHA-256 hash of the
 * uppercased full profile path plus the user name, keeping 32 hex characters, so each profile and
 * user pair gets its own pipe. A message is a 4-byte length followed by a UTF-8 JSON string array
 * of at most 65536 bytes.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torterix.Core;

namespace Torterix.Desktop;

internal static class NativeActivation
{
    static string Name(string profile) => "TORTERIX.Native." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(profile).ToUpperInvariant() + Environment.UserName))).Substring(0, 32);
    public static bool Send(string profile, string[] args)
    {
        // Returns false instead of throwing when no listener connects within 2 seconds, when the
        // payload is too large, or when any write fails.
        try { using var p = new NamedPipeClientStream(".", Name(profile), PipeDirection.Out, PipeOptions.CurrentUserOnly); p.Connect(2000); var b = Encoding.UTF8.GetBytes(Json.Write(args)); if (b.Length > 65536) return false; using var w = new BinaryWriter(p); w.Write(b.Length); w.Write(b); w.Flush(); return true; } catch { return false; }
    }
    public static Task Listen(string profile, Action<string[]> received, CancellationToken ct) => Task.Run(() => ListenCore(profile, received, ct), ct);
    static async Task ListenCore(string profile, Action<string[]> received, CancellationToken ct)
    {
        var name = Name(profile);
        DiagnosticLog.Event("activation.listener.start");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each connection gets five seconds to deliver its data, so a client that sends
                // nothing cannot hold the single pipe instance.
                read.CancelAfter(TimeSpan.FromSeconds(5));
                var size = new byte[4]; await pipe.ReadExactlyAsync(size, read.Token).ConfigureAwait(false);
                // Two bytes is the shortest JSON array, "[]", so shorter or oversized lengths drop
                // the connection unread.
                var length = BitConverter.ToInt32(size); if (length is < 2 or > 65536) continue;
                var bytes = new byte[length]; await pipe.ReadExactlyAsync(bytes, read.Token).ConfigureAwait(false);
                // The callback runs on a thread-pool thread, not the UI thread.
                received(Json.Read<string[]>(Encoding.UTF8.GetString(bytes)));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or System.Text.Json.JsonException)
            {
                DiagnosticLog.Event("activation.listener.retry", exception: ex);
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            catch (Exception ex) { DiagnosticLog.Event("activation.listener.failed", exception: ex); break; }
        }
        DiagnosticLog.Event("activation.listener.stop");
    }
}
