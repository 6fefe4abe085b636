using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Torterix.Core;

public sealed partial class GmailMail
{
    /// <summary>
    /// Google's per-user quota allows about 50 message reads a second, so requests leave at least
    /// 20 ms apart.
    /// </summary>
    static readonly TimeSpan Spacing = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Sends one Gmail API call with a fresh bearer token. The path is relative to Base and checked
    /// by ValidatePath first, so the token only goes to the Gmail API. A JSON body is sent when one is
    /// given; beforeSend runs just before the request leaves. With retry, a rate limit (429) or
    /// server error is tried twice more after a pause; calls that change mail pass retry: false, so
    /// they are never sent twice. A failed response is disposed and only its status is kept.
    /// </summary>
    async Task<HttpResponseMessage> Request(MailAccount account, string path, HttpMethod method, object? body, CancellationToken ct, bool retry = true, Action? beforeSend = null)
    {
        ValidatePath(path);
        for (int attempt = 1; ; attempt++)
        {
            onNetworkAccess?.Invoke();
            await throttle.WaitAsync(ct);
            try
            {
                var wait = nextRequest - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
                nextRequest = DateTime.UtcNow + Spacing;
            }
            finally { throttle.Release(); }
            await googleSignIn.Refresh(account, ct);
            onNetworkAccess?.Invoke();
            using var request = new HttpRequestMessage(method, Base + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
            if (body is not null) request.Content = JsonContent.Create(body);
            beforeSend?.Invoke();
            Interlocked.Increment(ref requestCount);
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode) return response;
            var status = response.StatusCode;
            response.Dispose();
            if (retry && attempt < 3 && (status == HttpStatusCode.TooManyRequests || (int)status >= 500))
            {
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                continue;
            }
            throw new GmailError(status);
        }
    }
}

/// <summary>One folder of an audit: how many messages Google lists in it, how many are stored, and whether they are the same ones.</summary>
public sealed record GmailFolderAudit(string Kind, string Folder, int Expected, int Local, bool Pass);

/// <summary>
/// A full comparison of the stored Gmail copy with Google's own listing. Stable is false when the
/// mailbox changed while the audit ran.
/// </summary>
public sealed record GmailSyncAudit(bool Pass, bool Stable, int Remote, int Local, int Complete, int Attachments, List<GmailFolderAudit> Folders);
