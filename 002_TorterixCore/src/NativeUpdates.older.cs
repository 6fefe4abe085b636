/*
 * Checks a signed release feed for a newer native Windows installer, then downloads it into the
 * profile's updates folder and verifies it there. Check and Download share a single-slot
 * semaphore: Check gives up at once if the semaphore is busy, while Download waits for it. The
 * feed's payload must carry a valid ECDSA signature, and the release's fields are constrained
 * before any download starts. Every outcome goes through Report, which updates Status and raises
 * Changed. The installer is streamed to a .partial file and hashed with SHA-256 and SHA-512; only
 * then is it renamed and exposed as ReadyFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Torterix.Core;
/// <summary>
/// Release metadata parsed from the signed payload; VerifyCatalog constrains the product, runtime,
/// version, name, URL, size and both hashes.
/// </summary>
public sealed record NativeRelease(string Product, string Runtime, string Version, string Name, string Url, long Size, string Sha256, string Sha512, string Summary)
{
  public List<string> Changes{get;init;}=new();
  public string Title{get;init;}=""; }

/// <summary>
/// Stage is a short key such as checking, available, downloading, verifying, ready or error.
/// Percent runs from 0 to 100, and Version and File are filled in once they are known.
/// </summary>
public sealed record UpdateStatus(string Stage,string Detail,int Percent=0,string? Version=null,string? File=null);

public sealed class NativeUpdates
{
  public const string Feed="https://updates.example/releases/torterix-native.json";
  const string Origin="https://updates.example/releases/";
  readonly string profile,publicKey; readonly Version current; readonly HttpClient http; readonly SemaphoreSlim gate=new(1,1);
  public NativeRelease? Available{get;private set;}
  public UpdateStatus Status{get;private set;}=new("idle","Updates are checked in the background.");
  public string? ReadyFile{get;private set;}
  public event Action<UpdateStatus>? Changed;
  /// <summary>
  /// The default client does not follow redirects, so a 3xx response fails EnsureSuccessStatusCode
  /// instead of leading to another address.
  /// </summary>
  public NativeUpdates(string profile,Version current,string publicKey,HttpClient? http=null){this.profile=profile;this.current=current;this.publicKey=publicKey;this.http=http??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(15)};}
  /// <summary>
  /// Status is set before Changed is raised, so handlers that read Status see the new value;
  /// handlers run on the calling thread, which is usually a pool thread.
  /// </summary>
  void Report(UpdateStatus status){Status=status;Changed?.Invoke(status);}
  /// <summary>
  /// Returns the parsed release only if publicKey verifies the envelope's base64 payload and the
  /// release passes every check; otherwise it throws InvalidDataException.
  /// </summary>
  public static NativeRelease VerifyCatalog(string envelope,string publicKey,Version current)
  {
    // Envelopes over 512 KiB (524,288 chars) are rejected before parsing.
    if(envelope.Length>512*1024)throw new InvalidDataException(Localization.T("Update metadata is too large."));
    using var doc=JsonDocument.Parse(envelope);
    var payload=Convert.FromBase64String(doc.RootElement.GetProperty("payload").GetString()!);
    var signature=Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!);
    using var ecdsa=ECDsa.Create();ecdsa.ImportFromPem(publicKey);
    // The signature covers the raw payload bytes, so it is checked before those bytes are read as
    // JSON.
    if(!ecdsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new InvalidDataException(Localization.T("Update metadata signature is not valid."));
    var release=Json.Read<NativeRelease>(System.Text.Encoding.UTF8.GetString(payload));
    // The version needs three numeric parts of at most four digits each. A version equal to
    // current passes so Check can report up to date; 1.9.0 against a current 2.0.0 is rejected.
    if(release.Product!="TORTERIX.Native"||release.Runtime!="win-x64"||!Regex.IsMatch(release.Version,"^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$")||!Version.TryParse(release.Version,out var version)||version<current)
      throw new InvalidDataException(Localization.T("Wrong application, runtime or older update."));
    var expected="TORTERIX-Native-Setup-"+release.Version+".exe";
    // Name and URL must both derive from the version, e.g. 2.1.0 gives
    // TORTERIX-Native-Setup-2.1.0.exe under Origin. Size must fall within 1 KiB to 512 MiB, SHA-256
    // must be 64 hex chars and SHA-512 must decode to 64 bytes.
    if(release.Name!=expected||release.Url!=Origin+expected||release.Size is < 1024 or > 512L*1024*1024||release.Sha256.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||Convert.FromBase64String(release.Sha512).Length!=64)
      throw new InvalidDataException(Localization.T("Invalid native update asset."));
    return release;
  }
  public Task Check(bool download,CancellationToken ct) => Task.Run(()=>CheckCore(download,ct),ct);
  async Task CheckCore(bool download,CancellationToken ct)
  {
    // With a zero wait, a call that finds a check or download already running returns at once
    // without reporting anything.
    if(!await gate.WaitAsync(0,ct))return;
    try{
      Report(new UpdateStatus("checking","Checking for a native Windows update…"));
      // The 15-second limit covers only the feed request; the download below uses ct alone, so a
      // large file is not cut off.
      using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(15));
      using var response=await http.GetAsync(Feed,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
      // A 404 means nothing has been published and is not treated as an error.
      if(response.StatusCode==HttpStatusCode.NotFound){Report(new UpdateStatus("not-published","No native update has been published yet. This local build is unchanged."));return;}
      response.EnsureSuccessStatusCode();
      // The declared length is checked first; ReadBounded enforces the same cap when the length is
      // missing or wrong.
      if(response.Content.Headers.ContentLength>512*1024)throw new InvalidDataException(Localization.T("Oversized update metadata."));
      var bytes=await ReadBounded(response.Content,512*1024,timeout.Token);
      var release=VerifyCatalog(System.Text.Encoding.UTF8.GetString(bytes),publicKey,current);
      if(Version.Parse(release.Version)==current){Report(new UpdateStatus("current","TORTERIX is up to date."));return;}
      // A release older than one already offered in this session is rejected, so the offer cannot
      // move backwards.
      if(Available is not null&&Version.Parse(release.Version)<Version.Parse(Available.Version))throw new InvalidDataException(Localization.T("The server returned a stale update."));
      // A different version makes any earlier downloaded file invalid.
      if(Available?.Version!=release.Version)ReadyFile=null;
      Available=release;Report(new UpdateStatus("available",release.Summary,0,release.Version));
      // DownloadCore reports its own failures and rethrows them into the handlers below.
      if(download) await DownloadCore(release,ct);
    }catch(OperationCanceledException) when(ct.IsCancellationRequested){Report(new UpdateStatus("paused","Update check paused."));}
    catch(Exception ex){Report(new UpdateStatus("error",ex is HttpRequestException or TaskCanceledException?"Could not check for updates. Your installed app is unchanged.":ex.Message));}
    finally{gate.Release();}
  }
  /// <summary>
  /// Unlike Check, this waits for the gate, so it queues behind a check that is running.
  /// </summary>
  public async Task Download(CancellationToken ct){await gate.WaitAsync(ct);try{if(Available is null)throw new InvalidOperationException(Localization.T("Check for an update first."));await DownloadCore(Available,ct);}finally{gate.Release();}}
  async Task DownloadCore(NativeRelease release,CancellationToken ct)
  {
    var folder=Path.Combine(profile,"updates");Directory.CreateDirectory(folder);
    var destination=Path.Combine(folder,release.Name);ReadyFile=null;
    // An existing file that still verifies is reused; one that fails verification is deleted and
    // downloaded again.
    if(File.Exists(destination))
    { try{ await VerifyFile(destination,release,ct);ReadyFile=destination;Report(new UpdateStatus("ready","Update downloaded. Restart when you're ready.",100,release.Version,destination));return;}
      catch(InvalidDataException){File.Delete(destination);} }
    var partial=destination+".partial";
    Report(new UpdateStatus("downloading","Downloading the update in the background…",0,release.Version));
    // The finally below deletes any leftover .partial file; after a successful move it no longer
    // exists.
    try{
      using var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
      // A declared Content-Length must equal the signed Size; without one, the running count in
      // the loop enforces the limit.
      if(response.Content.Headers.ContentLength is long length&&length!=release.Size)throw new InvalidDataException(Localization.T("Incorrect update size."));
      await using var input=await response.Content.ReadAsStreamAsync(ct);
      await using(var output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,true))
      {
        var buffer=new byte[128*1024];long done=0;DateTime last=DateTime.MinValue;int read;
        // The download stops as soon as the running total passes the signed Size, before the
        // excess is written.
        while((read=await input.ReadAsync(buffer,ct))>0)
        {done+=read;if(done>release.Size)throw new InvalidDataException(Localization.T("Oversized update download."));
          await output.WriteAsync(buffer.AsMemory(0,read),ct);
          // Progress is reported at most once per 250 ms; for example, 30 MiB of 120 MiB gives 25
          // percent.
          if((DateTime.UtcNow-last).TotalMilliseconds>=250){last=DateTime.UtcNow;Report(new UpdateStatus("downloading","Downloading the update in the background…",(int)(done*100/release.Size),release.Version));}
        }
        // Flush(true) asks the OS to write the file to disk before it is hashed and renamed.
        await output.FlushAsync(ct);output.Flush(true);
      }
      Report(new UpdateStatus("verifying","Verifying the downloaded update…",100,release.Version));
      // The file gets its final name only after verification, so destination never holds an
      // unverified download.
      await VerifyFile(partial,release,ct);File.Move(partial,destination,true);ReadyFile=destination;
      Report(new UpdateStatus("ready","Update downloaded. Restart when you're ready.",100,release.Version,destination));
    }catch(Exception ex){Report(new UpdateStatus("error",ex is OperationCanceledException?"Update download paused. Your app is unchanged.":"The update could not be downloaded and verified. "+ex.Message));throw;}
    finally{if(File.Exists(partial))File.Delete(partial);}
  }
  public static Task VerifyFile(string file,NativeRelease release,CancellationToken ct)=>Task.Run(()=>VerifyFileCore(file,release,ct),ct);
  static async Task VerifyFileCore(string file,NativeRelease release,CancellationToken ct)
  {
    // The file length must equal the signed Size, and reparse points such as symbolic links are
    // refused.
    var info=new FileInfo(file);if(!info.Exists||info.Length!=release.Size||info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException(Localization.T("Incomplete update file."));
    // The two-byte header check runs before hashing; Position is then reset so the hashes cover
    // the whole file.
    await using var input=File.OpenRead(file);
    {var header=new byte[2];await input.ReadExactlyAsync(header,ct);if(header[0]!=0x4D||header[1]!=0x5A)throw new InvalidDataException(Localization.T("Not a Windows executable."));input.Position=0;}
    using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var sha512=IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
    var buffer=new byte[128*1024];int read;
    // A single pass feeds both hashes.
    while((read=await input.ReadAsync(buffer,ct))>0){sha.AppendData(buffer,0,read);sha512.AppendData(buffer,0,read);}
    // SHA-256 is compared as hex ignoring case; SHA-512 is compared as exact base64 text.
    if(!Convert.ToHexString(sha.GetHashAndReset()).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase)||Convert.ToBase64String(sha512.GetHashAndReset())!=release.Sha512)throw new InvalidDataException(Localization.T("Update checksum mismatch."));
  }
  /// <summary>
  /// Hashes the ready file again so changes made after the download are caught; throws if nothing
  /// is ready.
  /// </summary>
  public async Task VerifyReady(CancellationToken ct)
  {
    if(Available is null||ReadyFile is null)throw new InvalidOperationException(Localization.T("Wait for the update to download."));
    await VerifyFile(ReadyFile,Available,ct);
  }
  static async Task<byte[]> ReadBounded(HttpContent content,int max,CancellationToken ct)
  {
    using var stream=await content.ReadAsStreamAsync(ct);using var bytes=new MemoryStream();var buffer=new byte[8192];
    // The limit is checked before each write, so the buffer never grows past max bytes.
    int read;while((read=await stream.ReadAsync(buffer,ct))>0){if(bytes.Length+read>max)throw new InvalidDataException(Localization.T("Oversized update metadata."));bytes.Write(buffer,0,read);}
    return bytes.ToArray();
  }
}
