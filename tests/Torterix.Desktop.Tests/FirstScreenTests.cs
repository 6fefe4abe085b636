using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The program's start on a new, empty profile with the headless platform in place of the desktop one:
// Program.Main's steps before the UI, then NativeApp creates the MainWindow from Program.Args.
public sealed class FirstScreenTests
{
    [Fact]
    public void ANewProfileOpensOnTheWelcomeScreen()
    {
        var profile = Path.Combine(Directory.CreateTempSubdirectory("torterix-first-").FullName, "profile");
        Program.Args = ["--profile", profile];
        Directory.CreateDirectory(profile);
        using var diagnostics = DiagnosticLog.TryStart(profile, "0.0.0");
        BackupService.Recover(profile);
        StorageStartup.Prepare(profile);
        Localization.SetLanguage(new MailStore(profile).Settings.Language);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        AppBuilder.Configure<NativeApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(lifetime);
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        bool Shown(string text) => window.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && t.Text?.Replace("\n", " ") == text);
        for (var wait = 0; wait < 200 && !Shown("Connect your email"); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(50);
        }
        Assert.True(Shown("Every great hello starts here."), "the welcome screen is not shown");
        Assert.True(Shown("Connect your email"));
        // The menu bar and toolbar are built; the welcome page owns the full canvas, so they stand hidden (ShowWelcome).
        Assert.Contains(window.GetVisualDescendants(), v => v is Menu && !v.IsEffectivelyVisible);
        diagnostics!.Dispose();
        var log = DiagnosticLog.ReadText(Path.Combine(profile, "diagnostics", "torterix.log"));
        Assert.Contains("session.start", log);
        Assert.DoesNotContain("\"ErrorType\":\"", log);
    }
}
