/*
 * Carries out message-level mailbox work: moving or copying messages, permanent deletion, folder
 * creation, running queued actions, recovering jobs cut off by a restart, applying filter rules to
 * new mail, and composing outgoing MIME messages. Accounts for which IsGraph or IsGmail holds are
 * handed to the Graph or Gmail helpers. The IMAP path borrows a client lease, opens and checks the
 * folder against the row, and does the server work. Only then does it update the local store and
 * call lease.Complete(). ApplyRules drives Move, MarkRead and ChangeFlag, and queues exact-sender
 * moves through ApplyQueuedActions.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
namespace Torterix.Core;
public sealed partial class MailEngine:IDisposable{
 /// <summary>
 /// An automatic sender move must be a move rather than a copy, on the row's own account, with the
 /// row still in a folder of kind "inbox"; otherwise it throws before any work.
 /// </summary>
 public async Task Move(MailAccount account,MailRow row,string destination,bool copy,CancellationToken ct,bool automaticSenderMove=false){AssertNetworkAccess(account);if(automaticSenderMove&&(copy||row.AccountId!=account.Id||!store.Folders(account.Id).Any(f=>f.Path==row.Folder&&f.Kind=="inbox")))throw new SenderRuleConflictException("The automatic move no longer refers to the inbox. Review this message before moving it.");if(row.Folder==destination&&!copy)return;
  if(IsGraph(account)){await Graph.Modify(account,row,copy?"copy":"move",destination,false,ct,automaticSenderMove);return;}
  if(IsGmail(account)){await Gmail.Modify(account,row,copy?"copy":"move",destination,false,ct,automaticSenderMove);return;} // N-06: explicit no-op for source==destination
 // The checked cast throws OverflowException if the stored UID does not fit in uint.
 // VerifyIdentity runs against the opened source before the UID is used.
 if(row.Folder==destination&&!copy)return; using var lease=await Borrow(account,ct);var client=lease.Client;var source=await client.GetFolderAsync(row.Folder,ct);var target=await client.GetFolderAsync(destination,ct);await source.OpenAsync(FolderAccess.ReadWrite,ct);VerifyIdentity(source,row);var uid=new UniqueId(checked((uint)row.Uid));UniqueId? newUid;
  // Automatic moves need both MOVE and UIDPLUS. The fetch must return exactly this UID, so a
  // message already expunged from the inbox stops the move.
  if(automaticSenderMove){if(!client.Capabilities.HasFlag(ImapCapabilities.UidPlus)||!client.Capabilities.HasFlag(ImapCapabilities.Move))throw new SenderRuleConflictException("This mail server cannot safely confirm automatic moves. Check the message and move it manually.");var current=await source.FetchAsync([uid],MessageSummaryItems.UniqueId,ct);if(current.Count!=1||current[0].UniqueId!=uid)throw new SenderRuleConflictException("This message is no longer in the server inbox. Check its current folder before moving it.");}
  AssertNetworkAccess(account); // final stop before destructive server work
  // A copy uses COPY and a move prefers atomic MOVE. Without MOVE, UIDPLUS allows copy, flag
  // \Deleted, then UID EXPUNGE of only this UID, so other messages marked deleted are not purged.
  // newUid can stay null when the server reports no new UID.
  if(copy)newUid=await source.CopyToAsync(uid,target,ct);
  else if(client.Capabilities.HasFlag(ImapCapabilities.Move)){newUid=await source.MoveToAsync(uid,target,ct);}
  else if(client.Capabilities.HasFlag(ImapCapabilities.UidPlus)){newUid=await source.CopyToAsync(uid,target,ct);await source.AddFlagsAsync(uid,MessageFlags.Deleted,true,ct);await source.ExpungeAsync([uid],ct);}
  else throw new NotSupportedException(Localization.T("The host cannot safely move messages without affecting other mail. Nothing was changed."));
// Thrown after the server has acted but before the store changes, so the local row is left
// untouched for the user to reconcile.
if(automaticSenderMove&&newUid is null)throw new IOException("The mail server did not confirm which message was moved. Check both folders before retrying.");
  // The stored message is serialized before the source closes; CloseAsync(false) closes without
  // expunging. StatusAsync refreshes the target UidValidity that keys the saved copy.
  var m=store.Message(row.Id);using var bytes=new MemoryStream();m.WriteTo(bytes);await source.CloseAsync(false,ct);await target.StatusAsync(StatusItems.UidValidity,ct);
 // A destination row, keeping read and flag state, exists only when the server reported the new
 // UID. For a move, pending actions are remapped from the old row id to the new one.
 if(newUid is {} id){var newId=store.SaveMessage(account,destination,id.Id,target.UidValidity.ToString(),m,bytes.ToArray(),row.Read,row.Flagged);if(!copy)store.RemapPendingMessageActions(account.Id,row.Id,newId);}
// A move drops the source row even when no new UID came back. Complete is reached only if every
// step above succeeded.
if(!copy)store.Remove(row.Id);lease.Complete();
 }
 /// <summary>
 /// Gmail handles only non-local rows, while Graph takes every row. Rows with Validity "local" on
 /// other accounts are removed from the store with no server call.
 /// </summary>
 public async Task PermanentDelete(MailAccount account,MailRow row,CancellationToken ct){AssertNetworkAccess(account);if(IsGmail(account)&&row.Validity!="local"){await Gmail.Modify(account,row,"delete",null,false,ct);return;}if(IsGraph(account)){await Graph.Modify(account,row,"delete",null,false,ct);return;}if(row.Validity=="local"){store.Remove(row.Id);return;}
  using var lease=await Borrow(account,ct);var client=lease.Client;var folder=await client.GetFolderAsync(row.Folder,ct);await folder.OpenAsync(FolderAccess.ReadWrite,ct);VerifyIdentity(folder,row);
  // Requires UIDPLUS so the expunge can be limited to this single UID.
  if(!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))throw new NotSupportedException(Localization.T("This host does not support safe per-message permanent deletion."));
  // The local row is removed only after the expunge returns, and before the folder is closed.
  var uid=new UniqueId(checked((uint)row.Uid));AssertNetworkAccess(account);await folder.AddFlagsAsync(uid,MessageFlags.Deleted,true,ct);await folder.ExpungeAsync([uid],ct);store.Remove(row.Id);await folder.CloseAsync(false,ct);lease.Complete();
 }
 public async Task CreateFolder(MailAccount account,string name,CancellationToken ct){
  AssertNetworkAccess(account); // B-2
  if(IsGmail(account)){await Gmail.CreateFolder(account,name,ct);return;}
  if(IsGraph(account)){await Graph.CreateFolder(account,name,ct);return;}
  // This check covers only the IMAP path. Blank names, names over 120 characters, control
  // characters, "/" and "\" are all rejected, so "Work/Old" fails.
  if(string.IsNullOrWhiteSpace(name)||name.Length>120||name.Any(c=>char.IsControl(c)||c is '/'or'\\'))throw new ArgumentException(Localization.T("Enter a folder name without slashes."));
  // The folder is created under the first personal namespace.
  using var lease=await Borrow(account,ct);var client=lease.Client;var parent=client.GetFolder(client.PersonalNamespaces[0]);
  AssertNetworkAccess(account); // final stop before destructive server work
  // A null result from CreateAsync becomes InvalidDataException before anything is stored.
  var created=await parent.CreateAsync(name,true,ct)??throw new InvalidDataException("The server did not return the new folder identity.");
  // The server's FullName becomes the path and the typed name the label. Clearing Session.Folders
  // makes the next listing reload from the server.
  store.SaveFolders(account.Id,[..store.Folders(account.Id),new(account.Id,created.FullName,name,"folder",0)]);lease.Session.Folders=null;lease.Complete();
 }
 /// <summary>
 /// Passes null where ApplyRules passes its set of fresh sender-rule action ids.
 /// </summary>
 public Task RunActions(IReadOnlyList<MailAccount> accounts,CancellationToken ct=default,IReadOnlySet<string>? immediateActions=null,Func<bool>? shouldYield=null,IProgress<MailboxWorkProgress>? progress=null)
  =>ApplyQueuedActions(accounts,immediateActions,progress,null,ct,shouldYield);
 public void RecoverInterruptedJobs(){
  // "submitting" may already have reached the server, so it becomes uncertain. "connecting" never
  // submitted, so it is simply queued again. Other statuses are left as they are.
  foreach(var record in store.DeliveryRecords())
   if(record.Status=="submitting")store.DeliveryStatus(record.Id,"uncertain","Delivery was interrupted. Check Sent before retrying.");
   else if(record.Status=="connecting")store.DeliveryStatus(record.Id,"queued","Connection interrupted before submission.");
  // An action left "running" was interrupted between the server call and the local commit. A read
  // or flag is queued again; a move or copy may already have happened, so it needs review. Stale
  // sender-rule actions are re-held afterwards.
  store.Actions=store.Actions.Select(action=>action.Status!="running"?action:action with{Status=action.Action is "read"or"flag"?"queued":"uncertain",Error="Interrupted operation; review host state."}).ToList();store.HoldStaleSenderRuleActions(null,MailboxAllowed);store.RecoverSenderRuleArrivals(false);}
 /// <summary>
 /// Rows from other accounts are skipped. The sender is the first From address, or "" when there is
 /// none.
 /// </summary>
 public async Task ApplyRules(MailAccount account,IEnumerable<MailRow> incoming,CancellationToken ct,bool allowExactSender=true,bool deferExactSender=false){AssertNetworkAccess(account);
  foreach(var row in incoming.ToList()){if(row.AccountId!=account.Id)continue;var sender=store.Message(row.Id).From.Mailboxes.FirstOrDefault()?.Address??"";
   // Blocked senders go to the junk folder if one exists and the row is not already there; their
   // rules are skipped.
   if(store.Blocked.Contains(sender,StringComparer.OrdinalIgnoreCase)){var junk=store.Folders(account.Id).FirstOrDefault(f=>f.Kind=="junk");if(junk!=default&&junk.Path!=row.Folder)await Move(account,row,junk.Path,false,ct);continue;}
   // Rules run in store order. Exact-sender rules are skipped when disallowed or global, that is
   // with an empty AccountId. The "sender" text joins the address, a space and row.From; unknown
   // fields search the text body, or the HTML body converted to text.
   foreach(var rule in store.Rules.Where(r=>r.Enabled&&(r.AccountId.Length==0||r.AccountId==account.Id))){if(rule.Field=="sender-exact"&&(!allowExactSender||rule.AccountId.Length==0))continue;var text=rule.Field=="sender"?sender+" "+row.From:rule.Field=="subject"?row.Subject:rule.Field=="sender-exact"?sender:store.Message(row.Id).TextBody??MailText.FromHtml(store.Message(row.Id).HtmlBody??"");
    // Exact-sender rules compare a normalized address, and an unparsable one skips the rule; other
    // fields use a case-insensitive substring match. A deferred exact-sender move ends rule
    // processing for the row.
    if(rule.Field=="sender-exact"){var address=SenderCleanup.Address(rule.Contains);if(address is null||!SenderCleanup.Matches(row.From,address))continue;}else if(!text.Contains(rule.Contains,StringComparison.OrdinalIgnoreCase))continue;if(rule.Field=="sender-exact"&&rule.Action=="move"&&deferExactSender)break;
    // Re-read because an earlier rule may have changed the row; the original is used if the store
    // has none.
    var current=store.Row(row.Id)??row;
    // Read and flag or star do not break, so later rules still apply to the row.
    if(rule.Action=="read"){await MarkRead(account,current,true,ct);}else if(rule.Action=="flag"||rule.Action=="star"){
     await ChangeFlag(account,current,true,ct);
    }else if(rule.Action=="move"){if(rule.Field=="sender-exact"){if(store.IsAiSpamHidden(current.Id))break;var destinationExists=store.Folders(account.Id).Any(f=>f.Path==rule.Destination&&f.Kind!="local");var queued=store.EnqueueSenderRuleMove(rule.Id,account.Id,current.Id,rule.Destination,destinationExists);
 // Enqueuing stops here unless the store returns an action with status "queued".
 if(queued is null||queued.Status!="queued")break;
 // While AI SPAM screening is pending, the move is held rather than run.
 if(store.IsAiSpamPending(current.Id)){store.HoldSenderRuleAction(queued.Id,"Automatic move paused while AI SPAM screening is pending. Check the mailbox, cancel this change, and move it manually if still wanted.");break;}
 // Only this new action is run, not the rest of the queue.
 HashSet<string> freshRuleActions=[queued.Id];
 // The finally releases the hold with a null reason whether the run succeeded or threw.
 try{await ApplyQueuedActions(new[]{account},freshRuleActions,null,freshRuleActions,ct,null);}
 finally{store.HoldSenderRuleAction(queued.Id,null);}
 break;}
    // If no folder of the matching kind exists, evaluation moves on to the next rule instead of
    // stopping.
    await Move(account,current,rule.Destination,false,ct);break;}else if(rule.Action is "archive"or"junk"or"trash"){var folder=store.Folders(account.Id).FirstOrDefault(f=>f.Kind==rule.Action);if(folder!=default){await Move(account,current,folder.Path,false,ct);break;}}}}}
 /// <summary>
 /// Malformed Cc or Bcc text makes InternetAddressList.Parse throw.
 /// </summary>
 public static MimeMessage Compose(MailAccount account,Draft draft,string html){var message=Compose(account,draft.To,draft.Subject,Signatures.PlainBody(draft),draft.Attachments);
  if(!string.IsNullOrWhiteSpace(draft.Cc))message.Cc.AddRange(InternetAddressList.Parse(draft.Cc));if(!string.IsNullOrWhiteSpace(draft.Bcc))message.Bcc.AddRange(InternetAddressList.Parse(draft.Bcc));
  if(account.ReplyAddress.Length>0)message.ReplyTo.Add(MailboxAddress.Parse(account.ReplyAddress));
  if(draft.InReplyTo!=null)message.InReplyTo=draft.InReplyTo;
  // At most the first 30 references are kept.
  foreach(var reference in draft.References.Take(30))message.References.Add(reference);
  // A read receipt goes back to the account's own address.
  if(draft.Receipt)message.Headers.Add("Disposition-Notification-To",account.Email);
  var body=new BodyBuilder{TextBody=Signatures.PlainBody(draft),HtmlBody=html};foreach(var file in draft.Attachments)body.Attachments.Add(Path.GetFileName(file),AttachmentFiles.Read(file));
  // The card and its animation join the cartoons, deduplicated by Id. The byte total also counts
  // letter artwork, with missing edges counted as 0.
  var renderedCartoons=draft.Cartoons.Concat(draft.Card is {}card?[card]:Array.Empty<InlineCartoon>()).Concat(draft.CardAnimation is {}animation?[animation]:Array.Empty<InlineCartoon>()).DistinctBy(cartoon=>cartoon.Id).ToList();var cartoonBytes=renderedCartoons.Sum(cartoon=>(long)cartoon.Png.Length)+(draft.Letter is {}outgoingLetter?(long)outgoingLetter.Image.Length+outgoingLetter.Header.Length+outgoingLetter.Footer.Length+(outgoingLetter.LeftEdge?.Length??0)+(outgoingLetter.RightEdge?.Length??0):0);
  // The count limit checks only draft.Cartoons, while the size limit covers the whole total;
  // 15*1024*1024 is 15,728,640 bytes.
  if(draft.Cartoons.Count>30||cartoonBytes>15*1024*1024)throw new InvalidOperationException(Localization.T("Use up to 30 illustrations, under 15 MB in total."));
  // Keep one ContentId per distinct cartoon; identical images repeated in a
  // longer message are reused by HTML rather than embedded twice.
  foreach(var cartoon in renderedCartoons){CreativeLibrary.ValidateImage(cartoon);var type=cartoon.MediaType.Split('/')[1];var resource=body.LinkedResources.Add($"TORTERIX-illustration.{(type=="jpeg"?"jpg":type)}",cartoon.Png,new MimeKit.ContentType("image",type));resource.ContentId=CreativeCatalog.CartoonContentId(cartoon);resource.ContentDisposition=new("inline");}
  // Display artwork travels with the message. Its header/footer and optional
  // picture edges keep their ContentIds.
  if(draft.Letter is {}letter)foreach(var (id,bytes) in letter.LeftEdge!=null&&letter.RightEdge!=null?new[]{("header",letter.Header),("left",letter.LeftEdge),("right",letter.RightEdge),("footer",letter.Footer)}:new[]{("image",letter.Center??letter.Image),("header",letter.Header),("footer",letter.Footer)}){var type=id=="header"?letter.HeaderMediaType:id=="footer"?letter.FooterMediaType:"image/jpeg";if(type is not("image/jpeg"or"image/gif"))throw new InvalidDataException("Unsupported letter artwork type.");CreativeLibrary.ValidateImage(new("",letter.Name,bytes,0){MediaType=type});var resource=body.LinkedResources.Add("letter-"+id+(type=="image/gif"?".gif":".jpg"),bytes,MimeKit.ContentType.Parse(type));resource.ContentId=letter.LeftEdge!=null&&letter.RightEdge!=null?CreativeCatalog.PaperContentId(draft,id):"paper-"+id+"@torterix.local";resource.ContentDisposition=new("inline");}
  // Signature and stationery images go into the same builder before the body is built.
  Signatures.AttachImages(body);
  StationeryTemplates.AttachImages(body);
  // Branding is applied last, after the final body is in place.
  message.Body=body.ToMessageBody();OutgoingBranding.Apply(message);return message;}
}
