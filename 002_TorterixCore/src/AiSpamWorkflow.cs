/*
 * Scans an account's pending messages for spam, quarantines those judged spam and may build an
 * automatic reply only after strict sender-verification checks pass. Process loads a bounded batch
 * of pending ids and builds one set of trusted addresses. For each message it skips trusted or
 * unusable senders, drops repeats by a content hash, takes a verdict from the ban list or the
 * classifier, then passes the verdict and any reply to the store. Address normalizes every address
 * used for the trust, ban and reply comparisons; Key makes the repeat hash; AiSpamReply.Eligible
 * decides whether a reply may be sent and to whom.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torterix.Core;

/// <summary>Per-sender spam ban, global across accounts.</summary>
public sealed record AiSpamBan(string Sender, DateTimeOffset Created, string Reason);

/// <summary>
/// Scanned counts only messages that reached a verdict, not those left out as missing, trusted,
/// without a sender or already seen.
/// </summary>
public sealed record AiSpamBatch(List<AiSpamRecord> Detected, int Scanned);

public sealed class AiSpamWorkflow
{
	private readonly MailStore Store;
	public const string FolderPath = "__ai_spam";
	public const string FolderName = "AI SPAM";
	public AiSpamWorkflow(MailStore store) { Store = store; }

	/// <summary>
	/// Returns an empty batch when the feature is off, the account is local-only or not receiving,
	/// or a non-empty account list leaves this account out. shouldYield is checked before each
	/// message and ends the loop early with the partial result, while cancellation is thrown to the
	/// caller.
	/// </summary>
	public AiSpamBatch Process(MailAccount account, IReadOnlyList<MailAccount> accounts, CancellationToken ct, Func<bool>? shouldYield = null)
	{
		var options = Store.AiSpamOptions;
		var detected = new List<AiSpamRecord>();
		if (!options.Enabled || account.LocalOnly || !account.Receive
			|| options.AccountIds.Count > 0 && !options.AccountIds.Contains(account.Id))
			return new(detected, 0);
		// At most 100 ids are taken per call, so a larger backlog needs several calls.
		var ids = Store.AiSpamPending(account.Id, 100);
		if (ids.Count == 0) return new(detected, 0);
		var classifier = new AiSpamClassifier(options.MinimumScore);
		var corrections = Store.AiSpamTraining();
		// Entries that fail normalization become "", which never matches because a sender of "" is
		// finished before the trusted lookup.
		var trusted = Store.AiSpamTrustedSenders().Concat(Store.Contacts.Select(x => x.Email))
			.Concat(Store.AiSpamKnownRecipients(accounts))
			.Concat(accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress })).Select(Address)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var scanned = 0;
		foreach (var id in ids)
		{
			if (shouldYield?.Invoke() == true) break;
			ct.ThrowIfCancellationRequested();
			// A FileNotFoundException finishes the id. Any other failure is logged and the id is
			// not finished, and cancellation is rethrown.
			try
			{
				var row = Store.Row(id);
				// A pending id whose row is gone is finished so it is not picked up again.
				if (row is null) { Store.FinishAiSpamPending(id); continue; }
				_ = Store.WithAiSpamMessage(id, message =>
				{
					ct.ThrowIfCancellationRequested();
					// Only a single From mailbox yields a sender. No mailbox, several mailboxes or
					// an invalid address gives "", and the message is finished unscanned.
					var sender = message.From.Mailboxes.Count() == 1 ? Address(message.From.Mailboxes.First().Address) : "";
					if (sender.Length == 0 || trusted.Contains(sender)) { Store.FinishAiSpamPending(id); return 0; }
					var sourceHash = Key(account.Id, sender, message);
					// A repeat of an already recorded message is hidden again unless the earlier
					// record is marked restored, and it is never re-scored.
					if (Store.AiSpamExisting(sourceHash) is { } repeated)
					{
						if (!repeated.IsRestored) Store.HideAiSpamSource(id, sourceHash);
						Store.FinishAiSpamPending(id); return 0;
					}
					var banned = Store.IsAiSpamBanned(sender);
					var verdict = banned ? new AiSpamVerdict(true, 100, "This exact sender is on your TORTERIX AI ban list.", new List<string>())
						: classifier.Predict(message, corrections);
					scanned++;
					if (!verdict.IsSpam) { Store.FinishAiSpamPending(id); return 0; }
					var reply = AiSpamReply.Eligible(message, account, accounts, options, DateTimeOffset.UtcNow);
					MimeKit.MimeMessage? answer = null;
					if (!banned && reply.Recipient is not null)
					{
						// The added headers mark the reply as automatic so other responders and
						// filters do not answer it. In-Reply-To and References thread it under the
						// original when a Message-ID exists.
						answer = MailEngine.Compose(account, reply.Recipient, "Automatic response", options.ReplyText);
						answer.Headers.Add("Auto-Submitted", "auto-replied");
						answer.Headers.Add("X-Auto-Response-Suppress", "All");
						answer.Headers.Add("Precedence", "bulk");
						if (!string.IsNullOrEmpty(message.MessageId)) { answer.InReplyTo = message.MessageId; answer.References.Add(message.MessageId); }
						OutgoingBranding.Apply(answer);
					}
					// A null answer is allowed in a using statement, and a built reply is disposed
					// once the quarantine call returns.
					using (answer)
						if (Store.QuarantineAiSpam(row, sourceHash, sender, verdict, answer,
							banned ? "Reply skipped: sender already banned; no repeat response." : reply.Reason) is { } item) detected.Add(item);
					return 0;
				});
			}
			catch (OperationCanceledException) { throw; }
			catch (FileNotFoundException) { Store.FinishAiSpamPending(id); }
			catch (Exception exception) { DiagnosticLog.Event("ai-spam.scan.failed", exception: exception); continue; }
		}
		return new(detected, scanned);
	}

	/// <summary>
	/// Returns a lower-cased local@domain with the domain in IDNA ASCII form, or "" when any rule
	/// fails: a parse error, more than 320 characters, not exactly one '@', an empty local part or
	/// domain, whitespace or control characters, a domain over 253 characters, or a label that is
	/// empty, longer than 63 characters or starts or ends with '-'.
	/// </summary>
	internal static string Address(string value)
	{
		if (!MimeKit.MailboxAddress.TryParse(value, out var mailbox)) return "";
		var address = mailbox.Address.Trim().ToLowerInvariant();
		var at = address.LastIndexOf('@');
		if (address.Length > 320 || at <= 0 || at == address.Length - 1 || address.Count(x => x == '@') != 1
			|| address.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return "";
		try
		{
			// IdnMapping.GetAscii throws ArgumentException for invalid labels, and that exception
			// is caught below and turned into "".
			var domain = new System.Globalization.IdnMapping().GetAscii(address[(at + 1)..]);
			if (domain.Length > 253 || !System.Text.RegularExpressions.Regex.IsMatch(domain,
				"^[a-z0-9](?:[a-z0-9.\\-]*[a-z0-9])?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
				System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))
				|| domain.Split('.').Any(label => label.Length == 0 || label.Length > 63 || label.StartsWith('-') || label.EndsWith('-')))
				return "";
			return address[..(at + 1)] + domain.ToLowerInvariant();
		}
		catch (ArgumentException) { return ""; }
	}
	/// <summary>
	/// Hashes the account, the sender, the trimmed Message-ID and the first 12,000 characters of
	/// the line-normalized training text, joined with NUL separators so fields cannot run together.
	/// The result is 64 lower-case hex characters, and the same message sent to another account
	/// gets a different key.
	/// </summary>
	internal static string Key(string account, string sender, MimeKit.MimeMessage message)
	{
		var canonical = AiSpamClassifier.TrainingText(message).ReplaceLineEndings("\n").Trim();
		if (canonical.Length > 12_000) canonical = canonical[..12_000];
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account + "\0" + sender + "\0" +
			(message.MessageId ?? "").Trim() + "\0" + canonical))).ToLowerInvariant();
	}
}

public static class AiSpamReply
{
	/// <summary>
	/// A null Recipient means no reply. Reason is always set, so it can be stored beside the
	/// quarantined item.
	/// </summary>
	public sealed record Eligibility(string? Recipient, string Reason);
	/// <summary>
	/// Runs ordered gates and returns at the first one that fails. The cheap configuration and
	/// header checks come before the address and authentication parsing.
	/// </summary>
	public static Eligibility Eligible(MimeKit.MimeMessage message, MailAccount account,
		IReadOnlyList<MailAccount> accounts, AiSpamOptions options, DateTimeOffset now)
	{
		Eligibility Skip(string reason) => new(null, "Reply skipped: " + reason);
		if (!options.ReplyEnabled) return Skip("automatic replies are off.");
		if (string.IsNullOrWhiteSpace(options.ReplyText)) return Skip("no reply message is configured.");
		// With now at 12:00, only messages dated from 48 hours earlier up to 12:10 pass.
		if (message.Date < now.AddHours(-48) || message.Date > now.AddMinutes(10)) return Skip("the message is old or has an unexpected date.");
		if (message.Headers.Any(h => h.Field.StartsWith("List-", StringComparison.OrdinalIgnoreCase))
			|| message.Body?.ContentType.MimeType.Equals("multipart/report", StringComparison.OrdinalIgnoreCase) == true) return Skip("mailing list or delivery report.");
		// Auto-Submitted is tolerated only when its value is "no". Any X-Auto-Response-Suppress
		// header blocks a reply whatever its value.
		if (message.Headers.Any(h => h.Field.Equals("Auto-Submitted", StringComparison.OrdinalIgnoreCase) && !h.Value.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
			|| message.Headers.Contains("X-Auto-Response-Suppress"))
			return Skip("automated message or response suppression requested.");
		if (message.Headers.Any(h => h.Field.Equals("Precedence", StringComparison.OrdinalIgnoreCase)
				&& System.Text.RegularExpressions.Regex.IsMatch(h.Value, @"\b(bulk|junk|list)\b",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))))
			return Skip("bulk or list mail.");
		var own = accounts.SelectMany(a => new[] { a.Email, a.ReplyAddress }).Select(AiSpamWorkflow.Address)
			.Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (message.From.Mailboxes.Count() != 1) return Skip("the sender is ambiguous.");
		var sender = AiSpamWorkflow.Address(message.From.Mailboxes.First().Address);
		if (sender.Length == 0 || own.Contains(sender)) return Skip("own or invalid sender address.");
		// Checks the local part for delimited tokens. For example "alerts+noreply" and "bounces"
		// match, but "noreplyx" does not, because a delimiter or the end must follow.
		if (System.Text.RegularExpressions.Regex.IsMatch(sender.Split('@')[0], @"(^|[._+\-])(no[._\-]?reply|donotreply|mailer[._\-]?daemon|postmaster|bounce[s]?)([._+\-]|$)",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))) return Skip("no-reply, bounce or administrative sender.");
		// This compares the raw account.Email case-insensitively, not its normalized form, and Bcc
		// or hidden delivery never qualifies.
		if (!message.To.Mailboxes.Concat(message.Cc.Mailboxes).Any(x => x.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase))) return Skip("this account is not a visible direct recipient.");
		var returnPaths = message.Headers.Where(h => h.Field.Equals("Return-Path", StringComparison.OrdinalIgnoreCase)).ToList();
		// There must be exactly one Return-Path, and it must be non-empty once angle brackets and
		// spaces are stripped.
		if (returnPaths.Count != 1 || string.IsNullOrWhiteSpace(returnPaths[0].Value.Trim('<', '>', ' '))) return Skip("no unambiguous return path.");
		var returnPath = AiSpamWorkflow.Address(returnPaths[0].Value.Trim());
		if (returnPath.Length == 0 || returnPath != sender || own.Contains(returnPath)) return Skip("the return path does not match the sender.");
		// Only the first Authentication-Results header is read. Its authserv-id is the first token
		// before the first ';', so "mx.google.com; dkim=pass" gives "mx.google.com".
		var credentialResults = message.Headers.FirstOrDefault(h => h.Field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase));
		if (credentialResults is null) return Skip("receiver authentication could not be verified.");
		var auth = credentialResults.Value;
		var authserv = auth.Split(';', 2)[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "";
		// Google's mx.google.com is trusted only by default for real Google accounts. Every other
		// mailbox needs the receiving provider's exact normalized
		// Authentication-Results server identity in AI SPAM settings.
		var trusted = account.Provider == "google" && authserv == "mx.google.com" || options.TrustedAuthServers.Any(x => x.Trim().Equals(authserv, StringComparison.OrdinalIgnoreCase));
		// For Microsoft accounts a header that starts straight with spf= or dkim= has no
		// authserv-id. Trust then falls back to the first Received header's "by" host when that
		// host ends in ".outlook.com" and contains no "..".
		if (!trusted && (account.Provider is "microsoft" or "outlook") && System.Text.RegularExpressions.Regex.IsMatch(auth, "^\\s*(spf|dkim)=", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)))
		{
			var receiver = System.Text.RegularExpressions.Regex.Match(message.Headers.FirstOrDefault(h => h.Field.Equals("Received", StringComparison.OrdinalIgnoreCase))?.Value ?? "", @"\bby\s+([a-z0-9.\-]+)(?=\s|[;(]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
			var receivingDomain = receiver.Success ? receiver.Groups[1].Value.TrimEnd('.').ToLowerInvariant() : "";
			if (receivingDomain.EndsWith(".outlook.com", StringComparison.Ordinal) && !receivingDomain.Contains(".."))
			{ trusted = true; authserv = receivingDomain; }
		}
		if (!trusted || !System.Text.RegularExpressions.Regex.IsMatch(authserv, @"^[a-z0-9](?:[a-z0-9.\-]*[a-z0-9])?$",
			System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))) return Skip("the receiver authentication server is not trusted.");
		bool AuthResult(string pattern) => System.Text.RegularExpressions.Regex.IsMatch(auth, pattern,
			System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(80));
		// Each pattern needs "pass" and the matching property inside the same ';'-delimited
		// clause, with the domain and return path regex-escaped. SPF accepts a smtp.mailfrom equal
		// to either the full return path or the bare sender domain.
		var domain = sender[(sender.LastIndexOf('@') + 1)..];
		// Both the RFC5321.MailFrom (smtp.mailfrom) and the RFC5322.From (header.from) mechanisms
		// must be aligned and passing.
		if (!AuthResult(@"(?:^|;)\s*dmarc=pass\b[^;]*\bheader\.from\s*=\s*" + System.Text.RegularExpressions.Regex.Escape(domain) + @"(?:\s|;|$)")
			|| !AuthResult(@"(?:^|;)\s*spf=pass\b[^;]*\bsmtp\.mailfrom\s*=\s*(?:" + System.Text.RegularExpressions.Regex.Escape(returnPath) + "|" + System.Text.RegularExpressions.Regex.Escape(domain) + @")(?=\s|;|$)"))
			return Skip("aligned sender authentication did not pass.");
		return new(returnPath, "Reply queued for verified sender.");
	}
}
