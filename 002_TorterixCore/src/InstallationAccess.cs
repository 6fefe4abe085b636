/*
 * Keeps a locally protected installation identity, reports it to a configured service and enforces
 * the Ed25519-signed policy the service returns. That policy can set a trial window and a minimum
 * client version. Check serialises reports through a semaphore, sends journal events and device
 * data, verifies the reply and persists the new policy together with a clock high-water mark.
 * ReportMembership separately posts a membership proof, throttled and deduplicated. All time
 * decisions go through Now, a clock that is kept from running behind the stored high-water mark.
 * The problem properties re-verify the saved policy on every read rather than caching a result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Installation;

namespace Torterix.Core;

public sealed record InstallationReceipt(bool Ok, long ServerTime, long NextReportAfter, SignedClientPolicy Policy, long AcknowledgedSequence = 0);

internal sealed record InstallationMembershipProof(string SessionDigest, string Signature);

public sealed class MailAccessException(string message) : InvalidOperationException(message);

public sealed class InstallationAccess : IDisposable
{
    readonly string file;
    readonly string version;
    readonly OperationsClientOptions options;
    readonly HttpClient http;
    readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Extra entropy mixed into Protect and Unprotect, so the stored file only opens with this same
    /// value.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX installation access v1");
    /// <summary>
    /// Together with startTime, lets Now advance monotonically even if the wall clock is set back.
    /// </summary>
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    readonly long startTime;
    InstallationIdentity? identity;
    string? lastError;
    readonly Uri? endpoint;
    readonly string? deviceHash;
    readonly Func<long>? testClock;
    /// <summary>
    /// Earliest Now value at which Check will contact the service again unless forced.
    /// </summary>
    long nextAttempt;
    long nextMembershipAttempt;
    /// <summary>
    /// 0 or 1 flag, swapped with Interlocked so that only one ReportMembership call runs at a time.
    /// </summary>
    int reportingMembership;
    string? lastReportedMembership;

    public bool Configured => options.Configured;

    string JournalDirectory => Path.GetDirectoryName(file)!;

    public string? AppLanguage { get; set; } = "en";

    public InstallationAccess(string directory, string version, OperationsClientOptions options, HttpMessageHandler? handler = null,
        bool allowLocalhost = false, string? testDeviceHash = null, Func<long>? testClock = null)
    {
        this.options = options;
        this.version = version;
        file = Path.Combine(directory, "installation.dpapi");
        // Redirects are disabled so requests carrying the secret reach only the validated origin.
        http = handler == null ? new(new HttpClientHandler { AllowAutoRedirect = false }) : new(handler);
        http.Timeout = TimeSpan.FromSeconds(8);
        // Endpoint, pinned key and identity loading only apply when reporting is configured;
        // otherwise endpoint stays null.
        if (Configured)
        {
            if (!PlatformProtection.IsSupported)
                throw new PlatformNotSupportedException(Localization.T("Windows installation protection is required."));
            endpoint = ValidateEndpoint(options.Endpoint, allowLocalhost);
            if (options.PolicyPublicKeyPem.Length == 0)
                throw new InvalidDataException(Localization.T("A public policy verification key must be pinned before reporting is enabled."));
            if (File.Exists(file))
                try
                {
                    identity = Json.Read<InstallationIdentity>(Encoding.UTF8.GetString(PlatformProtection.Unprotect(
                        File.ReadAllBytes(file), Entropy)));
                }
                catch
                {
                    // An unreadable identity file fails hard instead of being replaced, so a new
                    // identity is never silently created over an existing one.
                    throw new InvalidDataException(Localization.T("Installation identity could not be opened. Contact support before resetting activation."));
                }
        }
        // Test hooks need allowLocalhost and a loopback endpoint; when not configured, endpoint is
        // null and any test hook throws.
        if ((testDeviceHash != null || testClock != null) && (!allowLocalhost || endpoint?.IsLoopback != true))
            throw new InvalidOperationException(Localization.T("Test activation requires an isolated local fixture."));
        this.testClock = testClock;
        if (options.TrialRequired)
        {
            deviceHash = testDeviceHash ?? WindowsTrialIdentity();
            // A SHA-256 hash in lowercase hex is exactly 64 characters, which is the form
            // WindowsTrialIdentity produces.
            if (deviceHash.Length != 64 || deviceHash.Any(static c => !char.IsAsciiHexDigitLower(c)))
                throw new InvalidDataException(Localization.T("Invalid trial device identity."));
        }
        // Starting from the saved HighWater keeps Now at or above the last successful report time
        // after the clock is rolled back.
        startTime = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), identity?.HighWater ?? 0);
    }

    public void RecordInstallation(bool update) => InstallationJournal.Record(JournalDirectory, update ? "updated" : "installed", version);

    public long TrustedNow => Now();
    public long? TrialEndsAt
    {
        get
        {
            // Any failure, including a missing identity or policy, yields null rather than
            // throwing.
            try { return CheckedPolicy(identity!.Policy!, Now()).TrialEndsAt; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Rounds partial days up, so 1.5 days left (129,600,000 ms) shows as 2, and an ended trial
    /// shows 0.
    /// </summary>
    public int TrialDaysRemaining => TrialEndsAt is { } end ? (int)Math.Max(0, Math.Ceiling((end - Now()) / 86400000.0)) : 0;
    public string? TrialProblem
    {
        get
        {
            return !options.TrialRequired || TrialEndsAt is { } end && end > Now()
                ? null
                : "Your 30-day trial has ended. Create or sign in to your TORTERIX account and activate a licence to keep sending and receiving. Saved mail and exports remain available.";
        }
    }
    public string? VersionProblem => PolicyProblem;
    public string? Problem => PolicyProblem ?? TrialProblem;
    private string? PolicyProblem
    {
        get
        {
            if (!Configured) return null;
            if (identity?.Policy == null) return "TORTERIX needs to verify this installation. Connect to the internet and retry the access check.";
            ClientVersionPolicy checkedPolicy;
            try { checkedPolicy = CheckedPolicy(identity.Policy, Now()); }
            catch { return "The installation access check has expired or is invalid. Connect to the internet and check again. Saved mail remains available."; }
            // A null EnforceAt is treated as never enforcing, and the version comparison happens
            // only once EnforceAt has passed.
            if (checkedPolicy.MinimumVersion.Length > 0 && Now() >= (checkedPolicy.EnforceAt ?? long.MaxValue)
                && Version.Parse(version) < Version.Parse(checkedPolicy.MinimumVersion))
                return "Update TORTERIX to " + checkedPolicy.MinimumVersion + " or newer to keep sending and receiving. Saved mail remains available.";
            return null;
        }
    }

    /// <summary>
    /// Precedence is: unconfigured build, then any policy or trial problem, then a failed last
    /// refresh, then verified.
    /// </summary>
    public string Detail => !Configured ? "Installation reporting is not configured in this local build."
        : Problem ?? (lastError != null ? "Using the verified offline allowance. The service will retry."
        : "Installation verified. Required daily version checks are active.");

    ClientVersionPolicy CheckedPolicy(SignedClientPolicy signed, long now)
    {
        var policy = Verify(signed, options.PolicyPublicKeyPem, identity!.Id, now);
        if (options.TrialRequired)
        {
            // The trial must be bound to this device, and 2,592,000,000 ms is exactly 30 days
            // between TrialStartedAt and TrialEndsAt.
            if (policy.TrialDeviceHash != deviceHash || policy.TrialStartedAt is null || policy.TrialEndsAt is null
                || policy.TrialEndsAt - policy.TrialStartedAt != 2_592_000_000 || policy.TrialStartedAt > policy.IssuedAt)
                throw new InvalidDataException(Localization.T("A signed trial for this Windows computer is required."));
        }
        return policy;
    }

    /// <summary>
    /// An injected test clock replaces the monotonic clock entirely.
    /// </summary>
    long Now() => testClock?.Invoke() ?? Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), startTime + (long)elapsed.Elapsed.TotalMilliseconds);

    public static Uri ValidateEndpoint(string value, bool allowLocalhost = false)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0
            || uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
            throw new ArgumentException(Localization.T("Use a service origin without credentials or a path."));
        var local = uri.Host == "localhost" || IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
        if (uri.Scheme != "https" && (!allowLocalhost || !local || uri.Scheme != "http"))
            throw new ArgumentException(Localization.T("Installation reporting requires HTTPS."));
        return uri;
    }

    public static string WindowsTrialIdentity()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The 64-bit registry view is opened explicitly, so a 32-bit process still reads the
        // machine's real key.
        using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is not string value || !Guid.TryParse(value, out var guid))
            throw new InvalidDataException(Localization.T("Windows device identity is unavailable. Contact support to activate this computer."));
        // The GUID is re-formatted in "D" form before hashing, so casing or brace differences in
        // the registry value give the same hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TORTERIX Windows trial v1\n" + guid.ToString("D")))).ToLowerInvariant();
    }

    /// <summary>
    /// Converts base64url to standard base64 and pads it: an input of 6 characters becomes
    /// (6+3)/4*4 = 8 characters, with two '='.
    /// </summary>
    static byte[] Decode(string input) => Convert.FromBase64String(input.Replace('-', '+').Replace('_', '/').PadRight((input.Length + 3) / 4 * 4, '='));

    public static ClientVersionPolicy Verify(SignedClientPolicy signed, string publicKeyPem, string id, long now)
    {
        // Lengths are checked before any decoding or cryptographic work.
        if (signed.Payload.Length > 8192 || signed.Signature.Length > 128) throw new InvalidDataException(Localization.T("Invalid policy size."));
        var payload = Decode(signed.Payload);
        using var publicKeyText = new StringReader(publicKeyPem);
        var publicKey = new Org.BouncyCastle.OpenSsl.PemReader(publicKeyText).ReadObject() as Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters
            ?? throw new InvalidDataException(Localization.T("Invalid policy key."));
        var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(Decode(signed.Signature)))
            throw new InvalidDataException(Localization.T("Invalid policy signature."));
        var policy = Json.Read<ClientVersionPolicy>(Encoding.UTF8.GetString(payload));
        if (policy.Schema != 1 || policy.InstallationId != id || policy.Revision < 1 || policy.IssuedAt > now + 300_000
            || policy.ExpiresAt <= now || policy.ExpiresAt - policy.IssuedAt > 86_400_000 || policy.ExpiresAt <= policy.IssuedAt
            || policy.UpdateUrl != "https://mailclient.example/download/" || policy.MinimumVersion.Length > 0
                && (!Version.TryParse(policy.MinimumVersion, out var minimum) || minimum.Build < 0 || minimum.Revision >= 0 || !policy.EnforceAt.HasValue))
            throw new InvalidDataException(Localization.T("Invalid or expired client policy."));
        return policy;
    }

    void Save()
    {
        if (identity == null) return;
        if (!PlatformProtection.IsSupported) throw new PlatformNotSupportedException();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Profile.AtomicWrite is used so a failed write does not leave a half-written identity
        // file.
        Profile.AtomicWrite(file, PlatformProtection.Protect(
            JsonSerializer.SerializeToUtf8Bytes(identity, Json.Options), Entropy));
    }

    public async Task ReportMembership(MembershipClient membership, CancellationToken ct)
    {
        var current = identity;
        if (endpoint == null || current?.Policy == null || Interlocked.Exchange(ref reportingMembership, 1) != 0) return;
        try
        {
            long now = Now();
            // After a failed post, further attempts wait 60 seconds; a success resets this to 0.
            if (now < nextMembershipAttempt) return;
            var proof = membership.ProveInstallationMembership(current.Id, now);
            string digest = proof?.SessionDigest ?? "";
            // Skips a digest that was already accepted. A missing proof reports once as an empty
            // digest, because lastReportedMembership starts as null.
            if (digest == lastReportedMembership) return;
            nextMembershipAttempt = now + 60_000;
            using var response = await http.PostAsJsonAsync(new Uri(endpoint, "/v1/installations/membership"),
                new { id = current.Id, secret = current.Secret, timestamp = now,
                    sessionDigest = proof?.SessionDigest, signature = proof?.Signature }, Json.Options, ct);
            if (response.IsSuccessStatusCode)
            {
                lastReportedMembership = digest;
                nextMembershipAttempt = 0;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ObjectDisposedException or CryptographicException) { }
        finally { Interlocked.Exchange(ref reportingMembership, 0); }
    }

    public async Task Check(bool offline, CancellationToken ct, bool force = false)
    {
        if (!Configured || offline) return;
        // Waiting happens before the try, so a cancelled wait never reaches the Release in
        // finally.
        await gate.WaitAsync(ct);
        try
        {
            long current = Now();
            if (!force && current < nextAttempt) return;
            // Set before the network call, so failed attempts are also spaced 5 minutes apart.
            nextAttempt = current + 300_000;
            // Creates an identity lazily: a random 32-character id and a 64-character hex secret.
            identity ??= new(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), null, "", 0, 0, "");
            bool currentPolicyValid = false;
            if (identity.Policy != null)
                try { CheckedPolicy(identity.Policy, current); currentPolicyValid = true; } catch { }
            // Without force, the report is skipped only if there are no pending journal events,
            // version and language are unchanged, the last report is under 6 hours (21,600,000 ms)
            // old and the saved policy still verifies.
            if (!force && (InstallationJournal.Snapshot(JournalDirectory).Events?.Count ?? 0) == 0 && identity.LastVersion == version
                && identity.LastLanguage == AppLanguage
                && identity.LastReport > current - 21_600_000 && currentPolicyValid) return;
            // A new identity is written to disk before its id and secret are sent.
            Save();
            var log = InstallationJournal.Snapshot(JournalDirectory);
            InstallationReceipt receipt;
            ClientVersionPolicy candidate;
            var body = new Dictionary<string, object?>
            {
                ["id"] = identity.Id, ["secret"] = identity.Secret, ["version"] = version,
                ["platform"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
                ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), ["channel"] = options.Channel,
                ["osVersion"] = InstallationJournal.OsVersion(), ["language"] = AppLanguage,
                ["sequence"] = log.Sequence,
                ["events"] = (log.Events ?? []).Take(25).ToArray()
            };
            if (options.TrialRequired) body["deviceHash"] = deviceHash;
            using (var response = await http.PostAsJsonAsync(new Uri(endpoint!, "/v1/installations/report"), body, Json.Options, ct))
            {
                response.EnsureSuccessStatusCode();
                // The reply is capped at 16384 both through the declared length and through the
                // text actually read, since the header may be absent.
                if (response.Content.Headers.ContentLength > 16384) throw new InvalidDataException(Localization.T("Invalid access reply."));
                string responseText = await response.Content.ReadAsStringAsync(ct);
                if (responseText.Length > 16384) throw new InvalidDataException(Localization.T("Invalid access reply."));
                receipt = Json.Read<InstallationReceipt>(responseText);
                if (!receipt.Ok || receipt.Policy == null) throw new InvalidDataException(Localization.T("The service did not return a signed access policy."));
                candidate = CheckedPolicy(receipt.Policy, Now());
                if (identity.Policy != null)
                {
                    var saved = Json.Read<ClientVersionPolicy>(Encoding.UTF8.GetString(Decode(identity.Policy.Payload)));
                    // Rejects a validly signed but older revision, so a replayed reply cannot roll
                    // the policy back.
                    if (candidate.Revision < saved.Revision)
                        throw new InvalidDataException(Localization.T("An older policy cannot replace the saved policy."));
                }
                // Acknowledged events are cleared from the journal only after the reply has fully
                // verified.
                InstallationJournal.Acknowledge(JournalDirectory, receipt.AcknowledgedSequence);
                // HighWater stores the current Now so later startups cannot run the clock back
                // before this report.
                identity = identity with { Policy = receipt.Policy, LastVersion = version, LastLanguage = AppLanguage, LastReport = Now(), HighWater = Now() };
                Save();
                lastError = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { lastError = "Installation access could not be refreshed."; }
        finally { gate.Release(); }
    }

    public void Dispose() { http.Dispose(); gate.Dispose(); }
}
