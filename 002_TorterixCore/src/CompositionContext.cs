/*
 * Picks the account a new message or reply is sent from, skipping local-only accounts and
 * returning null when none remain.
 */
namespace Torterix.Core;

public static class CompositionContext
{
    public static MailAccount? Sender(
        IEnumerable<MailAccount> accounts,
        string? mailboxId,
        string? selectedMessageAccountId = null,
        string? savedDraftAccountId = null,
        bool replying = false)
    {
        var senders = accounts.Where(a => !a.LocalOnly).ToList();
        // The saved draft's account is tried first, then the selected message's account, but only
        // when replying.
        string?[] responder = [savedDraftAccountId, .. replying ? (string?[])[selectedMessageAccountId] : []];
        MailAccount? account = responder.Select(id => senders.FirstOrDefault(a => a.Id == id)).OfType<MailAccount>().FirstOrDefault();

        // Fallbacks run mailbox, then selected message (even when not replying), then the default
        // account, then the first sender.
        return account
            ?? senders.FirstOrDefault(a => a.Id == mailboxId)
            ?? senders.FirstOrDefault(a => a.Id == selectedMessageAccountId)
            ?? senders.FirstOrDefault(a => a.Default)
            ?? senders.FirstOrDefault();
    }
}
