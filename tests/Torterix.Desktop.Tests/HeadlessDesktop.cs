using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The tests that open windows share one process-wide headless platform (Avalonia holds one application a process)
// and run their steps on its UI thread, one test at a time.
[CollectionDefinition("Desktop")]
public sealed class DesktopCollection;

// The program's start with the headless platform in place of the desktop one: Program.Main's steps before the UI,
// then NativeApp creates the first MainWindow from Program.Args; a later profile gets its window from the same
// constructor NativeApp calls.
public static class HeadlessDesktop
{
    static readonly BlockingCollection<Action> steps = new();
    static ClassicDesktopStyleApplicationLifetime? lifetime;
    static DiagnosticLog? diagnostics;

    static HeadlessDesktop()
    {
        new Thread(() => { foreach (var step in steps.GetConsumingEnumerable()) step(); }) { IsBackground = true }.Start();
    }

    // Runs a test's steps on the UI thread and hands back what they return (or throw).
    public static T Run<T>(Func<T> step)
    {
        var done = new TaskCompletionSource<T>();
        steps.Add(() => { try { done.SetResult(step()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action step) => Run(() => { step(); return 0; });

    public static string NewProfile(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("torterix-" + name + "-").FullName, "profile");

    // On the UI thread: opens the program's window on the profile, as Program.Main and NativeApp do.
    public static MainWindow Open(string profile)
    {
        Program.Args = ["--profile", profile];
        Directory.CreateDirectory(profile);
        diagnostics?.Dispose();
        diagnostics = DiagnosticLog.TryStart(profile, "0.0.0");
        BackupService.Recover(profile);
        StorageStartup.Prepare(profile);
        Localization.SetLanguage(new MailStore(profile).Settings.Language);
        MainWindow window;
        if (lifetime == null)
        {
            lifetime = new ClassicDesktopStyleApplicationLifetime();
            AppBuilder.Configure<NativeApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(lifetime);
            window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        }
        else window = new MainWindow(Profile.Resolve(Program.Args));
        window.Show();
        return window;
    }

    // The diagnostic log of the profile opened last, closed first so that all of it is written.
    public static string Log(string profile)
    {
        diagnostics?.Dispose();
        diagnostics = null;
        return DiagnosticLog.ReadText(Path.Combine(profile, "diagnostics", "torterix.log"));
    }

    // The test's own way behind the installation check: an installation access with no configured service, as a
    // build without the vendor's endpoint has (the licence stand-in refuses every installation by design).
    public static void BehindTheCheck(MainWindow window)
    {
        FieldOf("installationAccess").SetValue(window, new InstallationAccess(Path.Combine(Path.GetTempPath(), "torterix-tests-installation"), "0.0.0",
            new OperationsClientOptions("", "", "beta", false)));
        FieldOf("installationConfigurationError").SetValue(window, null);
    }

    internal static FieldInfo FieldOf(string name) => typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    // A part of the window that the program keeps to itself.
    public static object? Field(MainWindow window, string name) => FieldOf(name).GetValue(window);

    // On the UI thread: the task's result, the dispatcher running while it works.
    public static T Wait<T>(Task<T> task) { Until(() => task.IsCompleted, 30); return task.GetAwaiter().GetResult(); }
    public static void Wait(Task task) { Until(() => task.IsCompleted, 30); task.GetAwaiter().GetResult(); }

    // The membership stand-in (scripts/stubs.sh; its fixture key and sign-in codes read from its state folder, as root):
    // the window's membership signs in by e-mailed code, then the test's own call with the fixture key grants the products.
    public static void GrantThroughStandIn(MembershipClient membership, string email, params string[] products)
    {
        Wait(membership.VerifyCode(Wait(membership.RequestCode(email, default)), SignInCode(email), false, default));
        using var endpoint = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json")!);
        using var admin = new HttpClient { BaseAddress = new Uri(Json.Read<AfterDarkOptions>(endpoint.ReadToEnd()).Endpoint) };
        admin.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(Path.Combine(StandInState, "fixture-key")).Trim());
        long until = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
        foreach (var product in products)
            Wait(admin.PostAsJsonAsync("/v1/admin/" + product, new { action = "grant", subject = membership.AccountSubject, until })).EnsureSuccessStatusCode();
        Wait(membership.Refresh(default));
    }

    // The last sign-in code the stand-in sent to the address.
    public static string SignInCode(string email) => File.ReadAllText(Path.Combine(StandInState, "codes", email)).Trim();

    static readonly string StandInState = Environment.GetEnvironmentVariable("TORTERIX_STUBS_DIR") ?? "/var/lib/torterix-stubs";

    // On the UI thread: runs the dispatcher until the condition holds or the time is up; tells whether it holds.
    public static bool Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(20);
        }
        return true;
    }

    // On the UI thread: the program's window of that title once it shows (dialogs are windows of their own).
    public static Window Dialog(string title)
    {
        Window? dialog = null;
        Assert.True(Until(() => (dialog = Windows().LastOrDefault(w => w.Title == title && w.IsVisible)) != null), title + " is not shown");
        return dialog!;
    }

    // On the UI thread: a new profile with one offline mailbox (fay), its window behind the check, and Write's composer.
    internal static (Window Composer, LetterCanvas Letter) Write(string name)
    {
        var profile = NewProfile(name);
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([new MailAccount { Id = "acct-fay", Name = "fay", Email = "fay@example.invalid", Username = "fay", Password = "-",
            ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid" }]);
        var window = Open(profile);
        BehindTheCheck(window);
        window.ComposeNewMail();
        var composer = Dialog("Write a little joy");
        return (composer, composer.GetVisualDescendants().OfType<LetterCanvas>().Single());
    }

    public static void Click(Window dialog, string caption) =>
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Picks the menu bar's entry with that header, as a user does.
    public static void Pick(MainWindow window, string header)
    {
        static IEnumerable<MenuItem> Items(ItemsControl menu) => menu.Items.OfType<MenuItem>().SelectMany(m => Items(m).Prepend(m));
        Items(window.GetVisualDescendants().OfType<Menu>().First()).Single(m => m.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    // Every open window of the program, the main window and its dialogs.
    public static IEnumerable<Window> Windows() =>
        lifetime?.Windows ?? [];

    public static IEnumerable<TextBlock> Shown(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);

    public static bool Shows(Visual root, string text) =>
        Shown(root).Any(t => t.Text?.Replace("\n", " ") == text);
}
