/*
 * Holds one Ed25519 device key per profile and persists it as a protected file. AfterDarkIdentity
 * derives the public key, the device id and signatures from its base64 seed. SharedPaidIdentity
 * hands out one shared instance per full file path and caches the decoded record. Sign-in calls
 * BeginSignIn to save a seed-only record, then CompleteSignIn to add the session and subject, but
 * only while that record is still current.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Security.Cryptography;
using System.Text;
namespace Torterix.Core;
internal sealed record AfterDarkIdentity(string Seed, string Session = "", string Subject = "")
{
    /// <summary>
    /// Computed once at construction, so a seed that is not base64 or not 32 bytes makes
    /// construction throw; with-copies keep this field.
    /// </summary>
    readonly byte[] publicDer=PublicKey(Seed);
    string? device;
    internal bool SignedIn => !string.IsNullOrEmpty(Session) && !string.IsNullOrEmpty(Subject);
    /// <summary>
    /// Lowercase hex of SHA-256 over the public DER, always 64 characters, cached after the first
    /// read.
    /// </summary>
    internal string Device => device ??= Convert.ToHexStringLower(SHA256.HashData(publicDer));
    internal string PublicPem => "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(publicDer) + "\n-----END PUBLIC KEY-----";
    static byte[] PublicKey(string encodedSeed)
    {
        var seed=Convert.FromBase64String(encodedSeed);
        try
        {
            // The check sits inside try so the decoded bytes are zeroed even when the length is
            // rejected.
            if(seed.Length!=32) throw new InvalidDataException("Invalid device identity.");
            var key=new Ed25519PrivateKeyParameters(seed,0);
            // Fixed header bytes followed by the encoded public key form the DER that PublicPem
            // wraps and Device hashes.
            return Convert.FromHexString("302A300506032B6570032100").Concat(key.GeneratePublicKey().GetEncoded()).ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }
    internal byte[] Sign(string text)
    {
        var seed=Convert.FromBase64String(Seed);
        try
        {
            var signer=new Ed25519Signer(); var bytes=Encoding.UTF8.GetBytes(text);
            signer.Init(true,new Ed25519PrivateKeyParameters(seed,0)); signer.BlockUpdate(bytes,0,bytes.Length);
            return signer.GenerateSignature();
        }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }
}

/// <summary>One DPAPI record shared by every client for the same profile/account.</summary>
internal sealed class SharedPaidIdentity
{
    static readonly byte[] Entropy=Encoding.UTF8.GetBytes("TORTERIX After Dark customer v1");
    /// <summary>
    /// Weak references let an instance be collected once no client holds it; paths compare
    /// case-insensitively only on Windows.
    /// </summary>
    static readonly Dictionary<string,WeakReference<SharedPaidIdentity>> profiles=new(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
    readonly string path; readonly object sync=new(); AfterDarkIdentity? current; (DateTime Modified,long Length)? stamp; bool loaded;
    SharedPaidIdentity(string path)=>this.path=path;
    internal static SharedPaidIdentity ForProfile(string directory)
    {
        var path=Path.GetFullPath(Path.Combine(directory,"premium-customer.dpapi"));
        lock(profiles)
        {
            if(profiles.TryGetValue(path,out var existing)&&existing.TryGetTarget(out var shared))return shared;
            foreach(var stale in profiles.Where(p=>!p.Value.TryGetTarget(out _)).Select(p=>p.Key).ToArray())profiles.Remove(stale);
            var created=new SharedPaidIdentity(path); profiles[path]=new WeakReference<SharedPaidIdentity>(created); return created;
        }
    }
    (DateTime Modified,long Length)? Stamp()=>new FileInfo(path) is var f&&f.Exists?(f.LastWriteTimeUtc,f.Length):null;
    internal AfterDarkIdentity? Current { get { lock(sync) {
        var now=Stamp();
        // Returns the cached result while the file's write time and length match the last read; a
        // rewrite that changes either forces a reload.
        if(loaded&&stamp==now)return current;
        // Cleared before reading so a failed read leaves Current null rather than the previous
        // identity.
        stamp=now; loaded=true; current=null;
        if(now is null)return null;
        try
        {
            var bytes=PlatformProtection.Unprotect(File.ReadAllBytes(path),Entropy);
            try{current=Json.Read<AfterDarkIdentity>(Encoding.UTF8.GetString(bytes));}finally{CryptographicOperations.ZeroMemory(bytes);}
        }
        catch(Exception ex)
        {
            // SMB can briefly publish an existing-but-unreadable file. Retry that transient state,
            // but never erase or “heal” a legitimate customer key from another synchronized device.
            if(ex is IOException)loaded=false;
            DiagnosticLog.Event("account.identity-unavailable",exception:ex);
        }
        return current;} } }
    void Save(AfterDarkIdentity identity)
    {
        var bytes=Encoding.UTF8.GetBytes(Json.Write(identity));
        try{Profile.AtomicWrite(path,PlatformProtection.Protect(bytes,Entropy));}finally{CryptographicOperations.ZeroMemory(bytes);}
        // Records its own stamp so the next Current skips rereading this write; callers already
        // hold sync.
        stamp=Stamp(); loaded=true; current=identity;
    }
    internal AfterDarkIdentity BeginSignIn()
    { lock(sync)
    { var pending=new AfterDarkIdentity(Current?.Seed??Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));Save(pending);return pending; } }
    internal void WhileCurrent(AfterDarkIdentity identity,Action commit)
    { lock(sync)
    { if(!ReferenceEquals(Current,identity))throw Changed();commit(); } }
    internal void CompleteSignIn(AfterDarkIdentity pending,string session,string subject)
    {
        if(pending.SignedIn||string.IsNullOrWhiteSpace(session)||string.IsNullOrWhiteSpace(subject))throw new InvalidDataException("Incomplete account verification.");
        WhileCurrent(pending,()=>Save(pending with{Session=session,Subject=subject}));
    }
    internal void SignOut()
    { lock(sync){if(File.Exists(path))File.Delete(path);current=null;loaded=true;stamp=null;} }
    internal static InvalidOperationException Changed()=>new(Localization.T("Sign in to your TORTERIX account first."));
}
