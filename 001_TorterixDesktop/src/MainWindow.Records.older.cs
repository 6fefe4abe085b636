/*
 * Declares nested helper types for the main window: small records for display choices, scheduled
 * deliveries, local mail rows, pack previews and sync arrivals, plus two in-memory HTTP handlers
 * that answer requests without a network. UpdatePolishHttp serves a fixed release envelope for one
 * feed address and installer bytes for everything else. ProgressGoogleFixture simulates a Gmail
 * spam listing and batch deletes, tracking the remaining ids and the delete calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial record AccountListener;

    private sealed record AiSpamStrengthChoice(double Score, string Caption)
    {
        /// <summary>
        /// Controls that display items through ToString show the localized caption, while Score
        /// keeps the numeric value.
        /// </summary>
        public override string ToString() => Localization.T(Caption);
    }

    private sealed class UpdatePolishHttp : HttpMessageHandler
    {
        private const string ReleaseFeed = "https://updates.example/releases/torterix-native.json";

        private readonly string envelope;
        private readonly byte[] installer;

        public UpdatePolishHttp(string envelope, byte[] installer)
        {
            this.envelope = envelope;
            this.installer = installer;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every response is 200. Any address other than the exact feed string, including a
            // null RequestUri, gets the installer bytes.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri?.AbsoluteUri == ReleaseFeed
                    ? new StringContent(envelope)
                    : new ByteArrayContent(installer)
            });
        }
    }

    private sealed record DeliveryInfo(DateTimeOffset Due, Draft Draft);

    private sealed record LocalMailEntry(
        string Id,
        string AccountId,
        string Account,
        string To,
        string Subject,
        string Preview,
        string Saved,
        string State,
        string Detail,
        DateTimeOffset Date,
        Draft? Draft = null,
        string Kind = "draft",
        bool HasAttachments = false);

    private sealed class ProgressGoogleFixture : HttpMessageHandler
    {
        public int Mutations;

        /// <summary>
        /// Holds 250 lowercase four-digit hex ids, "0001" through "00fa", because 250 is 0xfa.
        /// </summary>
        public readonly HashSet<string> Ids = Enumerable.Range(1, 250)
            .Select(i => i.ToString("x4"))
            .ToHashSet();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Requests must go to the Gmail host with the authorization parameter "fixture-a", so
            // a call made with another account or host throws.
            if (r.RequestUri!.Host != "gmail.googleapis.com" || r.Headers.Authorization?.Parameter != "fixture-a")
            {
                throw new Exception("Wrong fixture account/destination");
            }
            if (r.Method == HttpMethod.Get && r.RequestUri.AbsolutePath.EndsWith("/messages") &&
                r.RequestUri.Query.Contains("labelIds=SPAM"))
            {
                // Returns every remaining id in one page with no page token, so the listing
                // shrinks after each batch delete.
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        Json.Write(new { messages = Ids.Select(id => new { id }).ToArray() }),
                        Encoding.UTF8,
                        "application/json")
                };
            }
            if (r.Method == HttpMethod.Post && r.RequestUri.AbsolutePath.EndsWith("/messages/batchDelete"))
            {
                using var body = JsonDocument.Parse(await r.Content!.ReadAsStringAsync(ct));
                // Ids that are not in the set are ignored by Remove, so repeated deletes are
                // harmless.
                foreach (var id in body.RootElement.GetProperty("ids").EnumerateArray())
                {
                    Ids.Remove(id.GetString()!);
                }
                // Counts batchDelete calls, not deleted ids.
                Mutations++;
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            // Any other request, such as a message body download, throws.
            throw new Exception("Unexpected request/body download");
        }
    }

    private sealed record PackPreview(string Id, string Name, string Role, string Color);

    private sealed class InlineMailboxProgress : IProgress<MailboxWorkProgress>
    {
        private readonly Action<MailboxWorkProgress> report;

        public InlineMailboxProgress(Action<MailboxWorkProgress> report)
        {
            this.report = report;
        }

        /// <summary>
        /// Invokes the delegate synchronously on the caller's thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured synchronization context.
        /// </summary>
        public void Report(MailboxWorkProgress value)
        {
            report(value);
        }
    }

    private sealed record CodeArrival(MailAccount Account, string[] Ids, bool PreviouslySynced, int Generation, int Epoch);
}
