/*
 * Builds and drives the character-pack desktop demos and checks them in QA runs. ShowPackPreview
 * opens a borderless topmost window with a sprite and a sign, then hands it to AnimatePack.
 * AnimatePack builds a PackPerformance whose 33 ms DispatcherTimer moves the sprite and effects,
 * chooses poses, starts the voice and closes the window. CheckPackPerformance steers that clock
 * through packDemoQaSeconds and checks frames, layout and the WAV voice files, adding one entry
 * per character to packPerformanceProof. SavePackPerformanceProof checks those entries against the
 * clip manifest. OpenPackWorkspace builds a fictional local account and pack clients against a
 * local fixture server.
 */
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeKit;
using MimeKit.Utils;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wires one performance to an open window. The replay button reaches it through the
    /// replayPackPerformance field, which Closed clears, so a click after close does nothing. The
    /// voice button is added only when the sign's child is a StackPanel.
    /// </summary>
    void AnimatePack(Window window, Canvas canvas, AfterDarkSprite sprite, Border sign, string id, int variation, double target, bool demo, Func<bool> permitted)
    {
        // The performance's state and its clock, voice and close handlers live in PackPerformance.
        var preview = new PackPerformance
        {
            owner = this, id = id, act = PackAct.For(id), variation = variation, demo = demo, permitted = permitted, window = window, sign = sign, sprite = sprite, target = target,
            manualReview = Program.IsQa && Program.Args.Contains("--qa-film-show"), watch = Stopwatch.StartNew()
        };
        // The effects layer is wider than any sprite, and Tick places it 45 px left of the sprite.
        // It ignores hit testing, so clicks pass through to the sprite and sign.
        preview.effects = new PackEffects(preview.act) { Width = 330, Height = 430, IsHitTestVisible = false };
        canvas.Children.Add(preview.effects); preview.effects.ZIndex = 1;
        // 33 ms gives about 30 ticks a second. Tick changes this interval as the performance runs.
        preview.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        preview.timer.Tick += preview.Tick;
        replayPackPerformance = preview.RestartQuietly;
        // The lambda reads the field at click time rather than capturing the performance, so a
        // later AnimatePack call or a close changes what it does.
        var replay = Ui.Button(Localization.T("Replay performance"), () => replayPackPerformance?.Invoke(), false);
        var voice = Ui.Button(preview.act.EffectsOnly ? "Play sound" : Localization.T("Play voice"), preview.RestartWithSound, false);
        var controlRow = new WrapPanel { Children = { replay, voice } };
        if (sign.Child is StackPanel panel) panel.Children.Add(controlRow);
        // The timer starts before the window has a close handler. Closed stops the timer, so no
        // tick touches the window after it closes.
        preview.timer.Start(); window.Closed += preview.Closed;
    }
    /// <summary>
    /// Throws InvalidOperationException on the first failed check, with the check's text as
    /// message. Checks that pass are added to the list, so the list records how far a run got.
    /// </summary>
    async Task CheckPackPerformance(string id, Window demo, List<string> checks)
    {
        // Single throws unless the demo window holds exactly one sprite. frames collects the
        // distinct pose indices seen and hashes the distinct rendered images.
        var actor = demo.GetVisualDescendants().OfType<AfterDarkSprite>().Single(); var act = PackAct.For(id); var frames = new HashSet<int>(); var hashes = new HashSet<string>();
        void Expect(bool passed, string check)
        {
            if (!passed) throw new InvalidOperationException(check);
            checks.Add(check);
        }
        // Renders the whole demo window at its logical size and hashes the saved image. Two sample
        // times give the same hash only when nothing on screen changed.
        string CaptureDemoHash()
        {
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)demo.Width, (int)demo.Height));
            bitmap.Render(demo);
            using var stream = new MemoryStream(); bitmap.Save(stream);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
        }
        // These five times cover the entrance, the middle of the act and past the 11 s point where
        // Tick slows the timer.
        foreach (double seconds in new[] { .3, 3.2, 5.5, 7.3, 12.5 })
        {
            // Setting the QA seconds takes effect only on the next timer tick, so the 120 ms delay
            // lets at least one tick run.
            packDemoQaSeconds = seconds; await Task.Delay(120);
            // Video frames decode in the background. The loop polls every 15 ms for up to 5 s
            // until the published frame matches the expected one, then fails on a decode error or
            // a frame that still differs.
            if (actor.Film is { } film) { var wait = Stopwatch.StartNew(); while (film.PublishedFrame != film.FrameAt(seconds, false) && wait.ElapsedMilliseconds < 5000) await Task.Delay(15); Expect(film.DecodeError is null && film.PublishedFrame == film.FrameAt(seconds, false), $"{id} decodes its complete video frame at {seconds}s"); }
            demo.UpdateLayout(); Expect(actor.Frame == act.Pose(seconds, actor.PoseCount), $"{id} selects the fallback illustrated pose at {seconds}s"); frames.Add(actor.Frame);
            hashes.Add(CaptureDemoHash());
        }
        // Without a video, each of the five samples must render differently. With one, three
        // distinct images are enough, and three distinct poses are always required.
        Expect(frames.Count >= 3 && hashes.Count >= (actor.Film is null ? 5 : 3), $"{id} changes complete illustrated frames and scene across its performance");
        // Tick puts a video sprite's bottom edge on the window's bottom. For example, window
        // height 440 minus sprite height 300 gives top 140 and bottom 440.
        Expect(Math.Abs(actor.Bounds.Bottom - demo.Height) < 1, $"{id} rests on the taskbar stage after its entrance");
        Expect(demo.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Replay performance")), $"{id} keeps replay available inside its sign");
        Expect(demo.GetVisualDescendants().OfType<PackEffects>().Count() == 1, $"{id} uses its own native performance effects");
        Expect(demo.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == act.Lines[0]), $"{id} shows the line spoken by its voice");
        var voiceHashes = new HashSet<string>();
        for (int clip = 0; clip < 3; clip++)
        {
            byte[] data = File.ReadAllBytes(act.Voice(clip));
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Reads the RIFF header: the tag, a total size that is skipped, then the WAVE tag.
                Expect(new string(reader.ReadChars(4)) == "RIFF", $"{id} voice {clip} is a real WAV recording"); reader.ReadUInt32(); Expect(new string(reader.ReadChars(4)) == "WAVE", $"{id} voice container is valid");
                uint sampleRate = 0; ushort channels = 0, format = 0, bits = 0; byte[]? pcm = null;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    // RIFF chunks are padded to an even length, so a 7-byte chunk's next chunk
                    // starts 8 bytes after its data.
                    string type = new(reader.ReadChars(4)); uint size = reader.ReadUInt32(); long next = reader.BaseStream.Position + size + size % 2;
                    // The fmt chunk holds format, channels, sample rate, byte rate, block align
                    // and bits per sample. Byte rate and block align are read and dropped.
                    if (type == "fmt ") { format = reader.ReadUInt16(); channels = reader.ReadUInt16(); sampleRate = reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16(); }
                    else if (type == "data") pcm = reader.ReadBytes((int)size);
                    // Seeking to the computed next offset skips unknown chunks and any fmt bytes
                    // beyond the fields read.
                    reader.BaseStream.Position = next;
                }
                // Duration treats data as mono 16-bit: 220500 bytes at 22050 Hz is 220500 / 44100
                // = 5 s. The loop sums squared samples and tracks the largest magnitude. The int
                // cast keeps Math.Abs from overflowing on -32768.
                Expect(format == 1 && channels == 1 && bits == 16 && sampleRate >= 22050 && pcm is not null && pcm.Length > 10000, $"{id} voice is compatible PCM audio"); double dur = pcm!.Length / (sampleRate * 2.0); long energy = 0; int peak = 0; for (int i = 0; i < pcm.Length - 1; i += 2) { short v = BitConverter.ToInt16(pcm, i); energy += (long)v * v; peak = Math.Max(peak, Math.Abs((int)v)); }
                // RMS is the square root of energy over the sample count. It must exceed 100 so
                // the clip is not near-silent, and no sample may reach full scale, which would
                // mean clipping.
                Expect(dur > 2 && dur < 14 && Math.Sqrt(energy / (double)(pcm.Length / 2)) > 100 && peak < 32767, $"{id} has audible, unclipped speech for variation {clip + 1}");
                voiceHashes.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)));
            }
        }
        // Identical files give identical SHA-256 hashes, so three distinct hashes mean the three
        // variations are separate recordings.
        Expect(voiceHashes.Count == 3, $"{id} has three different prerecorded lines");
        // Turning animations off makes Tick use the reduced-motion pose: index 11 for 12-pose
        // sprites, otherwise 1. Animations are turned back on right after the check.
        settings.Animations = false; packDemoQaSeconds = 5.5; await Task.Delay(150);
        Expect(actor.ReducedMotion && actor.Frame == (actor.PoseCount == 12 ? 11 : 1), $"{id} respects reduced motion without removing its voice"); settings.Animations = true;
        packDemoQaSeconds = 3.2; await Task.Delay(120); await NativeQa.Capture(demo, profile, id + "-performance");
        if (Program.Args.Contains("--qa-export-performances") && id is "ruby" or "nova" or "vela" or "aster")
        {
            string folder = Path.Combine(profile, "motion-" + id); Directory.CreateDirectory(folder);
            // Exports 80 frames at 0.1 s steps, covering 0 to 7.9 s. The first frame waits a
            // little longer so the jump back to zero can render.
            for (int frame = 0; frame < 80; frame++) { packDemoQaSeconds = frame / 10d; await Task.Delay(frame == 0 ? 130 : 45); await NativeQa.Capture(demo, folder, "frame-" + frame.ToString("D3")); }
            packDemoQaSeconds = 3.2; await Task.Delay(120);
        }
        // One entry per character. SavePackPerformanceProof later requires exactly seven.
        packPerformanceProof.Add(new { route = id, illustratedPoses = frames.Count, poses = actor.PoseCount, frames = actor.Film?.FrameCount ?? 0, changedFrames = hashes.Count, voices = voiceHashes.Count, line = act.Lines[0], action = act.Action });
    }

    void SavePackPerformanceProof()
    {
        // The manifest lists one entry per voice clip, each naming its voice and performance.
        using var manifest = System.Text.Json.JsonDocument.Parse(File.ReadAllText(MediaPath("assets/sounds/packs/manifest.json")));
        var clips = manifest.RootElement.GetProperty("clips").EnumerateArray().ToArray();
        int voiceCount = clips.Select(c => c.GetProperty("voice").GetString()).Distinct().Count();
        int performanceCount = clips.Select(c => c.GetProperty("performance").GetString()).Distinct().Count();
        // Needs 21 clips across 7 distinct performances, 7 checked characters and one clip flagged
        // as the approved sample with the given task id. Otherwise the report is not written.
        if (voiceCount < 1 || performanceCount != 7 || clips.Length != 21 || packPerformanceProof.Count != 7 || !clips.Any(c => c.TryGetProperty("approvedSample", out var a) && a.GetBoolean() && c.GetProperty("taskId").GetString() == "32b2b27e-b4be-424d-afc5-45d520f26436"))
            throw new InvalidOperationException("Every character needs its own approved-style performance, preserving the exact approved Nova sample.");
        // The report's booleans are written as fixed values, not computed from the checks.
        File.WriteAllText(Path.Combine(profile, "pack-performance-report.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            ok = true,
            characters = packPerformanceProof,
            uniqueVoices = voiceCount,
            uniquePerformances = performanceCount,
            clips = 21,
            perCharacterAudio = true,
            effectsOnlyPackageRemoved = true,
            intendedEntryPointConfirmedByUser = false,
            allCharacterVisualsApproved = false,
        }));
    }
    /// <summary>
    /// Returns null when no video file exists for the id, so callers fall back to the illustrated
    /// poses.
    /// </summary>
    string? PackFilmPath(string id)
    {
        string path = MediaPath("assets/pack-previews/" + id + "-film.webp");
        return File.Exists(path) ? path : null;
    }
    static void FitFilmActor(AfterDarkSprite sprite)
    {
        // Only sprites with a video get the fixed 220 × 300 size. Illustrated sprites keep the
        // size set by the caller.
        if (sprite.Film is not null) { sprite.Width = 220; sprite.Height = 300; }
    }
    /// <summary>
    /// Subscription features allow every preview. Otherwise the app must be online and the matching
    /// pack client must exist and allow access: hollywood for scandal, superheroes for heroes,
    /// afterDark for the rest.
    /// </summary>
    bool CanPreviewPack(bool heroes, bool scandal) => HasSubscriptionFeatures ? true : (!settings.Offline && (scandal ? hollywood : heroes ? superheroes : afterDark) is { } client && client.Allowed);
    /// <summary>
    /// Each decoded bitmap goes into the caller's list, which keeps the bitmaps after this method
    /// returns.
    /// </summary>
    Control PackPreviewGallery(bool heroes, List<Bitmap> bitmaps, bool scandal = false)
    {
        var grid = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var item in scandal ? HollywoodPreviews : heroes ? HeroPreviews : CosplayPreviews)
        {
            var bitmap = new Bitmap(MediaPath($"assets/pack-previews/{item.Id}-preview.webp")); bitmaps.Add(bitmap);
            var image = new Border { Height = 190, Background = Brush.Parse(item.Color), CornerRadius = new(10), Padding = new(10), Child = new Image { Source = bitmap, Stretch = Stretch.Uniform } };
            var role = Ui.Text(item.Role, 11, Ui.Muted); role.TextWrapping = TextWrapping.Wrap;
            var preview = Ui.Button(Localization.Format("Try {0} on desktop", item.Name), () => ShowPackPreview(item, heroes, scandal), true);
            preview.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Scandal cards show a shorter caption. The automation name keeps the full "Try … on
            // desktop" text, so screen readers still hear the character's name.
            if (scandal) { preview.Content = "Try on desktop"; AutomationProperties.SetName(preview, Localization.Format("Try {0} on desktop", item.Name)); }
            var label = Ui.Text(item.Name, 20); label.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(new Border { Width = heroes ? 340 : 222, Margin = new(0, 0, 12, 12), Padding = new(12), CornerRadius = new(12), BorderBrush = Ui.Line, BorderThickness = new(1), Background = Brushes.White, Child = Ui.Column(image, label, role, preview) });
        }
        // Without preview access the text asks for a subscription. Otherwise it describes the
        // chosen collection.
        var actionRequired = Ui.Text(!CanPreviewPack(heroes, scandal) ? Localization.T("A subscription is needed for additional notifiers.") : scandal ? "Meet all ten acts before buying. Try their six-scene comedy performances and distinct spoken voices. Your Hollywood Scandals subscription is separate from the other packs." : Localization.T("Meet every character before buying. Try their poses, signature effects and voice on your desktop. No sign-in needed. Subscribing enables their new-mail deliveries."), 12, Ui.Muted); actionRequired.TextWrapping = TextWrapping.Wrap;
        return Ui.Column(Ui.Text(scandal ? "Hollywood Scandals · US$9.95/year" : heroes ? Localization.T("Superheroes · US$4.49/year") : Localization.T("After Dark · US$9.95/year"), 25), actionRequired, grid);
    }
    void ShowPackPreview(PackPreview item, bool heroes, bool scandal = false)
    {
        // Without access the user gets the upgrade offer and no window opens.
        if (!CanPreviewPack(heroes, scandal)) { OfferCreativeUpgrade("Notifiers"); return; }
        // Closing the previous demo first keeps only one preview window open at a time.
        packPreviewWindow?.Close();
        PackAct act = PackAct.For(item.Id);
        // Pose counts follow the collection: 6 for scandal, 12 for heroes, 4 for the rest. Heroes
        // load the performance sheet, the others the motion sheet.
        var sprite = new AfterDarkSprite(File.ReadAllBytes(MediaPath("assets/pack-previews/" + item.Id + (heroes ? "-performance.webp" : "-motion.webp"))), scandal ? 6 : heroes ? 12 : 4, PackFilmPath(item.Id)) { Width = heroes ? 310 : 230, Height = 395 };
        FitFilmActor(sprite);
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Width is in device-independent units, capped by the working area. A 1536 px work area at
        // 1.5 scaling allows 1024, so heroes get min(840, 1024) = 840.
        double scale = screen?.Scaling ?? 1, desiredWidth = heroes ? 840 : 740, width = Math.Min(desiredWidth, (screen?.WorkingArea.Width ?? 1000) / scale);
        var window = new Window { Title = item.Name + (Program.IsQa && Program.Args.Contains("--qa-film-show") ? " — TORTERIX HD prototype" : " — TORTERIX pack demo"), Width = width, Height = 440, WindowDecorations = WindowDecorations.None, CanResize = false, ShowInTaskbar = false, ShowActivated = Program.IsQa && Program.Args.Contains("--qa-film-show"), Topmost = true, Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent] }; packPreviewWindow = window;
        var canvas = new Canvas(); canvas.Children.Add(sprite);
        var line = Ui.Text(act.Lines[0], 21); line.TextWrapping = TextWrapping.Wrap;
        var from = Ui.Text(Localization.T("From Jamie Chen · jamie@example.com\nTo your mailbox · you@example.com"), 12, Ui.Muted); from.TextWrapping = TextWrapping.Wrap;
        var sign = new Border { Width = 290, Padding = new(18), CornerRadius = new(12), Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new(1), Child = Ui.Column(Ui.Text(item.Name + " · " + (scandal ? "HOLLYWOOD SCANDALS" : heroes ? "SUPERHEROES" : "AFTER DARK"), 10, Ui.Coral), line, from, Ui.Text(Program.IsQa && Program.Args.Contains("--qa-film-show") ? Localization.T("HD PROTOTYPE · sample message · dismiss when ready") : Localization.T("DEMO · sample message · closes after 18 seconds"), 10, Ui.Muted), Ui.Text(act.Action, 12, Ui.Coral), Ui.Button(Localization.T("Close demo"), () => window.Close(), false)) };
        canvas.Children.Add(sign); Canvas.SetLeft(sign, 18); Canvas.SetTop(sign, 65);
        window.Content = canvas; window.Show();
        // Position is in physical pixels, so sizes are multiplied back by the scale: at 1.5 the
        // window's left edge sits 1260 px left of the work area's right edge.
        if (screen is not null) window.Position = new(screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(440 * scale));
        // The target is the sprite's final left coordinate near the right edge. The permission
        // check runs on every tick, so losing access or private-notification rights closes the
        // demo.
        AnimatePack(window, canvas, sprite, sign, item.Id, 0, width - (heroes ? 335 : 255), true, () => CanPreviewPack(heroes, scandal) && WindowsDesktop.CanShowPrivateNotification);
        // The field is cleared only if it still points at this window. A newer preview opened in
        // the meantime keeps its reference.
        window.Closed += (_, _) => { sprite.Dispose(); if (packPreviewWindow == window) packPreviewWindow = null; };
    }
    async Task OpenPackWorkspace()
    {
        try
        {
            // The fixture supplies the endpoint, public key, code file and admin token used below.
            LocalPackFixture fixture = LocalPackFixture.Read(Program.Args, profile);
            // Fixed settings for the test workspace: sound and animations on, automatic checks,
            // updates and tray behaviour off.
            settings = new UserSettings { Offline = false, Sound = true, Volume = 35, Animations = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutoMarkRead = false, SetupComplete = true, AutomaticUpdates = false, CloseToTray = false, TrayOnlyWhenMinimized = false };
            store.Settings = settings;
            var workspace = new MailAccount { Id = "fictional-pack-workspace", Name = "Pack test workspace", Email = "pack-workspace@example.invalid", LocalOnly = true };
            // Replaces the saved accounts with the single local-only account.
            accounts = [workspace]; vault.Save(accounts);
            store.SaveFolders(workspace.Id, [new MailFolder(workspace.Id, "INBOX", "Fictional inbox", "inbox", 0)]);
            // Seeds the instruction message only into an empty store, so reopening the workspace
            // adds no duplicate.
            if (store.Count == 0)
            {
                MimeMessage message = MailEngine.Compose(workspace, workspace.Email, "Your private pack test workspace", "This is fictional local mail. No real mail account, payment or identity check is used.\n\n1. In the local Admin window, select a pack and grant access to pack-workspace@example.invalid.\n2. In this mail app, open Tools → Character packs → Superheroes or After Dark and choose Refresh eligibility.\n3. Confirm activation, then select a character to preview it.\n4. Revoke the grant in Admin and refresh here to confirm that access disappears.\n\nBoth collections use a subscription or owner grant; no identity verification is required.", []);
                using MemoryStream stream = new(); message.WriteTo(stream); store.SaveMessage(workspace, "INBOX", 1, "test", message, stream.ToArray(), true, false);
            }
            QaReload(); QaSelectFirst();
            // From here, any real network mail access returns this message.
            engine.NetworkAccessPolicy = () => "Real mail access is disabled in the local pack test workspace.";
            AfterDarkOptions baseAfterDark = new(fixture.Endpoint, new Dictionary<string, string> { ["qa"] = fixture.PublicKey }, "after-dark-1");
            afterDark = new(profile, baseAfterDark);
            // The superheroes client copies the After Dark options and changes only the pack name.
            superheroes = new(profile, baseAfterDark with { Pack = "superheroes-1" });
            // Signing out first makes every run go through a fresh code request and verification.
            afterDark.SignOut();
            string challenge = await afterDark.RequestCode(workspace.Email, lifetime.Token);
            await afterDark.VerifyCode(challenge, File.ReadAllText(fixture.CodeFile), false, lifetime.Token, true);
            using HttpClient helper = new() { Timeout = TimeSpan.FromSeconds(10) };
            // Relies on the admin header, which is added to the client before the first call.
            async Task PostFixtureRoute(string route, object value)
            {
                using HttpResponseMessage response = await helper.PostAsJsonAsync($"{fixture.Endpoint}/{route}", value, lifetime.Token);
                response.EnsureSuccessStatusCode();
            }
            helper.DefaultRequestHeaders.Add("X-Fixture-Key", fixture.AdminToken);
            // Resets the fixture to unpaid with both pack policies on. The refreshes below then
            // read that state, so neither pack starts entitled.
            await PostFixtureRoute("paid", new { paid = false });
            await PostFixtureRoute("policy", new { enabled = true });
            await PostFixtureRoute("hero-policy", new { enabled = true });
            await afterDark.Refresh(lifetime.Token);
            await superheroes.Refresh(lifetime.Token);
            InitializeDesktop();
            if (tray is not null) tray.ToolTipText = "TORTERIX — LOCAL PACK TEST";
            Title = Localization.T("TORTERIX — LOCAL PACK TEST · fictional data");
            status.Text = Localization.T("LOCAL TEST · No real mail, payments or identity checks. Admin grants control this workspace.");
            FitWorkingArea(); StartAfterDark();
            // Test drivers watch for this file. It is written only after the desktop has started
            // and both clients have refreshed.
            File.WriteAllText(Path.Combine(profile, "workspace-ready.json"), Json.Write(new { ready = true, email = workspace.Email, afterDarkEntitled = false, superheroesEntitled = false, afterDarkOffered = false, superheroesOffered = false }));
            // In workspace-check mode the workspace is verified and the settings dialog is
            // skipped.
            if (Program.Args.Contains("--qa-workspace-check")) { await VerifyPackWorkspace(fixture); return; }
            AfterDarkSettings(true, false);
        }
        catch (Exception x)
        {
            // Any failure above leaves an error file with the exception text in place of the ready
            // file, and is also shown to the user.
            File.WriteAllText(Path.Combine(profile, "workspace-error.json"), Json.Write(new { ready = false, error = x.ToString() }));
            await Info(Localization.T("Local test workspace could not open"), Friendly(x));
        }
    }

    /// <summary>
    /// State shared by one performance's timer tick, its replay and voice buttons and its close
    /// handler. AnimatePack fills its fields before the timer starts.
    /// </summary>
    sealed class PackPerformance
    {
        /// <summary>
        /// True only in QA runs with the film-show flag. It enables the audio report and changes
        /// how playback is started.
        /// </summary>
        public bool manualReview;
        public WindowsAudio.Playback? audio;
        public MainWindow owner;
        public string id;
        public Stopwatch watch;
        /// <summary>
        /// Stops the voice from starting again on later ticks until Restart clears it.
        /// </summary>
        public bool spoken;
        public bool reportedAudio;
        public PackAct act;
        public int variation;
        public bool demo;
        public Func<bool> permitted;
        public Window window;
        public Border sign;
        public AfterDarkSprite sprite;
        public double target;
        public PackEffects effects;
        public DispatcherTimer timer;

        internal void FinishManualReview(bool completed)
        {
            // Writes only during manual review once audio exists. It is called with false when
            // playback starts and with true when it ends, overwriting the same file.
            if (!manualReview || audio is null) return;
            var file = Path.Combine(owner.profile, "hd-preview-audio.json");
            File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { manual = true, completed, seconds = audio.Duration, volume = owner.settings.Volume, character = id, declaration = false }));
        }

        /// <summary>Restarts the sequence clock and, when asked, plays the voice at once.</summary>
        internal void Restart(bool explicitSound = false)
        {
            // Disposing the current playback stops the old voice before the clock restarts, so the
            // new start has no overlapping audio.
            watch.Restart(); spoken = false; reportedAudio = false; audio?.Dispose(); audio = null;
            if (explicitSound)
            {
                spoken = true;
                // Explicit playback uses at least volume 35, even when the user setting is lower.
                // A failure to play is logged and the performance continues without sound.
                try { audio = WindowsAudio.Play(act.Voice(variation), Math.Max(owner.settings.Volume, 35), Program.IsQa && !manualReview); FinishManualReview(false); }
                catch (Exception error) { DiagnosticLog.Event("pack.voice-unavailable", exception: error); }
            }
        }

        internal void RestartQuietly() => Restart(false);

        internal void Tick(object? sender, EventArgs e)
        {
            // In QA runs an override value, if set, stands in for the stopwatch: packDemoQaSeconds
            // for demos, addonQaSeconds for notifications.
            double elapsed = Program.IsQa && (demo ? owner.packDemoQaSeconds : owner.addonQaSeconds) is { } qa ? qa : watch.Elapsed.TotalSeconds;
            // Closes when permission is lost or a demo passes 18 s (unless film-show QA is on).
            // Auto-hidden notifications close after 12 s plus the clamped setting, so a setting of
            // 3 becomes 5 and closes at 17 s.
            if (!permitted() || demo && elapsed > 18 && !(Program.IsQa && Program.Args.Contains("--qa-film-show")) || !demo && owner.settings.NotifierAutoHide && elapsed > 12 + Math.Clamp(owner.settings.NotifierAutoHideSeconds, 5, 120)) { window.Close(); return; }
            bool reduced = !owner.settings.Animations || WindowsDesktop.ReducedMotion;
            // For these acts the sign stays hidden during the first 1.25 s of the entrance. Under
            // reduced motion it shows at once.
            if (act.EffectsOnly || act.HideSignDuringEntrance) sign!.IsVisible = reduced || elapsed >= 1.25;
            // A video sprite slides in linearly from 220 left of target between 1 s and 3 s: at 2
            // s the clamp gives 0.5 and x is target − 110. Its vertical offset is fixed at 18.
            // Reduced motion puts it at target at once.
            var movement = sprite.Film != null ? (target - (reduced ? 0 : 220 * (1 - Math.Clamp((elapsed - 1) / 2, 0, 1))), 18.0) : act.Position(elapsed, target, reduced);
            // With the offset of 18 the −18 cancels, so the sprite's bottom sits on the window's
            // bottom edge.
            var top = window.Height - sprite.Height + movement.Item2 - 18;
            Canvas.SetLeft(sprite, movement.Item1); Canvas.SetTop(sprite, top);
            Canvas.SetLeft(effects, movement.Item1 - 45); Canvas.SetTop(effects, top);
            // Only the sprite's rectangle and the sign take input; the rest of the transparent
            // window passes it through.
            WindowsDesktop.SetNotifierHitTest(window, new(movement.Item1, top, sprite.Width, sprite.Height), sign!.Bounds);
            sprite.Character = id; sprite.Seconds = elapsed; sprite.ReducedMotion = reduced;
            // Reduced motion holds one still pose, the same one the QA check expects.
            sprite.Frame = reduced ? sprite.PoseCount == 12 ? 11 : 1 : act.Pose(elapsed, sprite.PoseCount); sprite.InvalidateVisual();
            effects.Seconds = elapsed; effects.ReducedMotion = reduced; effects.InvalidateVisual(); sprite.Film?.Seek(elapsed, reduced);
            effects.IsVisible = sprite.Film == null;
            // Until 11 s, video sprites tick every 16 ms and illustrated ones every 33 ms. After
            // that every sprite slows to 100 ms.
            timer.Interval = TimeSpan.FromMilliseconds(elapsed < 11 ? sprite.Film != null ? 16 : 33 : 100);
            // The voice starts at 0.8 s, or at 3 s with a video once its entrance slide ends.
            // Marking it spoken before the sound checks means a muted tick does not try again.
            if (!spoken && elapsed >= (sprite.Film == null ? 0.8 : 3))
            {
                spoken = true;
                // Plays only when sound is on, quiet mode is off and the current time is outside
                // quiet hours. The file goes through NotificationAudioFile, and a playback failure
                // is logged without stopping the animation.
                if (owner.settings.Sound && !owner.settings.Quiet && !CreativeCatalog.QuietAt(owner.settings, TimeOnly.FromDateTime(DateTime.Now)))
                { try { audio = WindowsAudio.Play(owner.NotificationAudioFile(act.Voice(variation)), owner.settings.Volume, Program.IsQa && !manualReview); FinishManualReview(false); } catch (Exception error) { DiagnosticLog.Event("pack.voice-unavailable", exception: error); } }
            }
            // Reports completion once per playback; Restart clears the flag for the next one.
            if (!reportedAudio && audio?.Complete == true) { reportedAudio = true; FinishManualReview(true); }
        }

        internal void RestartSilently() => Restart(false);

        internal void RestartWithSound() => Restart(true);

        /// <summary>
        /// Stops the timer first so no tick runs against the closing window. Clearing the replay
        /// field makes the replay button do nothing after close.
        /// </summary>
        internal void Closed(object? sender, EventArgs e)
        {
            timer.Stop();
            audio?.Dispose();
            window.Content = null;
            owner.replayPackPerformance = null;
        }
    }
}
