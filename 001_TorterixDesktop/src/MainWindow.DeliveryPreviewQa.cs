/*
 * Runs a scripted visual QA pass over the pack demos, new-mail notifiers and the Options screen,
 * replacing the settings with an offline profile and installing a network policy delegate. Check
 * labels and screenshot names collect in one VisualQa report whose lists are also handed to the
 * helper QA routines. Two command-line switches cut the run short: one shows a single hero preview
 * and waits for it to close, the other runs only the pack film checks. Otherwise it walks both
 * galleries and every character demo, then the persistent and auto-hiding notifier, then an
 * Options save and the local mailbox checks. A JSON report with an ok flag goes to the profile
 * folder, and open windows are closed before CloseSafely.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    // Delivery-preview QA: runs against isolated offline settings with external
    // mail prohibited, and writes its report next to the profile.
    async Task RunDeliveryPreviewQa()
    {
        // The checks and images lists are shared by reference with RunPackFilmQa,
        // CheckPackPerformance and RunLocalMailboxQa, so their entries land in the same report.
        var report = new VisualQa { owner = this, checks = new List<string>(), images = new List<string>() };
        // The outer finally runs after the early returns and after a failure alike, so windows are
        // always closed and CloseSafely is always awaited.
        try
        {
            // Any exception from a step below, including Single finding no matching checkbox, is
            // caught here and turns the report into ok = false.
            try
            {
                packDemoQaSeconds = 3;
                // A fresh object replaces the user's settings. NotifierAutoHide is left at its
                // default, and the check below requires that default to be false.
                settings = new UserSettings
                {
                    Offline = true,
                    AutoCheck = false,
                    LiveListening = false,
                    CheckOnStartup = false,
                    Sound = false,
                    AutomaticUpdates = false,
                    SetupComplete = true,
                    NotifierAlwaysOnTop = false,
                };
                // Later checks read back through store.Settings, so the store must hold this same
                // settings object before Options saves.
                store.Settings = settings;
                engine.NetworkAccessPolicy = () => "External mail is prohibited in delivery-preview QA.";
                report.Check(!settings.NotifierAutoHide, "New and migrated settings keep new-mail notifiers until dismissed");
                if (Program.Args.Contains("--qa-film-show"))
                {
                    var closeWaiter = new ToastPreviewState();
                    settings.Sound = true;
                    settings.Volume = 35;
                    packDemoQaSeconds = null;
                    Hide();
                    ShowPackPreview(HeroPreviews[0], true, false);
                    var previewWindow = packPreviewWindow!;
                    // RunContinuationsAsynchronously keeps the awaiting code from resuming inline
                    // inside the window's Closed event handler.
                    closeWaiter.dismissed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    previewWindow.Closed += closeWaiter.OnDismissed;
                    // The short delay gives the preview window time to show before its visibility,
                    // position and size are written out.
                    await Task.Delay(350);
                    File.WriteAllText(Path.Combine(profile, "hd-preview-state.json"), Json.Write(new
                    {
                        visible = previewWindow.IsVisible,
                        title = previewWindow.Title,
                        x = previewWindow.Position.X,
                        y = previewWindow.Position.Y,
                        width = previewWindow.Width,
                        height = previewWindow.Height,
                        sound = true,
                        reducedMotion = false,
                    }));
                    // This branch writes no delivery-preview report and returns only after the
                    // preview window is closed.
                    await closeWaiter.dismissed.Task;
                    return;
                }
                if (Program.Args.Contains("--qa-film-only"))
                {
                    await RunPackFilmQa(report.checks, report.images);
                    File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"),
                        Json.Write(new { ok = true, report.checks, report.images, networkUsed = false, accountsRead = false }));
                    return;
                }
                // The Superheroes gallery runs first (true), then After Dark (false).
                foreach (bool superheroes in new[] { true, false })
                {
                    var dialog = AfterDarkSettings(superheroes, false);
                    await report.Wait(() => afterDarkDialog != null, $"The {(superheroes ? "Superheroes" : "After Dark")} gallery opens without an account");
                    var window = afterDarkDialog!;
                    await Task.Delay(120);
                    var characters = superheroes ? HeroPreviews : CosplayPreviews;
                    // Image and "Try " button counts must each equal the number of characters, so
                    // one character with no artwork or a missing button fails the check.
                    report.Check(window.GetVisualDescendants().OfType<Image>().Count() == characters.Length, "Every advertised character has visible public artwork before purchase");
                    report.Check(window.GetVisualDescendants().OfType<Button>().Count(b => b.Content is string label && label.StartsWith("Try ")) == characters.Length, "Every character has its own desktop demo button");
                    await report.Shot(window, superheroes ? "superheroes-shop" : "after-dark-shop");
                    foreach (var pack in characters)
                    {
                        CreativeQa.Click(window, $"Try {pack.Name} on desktop");
                        await report.Wait(() => packPreviewWindow?.IsVisible == true, $"{pack.Name} demo runs without sign-in, payment or activation");
                        await Task.Delay(1400);
                        report.Check(packPreviewWindow!.GetVisualDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("DEMO · sample message")),
                            "The demo is labelled and shows sample sender details");
                        await CheckPackPerformance(pack.Id, packPreviewWindow!, report.checks);
                        if (pack == characters[0]) await report.Shot(packPreviewWindow!, $"{pack.Id}-desktop-demo");
                        CreativeQa.Click(packPreviewWindow!, "Close demo");
                        // This passes only if clicking "Close demo" set packPreviewWindow back to
                        // null and neither paid pack flag was switched on.
                        report.Check(packPreviewWindow is null && !settings.AfterDarkEnabled && !settings.SuperheroesEnabled, "Closing a demo leaves both paid packs locked");
                    }
                    window.Close();
                    // The gallery task is awaited only after Close, so the next gallery starts
                    // from a closed dialog.
                    await dialog;
                }
                SavePackPerformanceProof();
                // The account and message exist only in memory, and the account is marked
                // LocalOnly.
                accounts = new List<MailAccount> { new MailAccount { Id = "sample-account", Email = "you@example.invalid", LocalOnly = true } };
                var sample = new MailRow("sample", "sample-account", "INBOX", 1, "1", "Hello",
                    "Jamie Chen <jamie@example.invalid>", "you@example.invalid", DateTimeOffset.Now, false, false, false);
                // Set for the persistence and opt-in auto-hide checks, then cleared to null once
                // the auto-hide notifier is gone.
                notifierQaMilliseconds = 60_000;
                ShowNotifier(1, false, [sample]);
                await Task.Delay(250);
                report.Check(notifier?.IsVisible == true, "An ordinary notifier stays visible after a simulated minute");
                var signText = string.Join('\n', notifier!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
                report.Check(signText.Contains("Jamie Chen") && signText.Contains("jamie@example.invalid") && signText.Contains("you@example.invalid"),
                    "The sign names the sender, sender address and receiving mailbox");
                await report.Shot(notifier, "persistent-sender-sign"); CreativeQa.Click(notifier!, "Dismiss");
                report.Check(notifier == null, "Manual dismissal closes the persistent notifier");
                // Bubble must be true with reduced motion both on and off.
                foreach (var reduced in new[] { true, false }) report.Check(NotifierPose.At(catalog.Select(settings), NotifierClock(86_400_000, false, 20_000, reduced), 1000, 440, reduced, false).Bubble,
                    $"Persistent pose keeps the sign visible with reduced motion {reduced}");
                // Auto-hide is turned on with a 5-second delay, and the Wait below needs notifier
                // to become null.
                settings.NotifierAutoHide = true; settings.NotifierAutoHideSeconds = 5;
                ShowNotifier(1, false, [sample]);
                await report.Wait(() => notifier is null, "Opt-in auto-hide completes its exit after the selected delay");
                notifierQaMilliseconds = null;
                var options = Options("Notifiers"); await Task.Delay(150);
                // This assumes the Options window opened by Options("Notifiers") is the most
                // recently owned window.
                var optionsWindow = OwnedWindows.Last();
                optionsWindow.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Automatically dismiss new-mail notifiers")).IsChecked = false;
                CreativeQa.Click(optionsWindow, "Save options"); await options;
                // Auto-hide must read false after the unchecked save, while the 5-second delay
                // survives unchanged.
                report.Check(!store.Settings.NotifierAutoHide && store.Settings.NotifierAutoHideSeconds == 5, "Notifier persistence and delay save through the real Options screen");
                // An empty store and an empty outbox show the run read no mail and queued nothing
                // to send.
                report.Check(store.Count == 0 && store.Outbox().Count == 0, "Preview testing reads no customer mail and queues no messages");
                await RunLocalMailboxQa(report.checks, report.images);
                File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"),
                    Json.Write(new { ok = true, report.checks, report.images, networkUsed = false, accountsRead = false }));
            }
            catch (Exception ex)
            {
                // The failure report keeps whatever checks and images were gathered before the
                // exception, plus its full text.
                File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"),
                    Json.Write(new { ok = false, report.checks, report.images, error = ex.ToString() }));
            }
        }
        finally
        {
            // Each close is null-conditional, because a step may have already closed the window or
            // never opened it.
            packPreviewWindow?.Close();
            afterDarkDialog?.Close();
            notifier?.Close();
            await CloseSafely();
        }
    }
}
