/*
 * Connects a MailStore to Microsoft Graph. It checks that a signed-in account matches its address,
 * discovers the folder tree, downloads new messages as raw MIME, applies read, flag, move, copy
 * and delete actions, creates and empties folders, and sends mail. Every call goes through
 * Request, which validates the URL, refreshes the token, adds the bearer and immutable-id headers,
 * and turns any non-success status into GraphError. Paged results follow @odata.nextLink, and
 * ValidateUrl checks each link. The instance itself only remembers which accounts already had
 * their folders discovered.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace Torterix.Core;

// Paged Microsoft API client. It uses immutable-ID requests and rejects off-host
// continuation links.
public sealed class GraphMail : IDisposable {
readonly MailStore store; readonly MicrosoftSignIn login; readonly HttpClient? fixtureHttp; readonly Action? networkAccess;
readonly Action<MailAccount, IReadOnlyList<string>>? inboxDownloaded; readonly Func<IReadOnlyList<MailAccount>>? spamAccounts;
readonly HttpClient http; const string Base="https://graph.microsoft.com/v1.0";
/// <summary>
/// Carries the HTTP status of a rejected call under one localized message, so callers can tell
/// Graph rejections apart from transport or parsing failures.
/// </summary>
private sealed class GraphError(System.Net.HttpStatusCode status):System.IO.IOException(Localization.T("Microsoft rejected the message action. Nothing else was changed.")) { public System.Net.HttpStatusCode Status { get; } = status; }
/// <summary>
/// Maps an account id to the UTC time of its last folder discovery; Sync checks only whether the
/// key exists, and CreateFolder removes it so the next Sync discovers again.
/// </summary>
readonly Dictionary<string,DateTime> discovered=new();
public List<string> NewInbox { get; } = new();
/// <summary>
/// An injected client is used as it is; otherwise a client is built with redirects disabled and a
/// 90-second timeout, so no redirect can carry the bearer token to another host.
/// </summary>
public GraphMail(MailStore store,MicrosoftSignIn login,HttpClient? fixtureHttp=null,Action? networkAccess=null,Action<MailAccount,IReadOnlyList<string>>? inboxDownloaded=null,Func<IReadOnlyList<MailAccount>>? spamAccounts=null) { this.store=store;this.login=login;this.fixtureHttp=fixtureHttp;this.networkAccess=networkAccess;this.inboxDownloaded=inboxDownloaded;this.spamAccounts=spamAccounts;http=fixtureHttp??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(90)}; }
/// <summary>
/// Falls back to the single given account when the callback is absent or returns an empty list.
/// </summary>
IReadOnlyList<MailAccount> SpamAccounts(MailAccount account) => spamAccounts?.Invoke() is {Count:>0} accounts ? accounts : [account];
/// <summary>
/// Only the client this instance created is disposed; an injected client stays owned by the caller.
/// </summary>
public void Dispose() { if(fixtureHttp==null)http.Dispose(); }
/// <summary>
/// Accepts only https on graph.microsoft.com, port 443, with no user info and a path under
/// /v1.0/me/; for example, a link to /v1.0/users/… throws InvalidDataException.
/// </summary>
public static void ValidateUrl(string url){ if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||u.Host!="graph.microsoft.com"||u.Port!=443||!u.AbsolutePath.StartsWith("/v1.0/me/",StringComparison.Ordinal)||u.UserInfo.Length>0) throw new System.IO.InvalidDataException(Localization.T("Invalid Microsoft Graph continuation link.")); }
/// <summary>
/// Order matters: the URL is validated and the token refreshed before the request is built, and
/// beforeSend runs just before SendAsync. On failure the response is disposed and GraphError is
/// thrown. On success the caller owns the response and must dispose it, and the body is still
/// unread because only headers were awaited.
/// </summary>
async Task<HttpResponseMessage> Request(MailAccount account,string url,HttpMethod method,HttpContent? content,CancellationToken ct,Action? beforeSend=null) { networkAccess?.Invoke(); ValidateUrl(url); await login.Refresh(account,ct); var request=new HttpRequestMessage(method,url); try { request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",account.AccessToken); request.Headers.TryAddWithoutValidation("Prefer","IdType=\"ImmutableId\""); request.Content=content; beforeSend?.Invoke(); var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct); if(!response.IsSuccessStatusCode) { var status=response.StatusCode;response.Dispose();throw new GraphError(status); } return response; } finally { request?.Dispose(); } }

/// <summary>
/// Collects message ids page by page. A repeated page URL or an empty id throws, duplicate ids
/// collapse in the set, and more than 100000 ids throws after the page that crosses the limit. The
/// result order is not the server order.
/// </summary>
public async Task<List<string>> EmptyFolderIds(MailAccount account, MailFolder folder, CancellationToken ct) { var ids=new HashSet<string>(StringComparer.Ordinal); var visited=new HashSet<string>(); var url=$"{Base}/me/mailFolders/{Uri.EscapeDataString(folder.Path)}/messages?$select=id&$top=1000"; while(url!=null) { if(!visited.Add(url))throw new InvalidDataException("Repeated Microsoft folder page."); using var response=await Request(account,url,HttpMethod.Get,null,ct); using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); foreach(var item in doc.RootElement.GetProperty("value").EnumerateArray()){ var id=String(item,"id"); if(id.Length==0)throw new InvalidDataException("Missing Microsoft message identity."); ids.Add(id);} if(ids.Count>100000)throw new InvalidDataException("Folder too large for one reviewed operation."); url=doc.RootElement.TryGetProperty("@odata.nextLink",out var next)?next.GetString():null; if(url!=null)ValidateUrl(url);} return ids.ToList(); }
/// <summary>
/// Deletes one message permanently through the folder-scoped path; only the status matters, so the
/// body is never read.
/// </summary>
public async Task EmptyFolderDelete(MailAccount account,MailFolder folder,string id,CancellationToken ct) { using var response=await Request(account,Base+"/me/mailFolders/"+Uri.EscapeDataString(folder.Path)+"/messages/"+Uri.EscapeDataString(id)+"/permanentDelete",HttpMethod.Post,null,ct); }
public async Task Verify(MailAccount account,CancellationToken ct){
using var response=await Request(account,Base+"/me/?$select=mail,userPrincipalName",HttpMethod.Get,null,ct);using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
var root=doc.RootElement;var values=new[]{String(root,"mail"),String(root,"userPrincipalName")};
// The address matches if either the mail or userPrincipalName field equals it, ignoring case.
if(!values.Contains(account.Email,StringComparer.OrdinalIgnoreCase))throw new InvalidOperationException(Localization.T("The Microsoft account you chose does not match this email address."));
}
public async Task<SyncProgress> Sync(MailAccount account,IProgress<SyncProgress> progress,CancellationToken ct,bool inboxOnly=false,bool force=false){
// Both sentitems and sentmail map to the same sent kind.
var kinds=new Dictionary<string,string> { ["inbox"]="inbox",["drafts"]="drafts",["sentitems"]="sent",["sentmail"]="sent",["archive"]="archive",["junkemail"]="spam",["deleteditems"]="trash" };
var visited=new HashSet<string>(); var folders=new List<MailFolder>(); var kindById=new Dictionary<string,string>(StringComparer.Ordinal);
async Task Add(string? url, int depth) {
// Depth starts at 1 for top-level folders and grows by one per level, so folders 33 levels deep
// throw.
while (url!=null) { if (depth>32) throw new System.IO.InvalidDataException(Localization.T("Mailbox folder nesting is too deep.")); using var response=await Request(account,url,HttpMethod.Get,null,ct); var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); try { foreach (var f in doc.RootElement.GetProperty("value").EnumerateArray()) {
      // A folder identity already seen is skipped along with its subtree, which stops cycles and
      // duplicate pages from adding a folder twice. The kind is resolved only when the identity
      // equals the identity of a well-known folder such as "inbox", or that name itself; anything else
      // becomes "folder".
      var id=String(f,"id"); if (!visited.Add(id)) continue; folders.Add(new MailFolder(account.Id,id,String(f,"displayName"),kindById.GetValueOrDefault(id,kinds.GetValueOrDefault(id,"folder")),0));
      // Recurses into the children before moving on to the parent's next page, so folders are
      // listed depth-first.
      if (f.TryGetProperty("childFolderCount",out var n)&&n.GetInt32()>0) await Add("https://graph.microsoft.com/v1.0/me/mailFolders/"+Uri.EscapeDataString(id)+"/childFolders?$top=100",depth+1);
    }
    // The next link is checked here as well as inside Request, so a bad link fails before any
    // further paging.
    url=doc.RootElement.TryGetProperty("@odata.nextLink",out var nx)?nx.GetString():null; if(url!=null)ValidateUrl(url);
  } finally { doc.Dispose(); } }
}
// Discovery runs once per account for the life of this instance unless force is set; otherwise the
// stored folder list is used.
if(force||!discovered.ContainsKey(account.Id)) {
  // Resolves each well-known name to its folder id. A GraphError, such as a mailbox without an
  // archive folder, is ignored so that folder keeps the generic kind; other exceptions propagate.
  foreach(var (name,kind) in kinds) { try { using var wr=await Request(account,Base+"/me/mailFolders/"+name+"?$select=id",HttpMethod.Get,null,ct); using var wd=JsonDocument.Parse(await wr.Content.ReadAsStringAsync(ct)); var wid=String(wd.RootElement,"id"); if(wid.Length>0)kindById[wid]=kind; } catch(GraphError) { } }
  // Folders are saved only after the whole tree has been walked, so a failure partway leaves the
  // stored list as it was.
  await Add(Base+"/me/mailFolders/msgfolderroot/childFolders?$top=100",1); store.SaveFolders(account.Id,folders); discovered[account.Id]=DateTime.UtcNow; }
else folders.AddRange(store.Folders(account.Id));
int total=0,downloaded=0;var downloadedInbox=new List<string>();
// Local folders are skipped. The stable sort puts the inbox first and keeps every other folder in
// discovery order.
foreach(var folder in folders.Where(f=> (!inboxOnly || f.Kind=="inbox")).Where(f=>f.Kind != "local").OrderBy(f=>f.Kind=="inbox"?0:1)) {
  progress.Report(new SyncProgress(account.Email,folder.Name,total,downloaded,0,Localization.T("Checking {0}…",folder.Name)));
  // With force, stored remote ids are ignored and every message is downloaded again.
  var known=force?new HashSet<string>(StringComparer.Ordinal):new HashSet<string>(store.GraphRemotes(account.Id,folder.Path),StringComparer.Ordinal);
  var seen=new HashSet<string>(StringComparer.Ordinal);
  string? url=Base+"/me/mailFolders/"+Uri.EscapeDataString(folder.Path)+"/messages?$select=id,isRead,flag&$top=100";
  while(url!=null) {
    using var response=await Request(account,url,HttpMethod.Get,null,ct); using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    foreach(var item in doc.RootElement.GetProperty("value").EnumerateArray()) {
      // seen drops ids that repeat across pages of the same folder; known drops messages already
      // stored.
      var id=String(item,"id"); if(id.Length==0||!seen.Add(id)||known.Contains(id))continue;
      // Only a JSON true counts as read; a missing or null isRead stores the message as unread.
      bool read=item.TryGetProperty("isRead",out var isRead)&&isRead.ValueKind==JsonValueKind.True;
      bool flagged=item.TryGetProperty("flag",out var flag)&&flag.ValueKind==JsonValueKind.Object&&String(flag,"flagStatus")=="flagged";
      // Downloads the raw MIME through /$value and caps it at 268,435,456 bytes, which is 256 MiB.
      byte[] raw; using(var body=await Request(account,Base+"/me/messages/"+Uri.EscapeDataString(id)+"/$value",HttpMethod.Get,null,ct)) raw=await Bounded(body.Content,268_435_456,ct);
      await using var ms=new MemoryStream(raw,false); var message=await MimeMailSafety.ParseSafelyAsync(ms,ct);
      store.SaveGraph(account,folder.Path,id,message,raw,read,flagged);
      // total and downloaded always grow together here.
      total++;downloaded++; if(folder.Kind=="inbox")downloadedInbox.Add(id);
      progress.Report(new SyncProgress(account.Email,folder.Name,total,downloaded,1,Localization.T("Downloaded {0} messages…",downloaded)));
    }
    url=doc.RootElement.TryGetProperty("@odata.nextLink",out var next)?next.GetString():null; if(url!=null)ValidateUrl(url);
  }
}
// The callback runs at most once per Sync, and only when inbox messages arrived, with duplicate
// ids removed.
if(downloadedInbox.Count>0)inboxDownloaded?.Invoke(account,downloadedInbox.Distinct().ToList());
return new SyncProgress(account.Email,"",total,downloaded,0,Localization.T("Downloaded {0} messages.",downloaded));
}
/// <summary>
/// The limit is checked before each chunk is written, so a body of exactly max bytes passes and one
/// byte more throws.
/// </summary>
static async Task<byte[]> Bounded(HttpContent content,int max,CancellationToken ct){ using var ms=new MemoryStream(); await using var inStream=await content.ReadAsStreamAsync(ct); var buffer=new byte[128*1024];int n;while((n=await inStream.ReadAsync(buffer,ct))>0){if(ms.Length+n>max)throw new InvalidDataException(Localization.T("Microsoft MIME exceeds the 256 MB safety limit."));ms.Write(buffer,0,n);}return ms.ToArray(); }
public async Task Modify(MailAccount account,MailRow row,string action,string destination,bool value,CancellationToken ct) {
  // Moving a message to its own folder returns before any lookup or network call.
  if(action=="move"&&row.Folder==destination)return;
  var remote=store.GraphRemote(row.Id)??throw new InvalidOperationException(Localization.T("Microsoft message identity is missing. Get mail first."));
  string url=Base+"/me/messages/"+Uri.EscapeDataString(remote);HttpMethod method;object? body;
  // An unknown action throws before any request is sent.
  switch(action){case "read":method=HttpMethod.Patch;body=new{isRead=value};break; case "flag":method=HttpMethod.Patch;body=new{flag=new{flagStatus=value?"flagged":"notFlagged"}};break; case "move": case "copy":url+= "/"+action;method=HttpMethod.Post;body=new{destinationId=destination};break; case "delete":url+="/permanentDelete";method=HttpMethod.Post;body=null;break;default:throw new InvalidOperationException(Localization.T("Unknown Microsoft action."));}
  using var r=await Request(account,url,method,body==null?null:new StringContent(Json.Write(body),Encoding.UTF8,"application/json"),ct);
  if(action=="read"){store.Flags(row.Id,value,row.Flagged);return;}
  if(action=="flag"){store.Flags(row.Id,row.Read,value);return;}
  // Graph gives the moved or copied message a new id. The stored MIME is saved again under the
  // destination with that id. For a move, pending actions are remapped to the new row before the
  // old row is removed; a copy keeps both rows.
  if(action is "move" or "copy"){using var doc=JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));string newId=String(doc.RootElement,"id");if(newId.Length==0||string.IsNullOrEmpty(destination))throw new InvalidDataException(Localization.T("Microsoft did not return the destination message identity. Get mail before retrying."));var msg=store.Message(row.Id);using var ms=new MemoryStream();msg.WriteTo(ms);var insertedId=store.SaveGraph(account,destination,newId,msg,ms.ToArray(),row.Read,row.Flagged);if(action=="move"){store.RemapPendingMessageActions(account.Id,row.Id,insertedId);store.RemoveGraph(row.Id);}return;}
  // The local row is removed only after Graph accepts the permanent delete.
  if(action=="delete")store.RemoveGraph(row.Id);
}
/// <summary>
/// The new folder is appended to the stored list with the generic kind, and the cleared discovery
/// mark makes the next Sync walk the tree again.
/// </summary>
public async Task CreateFolder(MailAccount account,string name,CancellationToken ct){using var response=await Request(account,Base+"/me/mailFolders",HttpMethod.Post,new StringContent(Json.Write(new{displayName=name}),Encoding.UTF8,"application/json"),ct);using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));string id=String(doc.RootElement,"id");if(id.Length==0)throw new InvalidDataException("The server did not return the new folder identity.");store.SaveFolders(account.Id,store.Folders(account.Id).Append(new MailFolder(account.Id,id,name,"folder",0)));discovered.Remove(account.Id);}
public async Task Send(MailAccount account,Outgoing job,CancellationToken ct){
  if(job.AccountId!=account.Id)throw new InvalidOperationException(Localization.T("The outgoing message belongs to a different account."));
  // Jobs that may already have reached Microsoft are refused, to avoid sending them twice.
  if(job.Status is "accepted" or "uncertain" or "submitting")throw new InvalidOperationException(Localization.T("This message must not be automatically resent."));
  // The spam-reply check runs before anything is queued or sent.
  store.EnsureAiSpamReplyEligible(job,SpamAccounts(account));
  bool submitting=false;
  try{
   job=OutgoingBranding.Prepare(job);
   // The connecting status is recorded before any network call.
   store.Queue(job with{Status="connecting"});
   // The MIME goes as base64 text. Because beforeSend sets submitting only after the URL check and
   // token refresh, a later failure is recorded as uncertain and an earlier one as failed.
   using var response=await Request(account,Base+"/me/sendMail",HttpMethod.Post,new StringContent(Convert.ToBase64String(job.Mime),Encoding.ASCII,"text/plain"),ct,beforeSend:()=>{store.BeginDeliverySubmission(job,SpamAccounts(account));submitting=true;});
   store.Queue(job with{Status="accepted",Detail="Accepted by Microsoft. Sent copy is managed by the host."});
  }catch(AiSpamReplyCancelledException){throw;}catch(GraphError ex){store.Queue(job with{Status=submitting?"uncertain":"failed",Detail=ex.Message});throw;}catch(Exception ex){store.Queue(job with{Status=submitting?"uncertain":"failed",Detail=submitting?"Microsoft delivery was interrupted. Check Sent before resending.":ex.Message});throw;}
}
/// <summary>
/// Returns an empty string when the property is missing or not a JSON string.
/// </summary>
static string String(JsonElement element,string name)=>element.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
}
