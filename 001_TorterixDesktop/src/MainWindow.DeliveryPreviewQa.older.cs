/*
 * Runs a scripted, offline check of the desktop's delivery previews and writes what it finds as
 * JSON files in the profile folder. RunDeliveryPreviewQa first swaps in fresh offline settings and
 * a network policy, then follows one of three paths chosen by command-line flags: a single hero
 * preview left open until it is closed, a pack-film pass only, or the full pass. The full pass
 * covers both gallery dialogs, every character demo, the new-mail notifier, the Options screen and
 * the local mailbox. Check descriptions and screenshot names gather in two lists that are written
 * into the report whether the run passes or throws.
 */
using System.IO;
using System.Net.Sockets;
using Avalonia;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task RunDeliveryPreviewQa()
    {
        // Passed to the helper QA routines and written into every report, including the failure
        // report, so a failed run still shows what was gathered before the error.
        var checks = new List<string>();
        var images = new List<string>();
        try
        {
            // The inner try turns any exception into a failure report, and the outer finally
            // closes windows even when writing that report throws.
            try
            {
                // The film-show path clears this to null, while the other paths keep it at 3.
                packDemoQaSeconds = 3;
                // This harness opens no account, runs no download or mail command, and
                // does not resolve a purchase.
                settings = new UserSettings
                {
                    Offline = true,
                    AutoCheck = false,
                    LiveListening = false,
                    CheckOnStartup = false,
                    Sound = false,
                    AutomaticUpdates = false,
                    SetupComplete = true,
                    NotifierAlwaysOnTop = false
                };
                // The store shares this settings object, so the later check of store.Settings
                // reads what the Options screen saved.
                store.Settings = settings;
                engine.NetworkAccessPolicy = () => "External mail is prohibited in delivery-preview QA.";
                // A freshly built UserSettings is expected to have NotifierAutoHide off by
                // default.
                check(!settings.NotifierAutoHide, "New and migrated settings keep new-mail notifiers until dismissed");
                if (Program.Args.Contains("--qa-film-show"))
                {
                    // Keep the normal desktop demo review in one fresh process. No
                    // account, download, purchase or communication command exists here.
                    settings.Sound = true;
                    settings.Volume = 35;
                    packDemoQaSeconds = null;
                    Hide();
                    ShowPackPreview(HeroPreviews[0], true);
                    var review = packPreviewWindow!;
                    var dismissed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    review.Closed += (_, _) => dismissed.TrySetResult();
                    // Waits 350 ms before the window's visibility, title, position and size are
                    // written to hd-preview-state.json.
                    await Task.Delay(350);
                    File.WriteAllText(Path.Combine(profile, "hd-preview-state.json"), Json.Write(new
                    {
                        review.IsVisible, review.Title, review.Position.X, review.Position.Y,
                        review.Width, review.Height, ListensForDelivery = true, HasUnsavedChanges = false
                    }));
                    // Holds this path open until the review window is closed, then returns, and
                    // the finally block still runs the cleanup.
                    await dismissed.Task;
                    return;
                }
                if (Program.Args.Contains("--qa-film-only"))
                {
                    await RunPackFilmQa(checks, images);
                    File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"), Json.Write(new
                    { Passed = true, Checks = checks, Images = images, UsedNetwork = false, QueuedMail = false }));
                    return;
                }
                // Two passes over the galleries: true is the Superheroes gallery and false is the
                // After Dark gallery.
                foreach (var superheroes in new[] { true, false })
                {
                    var shop = AfterDarkSettings(superheroes);
                    await check(() => afterDarkDialog != null, $"The {(superheroes ? "Superheroes" : "After Dark")} gallery opens without an account");
                    var dialog = afterDarkDialog!;
                    await Task.Delay(120);
                    var previews = superheroes ? HeroPreviews : CosplayPreviews;
                    // The image count must equal the preview count exactly: with four previews, a
                    // fifth image or a missing one fails the check.
                    check(dialog.GetVisualDescendants().OfType<Image>().Count() == previews.Length, "Every advertised character has visible public artwork before purchase");
                    check(dialog.GetVisualDescendants().OfType<Button>().Count(b => b.Content is string s && s.StartsWith("Try ")) == previews.Length,
                        "Every character has its own desktop demo button");
                    await SaveImage(dialog, superheroes ? "superheroes-shop" : "after-dark-shop");
                    foreach (var character in previews)
                    {
                        Click(dialog, $"Try {character.Name} on desktop");
                        await check(() => packPreviewWindow?.IsVisible == true, $"{character.Name} demo runs without sign-in, payment or activation");
                        await Task.Delay(1400);
                        check(packPreviewWindow!.GetVisualDescendants().OfType<TextBlock>().Any(t =>
                            (t.Text ?? "").Contains("DEMO · sample message")), "The demo is labelled and shows sample sender details");
                        await CheckPackPerformance(character.Id, packPreviewWindow!, checks);
                        // Only the first character in each gallery gets a demo screenshot.
                        if (character == previews[0]) await SaveImage(packPreviewWindow!, $"{character.Id}-desktop-demo");
                        Click(packPreviewWindow!, "Close demo");
                        // Closing the demo is expected to clear packPreviewWindow to null and
                        // leave both pack flags false.
                        check(packPreviewWindow == null && !settings.AfterDarkEnabled && !settings.SuperheroesEnabled,
                            "Closing a demo leaves both paid packs locked");
                    }
                    dialog.Close();
                    await shop;
                }

                // Runs after both gallery passes, once CheckPackPerformance has run for every
                // character.
                SavePackPerformanceProof();
                // A synthetic locked account drives only the surface preview. No store,
                // download, IMAP, SMTP, network, purchase or platform QA command exists
                // here, so testing these controls cannot be understood as user mail use.
                accounts = [new MailAccount { Id = "sample-account", Email = "you@example.invalid", LocalOnly = true }];
                // The row's account id matches the sample account above, so the notifier can name
                // the receiving mailbox.
                var sample = new MailRow("sample", "sample-account", "INBOX", 1, "1", "Hello", "Jamie Chen <jamie@example.invalid>",
                    "you@example.invalid", DateTimeOffset.Now, false);
                notifierQaMilliseconds = 60000;
                ShowNotifier(1, false, sample);
                await Task.Delay(250);
                check(notifier?.IsVisible == true, "An ordinary notifier stays visible after a simulated minute");
                // Joins the text of every TextBlock in the notifier with newlines, so one Contains
                // call can find each sender detail wherever it appears.
                var texts = string.Join('\n', notifier!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
                check(texts.Contains("Jamie Chen") && texts.Contains("jamie@example.invalid") && texts.Contains("you@example.invalid"),
                    "The sign names the sender, sender address and receiving mailbox");
                await SaveImage(notifier!, "persistent-sender-sign");
                Click(notifier!, "Dismiss");
                check(notifier == null, "Manual dismissal closes the persistent notifier");
                foreach (var reduceMotion in new[] { true, false })
                {
                    // 24 * 60 * 60000.0 is 86,400,000 ms, one day into the clock, and the pose
                    // must still show the bubble with reduced motion both on and off.
                    var pose = NotifierPose.At(catalog.Select(settings), NotifierClock(24 * 60 * 60000.0, false, 20000, reduceMotion), 1000, 440, reduceMotion);
                    check(pose.Bubble, $"Persistent pose keeps the sign visible with reduced motion {reduceMotion}");
                }
                settings.NotifierAutoHide = true;
                settings.NotifierAutoHideSeconds = 5;
                ShowNotifier(1, false, sample);
                // With auto-hide on and a 5-second delay, the check passes only once the notifier
                // has closed by itself.
                await check(() => notifier == null, "Opt-in auto-hide completes its exit after the selected delay");
                notifierQaMilliseconds = null;
                var options = Options("Notifiers");
                await Task.Delay(150);
                var window = OwnedWindows.Last();
                // Single throws unless exactly one check box carries this label, and that sends
                // the run to the failure report.
                window.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Automatically dismiss new-mail notifiers")).IsChecked = false;
                Click(window, "Save options");
                await options;
                // The box was unchecked, so auto-hide must save as false while the 5-second delay
                // saved earlier stays.
                check(!store.Settings.NotifierAutoHide && store.Settings.NotifierAutoHideSeconds == 5,
                    "Notifier persistence and delay save through the real Options screen");
                check(store.Count == 0 && store.Outbox().Count == 0, "Preview testing reads no customer mail and queues no messages");

                await RunLocalMailboxQa(checks, images);

                File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"), Json.Write(new
                { Passed = true, Checks = checks, Images = images, UsedNetwork = false, QueuedMail = false }));
            }
            catch (Exception ex)
            {
                // The failure report adds Error and leaves out the UsedNetwork and QueuedMail
                // fields.
                File.WriteAllText(Path.Combine(profile, "delivery-preview-report.json"), Json.Write(new
                { Passed = false, Checks = checks, Images = images, Error = ex.ToString() }));
            }
        }
        finally
        {
            // Each close is null-conditional, so a window already closed or never opened is
            // skipped.
            packPreviewWindow?.Close();
            afterDarkDialog?.Close();
            notifier?.Close();
            // Awaited last, after every preview, gallery and notifier window has been asked to
            // close.
            await CloseSafely();
        }
    }
}
