/*
 * Holds state and predicates for scripted runs over the stationery studio, composer and spam
 * learning. StationeryStudioRun returns fixed import and export paths as already completed tasks,
 * and checks whether the studio or composer owns an open window and whether the pack was imported
 * or exported. StationeryPerformance records the time between timer pulses and the peak interval
 * per stage, pausing timing around screenshots. Both Check methods throw with the check's name on
 * failure and append passed names in order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Torterix.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MimeKit;
using Microsoft.Win32;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class StationeryStudioRun
    {
        public MainWindow owner;
        public string file, exported;
        public Window studio, composer;
        public StationeryPack pack;
        public Task<string> ImportPath() => Task.FromResult(@file);
        public bool StudioHasDialog() => studio.OwnedWindows.Any();
        public bool IsPackTitle(TextBlock t) => t.Text == pack.Name;
        public bool StudioClosedDialog() => !studio.OwnedWindows.Any();
        public bool StudioShowsDialog() => studio.OwnedWindows.Any();
        /// <summary>
        /// Imported means exactly two custom stationery templates are stored and the studio has no
        /// owned window left.
        /// </summary>
        public bool PackImported() => owner.store.Settings.CustomStationery.Count == 2 && !studio.OwnedWindows.Any();
        public bool InPack(StationeryTemplate d) => d.PackId == pack.Id;
        public Task<string> ExportPath() => Task.FromResult(exported);
        public bool StudioShowsExportDialog() => studio.OwnedWindows.Any();
        /// <summary>
        /// Exported means the target file exists and the studio's dialog has closed.
        /// </summary>
        public bool PackExported() => File.Exists(exported) && !studio.OwnedWindows.Any();
        public bool InExportedPack(StationeryTemplate d) => d.PackId == pack.Id;
        public bool ComposerClosedDialog() => !composer.OwnedWindows.Any();
        public bool ComposerHasDialog() => composer.OwnedWindows.Any();
    }

    private sealed class StationeryPerformance
    {
        public Stopwatch clock;
        public List<double> ticks;
        public double previous;
        public Dictionary<string, double> peaks;
        public string stage;
        public List<string> checks;
        public DispatcherTimer pulse;
        public MainWindow owner;
        public void Tick(object? _, EventArgs __)
        {
            // Records the time since the last pulse. Example: pulses at 100 ms and 133 ms add 33.
            // The stage's peak keeps the largest interval, and a new stage starts from 0.
            var now = clock.Elapsed.TotalMilliseconds;
            ticks.Add(now - previous);
            peaks[stage] = Math.Max(peaks.GetValueOrDefault(stage), now - previous);
            previous = now;
        }
        public void Check(bool pass, string name)
        {
            // The thrown exception's message is the check name, so a failing run reports which
            // check failed.
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }
        public async Task Capture(Window window, string folder, string name)
        {
            // The pulse is stopped during the screenshot, and previous is reset afterwards, so
            // capture time is not recorded as a long interval. The finally block restarts the
            // pulse even when capture fails.
            pulse.Stop();
            try { await NativeQa.Capture(window, folder, name, 1); }
            finally
            {
                previous = clock.Elapsed.TotalMilliseconds;
                pulse.Start();
            }
        }
        /// <summary>
        /// Reads the pack file "company.torterixstationery" from the profile folder.
        /// </summary>
        public StationeryPack ReadCompanyPack() => StationeryPacks.Read(Path.Combine(owner.profile, "company.torterixstationery"));
    }

    private sealed class SpamLearningRun
    {
        public List<string> checks;
        public MainWindow owner;
        public void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }
        public bool HasDialog() => owner.OwnedWindows.Any();
        public bool StillHasDialog() => owner.OwnedWindows.Any();
        public bool ShowsDialog() => owner.OwnedWindows.Any();
        /// <summary>
        /// Cleared means the store reports zero learned spam samples.
        /// </summary>
        public bool LearningCleared() => owner.store.AiSpamLearningCount == 0;
        public bool ShowsDialogAgain() => owner.OwnedWindows.Any();
    }
}
