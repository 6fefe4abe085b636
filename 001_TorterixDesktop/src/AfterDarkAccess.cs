using Torterix.Core;

namespace Torterix.Desktop;

/// <summary>
/// The pack dialog's account steps, each answered with the short code the dialog shows its message
/// for, carried out by the pack client's own requests: a sign-in code, its verification (which
/// also links this computer's key), checkout and the billing portal, consent, refresh and sign-out.
/// A request the service refuses throws InvalidOperationException with its message; one that
/// cannot reach the service throws HttpRequestException, which is answered "OFFLINE".
/// </summary>
internal static class AfterDarkAccess
{
    internal sealed record PackAnswer(string Answer, string? Challenge = null, string? AccessToken = null, string? User = null, string? SessionId = null);

    extension(AfterDarkClient client)
    {
        /// <summary>A state reply for the signed-in account is at hand.</summary>
        public bool Available => client.Configured && client.SignedIn && client.State.ServerTime > 0;

        /// <summary>Signed in but without a state reply yet, the pack account is still being checked.</summary>
        public string? UnavailableAnswer => client.SignedIn && client.State.ServerTime == 0 ? "PENDING" : null;

        public async Task<PackAnswer> RequestPaidCodeAsync(string email)
        {
            try { return new("CODE_SENT", Challenge: await client.RequestCode(email)); }
            catch (HttpRequestException) { return new("OFFLINE"); }
            catch (InvalidOperationException) { return new("INVALID"); }
        }

        /// <summary>
        /// The code is checked against the challenge of the last code request; verification signs
        /// this computer's key in, so the account is linked once it is verified.
        /// </summary>
        public async Task<PackAnswer> VerifyPaidCustomerAsync(string email, string code, string? challenge, bool transfer)
        {
            if (string.IsNullOrEmpty(challenge)) return new("INVALID");
            try
            {
                await client.VerifyCode(challenge, code, transfer, refresh: true);
                return client.SignedIn ? new("VERIFIED", AccessToken: client.AccountSubject, User: email.Trim()) : new("INVALID");
            }
            catch (HttpRequestException) { return new("OFFLINE"); }
            catch (InvalidOperationException) { return new("INVALID"); }
        }

        public Task<PackAnswer> ConnectPaidAccountAsync(string accessToken, string user) => Task.FromResult(new PackAnswer(client.SignedIn && client.AccountSubject == accessToken ? "LINKED" : "PENDING"));

        /// <summary>
        /// Opens the payment provider's checkout page for this pack; its last path segment is the
        /// checkout session.
        /// </summary>
        public async Task<PackAnswer> StartStripeCheckoutAsync()
        {
            try
            {
                var page = await client.OpenBilling(false);
                WindowsDesktop.Open(page.ToString());
                return new("OPENED", SessionId: page.Segments.LastOrDefault()?.Trim('/'));
            }
            catch (HttpRequestException) { return new("OFFLINE"); }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { return new("UNAVAILABLE"); }
        }

        public async Task<PackAnswer> BillingPortalAsync()
        {
            try { WindowsDesktop.Open((await client.OpenBilling(true)).ToString()); return new("OPENED"); }
            catch (HttpRequestException) { return new("OFFLINE"); }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { return new("UNAVAILABLE"); }
        }

        /// <summary>
        /// Activation is the account's consent for this pack; it is active once the service grants
        /// this computer access. Without the box ticked nothing is sent.
        /// </summary>
        public async Task<PackAnswer> SubscribeAsync(string? offer, bool consent)
        {
            if (!consent) return new("NOT_CONFIRMED");
            try
            {
                await client.Consent(true);
                return new(client.Allowed ? "ACTIVE" : "UNAUTHORIZED");
            }
            catch (HttpRequestException) { return new("OFFLINE"); }
            catch (InvalidOperationException) { return new("UNAUTHORIZED"); }
        }

        public Task RefreshAsync() => client.Refresh();

        public Task SignOutPaidAsync() { client.SignOut(); return Task.CompletedTask; }
    }
}
