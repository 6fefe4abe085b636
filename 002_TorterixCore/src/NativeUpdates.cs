/*
 * Checks a signed JSON feed for a newer native installer for this OS and architecture, downloads
 * it into the profile's updates folder and verifies it before exposing it as ReadyFile. Check
 * fetches the feed, validates it through VerifyCatalog and can then call DownloadCore; Download
 * reuses the release stored by an earlier check. A one-slot semaphore lets only one check or
 * download run at a time: Check gives up if it is busy, while Download waits. Every stage change
 * goes through Report, which sets Status and raises Changed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Torterix.Core;

/// <summary>
/// Keeps the latest verified release and the ready file as state between calls, guarded by gate.
/// </summary>
public sealed class NativeUpdates {
    /// <summary>
    /// Feed requests start from this base, and VerifyCatalog requires every installer Url to equal
    /// it plus the expected file name exactly.
    /// </summary>
    private const string Origin = "https://updates.example/releases/";
    private readonly string profile, publicKey;
    private readonly Version current;
    private readonly HttpClient http;
    /// <summary>
    /// CheckCore tries this without waiting and returns if it is held; Download waits for it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// A release must match this value: on macOS it is osx- plus the lowercased process
    /// architecture, e.g. osx-arm64; every other OS gets win-x64.
    /// </summary>
    public static string Runtime => OperatingSystem.IsMacOS()
        ? "osx-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
        : "win-x64";
    /// <summary>
    /// On macOS the osx- prefix is stripped, so arm64 gives torterix-native-macos-arm64.json;
    /// elsewhere there is one fixed feed file.
    /// </summary>
    public static string Feed => OperatingSystem.IsMacOS()
        ? Origin + $"torterix-native-macos-{Runtime.Replace("osx-", "")}.json"
        : Origin + "torterix-native.json";
    public UpdateStatus Status { get; private set; } = new("idle", "Updates are checked in the background.");
    public NativeRelease? Available { get; private set; }
    /// <summary>
    /// Set only after VerifyFile passes; cleared when a download starts or a check finds a
    /// different version.
    /// </summary>
    public string? ReadyFile { get; private set; }
    public event Action<UpdateStatus>? Changed;
    public NativeUpdates(string profile, Version current, string publicKey, HttpClient? http = null) {
        this.profile = profile; this.current = current; this.publicKey = publicKey;
        // The default client does not follow redirects, so a 3xx answer fails
        // EnsureSuccessStatusCode. The long timeout covers installer downloads, and the feed
        // request adds its own 15-second limit.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
    }
    /// <summary>
    /// Status is set before the event fires, so handlers that read Status see the value they are
    /// given.
    /// </summary>
    private void Report(UpdateStatus status) { Status = status; Changed?.Invoke(status); }
    /// <summary>
    /// The envelope holds a base64 payload and signature. The ECDSA SHA-256 DER signature is
    /// checked over the raw payload bytes before the payload JSON is parsed, then each release
    /// field is checked. Any failure throws InvalidDataException.
    /// </summary>
    public static NativeRelease VerifyCatalog(string envelope, string publicKey, Version current) {
        // 524288 characters matches the 512 KiB byte cap CheckCore applies while reading.
        if (envelope.Length > 524288) throw new InvalidDataException(Localization.T("Update metadata is too large."));
        using var document = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException(Localization.T("Update metadata signature is not valid."));
        var release = Json.Read<NativeRelease>(Encoding.UTF8.GetString(payload));
        if (release.Product != "TORTERIX.Native" || release.Runtime != Runtime || !Regex.IsMatch(release.Version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") ||
            !Version.TryParse(release.Version, out var found) || found < current)
            throw new InvalidDataException(Localization.T("Wrong application, runtime or older update."));
        // The name is built from the version and platform, e.g. version 1.4.0 on Windows gives
        // TORTERIX-Native-Setup-1.4.0.exe, so the payload cannot name a different file or host.
        string expected = OperatingSystem.IsMacOS()
            ? $"TORTERIX-Mac-Setup-{release.Version}-{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}.pkg"
            : $"TORTERIX-Native-Setup-{release.Version}.exe";
        // Size must lie between 1 KiB and 512 MiB, Sha256 must be 64 hex characters, and Sha512
        // must be base64 that decodes to 64 bytes, the SHA-512 length.
        if (release.Name != expected || release.Url != Origin + expected ||
            release.Size is < 1024 or > 512 * 1024 * 1024 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) || Convert.FromBase64String(release.Sha512).Length != 64)
            throw new InvalidDataException(Localization.T("Invalid native update asset."));
        return release;
    }
    /// <summary>
    /// Runs on the thread pool. With download set to true, a newly found release is fetched in the
    /// same gated run.
    /// </summary>
    public Task Check(bool download, CancellationToken ct) => Task.Run(() => CheckCore(download, ct), ct);
    private async Task CheckCore(bool download, CancellationToken ct) {
        // With a zero wait, a call made while a check or download holds the gate returns at once
        // and does not change the status.
        if (!await gate.WaitAsync(0, ct)) return;
        // Cancellation through ct reports paused. HTTP failures and the 15-second timeout report a
        // generic error, and other exceptions report their message. The gate is released in every
        // case.
        try {
            Report(new("checking", OperatingSystem.IsMacOS() ? "Checking for a native Mac update…" : "Checking for a native Windows update…"));
            // The linked source caps the feed request and its read at 15 seconds and still honours
            // the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A 404 is reported as not-published rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound) { Report(new("not-published", "No native update has been published yet. This local build is unchanged.")); return; }
            response.EnsureSuccessStatusCode();
            // A declared length over 512 KiB is rejected early. ReadBounded applies the same cap
            // when the length is missing or wrong.
            if (response.Content.Headers.ContentLength is > 512 * 1024) throw new InvalidDataException(Localization.T("Oversized update metadata."));
            var message = await ReadBounded(response.Content, 512 * 1024, timeout.Token);
            var release = VerifyCatalog(Encoding.UTF8.GetString(message), publicKey, current);
            // VerifyCatalog has already rejected older versions, so only an equal one stops here.
            if (Version.Parse(release.Version) == current) { Report(new("current", "TORTERIX is up to date.")); return; }
            // The feed may not go backwards while this instance is alive: with 1.5.0 stored, a
            // feed offering 1.4.0 fails.
            if (Available is not null && Version.Parse(release.Version) < Version.Parse(Available.Version)) throw new InvalidDataException(Localization.T("The server returned a stale update."));
            // A file made ready for an earlier release does not belong to this one.
            if (Available?.Version != release.Version) ReadyFile = null;
            Available = release;
            Report(new("available", release.Summary, 0, release.Version));
            // This uses ct and not the 15-second timeout, so a long download is not cut off.
            // Errors from DownloadCore reach the catches above, and their report is the final
            // status.
            if (download) await DownloadCore(release, ct);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { Report(new("paused", "Update check paused.")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Report(new("error", "Could not check for updates. Your installed app is unchanged.")); }
        catch (Exception ex) { Report(new("error", ex.Message)); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// It waits for the gate, so it runs after a check that is in progress and then uses the
    /// release that check stored.
    /// </summary>
    public async Task Download(CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            var release = Available ?? throw new InvalidOperationException(Localization.T("Check for an update first."));
            await DownloadCore(release, ct);
        } finally { gate.Release(); }
    }
    /// <summary>
    /// The caller must hold gate. The installer is written to a .partial file and verified, and
    /// only then moved to the final name.
    /// </summary>
    private async Task DownloadCore(NativeRelease release, CancellationToken ct) {
        var dir = Path.Combine(profile, "updates");
        Directory.CreateDirectory(dir);
        var final = Path.Combine(dir, release.Name);
        // Cleared first, so a failed or cancelled run leaves no ready file.
        ReadyFile = null;
        // An existing file that still verifies is reused without downloading. One that fails is
        // deleted and downloaded again.
        if (File.Exists(final)) {
            try { await VerifyFile(final, release, ct); ReadyFile = final; Report(new("ready", "Update downloaded. Restart when you're ready.", 100, release.Version, final)); return; }
            catch (InvalidDataException) { File.Delete(final); }
        }
        var part = final + ".partial";
        Report(new("downloading", "Downloading the update in the background…", 0, release.Version));
        // On failure the status becomes paused or error and the exception is rethrown. The partial
        // file is deleted in every outcome.
        try {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length must equal the signed size. Without one, the loop below
            // enforces the limit.
            if (response.Content.Headers.ContentLength is { } total && total != release.Size) throw new InvalidDataException(Localization.T("Incorrect update size."));
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // FileShare.None keeps others out while the file is written. The inner scope closes it
            // before VerifyFile reopens it.
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true)) {
                var buffer = new byte[128 * 1024];
                long done = 0;
                var last = DateTime.MinValue;
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0) {
                    // The count is checked before writing, so bytes past the signed size are never
                    // written.
                    done += n; if (done > release.Size) throw new InvalidDataException(Localization.T("Oversized update download."));
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    // Progress is reported at most every 250 ms: 3 MiB of 12 MiB gives 25.
                    if ((DateTime.UtcNow - last).TotalMilliseconds >= 250) { last = DateTime.UtcNow; Report(new("downloading", "Downloading the update in the background…", (int)(done * 100 / release.Size), release.Version)); }
                }
                // Flush(true) also pushes operating-system buffers to disk before hashing and the
                // move.
                await output.FlushAsync(ct); output.Flush(true);
            }
            Report(new("verifying", "Verifying the downloaded update…", 100, release.Version));
            await VerifyFile(part, release, ct);
            File.Move(part, final, true);
            ReadyFile = final;
            Report(new("ready", "Update downloaded. Restart when you're ready.", 100, release.Version, final));
        } catch (Exception ex) { Report(new("error", ex is OperationCanceledException ? "Update download paused. Your app is unchanged." : "The update could not be downloaded and verified. " + ex.Message)); throw; }
        finally { if (File.Exists(part)) File.Delete(part); }
    }
    /// <summary>
    /// Static and callable on any path; the hashing runs on the thread pool.
    /// </summary>
    public static Task VerifyFile(string file, NativeRelease release, CancellationToken ct) => Task.Run(() => VerifyFileCore(file, release, ct), ct);
    private static async Task VerifyFileCore(string file, NativeRelease release, CancellationToken ct) {
        // Reparse points are rejected along with wrong lengths, so the bytes checked belong to the
        // file itself.
        var info = new FileInfo(file); if (!info.Exists || info.Length != release.Size || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException(Localization.T("Incomplete update file."));
        await using var stream = File.OpenRead(file);
        var header = new byte[4]; await stream.ReadExactlyAsync(header, ct);
        // xar! marks a macOS .pkg and MZ marks a Windows executable. The size check above
        // guarantees the four header bytes exist.
        bool validMagic = OperatingSystem.IsMacOS() ? header.AsSpan().SequenceEqual("xar!"u8) : header[0] == 'M' && header[1] == 'Z';
        if (!validMagic) throw new InvalidDataException(Localization.T(OperatingSystem.IsMacOS() ? "Not a Mac installer package." : "Not a Windows executable."));
        // Rewinding makes both hashes cover the whole file, header included.
        stream.Position = 0;
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var sha512 = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        var buffer = new byte[128 * 1024]; int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0) { sha256.AppendData(buffer, 0, n); sha512.AppendData(buffer, 0, n); }
        // SHA-256 is compared as hex ignoring case, and SHA-512 as exact base64, the formats
        // VerifyCatalog accepted.
        if (!Convert.ToHexString(sha256.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase) ||
            Convert.ToBase64String(sha512.GetHashAndReset()) != release.Sha512) throw new InvalidDataException(Localization.T("Update checksum mismatch."));
    }
    /// <summary>
    /// Rechecks the stored file against Available without taking gate, and throws if either one is
    /// missing.
    /// </summary>
    public async Task VerifyReady(CancellationToken ct) {
        if (Available is null || ReadyFile is null) throw new InvalidOperationException(Localization.T("Wait for the update to download."));
        await VerifyFile(ReadyFile, Available, ct);
    }
    /// <summary>
    /// Copies the body into memory and throws before the total would pass max, so a missing or
    /// false Content-Length cannot grow it further.
    /// </summary>
    private static async Task<byte[]> ReadBounded(HttpContent content, int max, CancellationToken ct) {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream(); var buffer = new byte[8192]; int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0) { if (bytes.Length + n > max) throw new InvalidDataException(Localization.T("Oversized update metadata.")); await bytes.WriteAsync(buffer.AsMemory(0, n), ct); }
        return bytes.ToArray();
    }
}
