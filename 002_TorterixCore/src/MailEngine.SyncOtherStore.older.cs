/*
 * Brings an account's mailbox into the local database and replays its queued actions. Sync hands
 * Graph accounts to the Graph engine and copies back its new-inbox list. For other accounts it
 * borrows an IMAP session and discovers folders at most every five minutes unless forced. It skips
 * folders whose STATUS matches the stored checkpoint and otherwise pages UIDs to update flags,
 * save unknown messages and drop vanished ones. RunActionsCore runs each enabled account's queue
 * oldest first, pushing read, flag, keyword and move changes to the server.
 */
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace Torterix.Core;

public sealed partial class MailEngine : IDisposable {
	public async Task<SyncProgress> Sync(
		MailAccount account, IProgress<SyncProgress>? progress,
		CancellationToken ct, bool inboxOnly = false, bool force = false) {
		// NewInbox describes only the current run, so it is emptied before either path fills it.
		NewInbox.Clear();
		if (IsGraph(account)) {
			var graph = Graph;
			var result = await graph.Sync(account, progress, ct, inboxOnly, force);
			NewInbox.AddRange(graph.NewInbox);
			return result;
		}
		progress?.Report(new SyncProgress("Checking mail", account.Email));
		using var session = await Borrow(account, ct);
		var client = session.Client;
		// Keying by FullName removes duplicates, and seeding the inbox keeps it in the set even if
		// a namespace listing leaves it out.
		var unsorted = new Dictionary<string, IMailFolder> { [client.Inbox.FullName] = client.Inbox };
		if (!inboxOnly && (force || session.Session.Folders == null ||
			DateTime.UtcNow - session.Session.Discovered > TimeSpan.FromMinutes(5))) {
			foreach (var ns in client.PersonalNamespaces)
				foreach (var folder in await client.GetFoldersAsync(ns, false, ct))
					if (Selectable(client, folder)) unsorted[folder.FullName] = folder;
			// OrderBy keeps server order within a rank; unknown kinds rank 6, so the all-mail
			// folder, at 7, is scanned last.
			session.Session.Folders = unsorted.Values
				.OrderBy(f => Kind(f) switch {
					"inbox" => 0, "sent" => 1, "drafts" => 2, "junk" => 3,
					"trash" => 4, "archive" => 5, "all" => 7, _ => 6 })
				.ToList();
			session.Session.Discovered = DateTime.UtcNow;
			database.SaveFolders(account.Id,
				session.Session.Folders.Select(f => new MailFolder {
					Id = NewReference(), AccountId = account.Id, Name = f.FullName,
					DisplayName = f.Name, ParentName = f.DirectoryName,
					Role = RoleOf(f.PathAttributes),
				}));
		}
		// The null-forgiving operator holds because, outside inbox-only runs, a null folder list
		// always triggers discovery above.
		var folders = inboxOnly ? new List<IMailFolder> { client.Inbox } : session.Session.Folders!;
		var downloaded = 0;
		var added = 0;
		var checkedCount = 0;
		var total = 0;
		foreach (var folder in folders) {
			AssertNetworkAccess(account);
			// Disposal at the end of each iteration, including the continue paths, closes the
			// timing span for the folder.
			using var measured = DiagnosticLog.Measure("imap.folder." + DiagnosticLog.Reference(account.Id + "/" + folder.FullName));
			ct.ThrowIfCancellationRequested();
			if (!Selectable(client, folder)) {
				DiagnosticLog.Event("imap.container.skipped", DiagnosticLog.Reference(account.Id + "/" + folder.FullName),
					attributes: (long)folder.Attributes);
				continue;
			}
			// The inbox is closed so that no folder is selected when STATUS runs, since the IMAP
			// standard discourages STATUS on the selected mailbox.
			if (client.IsConnected && client.Inbox.IsOpen)
				await client.Inbox.CloseAsync(false, ct);
			var items = StatusItems.Count | StatusItems.UidNext | StatusItems.UidValidity;
			var supportsCondStore = client.Capabilities.HasFlag(ImapCapabilities.CondStore);
			if (supportsCondStore) items |= StatusItems.HighestModSeq;
			await folder.StatusAsync(items, ct);
			var folderKey = CheckpointKey(account, folder.FullName);
			var checkpoint = database.GetState<FolderCheckpoint>(folderKey);
			var current = new FolderCheckpoint(folder.UidValidity.ToString(), folder.UidNext?.Id,
				folder.Count, supportsCondStore ? folder.HighestModSeq : 0, DateTimeOffset.UtcNow);
			// The skip needs matching validity, next UID and count, plus either equal non-zero
			// mod-sequences or, lacking CONDSTORE, an unforced check within two minutes. A skip
			// never rewrites the checkpoint, so the two minutes count from the last full scan.
			if (checkpoint != null && checkpoint.Validity == current.Validity &&
				checkpoint.Next.HasValue && checkpoint.Next == current.Next && checkpoint.Count == current.Count &&
				((checkpoint.ModSeq > 0 && current.ModSeq > 0 && checkpoint.ModSeq == current.ModSeq) ||
				 ((checkpoint.ModSeq == 0 || current.ModSeq == 0) && !force && current.Checked - checkpoint.Checked < TimeSpan.FromMinutes(2)))) {
				checkedCount += folder.Count;
				total += folder.Count;
				continue;
			}
			await folder.OpenAsync(FolderAccess.ReadOnly, ct);
			var validity = folder.UidValidity.ToString();
			var local = database.Inventory(account.Id, folder.FullName, validity);
			// Every UID is listed, not only new ones, because the full set feeds flag updates and
			// the reconcile step.
			var uids = await folder.SearchAsync(SearchQuery.All, ct);
			total += uids.Count;
			progress?.Report(new SyncProgress("Checking mail", folder.FullName, checkedCount, total, downloaded, added));
			// Reversing handles the highest UIDs first, in pages of 250.
			foreach (var chunk in uids.Reverse().Chunk(250)) {
				AssertNetworkAccess(account);
				var fetch = MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Flags;
				if (client.Capabilities.HasFlag(ImapCapabilities.GMailExt1))
					fetch |= MessageSummaryItems.GMailMessageId;
				var summaries = await folder.FetchAsync(chunk, fetch, ct);
				var pending = new List<IMessageSummary>();
				var flags = new List<(string, bool, bool)>();
				var gmail = new List<(ulong, string)>();
				foreach (var summary in summaries) {
					ct.ThrowIfCancellationRequested();
					var uid = summary.UniqueId;
					var state = summary.Flags ?? MessageFlags.None;
					// Known UIDs only refresh read and flagged state and link Gmail copies.
					// Unknown ones are queued for download.
					if (local.TryGetValue(uid.Id, out var id)) {
						flags.Add((id, state.HasFlag(MessageFlags.Seen), state.HasFlag(MessageFlags.Flagged)));
						if (summary.GMailMessageId is { } copy) gmail.Add((copy, id));
					} else
						pending.Add(summary);
					if (local.ContainsKey(uid.Id)) checkedCount++;
				}
				database.FlagsBatch(flags);
				database.LinkGmailCopies(account.Id, gmail);
				// At most 25 messages or 8 MiB per batch, but at least one message per batch
				var batch = new List<IMessageSummary>();
				var bytes = 0L;
				foreach (var candidate in pending) {
					// && binds tighter than ||, so 25 messages always flush, while the size limit
					// flushes only a non-empty batch. Sizes 3, 3 and 3 MiB flush after two, and a
					// lone 20 MiB message still goes alone.
					if (batch.Count == 25 || bytes + (long)(candidate.Size ?? 0) > 8 * 1024 * 1024 && batch.Count > 0) {
						await SaveBatch(batch);
						batch.Clear();
						bytes = 0;
					}
					batch.Add(candidate);
					bytes += candidate.Size ?? 0;
				}
				if (batch.Count > 0) await SaveBatch(batch);
				downloaded += pending.Count;
				if (folder == client.Inbox) added += pending.Count;
				checkedCount += pending.Count;
				progress?.Report(new SyncProgress("Checking mail", folder.FullName, checkedCount, total, downloaded, added));
			}
			// All pages finished, so anything still inventoried but unseen was removed on the server
			database.Reconcile(account.Id, folder.FullName, validity, uids.Select(u => u.Id).ToHashSet());
			// Closing with false leaves deleted messages unexpunged.
			await folder.CloseAsync(false, ct);
			// The checkpoint is stored only after the whole folder finishes, so a cancelled or
			// failed folder is scanned in full next time.
			database.SetState(folderKey, current);
		}
		session.Complete();
		// For example, added 1 gives "1 new email" and added 3 gives "3 new emails".
		var result = new SyncProgress(added == 0 ? "No new emails" : $"{added} new email{(added == 1 ? "" : "s")}",
			downloaded == 0 ? "Your mail is up to date." : $"{downloaded:N0} messages saved on this PC.",
			checkedCount, total, downloaded, added);
		progress?.Report(result);
		return result;
	}
 // Queued-action runner written for another store API (PendingAction.Kind/Read/Flagged, MailRow.Keywords);
 // ApplyQueuedActions (MailEngine.QueuedActions.cs) runs the queue in the build.
 async Task RunActionsCore(IReadOnlyList<MailAccount> accounts,CancellationToken ct,IReadOnlySet<string>? immediateActions,Func<bool>? shouldYield,IProgress<MailboxWorkProgress>? progress,IReadOnlySet<string>? freshSenderRuleActions){
  // C-1: process actions sequentially per account. Parallel flag↔mark
  // mutations against the same messages race (one worker's read marks a
  // message the other worker is flagging) and ricochet across syncs.
  app.QuarantineSuspiciousPendingActions(accounts.Where(account=>account.Enabled&&AccountAllowed(account)));store.TrimQueueOverflow();
  // byId holds allowed accounts, disabled ones included, so a row's own account can be found
  // below.
  var byId=accounts.Where(account=>AccountAllowed(account)).ToDictionary(a=>a.Id);
  foreach(var account in accounts.Where(account=>account.Enabled&&AccountAllowed(account))){MailboxWorkProgress? report=null;
   // The query is copied to a list so that removing actions inside the loop does not disturb the
   // enumeration.
   foreach(var action in store.Actions.Where(action=>action.AccountId==account.Id).OrderBy(action=>action.Created).ToList()){ // actions can be removed by a concurrent processor or account removal
    // The report is built only once an account has an action, with its total taken from that
    // account's whole queue.
    report??=progress is null?null:new MailboxWorkProgress(account.Email,store.Actions.Count(candidate=>candidate.AccountId==account.Id));
    ct.ThrowIfCancellationRequested(); // N-05
    // Returning here, not breaking, ends the run for all remaining accounts.
    if(shouldYield?.Invoke()==true)return; // automatic batches stop at safe action boundaries so user work can reobtain sessions
    // The attempt is recorded even when the action is then held and skipped.
    store.MarkActionAttempt(account.Id,action.Id);
    if(store.HeldMessageActionIds(account.Id).Contains(action.MessageId)||store.AwaitingSpamActionIds(!action.AllowHeldMessage).Contains(action.Id)||store.HeldSenderActionIds(!(freshSenderRuleActions?.Contains(action.Id)??false)).Contains(action.Id))
     continue; // user-created actions bypass AI-held messages; automatic sender moves wait for final AI review.
    var row=store.Row(action.MessageId);
// Actions without a matching local row are always removed. Only moves with a destination try the
// server.
if(row is null||row.AccountId!=account.Id||action.AccountId!=account.Id){if(action.Kind=="move"&&!string.IsNullOrEmpty(action.Destination)){ // no local row: still try the server move
    var fallback=store.Row(action.MessageId);if(fallback is not null&&fallback.AccountId==account.Id)await Move(account,fallback,action.Destination,false,ct);
    else await Task.Run(()=>IMailStoreExtensions.TryMoveByMessageId(account,action.MessageId,action.Destination,ct));}store.RemoveAction(account.Id,action.Id);if(action.Id==immediateActions?.First())break;continue;}
    // Server changes use the row's own account when byId has it, falling back to the current
    // account.
    try{var armAccount=byId.GetValueOrDefault(row.AccountId)??account;
        // Read and flagged state are sent only when they differ from the row.
        if(row.IsRead!=action.Read)await MarkRead(armAccount,row,action.Read,ct);
        if(row.IsFlagged!=action.Flagged)await ChangeFlag(armAccount,row,action.Flagged,ct);
        const string changedKeyword="$Torterix-Handled", restoredKeyword="$Torterix-Inbox";
        bool HasKeyword(string value)=>row.Keywords.Split(',').Contains(value,StringComparer.OrdinalIgnoreCase);
        // When the inbox keyword is present, both keywords are removed on the server and from the
        // local row. For example, "a,$Torterix-Inbox" becomes "a". Rows with validity "local" are
        // skipped.
        if(row.Validity!="local"&&HasKeyword(restoredKeyword)){await Task.Run(()=>IMailStoreExtensions.RemoveKeyword(armAccount,row,changedKeyword,ct));await Task.Run(()=>IMailStoreExtensions.RemoveKeyword(armAccount,row,restoredKeyword,ct));row=row with{Keywords=string.Join(',',row.Keywords.Split(',').Where(key=>key is not ""and not"$Torterix-Handled"and not"$Torterix-Inbox"))};store.SaveRows(armAccount.Id,row.Folder,[row]);}
        // Marking a message unread tags it with the handled keyword once, both on the server and
        // locally.
        if(row.Validity!="local"&&action.Read==false&&!HasKeyword(changedKeyword)){await Task.Run(()=>IMailStoreExtensions.SetKeyword(armAccount,row,changedKeyword,ct));row=row with{Keywords=string.Join(',',row.Keywords.Split(',').Concat([changedKeyword]))};store.SaveRows(armAccount.Id,row.Folder,[row]);}
       // The move runs after the flag and keyword updates, so those reach the message in its
       // current folder.
       if(action.Kind=="move"&&action.Destination!=null)await Move(armAccount,row,action.Destination,false,ct,action.AllowHeldMessage);
       store.RemoveAction(account.Id,action.Id);
       // The row is read again because the move may have changed it. Rules run only if it still
       // belongs to this account.
       var refreshed=store.Row(row.Id)??row;
       if(refreshed.AccountId==account.Id)await ApplyRules(account,[refreshed],ct);
       // When this action is the first entry of immediateActions, the account's loop ends after
       // it.
       store.HoldStaleSenderRuleActions(account.Id,MailboxAllowed);if(action.Id==immediateActions?.First())break;}
    catch(OperationCanceledException){throw;} // cooperative shutdown is not an action failure
    catch(Exception ex){store.MarkActionFailure(account.Id,action.Id,ex);} // action stays; next sync will retry
    // Completed advances for finished and failed actions, but not for held or rowless ones, which
    // continue earlier.
    if(report is not null)progress!.Report(report=report with{Completed=report.Completed+1});
}}}
}
