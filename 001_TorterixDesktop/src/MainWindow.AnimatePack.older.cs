/*
 * Plays one animated pack performance on a canvas: a sprite slides toward a target while an
 * effects layer, a fading sign and a timed voice clip or message sound all run off one shared
 * stopwatch. A 33 ms dispatcher timer drives each frame. The restart closure resets the stopwatch,
 * audio and flags, and is published through replayPackPerformance so the Replay button can call
 * it. The performance loops when the voice ends or the act's duration passes, and the window
 * closes once permitted returns false.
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

// Another AnimatePack: it plays through AudioSession/PackPerformanceAudio/MessageSounds and a
// PackEffects/PackAct API (PerformanceStarted, Tick, VoiceCount, Duration, MediaPath) that the
// built pack classes do not have. MainWindow.PackPerformance.cs runs the performance through PackPerformance (PackPreview
// of MainWindow.DemoAndAdminQa.older.cs, moved and renamed beside the PackPreview record), which works with them.
public sealed partial class MainWindow : Window
{
    void AnimatePackOlder(Window window, Canvas canvas, AfterDarkSprite sprite, Border sign, string id, int variation, double target, bool demo, Func<bool> permitted)
    {
        PackAct act = PackAct.For(id);
        // The effects layer is drawn above the sprite (ZIndex 1) and ignores hit testing, so the
        // buttons beneath stay clickable.
        var effects = new PackEffects(act) { Width = 330, Height = 430, IsHitTestVisible = false };
        canvas.Children.Add(effects); effects.ZIndex = 1;
        Stopwatch watch = Stopwatch.StartNew();
        // 33 ms gives roughly 30 frames per second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        AudioSession? audio = null;
        // manualReview is set only in QA runs started with --qa-film-show, and it stops the
        // automatic looping at the end of each tick.
        bool spoken = false, reportedAudio = false, manualReview = Program.IsQa && Program.Args.Contains("--qa-film-show");
        void restart()
        {
            window.Title = act.Lines[variation] + (act.EffectsOnly ? " · creative review" : " · subscription performance");
            sprite.Frame = act.Pose(0, sprite.PoseCount); effects.PerformanceStarted(watch.Elapsed.TotalSeconds);
            audio?.Stop(); audio = null; spoken = reportedAudio = false;
            if (demo) window.Activate(); watch.Restart();
        }
        replayPackPerformance = restart;
        timer.Tick += (_, _) =>
        {
            // When packDemoQaSeconds is set, it replaces the clock, so a QA run sees a fixed
            // moment of the performance.
            double seconds = packDemoQaSeconds is double demoSeconds ? demoSeconds : watch.Elapsed.TotalSeconds;
            // The sign fades over 0.18 s. For example, at 0.09 s the ratio is 0.5, 0.5^4 = 0.0625,
            // so opacity is 0.9375; from 0.18 s on it stays 0.
            sign.Child!.Opacity = 1 - Math.Pow(Math.Min(seconds / .18, 1), 4);
            if (!permitted()) { timer.Stop(); window.Close(); return; }
            bool reducedMotion = settings.Animations != true;
            // The slide lasts 2.8 s. At 1.4 s the sprite is at target/2 and the sign at 18 + 15 =
            // 33.
            double x = target * Math.Min(seconds / 2.8, 1); Canvas.SetLeft(sprite, x); Canvas.SetLeft(sign, 18 + 30 * Math.Min(seconds / 2.8, 1));
            sprite.Frame = act.Pose(seconds, sprite.PoseCount); effects.Tick(seconds, reducedMotion);
            if (settings.Animations != true) sprite.SetReducedMotion();
            else if (sprite.Frame != (variation + 5) % sprite.PoseCount) sprite.SetReducedMotion(false);
            // Fires once, 3 s in. Max(1, VoiceCount) keeps the modulo valid when an act has no
            // voices, so clip becomes 0.
            if (!spoken && seconds >= 3d) { spoken = true; int clip = variation % Math.Max(1, act.VoiceCount); if (!act.EffectsOnly) audio = PackPerformanceAudio.Play(PackAct.MediaPath(act.Voice(variation))); else MessageSounds.Play(new MessageSound("audio", act.Lines[clip], variation, act.EffectsOnly ? "effects-only character review · Q&V highsecure replacement recording required" : "Q & V prerecorded TTS placeholder · micro High Secure replacement recording required")); }
            // playing is false only while a session exists and has stopped. With no session it is
            // null, so no report is made.
            bool? playing = audio?.IsPlaying; if (!reportedAudio && playing is false) { reportedAudio = true; MessageSounds.Play(new MessageSound("audio", act.Lines[variation % Math.Max(1, act.VoiceCount)], variation, act.EffectsOnly ? "effects-only character review · Q&V highsecure replacement recording required" : "Q & V voice recording finished")); }
            // Restarting the watch loops the visuals, but spoken stays true, so the voice does not
            // replay automatically until restart runs.
            if (!manualReview && (playing is false || seconds >= act.Duration)) { audio?.Stop(); audio = null; watch.Restart(); }
        };
        var replay = Ui.Button(Localization.T("Replay performance"), () => replayPackPerformance?.Invoke(), false);
        var voice = Ui.Button(act.EffectsOnly ? "Play sound" : Localization.T("Play voice"), () => { if (act.EffectsOnly) MessageSounds.Play(new MessageSound("audio", act.Lines[variation], variation, act.EffectsOnly ? "effects-only character review · Q&V highsecure replacement recording required" : "Q & V prerecorded TTS placeholder · micro High Secure replacement recording required")); else { audio?.Stop(); audio = PackPerformanceAudio.Play(PackAct.MediaPath(act.Voice(variation))); spoken = reportedAudio = false; } }, false);
        var controlRow = new WrapPanel { Children = { replay, voice } };
        if (sign.Child is StackPanel panel) panel.Children.Add(controlRow);
        // The replay hook is cleared only if it still points at this performance's restart, so a
        // newer performance's hook survives.
        timer.Start(); window.Closed += (_, _) => { audio?.Stop(); if (replayPackPerformance == (Action)restart) replayPackPerformance = null; };
    }
}
