using System.Security.Cryptography;
using System.Text;

namespace Torterix.Core;
/// <summary>TORTERIX's successful-check outcome after new-mail policy has run.</summary>
public sealed record AccountCheckResult(int NewMessages, int Notifications, bool Skipped = false);

/// <summary>Account identifier and exception, without message content.</summary>
public sealed record AccountCheckFailure(string AccountId, Exception Error);

/// <summary>
/// Aggregate outcome of an account-check cycle. A failing account does not
/// stop the remaining accounts from being checked.
/// </summary>
public sealed record AccountCheckReport(
    int Checked, int NewMessages, int Notifications, List<AccountCheckFailure> Failures);

public static class AccountChecks
{
    /// <summary>
    /// All three conditions must hold for an account to be checked.
    /// </summary>
    public static bool CanReceive(MailAccount account) =>
        account.Receive && !account.SyncPaused && !account.LocalOnly;

    /// <summary>
    /// True when the account's last completed check lies further back than maximum; without a
    /// maximum, or before the first check, it never elapses.
    /// </summary>
    public static bool ScheduledCheckElapsed(MailAccount account, TimeSpan? maximum = null) =>
        maximum is { } limit && account.Syncs > 0 && DateTimeOffset.UtcNow - account.LastSynced > limit;

    public static IEnumerable<MailAccount> Receiving(
        IEnumerable<MailAccount> accounts, string? arrivalAccount = null) =>
        accounts.Where(a => CanReceive(a) && (arrivalAccount is null || a.Id == arrivalAccount));

    public static async Task<AccountCheckReport> Run(
        IEnumerable<MailAccount> accounts,
        string? arrivalAccount,
        Func<MailAccount, CancellationToken, Task<AccountCheckResult>> check,
        CancellationToken ct)
    {
        int completed = 0, added = 0, notify = 0;
        List<AccountCheckFailure> failures = [];
        // The filtered accounts are copied once before any await, so the loop walks a fixed list.
        foreach (MailAccount account in Receiving(accounts, arrivalAccount).ToList())
        {
            ct.ThrowIfCancellationRequested();
            // Re-evaluated on the live account object, so one whose flags changed during an
            // earlier check is skipped.
            if (!CanReceive(account)) continue;
            try
            {
                AccountCheckResult result = await check(account, ct);
                // A skipped result counts neither as checked nor as a failure.
                if (result.Skipped)
                {
                    continue;
                }
                completed++;
                account.Syncs++; account.LastSynced = DateTimeOffset.UtcNow;
                added += result.NewMessages;
                notify += result.Notifications;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Diagnostic identity excludes subject, sender and body.
                DiagnosticLog.Event(
                    "mail.account-check.failed",
                    operation: DiagnosticLog.Reference(account.Id),
                    exception: exception);
                failures.Add(new AccountCheckFailure(account.Id, exception));
            }
        }
        // Checked counts completed, non-skipped accounts only, so Checked plus Failures.Count can
        // be fewer than the accounts tried.
        return new AccountCheckReport(completed, added, notify, failures);
    }
}

/// <summary>DPAPI-backed account envelope for V1.</summary>
public sealed class AccountVault
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTERIX Native credentials v1");
    private readonly string file;

    public AccountVault(string directory)
    {
        file = Path.Combine(directory, "accounts.dpapi");
    }

    /// <summary>
    /// A missing file yields an empty list on every platform. Only an existing file requires
    /// the platform's protection.
    /// </summary>
    public List<MailAccount> Load()
    {
        if (!File.Exists(file))
        {
            return [];
        }
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException(Localization.T(
                "A platform credential-store adapter is required before Linux/macOS release."));
        }
        byte[] protectedBytes = File.ReadAllBytes(file);
        byte[] bytes = PlatformProtection.Unprotect(
            protectedBytes, Entropy);
        try
        {
            return Json.Read<List<MailAccount>>(Encoding.UTF8.GetString(bytes));
        }
        finally
        {
            // Runs even when parsing throws, so the decrypted plaintext never outlives this call.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Save(IReadOnlyList<MailAccount> accounts)
    {
        if (!PlatformProtection.IsSupported)
        {
            throw new PlatformNotSupportedException(Localization.T(
                "A platform credential-store adapter is required before Linux/macOS release."));
        }
        byte[] plainText = Encoding.UTF8.GetBytes(Json.Write(accounts));
        try
        {
            byte[] protectedBytes = PlatformProtection.Protect(
                plainText, Entropy);
            Profile.AtomicWrite(file, protectedBytes);
        }
        finally
        {
            // Clears the serialized plaintext whether or not protection or the write succeeded.
            CryptographicOperations.ZeroMemory(plainText);
        }
    }
}
