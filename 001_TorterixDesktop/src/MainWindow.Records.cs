/*
 * Holds small nested types the window uses: preview and font-sample records, a per-window delivery
 * record for the notifier stage, and an in-memory HTTP handler plus a synchronous progress adapter
 * for exercising mailbox cleanup. The handler keeps one shared id set that list calls read and
 * batch-delete calls shrink, so each later list reflects earlier deletes.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net;
using System.Linq;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls.ApplicationLifetimes;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
	private sealed record PackPreview(string Id, string Name, string Role, string Color);
	private sealed record FontSample(string Font, int Weight, double Size, string Text, double Width, double Height, int Style = 0, double RawWidth = 0, double RawHeight = 0, double Scale = 1);
	private sealed class RetroDelivery(Window window, Character character, RetroNotifierStage stage) {
		internal Window Window = window; internal Character Character = character; internal RetroNotifierStage Stage = stage; internal double? OpenedAt; internal RetroFrame? Frame;
	}
	private sealed class ProgressGoogleFixture : HttpMessageHandler {
		/// <summary>
		/// Seeds 250 ids written as four lowercase hex digits, so 1 becomes "0001" and 250 becomes
		/// "00fa".
		/// </summary>
		public readonly HashSet<string> Ids = Enumerable.Range(1, 250).Select(i => i.ToString("x4")).ToHashSet();
		/// <summary>
		/// Counts batchDelete calls, not the number of ids removed.
		/// </summary>
		public int Mutations;
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) {
			// Rejects a request to any other host or with a different bearer parameter, so a
			// request sent to the wrong account or destination fails loudly.
			if (r.RequestUri!.Host != "gmail.googleapis.com" || r.Headers.Authorization?.Parameter != "fixture-a") throw new Exception("Wrong fixture account/destination");
			// Returns every remaining id in one page, with no paging token.
			if (r.Method == HttpMethod.Get && r.RequestUri!.AbsolutePath.EndsWith("/messages") && r.RequestUri!.Query.Contains("labelIds=SPAM"))
				return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(Json.Write(new { messages = Ids.Select(id => new { id }).ToArray() }), Encoding.UTF8, "application/json") };
			if (r.Method == HttpMethod.Post && r.RequestUri!.AbsolutePath.EndsWith("/messages/batchDelete")) {
				using var body = JsonDocument.Parse(await r.Content!.ReadAsStringAsync(ct));
				// Ids not in the set are ignored, since HashSet.Remove just returns false.
				foreach (var id in body.RootElement.GetProperty("ids").EnumerateArray()) Ids.Remove(id.GetString()!);
				Mutations++; return new(System.Net.HttpStatusCode.NoContent);
			}
			// Any other call, such as fetching a message body, throws.
			throw new Exception("Unexpected request/body download");
		}
	}
	/// <summary>
	/// Invokes the callback inline on the reporting thread, unlike Progress&lt;T&gt;, which posts
	/// through the captured synchronization context.
	/// </summary>
	private sealed class InlineMailboxProgress(Action<MailboxWorkProgress> report) : IProgress<MailboxWorkProgress> { public void Report(MailboxWorkProgress value) => report(value); }
}
