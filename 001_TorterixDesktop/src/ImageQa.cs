/*
 * Drives an end-to-end check of how NativeHtmlView handles images in a received message. Every
 * HTTP call goes to an in-process Handler, which counts requests, fails one path and otherwise
 * returns the bundled logo. Run opens views in windows and checks the same message in several
 * states: blocked, after Show images, and offline against the saved cache. It then checks three
 * standalone messages: a missing embedded resource, a load cancelled by Dispose, and an oversized
 * data image. Each step depends on state left by the one before it, such as the request counter,
 * the online flag and the picture-fixture directory. Entry turns the outcome into a JSON report
 * and a process exit code.
 */
using System.Linq;
using Avalonia.VisualTree;

namespace Torterix.Desktop {
    internal static class ImageQa {
        sealed class Handler : System.Net.Http.HttpMessageHandler {
            /// <summary>
            /// Every SendAsync is forwarded to this delegate, so the clients built on Handler
            /// answer from local code instead of the network.
            /// </summary>
            private readonly System.Func<System.Net.Http.HttpRequestMessage, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage>> send;
            public Handler(System.Func<System.Net.Http.HttpRequestMessage, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage>> send) => this.send = send;
            protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken token) => send(request, token);
        }

        /// <summary>
        /// Exits the whole process with 0 when Run returns; on any exception it writes
        /// images-report.json with ok false and the error text, then exits with 1.
        /// </summary>
        internal static async System.Threading.Tasks.Task Entry(MainWindow owner, string profile) {
            try { await Run(owner, profile); System.Environment.Exit(0); } catch (System.Exception error) { System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "images-report.json"), Torterix.Core.Json.Write(new { ok = false, error = error.ToString() })); System.Environment.Exit(1); }
        }

        internal static async System.Threading.Tasks.Task Run(MainWindow owner, string profile) {
            var checks = new System.Collections.Generic.List<string>();
            // Throws with the check's name on the first false value, so later checks are skipped;
            // names that pass are kept for the final report.
            void Check(bool value, string name) { if (!value) throw new System.Exception(name); checks.Add(name); }
            // The logo bytes serve as the body of every successful fake response and as the data
            // of both linked resources.
            byte[] bytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.AppContext.BaseDirectory, "assets/messenger-logo.png"));
            // Incremented through Interlocked because several image loads may call the handler at
            // once.
            int requests = 0;
            // Read through the lambda given to both views; it is set to false before the offline
            // view is built.
            bool online = true;
            using var http = new System.Net.Http.HttpClient(new Handler(async (request, token) => {
                System.Threading.Interlocked.Increment(ref requests);
                // Each fake request takes at least 100 ms and ends early if its token is
                // cancelled.
                await System.Threading.Tasks.Task.Delay(100, token);
                // Only the /missing path gets a 404 with no content, so that picture stays failed
                // after loading.
                return request.RequestUri!.AbsolutePath == "/missing" ? new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound) : new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.ByteArrayContent(bytes) };
            }));
            // Pictures are stored under picture-fixture, and the offline pass later opens a new
            // cache over the same directory.
            var cache = new Torterix.Core.MailImageCache(System.IO.Path.Combine(profile, "picture-fixture"), http);
            // The first cid reference is percent-encoded and must still resolve to the local-photo
            // Content-Id added below; the tracker is 1×1 and one image sits inside display:none.
            var builder = new MimeKit.BodyBuilder { HtmlBody = "<style>.card{background-color:#f3f1fb;padding:24px}.copy{color:#263344;font-size:16px}</style>\n<table width='620' cellpadding='16'><tr><td class='card'>\n<a href='https://example.com'><img src='https://pictures.example.com/logo' width='72' height='72' alt='Orbit Mail'></a>\n<h1>A little hello, with pictures.</h1><p class='copy'>Your photos and illustrations belong in your email.</p>\n</td></tr><tr><td class='copy'><p>The linked logo above and the pictures below stay visible, even offline.</p>\n<a href='https://example.com'><img src='//pictures.example.com/logo' width='120' alt='A linked illustration'></a>\n<img src='cid:%6cocal-photo' width='80' alt='Embedded picture'>\n<img src='relative-photo.png' width='80' alt='MIME Content-Location picture'>\n<div style=\"background-image:url('https://pictures.example.com/background');min-height:100px;padding:20px\"><p>A native background picture.</p></div>\n<img src='https://pictures.example.com/missing' alt='An unavailable picture'>\n<img src='https://pictures.example.com/tracker' width='1' height='1'>\n<div style='display:none'><img src='https://pictures.example.com/hidden'></div>\n<p>Your message is still readable if a picture server is unavailable.</p></td></tr></table>" };
            builder.LinkedResources.Add("local.png", bytes).ContentId = "local-photo";
            builder.LinkedResources.Add("located.png", bytes).ContentLocation = new System.Uri("relative-photo.png", System.UriKind.Relative);
            var message = new MimeKit.MimeMessage { Body = builder.ToMessageBody() };
            using var view = new NativeHtmlView(message, cache, () => online, false);
            var window = new Avalonia.Controls.Window { Title = "Received email — image checks", Width = 780, Height = 900, Background = Avalonia.Media.Brushes.White, Content = new Avalonia.Controls.ScrollViewer { Content = view } };
            window.Show(owner);
            // Gives the view time to start, so a request fired on opening would already show in
            // the counter.
            await System.Threading.Tasks.Task.Delay(200);
            // The expected 4 are the two logo references, the background and /missing; the tracker
            // and the hidden image are not counted.
            Check(requests == 0 && view.BlockedImages == 4, "No remote requests on opening; hidden and tracking pixels excluded");
            Check(view.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Count() == 2, "Embedded CID and MIME Content-Location pictures render immediately");
            await NativeQa.Capture(window, profile, "mail-images-before");
            // Single throws if there is no such button or more than one, which fails the run
            // through Entry.
            var button = view.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Single(b => Equals(b.Content, "Show images"));
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            // Polls up to 100 × 25 ms = 2.5 s for the button to become enabled again, and stops as
            // soon as it does.
            for (int i = 0; i < 100 && !button.IsEnabled; i++) await System.Threading.Tasks.Task.Delay(25);
            // Three requests means the https and protocol-relative logo URLs were fetched once
            // between them, along with the background and /missing.
            Check(button.IsEnabled && requests == 3 && view.BlockedImages == 1, "Show images loads unique URLs once and leaves only the failed picture retryable");
            Check(view.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Count() == 4, "Link-wrapped remote pictures survive native rendering");
            Check(view.GetVisualDescendants().OfType<Avalonia.Controls.Border>().Any(b => b.Background is Avalonia.Media.ImageBrush), "Remote CSS background pictures render natively");
            // Counts link buttons whose StackPanel content holds an Image; the HTML has two
            // anchor-wrapped logos.
            Check(view.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Where(b => b.Content is Avalonia.Controls.StackPanel).Count(b => b.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any()) == 2, "Linked pictures retain their clickable content");
            // Brings bounds up to date before the screenshot and the size measurements below.
            window.UpdateLayout();
            await NativeQa.Capture(window, profile, "mail-images-loaded");
            var layout = view.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Select(picture => {
                var line = picture.GetVisualAncestors().OfType<Avalonia.Controls.SelectableTextBlock>().FirstOrDefault();
                // A picture with no enclosing text block, or one whose LineHeight is NaN (not
                // set), counts as automatic.
                return new { pictureHeight = picture.Bounds.Height, lineHeight = line?.Bounds.Height, automatic = line == null || double.IsNaN(line.LineHeight) };
            }).ToList();
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "image-layout.json"), Torterix.Core.Json.Write(layout));
            // With no line, lineHeight is null and the comparison is false, so the check passes. A
            // 72-high picture in a 72.3 line passes (72.8 < 72 is false); in a 60 line it fails
            // (60.5 < 72).
            foreach (var picture in layout) Check(picture.pictureHeight > 40 && picture.automatic && !(picture.lineHeight + 0.5 < picture.pictureHeight), "Tall pictures are not clipped to a text line");
            await NativeQa.Capture(window, profile, "mail-images-loaded");
            window.Close();
            online = false;
            // A new cache instance over the same directory, so pictures can only come from what
            // the first pass stored.
            using var offline = new NativeHtmlView(message, new Torterix.Core.MailImageCache(System.IO.Path.Combine(profile, "picture-fixture"), http), () => online, false);
            var offlineWindow = new Avalonia.Controls.Window { Width = 780, Height = 900, Background = Avalonia.Media.Brushes.White, Content = new Avalonia.Controls.ScrollViewer { Content = offline } };
            offlineWindow.Show(owner);
            await System.Threading.Tasks.Task.Delay(250);
            // Requests must stay at 3: with online false, the four pictures come from the cache
            // and /missing stays blocked.
            await offline.LoadImages(true);
            Check(requests == 3 && offline.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Count() == 4 && offline.BlockedImages == 1, "Reopened mail renders saved linked pictures offline without requests");
            await NativeQa.Capture(offlineWindow, profile, "mail-images-offline");
            offlineWindow.Close();
            // Built with no cache and no online callback; the only image is an unresolvable cid
            // inside a link.
            using (var clean = new NativeHtmlView(new MimeKit.MimeMessage { Body = new MimeKit.TextPart("html") { Text = "<a href='https://example.com'><img src='cid:broken' alt='Missing embedded picture'></a><p>The message remains readable.</p>" } }, null, null, false)) Check(clean.BlockedImages == 0, "Missing embedded resources do not cause external requests");
            int cancelled = 0;
            // Waits 30 s unless cancelled, counts each cancellation, then rethrows it to the
            // caller.
            using var slowHttp = new System.Net.Http.HttpClient(new Handler(async (_, token) => { try { await System.Threading.Tasks.Task.Delay(30_000, token); } catch (System.OperationCanceledException) { System.Threading.Interlocked.Increment(ref cancelled); throw; } return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.ByteArrayContent(bytes) }; }));
            using (var interrupted = new NativeHtmlView(new MimeKit.MimeMessage { Body = new MimeKit.TextPart("html") { Text = "<img src='https://pictures.example.com/slow'>" } }, new Torterix.Core.MailImageCache(System.IO.Path.Combine(profile, "cancelled-picture-fixture"), slowHttp), null, false)) {
                // Started without awaiting so the view can be disposed while the fake request is
                // still waiting.
                var loading = interrupted.LoadImages(true);
                await System.Threading.Tasks.Task.Delay(80);
                interrupted.Dispose();
                // If awaiting the load rethrew after Dispose, Run would fail through Entry instead
                // of reaching the check.
                await loading;
                Check(cancelled == 1, "Leaving a reader cancels in-progress image loads");
            }
            // A 9000×1 PNG embedded as a data URI; the view must still be built, yet render no
            // Image for it.
            using (var largeBitmap = new SkiaSharp.SKBitmap(9000, 1, false))
            using (var largeImage = largeBitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)) {
                var largeMessage = new MimeKit.MimeMessage();
                largeMessage.Body = new MimeKit.TextPart("html") { Text = "<img src='data:image/png;base64," + System.Convert.ToBase64String(largeImage.ToArray()) + "'><p>Safe text.</p>" };
                using var safeView = new NativeHtmlView(largeMessage, null, null, false);
                Check(!safeView.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(), "Decoded image dimensions are checked before allocating the native bitmap");
            }
            // Reached only when every check passed; requests holds the total from the first fake
            // client.
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile, "images-report.json"), Torterix.Core.Json.Write(new { ok = true, checks, requests, rendered = true, compatibility = false }));
        }
    }
}
