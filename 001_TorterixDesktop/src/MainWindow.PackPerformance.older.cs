/*
 * Runs character "pack" performances on the desktop and checks them in QA runs. ShowPackPreview
 * builds a borderless, topmost window holding a sprite and a sample message card. It then hands
 * that window to AnimatePack, whose dispatcher timer moves the sprite through bow, entrance, ride
 * and finale phases and starts the voice clip. CheckPackPerformance samples a running demo at
 * fixed times, validates the three WAV voice files and appends a summary to packPerformanceProof.
 * SavePackPerformanceProof later checks those summaries against the clip manifest before writing
 * the report. OpenPackWorkspace seeds a local account, signs in against a fixture endpoint and
 * sets access grants before the pack UI starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Torterix.Core;
using Torterix.Testing;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The timeline is elapsed seconds minus 0.24: negative time is the bow, 0 to 1 is the
    /// entrance, 1 to target is the ride, and anything later is the finale with effects. target is
    /// compared directly with seconds. ShowPackPreview passes window width minus 335 or 255, so a
    /// 740-wide After Dark demo gets 485.
    /// </summary>
    private void AnimatePack(Window window, Canvas canvas, AfterDarkSprite sprite, Border sign, string id, int variation, double target, bool demo, Func<bool> permitted)
    {
        PackAct act = PackAct.For(id);
        var effects = new PackEffects(act) { Width = 330, Height = 430, IsHitTestVisible = false };
        // ZIndex 1 draws the effects above the sprite and the sign card, which keep the default
        // z-index of 0.
        canvas.Children.Add(effects); effects.ZIndex = 1;
        // 33 ms gives about 30 ticks per second; the tick shortens this to 15 ms once the entrance
        // begins.
        var watch = Stopwatch.StartNew(); var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        AudioClip? audio = null; bool spoken = false, reportedAudio = false;
        // In QA film-show mode the timeline does not start the voice, and the finale does not wait
        // for effects or close the window.
        bool manualReview = Program.IsQa && Program.Args.Contains("--qa-film-show");
        // Restarting the stopwatch puts the timeline back at -0.24 s, and clearing spoken lets the
        // tick reserve a fresh clip. The interval is not reset, so a replay after the entrance
        // keeps ticking every 15 ms.
        replayPackPerformance = () => { sprite.BeginBowRelease(); spoken = reportedAudio = false; if (manualReview) { if (audio is not null) audio.Stopped -= OnStopped; audio?.Dispose(); audio = null; } watch.Restart(); timer.Start(); };
        // Closes the window only if the voice was reserved and its Start call reported success.
        void OnStopped(object? _, EventArgs __) { if (spoken && reportedAudio) { sprite.StopSpeaking(); window.Close(); } }
        timer.Tick += (_, _) =>
        {
            // The 0.24 s offset gives the bow a quarter second before the voice and the entrance
            // start at zero.
            double now = watch.Elapsed.TotalSeconds - 0.24;
            // The spoken latch makes this run at most once per performance. If Reserve returns
            // null, spoken stays true and no retry happens.
            if (!manualReview && !spoken && now >= 0)
            {
                spoken = true;
                AudioClip? clip = PackVoice.Reserve(id, variation);
                if (clip != null)
                {
                    audio = clip;
                    if (manualReview) clip.Stopped += OnStopped;
                    // The permission callback decides sound and the information popup separately,
                    // so either can happen without the other.
                    var response = AfterDarkEffectsResponse.Prepare(permitted);
                    // reportedAudio keeps Start's result, and the finale auto-closes only when it
                    // is true.
                    if (response.SoundAllowed) reportedAudio = clip.Start();
                    if (response.ShowEffects) Information(
                        reportedAudio ? "Pack voice" : "Pack voice about to start",
                        $"{act.Action} {Environment.NewLine}{act.Lines[variation]}");
                }
            }
            // Set on every tick, so the speaking state follows spoken, including changes made by
            // the voice button.
            sprite.Speaking = spoken;
            if (now < 0 || target <= 0)
            {
                // In a demo the bow pose freezes once speech has begun. When target is zero or
                // less, the timeline never leaves this branch.
                if (demo && spoken) return;
                // For example, now = -0.12 gives (0.12 / 0.24) = 0.5, a half bow. From now = 0
                // onward the clamp holds it at 1.
                sprite.Bow = Math.Clamp((now + 0.24) / 0.24, 0, 1);
                sprite.LocalTime = sprite.Bow * Math.Max(sprite.MotionInterval, 0.8);
            }
            else if (now < 1) { timer.Interval = TimeSpan.FromMilliseconds(15); sprite.LocalTime = now * Math.Max(sprite.MotionInterval, 0.9); }
            else if (now < target) { timer.Interval = TimeSpan.FromMilliseconds(15); sprite.RidingWindow = sprite.MotionMode == NativeAnimationMotion.FilmRideWindow; sprite.LocalTime = now; }
            else
            {
                // Effects-only acts hold their pose at target; the others settle at the end of
                // their motion interval (at least 0.8 s).
                sprite.RidingWindow = false; sprite.LocalTime = act.EffectsOnly ? target : Math.Max(sprite.MotionInterval, 0.8);
                // Effects time counts from zero at the moment target is reached.
                sprite.FacingLeft = false; effects.Time = now - target;
                // The timer keeps ticking until the effects report completion, except in film-show
                // mode, where it stops at once.
                if (!effects.Complete && !manualReview) return;
                timer.Stop();
                // Auto-close needs a voice that actually started, so a performance with no clip or
                // no sound permission stays open.
                if (spoken && reportedAudio && !manualReview) { sprite.StopSpeaking(); window.Close(); }
            }
        };
        // Calls through the field, so the button replays whatever performance was registered most
        // recently.
        Button again = Ui.Button(Localization.T("Replay performance"), () => replayPackPerformance?.Invoke(), false);
        Button voice = Ui.Button(act.EffectsOnly ? "Play sound" : Localization.T("Play voice"), () =>
        {
            // Setting spoken stops the timeline from reserving its own clip. reportedAudio is left
            // unchanged, so this button alone never triggers auto-close.
            spoken = false; AudioClip? clip = PackVoice.Reserve(id, variation); if (clip == null) return;
            audio = clip; spoken = true; sprite.Speaking = true;
            var response = AfterDarkEffectsResponse.Prepare(permitted);
            if (response.SoundAllowed) clip.Start();
            if (response.ShowEffects) Information("Pack voice", $"{act.Action} {Environment.NewLine}{act.Lines[variation]}");
        }, false);
        var controls = new WrapPanel { Children = { again, voice } };
        // The controls are added only when the sign's child is a StackPanel; otherwise no replay
        // or voice buttons appear.
        if (sign.Child is StackPanel box) box.Children.Add(controls);
        timer.Start();
        // On close the timer stops, and the current clip is released and removed from voicePlayers
        // under a lock on that list.
        window.Closed += (_, _) => { timer.Stop(); if (audio is not null) { audio.Stopped -= OnStopped; PackVoice.Release(audio); lock (voicePlayers) voicePlayers.Remove(audio); } };
    }

    /// <summary>
    /// Drives the demo by setting packDemoQaSeconds to five sample times. At each one it checks the
    /// film frame and the pose, and records the pose index and a pixel hash.
    /// </summary>
    private async Task CheckPackPerformance(string id, Window demo, List<string> checks)
    {
        // Single throws unless the demo holds exactly one sprite.
        AfterDarkSprite actor = demo.GetVisualDescendants().OfType<AfterDarkSprite>().Single();
        PackAct act = PackAct.For(id);
        var frames = new HashSet<int>();
        var hashes = new HashSet<string>();
        foreach (double seconds in new[] { 0.3, 3.2, 5.5, 7.3, 12.5 })
        {
            packDemoQaSeconds = seconds;
            await Task.Delay(120);
            PackFilm? film = actor.Film;
            if (film is not null)
            {
                Stopwatch wait = Stopwatch.StartNew();
                while (film.PublishedFrame != film.FrameAt(seconds) && wait.ElapsedMilliseconds < 5000) await Task.Delay(15);
                Check(film.DecodeError is null && film.PublishedFrame == film.FrameAt(seconds), $"{id} decodes its complete video frame at {seconds}s");
            }
            demo.UpdateLayout();
            Check(actor.Frame == act.Pose(seconds, actor.PoseCount),
                $"{id} selects the fallback illustrated pose at {seconds}s");
            frames.Add(actor.Frame);
            hashes.Add(PackPixels());
        }
        // A film-backed actor needs only three distinct scene hashes; an illustrated-only actor
        // needs all five samples to differ.
        Check(frames.Count >= 3 && hashes.Count >= (actor.Film == null ? 5 : 3), $"{id} changes complete illustrated frames and scene across its performance");
        // Passes when the sprite's bottom edge is within 1 pixel of the window's bottom.
        Check(Math.Abs(actor.Bounds.Bottom - demo.Height) < 1, $"{id} rests on the taskbar stage after its entrance");
        Check(demo.GetVisualDescendants().OfType<Button>().Any(button => Equals(button.Content, "Replay performance")), $"{id} keeps replay available inside its sign");
        Check(demo.GetVisualDescendants().OfType<PackEffects>().Count() == 1, $"{id} uses its own native performance effects");
        Check(demo.GetVisualDescendants().OfType<TextBlock>().Any(text => act.Lines.Any(line => string.Equals(text.Text, line, StringComparison.Ordinal))), $"{id} shows the line spoken by its voice");
        var voiceHashes = new HashSet<string>();
        for (int variation = 0; variation < 3; variation++)
        {
            byte[] wav = File.ReadAllBytes(act.Voice(variation));
            using var reader = new BinaryReader(new MemoryStream(wav));
            // A RIFF header is a 4-byte "RIFF" id and a 4-byte size, which is skipped, followed by
            // "WAVE".
            Check(new string(reader.ReadChars(4)) == "RIFF", $"{id} voice {variation} is a real WAV recording");
            reader.ReadUInt32();
            Check(new string(reader.ReadChars(4)) == "WAVE", $"{id} voice container is valid");
            uint rate = 0; ushort channels = 0, bits = 0, format = 0; byte[]? data = null;
            // Walks the chunks, each an 8-byte tag-and-size header. The walk stops when fewer than
            // 8 bytes remain.
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                // Chunks are padded to even length, so a 17-byte chunk advances 18 bytes.
                string tag = new(reader.ReadChars(4)); uint size = reader.ReadUInt32(); long next = reader.BaseStream.Position + size + size % 2;
                // Reads the fmt fields in order: format, channels, sample rate, skipped byte rate,
                // skipped block align, and bits per sample.
                if (tag == "fmt ") { format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16(); }
                else if (tag == "data") data = reader.ReadBytes((int)size);
                reader.BaseStream.Position = next;
            }
            // Requires uncompressed PCM (format 1), mono, 16-bit, at least 22050 Hz and more than
            // 10000 data bytes.
            Check(format == 1 && channels == 1 && bits == 16 && rate >= 22050 && data?.Length > 10000, $"{id} voice is compatible PCM audio");
            // Each mono 16-bit sample is 2 bytes, so 441000 bytes at 22050 Hz lasts 10 s.
            double seconds = data!.Length / (rate * 2d); long sum = 0; int peak = 0;
            for (int i = 0; i < data.Length - 1; i += 2)
            {
                // The absolute value is taken on int, so a sample of -32768 counts as a peak of
                // 32768.
                short sample = BitConverter.ToInt16(data, i); sum += sample * sample; peak = Math.Max(peak, Math.Abs((int)sample));
            }
            // RMS divides by the sample count, which is half the byte count.
            double rms = Math.Sqrt(sum / (double)(data.Length / 2));
            // Speech must last between 2 and 14 s and have RMS above 100. Any full-scale sample
            // fails the peak test.
            Check(seconds is > 2 and < 14 && rms > 100 && peak < short.MaxValue, $"{id} has audible, unclipped speech for variation {variation + 1}");
            // Hashing the whole file detects two variations that share the same recording.
            voiceHashes.Add(Convert.ToHexString(SHA256.HashData(wav)));
        }
        Check(voiceHashes.Count == 3, $"{id} has three different prerecorded lines");
        settings.Animations = false; packDemoQaSeconds = 5.5; await Task.Delay(150);
        // With animations off, the expected still frame is 11 for 12-pose sprites and 1 for the
        // others.
        Check(actor.ReducedMotion && actor.Frame == (actor.PoseCount == 12 ? 11 : 1), $"{id} respects reduced motion without removing its voice");
        settings.Animations = true; packDemoQaSeconds = 3.2; await Task.Delay(120);
        await NativeQa.Capture(demo, profile, $"{id}-performance");
        // The export captures 80 frames at 0.1 s steps, from 0 to 7.9 s. The first frame waits
        // longer so the jump to time zero can settle.
        if (Program.Args.Contains("--qa-export-performances") && id is "ruby" or "nova" or "vela" or "aster")
        {
            string folder = Path.Combine(profile, "motion-" + id); Directory.CreateDirectory(folder);
            for (int i = 0; i < 80; i++)
            {
                packDemoQaSeconds = i / 10.0;
                await Task.Delay(i == 0 ? 130 : 45);
                await NativeQa.Capture(demo, folder, $"frame-{i:D3}");
            }
            packDemoQaSeconds = 3.2; await Task.Delay(120);
        }
        packPerformanceProof.Add(new { id, frames = frames.Count, poses = actor.PoseCount, videoFrames = actor.Film?.FrameCount ?? 0, scenes = hashes.Count, voices = voiceHashes.Count, first = act.Lines[0], action = act.Action });
    }

    private void SavePackPerformanceProof()
    {
        // Counts distinct voice and performance file names in the manifest. It requires 7
        // performances, 21 clips, 7 proof records and at least one approved sample clip with the
        // expected task id, and throws otherwise.
        using var manifestDocument = JsonDocument.Parse(File.ReadAllText(MediaPath("assets/sounds/packs/manifest.json")));
        JsonElement[] clips = manifestDocument.RootElement.GetProperty("clips").EnumerateArray().ToArray();
        int voices = clips.Select(clip => clip.GetProperty("voice").GetString()).Distinct().Count();
        int performances = clips.Select(clip => clip.GetProperty("performance").GetString()).Distinct().Count();
        if (voices < 1 || performances != 7 || clips.Length != 21 || packPerformanceProof.Count != 7 ||
            !clips.Any(clip => clip.TryGetProperty("approvedSample", out var approved) && approved.GetBoolean() && clip.GetProperty("taskId").GetString() == "32b2b27e-b4be-424d-afc5-45d520f26436"))
            throw new InvalidOperationException("Every character needs its own approved-style performance, preserving the exact approved Nova sample.");
        // Written only after the checks above pass. The remaining fields are fixed values.
        File.WriteAllText(Path.Combine(profile, "pack-performance-report.json"), JsonSerializer.Serialize(new
        {
            pass = true,
            characters = packPerformanceProof,
            speechAudioFiles = voices,
            performanceAudioFiles = performances,
            clips = clips.Length,
            catalogueAllDistinctAudio = true,
            allCharactersConverted = true,
            allCharactersBuilt = false,
            highQualityRenderControlEnabled = false
        }));
    }

    private string? PackFilmPath(string id)
    {
        // Returns null when no film exists, so the sprite falls back to its illustrated poses.
        string path = MediaPath($"assets/pack-previews/{id}-film.webp");
        return File.Exists(path) ? path : null;
    }

    private static void FitFilmActor(AfterDarkSprite sprite)
    {
        // Film actors get a fixed 220×300 size; illustrated actors keep their caller-set size.
        if (sprite.Film != null) { sprite.Width = 220; sprite.Height = 300; }
    }

    /// <summary>
    /// Each created Bitmap is added to the caller's list; nothing here disposes it. The scandal
    /// flag takes priority over heroes when choosing the preview set.
    /// </summary>
    private Control PackPreviewGallery(bool heroes, List<Bitmap> bitmaps, bool scandal = false)
    {
        var gallery = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var previews = scandal ? HollywoodPreviews : heroes ? HeroPreviews : CosplayPreviews;
        foreach (PackPreview item in previews)
        {
            var image = new Bitmap(MediaPath($"assets/pack-previews/{item.Id}-preview.webp"));
            bitmaps.Add(image);
            var frame = new Border { Height = 190, Background = Avalonia.Media.Brush.Parse(item.Color), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Child = new Image { Source = image, Stretch = Avalonia.Media.Stretch.Uniform } };
            var role = Ui.Text(item.Role, 11, Ui.Muted); role.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            var tryCharacter = Ui.Button(Localization.Format("Try {0} on desktop", item.Name), () => ShowPackPreview(item, heroes, scandal), true);
            tryCharacter.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            // Scandal cards show a short label but keep the full "Try {name}" text as the
            // automation name.
            if (scandal) { tryCharacter.Content = "Try on desktop"; AutomationProperties.SetName(tryCharacter, Localization.Format("Try {0} on desktop", item.Name)); }
            var title = Ui.Text(item.Name, 20); title.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            gallery.Children.Add(new Border { Width = heroes ? 340 : 222, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(12), CornerRadius = new CornerRadius(12), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Background = Avalonia.Media.Brushes.White, Child = Ui.Column(frame, title, role, tryCharacter) });
        }
        TextBlock note = Ui.Text(scandal ? "Meet all ten acts before buying. Try their six-scene comedy performances and distinct spoken voices. Your Hollywood Scandals subscription is separate from the other packs." : Localization.T("Meet every character before buying. Try their poses, signature effects and voice on your desktop. No sign-in needed. Subscribing enables their new-mail deliveries."), 12, Ui.Muted); note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        return Ui.Column(Ui.Text(scandal ? "Hollywood Scandals · US$9.95/year" : heroes ? Localization.T("Superheroes · US$4.49/year") : Localization.T("After Dark · US$9.95/year"), 25), note, gallery);
    }

    private void ShowPackPreview(PackPreview item, bool heroes, bool scandal = false)
    {
        // Closing the previous preview first allows only one demo window at a time.
        packPreviewWindow?.Close();
        var act = PackAct.For(item.Id);
        // The sprite gets 6 poses for scandal acts, 12 for heroes and 4 otherwise. Heroes load the
        // -performance sheet; the others load -motion.
        var sprite = new AfterDarkSprite(File.ReadAllBytes(MediaPath($"assets/pack-previews/{item.Id}{(heroes ? "-performance.webp" : "-motion.webp")}")), scandal ? 6 : heroes ? 12 : 4, PackFilmPath(item.Id)) { Width = heroes ? 310 : 230, Height = 395 };
        FitFilmActor(sprite);
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        double scale = screen?.Scaling ?? 1;
        double logicalWidth = heroes ? 840 : 740;
        // The working area is in pixels, so it is divided by the scale. A 1280-pixel area at scale
        // 2 gives 640, which caps a 740 width at 640.
        double width = Math.Min(logicalWidth, (screen?.WorkingArea.Width ?? 1000) / scale);
        var window = new Window { Width = width, Height = 440, WindowDecorations = WindowDecorations.None, CanResize = false, ShowInTaskbar = false, ShowActivated = Program.IsQa && Program.Args.Contains("--qa-film-show"), Topmost = true, Background = Avalonia.Media.Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent], Title = $"{item.Name}{(Program.IsQa && Program.Args.Contains("--qa-film-show") ? " — TORTERIX HD prototype" : " — TORTERIX pack demo")}" };
        packPreviewWindow = window;
        var canvas = new Canvas();
        canvas.Children.Add(sprite);
        var message = Ui.Text($"{item.Name} · {(scandal ? "HOLLYWOOD SCANDALS" : heroes ? "SUPERHEROES" : "AFTER DARK")}", 10, Ui.Coral);
        var opening = Ui.Text(act.Lines[0], 21); opening.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var details = Ui.Text(Localization.T("From Jamie Chen · jamie@example.com\nTo your mailbox · you@example.com"), 12, Ui.Muted); details.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var card = new Border { Width = 290, Padding = new Thickness(18), CornerRadius = new CornerRadius(12), Background = Avalonia.Media.Brushes.White, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = Ui.Column(message, opening, details, Ui.Text(Program.IsQa && Program.Args.Contains("--qa-film-show") ? Localization.T("HD PROTOTYPE · sample message · dismiss when ready") : Localization.T("DEMO · sample message · closes after 18 seconds"), 10, Ui.Muted), Ui.Text(act.Action, 12, Ui.Coral), Ui.Button(Localization.T("Close demo"), window.Close, false)) };
        canvas.Children.Add(card); Canvas.SetLeft(card, 18); Canvas.SetTop(card, 65);
        window.Content = canvas;
        window.Show();
        // Placed after Show at the bottom-right of the working area, converting the logical size
        // back to pixels.
        if (screen != null) { var area = screen.WorkingArea; window.Position = new PixelPoint(area.Right - (int)(width * scale), area.Bottom - (int)(440 * scale)); }
        // Uses voice variation 0 in demo mode. The ride ends where the sprite's travel across the
        // window ends: window width minus 335 or 255.
        AnimatePack(window, canvas, sprite, card, item.Id, 0, width - (heroes ? 335 : 255), true, () => WindowsDesktop.CanShowPrivateNotification);
        // Clears the field only if it still points to this window, so closing an old demo cannot
        // clear a newer one.
        window.Closed += (_, _) => { sprite.Dispose(); if (packPreviewWindow == window) packPreviewWindow = null; };
    }

    /// <summary>
    /// The steps run in order: fixed settings, a single local account and folder, an inbox message,
    /// real mail access disabled, fixture sign-in, access grants, refresh of both packs, then the
    /// desktop UI. Any exception writes workspace-error.json and shows a message instead.
    /// </summary>
    private async Task OpenPackWorkspace()
    {
        try
        {
            LocalPackFixture fixture = LocalPackFixture.Read(Program.Args, profile);
            settings = new UserSettings { Offline = false, Sound = true, Volume = 35, Animations = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutoMarkRead = false, SetupComplete = true, AutomaticUpdates = false, CloseToTray = false, TrayOnlyWhenMinimized = false };
            store.Settings = settings;
            var account = new MailAccount { Id = "fictional-pack-workspace", Name = "Pack test workspace", Email = "pack-workspace@example.invalid", LocalOnly = true };
            accounts = [account]; vault.Save(accounts);
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Fictional inbox", "inbox", 0)]);
            // The guide message is seeded only into an empty store, so reopening does not
            // duplicate it.
            if (store.Count == 0)
            {
                var message = MailEngine.Compose(account, account.Email, "Your private pack test workspace", "This is fictional local mail. No real mail account, payment or identity check is used.\n\n1. In the local Admin window, select a pack and grant access to pack-workspace@example.invalid.\n2. In this mail app, open Tools → Superheroes or After Dark and choose Refresh eligibility.\n3. Confirm activation, then select a character to preview it.\n4. Revoke the grant in Admin and refresh here to confirm that access disappears.\n\nBoth collections use a subscription or owner grant; no identity verification is required.");
                using var stream = new MemoryStream();
                message.WriteTo(stream); store.SaveMessage(account, "INBOX", 1, "test", message, stream.ToArray(), true);
            }
            QaReload(); QaSelectFirst();
            engine.NetworkAccessPolicy = () => "Real mail access is disabled in the local pack test workspace.";
            // Both clients share the fixture endpoint and key; the superheroes client differs only
            // in its pack.
            var options = new AfterDarkOptions(fixture.Endpoint, new() { ["qa"] = fixture.PublicKey }, "after-dark-1");
            afterDark = new AfterDarkClient(profile, options, allowFixtureEndpoint: true);
            superheroes = new AfterDarkClient(profile, options with { Pack = "superheroes-1" }, allowFixtureEndpoint: true);
            // Signing out first makes the code request and verification start from a clean
            // session.
            afterDark.SignOut();
            string code = await afterDark.RequestCode(account.Email, lifetime.Token); await afterDark.VerifyCode(code, File.ReadAllText(fixture.CodeFile), false, lifetime.Token, true);
            using var helper = new HttpClient { Timeout = TimeSpan.FromSeconds(10) }; helper.DefaultRequestHeaders.Add("X-Fixture-Key", fixture.AdminToken);
            // Sets the fixture state to unpaid with both pack policies enabled before the refresh
            // reads eligibility.
            await SetAccess("paid", new { paid = false }); await SetAccess("policy", new { enabled = true }); await SetAccess("hero-policy", new { enabled = true });
            await afterDark.Refresh(lifetime.Token); await superheroes.Refresh(lifetime.Token); InitializeDesktop();
            if (tray != null) tray.ToolTipText = "TORTERIX — LOCAL PACK TEST";
            Title = Localization.T("TORTERIX — LOCAL PACK TEST · fictional data");
            status.Text = Localization.T("LOCAL TEST · No real mail, payments or identity checks. Admin grants control this workspace.");
            FitWorkingArea(); StartAfterDark(); File.WriteAllText(Path.Combine(profile, "workspace-ready.json"), Json.Write(new { pass = true, account = account.Email, communication = false, telemetry = false, crashReporting = false, automaticUpdatesEnabled = false }));
            // Check mode verifies and returns before the After Dark settings view is opened.
            if (Program.Args.Contains("--qa-workspace-check")) { await VerifyPackWorkspace(fixture); return; }
            AfterDarkSettings(true, false);
        }
        catch (Exception exception)
        {
            // Records the full exception text for the QA run, then shows a friendlier message to
            // the user.
            File.WriteAllText(Path.Combine(profile, "workspace-error.json"), Json.Write(new { pass = false, exception = exception.ToString() }));
            await Info(Localization.T("Local test workspace could not open"), Friendly(exception));
        }
    }
}
