/*
 * Holds a byte array in memory and answers HTTP GET and HEAD requests for it on a system-chosen
 * loopback port, so a player given Uri can fetch the whole body or one byte range. The constructor
 * picks a content type, builds a random path, starts the listener and begins the accept loop. Each
 * accepted connection gets its own Serve task, which reads the request head, checks the method and
 * path, parses at most one Range header and streams the requested slice. Dispose cancels the
 * shared token, which ends the accept loop and any transfers still running.
 */
namespace Torterix.Desktop;

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

// Serves one attachment from memory on a private loopback address, so a media
// player can stream and seek it.
sealed class AttachmentMediaStream : IDisposable
{
	/// <summary>
	/// Port 0 lets the system choose a free port, which the constructor reads back to build Uri.
	/// </summary>
	readonly TcpListener listener = new(IPAddress.Loopback, 0);
	/// <summary>
	/// Dispose cancels this once, and every connection links its own timeout to it.
	/// </summary>
	readonly CancellationTokenSource closed = new();
	readonly byte[] data;
	readonly string route;
	readonly string mime;
	readonly Task listening;
	/// <summary>
	/// Counts responses whose headers were sent, raised with Interlocked because connections are
	/// served concurrently.
	/// </summary>
	internal int Requests;

	internal Uri Uri { get; }
	internal bool Disposed { get; private set; }

	internal AttachmentMediaStream(byte[] data, string extension, bool audio)
	{
		this.data = data;
		// Unlisted extensions fall back to a generic audio or video octet-stream type, chosen by
		// the audio flag.
		mime = extension switch
		{
			".mp4" or ".m4v" => "video/mp4",
			".mov" => "video/quicktime",
			".webm" => "video/webm",
			".wav" => "audio/wav",
			".mp3" => "audio/mpeg",
			".m4a" => "audio/mp4",
			_ => audio ? "audio/octet-stream" : "video/octet-stream"
		};
		// A random route keeps other local programs from guessing the address.
		route = "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()
			+ "/attachment" + extension;
		listener.Start(4);
		Uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + route);
		// The accept loop starts here and runs in the background.
		listening = Listen();
	}

	async Task Listen()
	{
		try
		{
			// Each client is served without awaiting, so a slow transfer never holds up the next
			// accept.
			while (!closed.IsCancellationRequested)
				_ = Serve(await listener.AcceptTcpClientAsync(closed.Token));
		}
		catch (OperationCanceledException) { }
		catch (SocketException) when (closed.IsCancellationRequested) { }
	}

	async Task Serve(TcpClient client)
	{
		// A connection ends after 20 minutes or when the server is disposed, whichever comes
		// first.
		using var hard = new CancellationTokenSource(TimeSpan.FromMinutes(20));
		using var _ = closed.Token.Register(hard.Cancel);
		var token = hard.Token;
		using (client)
		using (var stream = client.GetStream())
		{
			try
			{
				var buffer = new byte[16384];
				var length = 0;
				while (true)
				{
					// Reads until the blank line that ends the headers appears or the 16 KiB
					// buffer fills. A peer that closes first is dropped without a reply, and bytes
					// after the headers are ignored.
					var read = await stream.ReadAsync(buffer.AsMemory(length, buffer.Length - length), token);
					if (read == 0) return;
					length += read;
					var headerEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
					if (headerEnd >= 0 || length == buffer.Length) break;
				}
				var head = System.Text.Encoding.ASCII.GetString(buffer, 0, length);
				var lines = head.Split("\r\n");
				var request = lines[0].Split(' ');
				if (request.Length < 2 || (request[0] is not "GET" and not "HEAD"))
				{
					await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nConnection: close\r\n\r\n"), token);
					return;
				}
				// The request target is joined to a placeholder host so that only its path is
				// compared, and a query string does not change the match.
				if (!Uri.TryCreate("http://localhost" + request[1], UriKind.Absolute, out var link) || link.AbsolutePath != route)
				{
					await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n"), token);
					return;
				}
				var start = 0L;
				var end = (long)data.Length - 1;
				var ranged = false;
				foreach (var line in lines.Skip(1))
				{
					var separator = line.IndexOf(':');
					if (separator < 0 || !string.Equals(line[..separator].Trim(), "range", StringComparison.OrdinalIgnoreCase))
						continue;
					var value = line[(separator + 1)..].Trim();
					if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || value.Contains(','))
					{
						await InvalidRange(stream, token);
						return;
					}
					var part = value[6..].Split('-', 2);
					long parsedStart = 0, parsedEnd = 0;
					// Accepts "a-b", "a-" and the suffix form "-n", and only the first Range
					// header counts. For 1000 bytes, "bytes=900-" and "bytes=-100" both give
					// 900..999, "bytes=0-5000" is clamped to 0..999, and "bytes=1000-" gets 416
					// because the start must lie inside the data.
					var valid = part.Length == 2
						&& ((part[0].Length == 0 && long.TryParse(part[1], out parsedEnd) && parsedEnd > 0)
							|| (long.TryParse(part[0], out parsedStart)
								&& (part[1].Length == 0 || (long.TryParse(part[1], out parsedEnd) && parsedEnd >= parsedStart))
								&& parsedStart >= 0 && parsedStart < data.Length));
					if (!valid) { await InvalidRange(stream, token); return; }
					start = part[0].Length == 0 ? Math.Max(0L, data.LongLength - parsedEnd) : parsedStart;
					end = part[0].Length == 0 || part[1].Length == 0 ? data.LongLength - 1
						: Math.Min(parsedEnd, data.LongLength - 1);
					ranged = true;
					break;
				}
				var size = end - start + 1;
				if (ranged)
					await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
						$"HTTP/1.1 206 Partial Content\r\nAccept-Ranges: bytes\r\nContent-Type: {mime}\r\nContent-Length: {size}\r\nContent-Range: bytes {start}-{end}/{data.Length}\r\nCache-Control: private,max-age=600\r\nConnection: close\r\n\r\n"), token);
				else
					await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
						$"HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Type: {mime}\r\nContent-Length: {data.Length}\r\nCache-Control: private,max-age=600\r\nConnection: close\r\n\r\n"), token);
				Interlocked.Increment(ref Requests);
				// HEAD receives the same headers with no body.
				if (request[0] == "GET")
				{
					const int pieceSize = 65536;
					while (start <= end)
					{
						// Writes in 64 KiB slices, which also checks the token between slices.
						var count = (int)Math.Min(pieceSize, end - start + 1);
						await stream.WriteAsync(data.AsMemory((int)start, count), token);
						start += count;
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation caused by disposal is rethrown, while a timeout just closes the
				// connection.
				if (closed.IsCancellationRequested) throw;
			}
			catch
			{
				// Any other failure gets a best-effort 500, and a failed write is ignored because
				// the peer may already be gone.
				try { await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 500 Internal Server Error\r\nConnection: close\r\n\r\n"), token); }
				catch { }
			}
		}
	}

	Task InvalidRange(NetworkStream stream, CancellationToken token) =>
		stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
			$"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{data.Length}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token).AsTask();

	public void Dispose()
	{
		// Later calls do nothing.
		if (Disposed) return;
		Disposed = true;
		closed.Cancel();
		listener.Stop();
	}
}
