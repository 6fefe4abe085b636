/*
 * Nested helper classes that MainWindow uses for demo and admin QA runs; each method reads public
 * fields that must be assigned before it runs. The Check methods on DemoQa, AdminQa and DialogQa
 * throw InvalidOperationException carrying the label when a condition fails and record the label
 * when it passes, so a checks list holds only passed checks. DialogQa polls MainWindow's
 * after-dark state and captures windows, FixtureClient and AdminGuard post JSON to a local pack
 * fixture, and PreviewWindow clears the owner's preview reference on close.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{



    sealed class DemoQa
    {
        public List<string> checks;
        public Window demo;
        public PackAct act;

        internal void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks.Add(label); }

        /// <summary>Hashes a PNG rendering of the demo window at its current size.</summary>
        internal string DemoHash()
        {
            // Bounds are truncated to whole pixels at 96 DPI, so a 640.7-wide window renders 640
            // pixels wide; equal hashes mean identical PNG bytes at the same size.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)demo.Bounds.Width, (int)demo.Bounds.Height), new Vector(96, 96));
            bitmap.Render(demo);
            using var stream = new System.IO.MemoryStream(); bitmap.Save(stream, new PngBitmapEncoderOptions());
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
        }

        /// <summary>
        /// Exact string comparison against the first entry of act.Lines.
        /// </summary>
        internal bool ShowsFirstLine(TextBlock text) => text.Text == act.Lines[0];
    }

    sealed class PreviewWindow
    {
        public Window window;
        public AfterDarkSprite sprite;
        public MainWindow owner;

        internal void Close() => window.Close();

        /// <summary>
        /// Disposes the sprite, then clears owner.packPreviewWindow only if it still points at this
        /// window, so a newer preview opened meanwhile stays referenced.
        /// </summary>
        internal void Closed(object? sender, EventArgs e)
        {
            sprite.Dispose();
            if (owner.packPreviewWindow == window) owner.packPreviewWindow = null;
        }
    }

    sealed class FixtureClient
    {
        public MainWindow owner;
        public HttpClient helper;
        public LocalPackFixture fixture;

        internal async Task Fixture(string route, object data)
        {
            // The URL is Endpoint + "/fixture/" + route, and the request is cancelled through the
            // owner's lifetime token; a non-success status throws.
            using var response = await helper.PostAsJsonAsync(fixture.Endpoint + "/fixture/" + route, data, owner.lifetime.Token);
            response.EnsureSuccessStatusCode();
        }
    }

    sealed class AdminQa
    {
        public List<string> checks;
        public LocalPackFixture fixture;

        internal void Check(bool value, string caption) { if (!value) throw new InvalidOperationException(caption); checks.Add(caption); }
    }

    sealed class AdminGuard
    {
        public string guardFile;
        public Dictionary<string, string> fields;
        public HttpClient admin;
        public AdminQa scope;

        /// <summary>
        /// Overwrites guardFile with the fields dictionary serialized as JSON.
        /// </summary>
        internal void WriteCounts() => File.WriteAllText(guardFile, Json.Write(fields));

        /// <summary>Posts a superhero request to the fixture's admin endpoint.</summary>
        internal async Task Superhero(object data)
        {
            // Unlike FixtureClient.Fixture, this post passes no cancellation token.
            using var response = await admin.PostAsJsonAsync(scope.fixture.AdminEndpoint + "/v1/admin/superheroes", data);
            response.EnsureSuccessStatusCode();
        }
    }

    sealed partial class DialogQa
    {
        public List<string> checks;
        public MainWindow owner;
        public List<string> images;

        internal void Check(bool value, string text) { if (!value) throw new InvalidOperationException(text); checks.Add(text); }

        internal async Task Wait(Func<bool> done, string text)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 8000L) await Task.Delay(30);
            Check(done(), text);
        }

        internal async Task Capture(Window? window, string name)
        {
            await Task.Delay(120);
            await NativeQa.Capture(window!, owner.profile, name, 1);
            // The name is recorded with .png appended only after the capture call returns.
            images.Add(name + ".png");
        }

        /// <summary>
        /// These three members test the same condition, afterDarkDialog being non-null;
        /// HeadersReady additionally needs exactly five after-dark characters.
        /// </summary>
        internal bool OverlayExists() => owner.afterDarkDialog is not null;
        internal bool OverlayStillOpen() => owner.afterDarkDialog is not null;
        internal bool HeadersReady() => owner.settings.AfterDarkEnabled && owner.afterDark.Characters.Count == 5;
        internal bool NoticeSettled() => owner.afterDarkNotice is null;
        internal bool DialogPlayed() => owner.afterDarkDialog is not null;
    }
}
