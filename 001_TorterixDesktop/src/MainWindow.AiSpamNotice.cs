/*
 * Shows the pop-up notices for new mail and AI spam detections, and runs the AI spam scan, teach
 * and restore actions. ShowAfterDark picks one of three character clients from its flags and
 * checks settings and quiet hours. It then builds a transparent, borderless window holding an
 * animated sprite and a card, pins it to the bottom-right of the working area and hands it to
 * AnimatePack. ScanAiSpamBacklog, TeachAiSpam and RestoreAiSpamSelected share the `operation`
 * semaphore. After acquiring it, each re-checks profileGeneration and quiescing, then refreshes
 * folders. ShowAiSpamNotice tracks one notice window and folds later detections into a counter in
 * its title.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Threading;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using Microsoft.Win32;
using SkiaSharp;
using System.Buffers;
using System.Diagnostics;
using System.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound, in device-independent units, for the spam notice width; ShowAiSpamNotice lowers
    /// it further on narrow screens.
    /// </summary>
    private const double SpamDialogWidth = 448;

    /// <summary>
    /// Returns true only when a notice window was actually shown. scandal is tested before heroes
    /// in every selector, so passing both true picks the Hollywood client, setting and character.
    /// </summary>
    private bool ShowAfterDark(int count, bool preview = false, bool heroes = false, IReadOnlyList<MailRow>? rows = null, bool scandal = false)
    {
        var client = scandal ? hollywood : heroes ? superheroes : afterDark;
        var enabled = scandal ? settings.HollywoodEnabled : heroes ? settings.SuperheroesEnabled : settings.AfterDarkEnabled;
        var mode = scandal ? Localization.T("Hollywood Scandals") : heroes ? Localization.T("Superheroes") : Localization.T("After Dark");
        // Any one failed condition suppresses the notice, including a null client, since a null
        // Allowed is not equal to true.
        if (codeCourierWindow is not null || !enabled || client?.Allowed != true || settings.Offline ||
            !WindowsDesktop.CanShowPrivateNotification || settings.Quiet || CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)))
            return false;
        // Falls back to the client's first character when the saved id matches none; an empty
        // character list gives null and the method returns false below.
        var character = client.Characters.FirstOrDefault(c => c.Id == (scandal ? settings.HollywoodCharacter : heroes ? settings.SuperheroesCharacter : settings.AfterDarkCharacter))
            ?? client.Characters.FirstOrDefault();
        // Artwork must exist even for the heroes variant, which loads its own performance image
        // instead of using these bytes.
        if (character is null || client.Artwork(character.Id) is not { } artwork)
            return false;

        // The stock poses are transparent billboards. Show the whole cut-out on
        // a clear Windows-owned canvas; never present it as a normal app card.
        AfterDarkSprite sprite;
        // The heroes variant reads a per-character performance image with a fixed 12 poses; the
        // others use the artwork bytes and the character's own pose count.
        try
        {
            sprite = new AfterDarkSprite(heroes
                ? File.ReadAllBytes(MediaPath($"assets/pack-previews/{character.Id}-performance.webp"))
                : artwork, heroes ? 12 : character.PoseCount, PackFilmPath(character.Id))
            { Width = heroes ? 300 : 230, Height = 420 };
        }
        catch
        {
            // Any failure to read the file or build the sprite clears the client's grant and the
            // notice reference, and no window is created.
            client.ClearGrant();
            afterDarkNotice = null;
            return false;
        }
        FitFilmActor(sprite);
        // Closes both the previous character notice and the ordinary notifier, so the new notice
        // is the only one on screen.
        afterDarkNotice?.Close();
        notifier?.Close();
        // Falls back to the primary screen, and to scale 1 and a 1000-wide area when no screen is
        // reported.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var scale = screen?.Scaling ?? 1;
        var workWidth = screen?.WorkingArea.Width ?? 1000;
        // WorkingArea is in pixels, so dividing by the scale gives units comparable with the
        // window width; for example a 1920 px area at 1.5 scale allows 1280, capping the scandal
        // width of 1290 to 1280.
        var width = Math.Min(heroes ? 640 : scandal ? 1290 : 780, workWidth / scale);
        var height = heroes ? 540 : scandal ? 1080 : 450;
        var window = new Window
        {
            Width = width, Height = height, WindowDecorations = WindowDecorations.None, CanResize = false,
            Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            ShowInTaskbar = false, ShowActivated = false, Topmost = settings.NotifierAlwaysOnTop, Title = string.Concat("TORTERIX — ", mode)
        };
        afterDarkNotice = window;
        var canvas = new Canvas { Width = width, Height = height };
        canvas.Children.Add(sprite);
        // Scandal anchors the sprite to the bottom edge: 1080 − 420 − 24 gives a top of 636.
        Canvas.SetTop(sprite, scandal ? height - sprite.Height - 24 : heroes ? 44 : 20);
        var card = new Border
        {
            Width = scandal ? 360 : 300, Padding = new Thickness(18), CornerRadius = new Avalonia.CornerRadius(14),
            Background = Avalonia.Media.Brush.Parse("#241D35"), BorderBrush = Avalonia.Media.Brush.Parse("#C292CA"), BorderThickness = new Thickness(1),
            Child = Ui.Column(
                Ui.Text(string.Concat(character.Name.ToUpperInvariant(), " · ", mode.ToUpperInvariant()), 10, Avalonia.Media.Brush.Parse("#D8B3E5")),
                Ui.Text(preview ? Localization.T("A private practice delivery.") : count == 1 ? Localization.T("A little something for you.") : Localization.F($"{count:N0} new emails for you."), 20, Brushes.White),
                new TextBlock { Text = DeliveryDetails(rows, preview), FontSize = 12, Foreground = Avalonia.Media.Brush.Parse("#D7C8E3"), TextWrapping = TextWrapping.Wrap },
                Ui.Button(Localization.T("Open mail"), () => { Reveal(); window.Close(); }, true),
                Ui.Button(Localization.T("Dismiss"), window.Close),
                Ui.Button(Localization.T("Ordinary notifiers"), () => { DisableAfterDark(); window.Close(); }))
        };
        canvas.Children.Add(card);
        // Default placement puts the card near the right edge, for example 780 − 325 = 455 for the
        // standard notice; it is moved below when a film is available.
        Canvas.SetLeft(card, scandal ? width - 380 : width - 325);
        Canvas.SetTop(card, scandal ? height - 255 : 90);
        window.Content = canvas;
        window.Show();
        // Positioning happens after Show and converts the size back to pixels; a 780-wide window
        // at 1.25 scale sits 975 px left of the working area's right edge.
        if (screen is not null) window.Position = new PixelPoint(
            screen.WorkingArea.Right - (int)(width * scale), screen.WorkingArea.Bottom - (int)(height * scale));

        var act = PackAct.For(character.Id);
        var variant = preview ? 0 : packVoiceVersions.GetValueOrDefault(character.Id) % act.Lines.Length;
        if (!preview) packVoiceVersions[character.Id] = variant + 1;
        if (sprite.Film is not null)
        {
            // With a film the sprite takes the right-hand side, so the card is moved to the left
            // edge.
            Canvas.SetLeft(card, scandal ? 40 : 18);
            Canvas.SetTop(card, scandal ? height - 250 : 65);
        }
        var line = Ui.Text(act.Lines[variant], 14, Brushes.White);
        line.TextWrapping = TextWrapping.Wrap;
        // Inserts the spoken line at index 1, directly under the name header, when the card's
        // column is a StackPanel.
        if (card.Child is StackPanel stack) stack.Children.Insert(1, line);
        // The horizontal position passed depends on the same film check as the card. The predicate
        // repeats the opening gate against live settings, apart from the code courier check, so
        // the animation can test conditions again after the notice opens.
        AnimatePack(window, canvas, sprite, card, character.Id, variant,
            scandal ? width - 390 : sprite.Film is null ? 90 : width - 335, preview,
            () => client.Allowed && (scandal ? settings.HollywoodEnabled : heroes ? settings.SuperheroesEnabled : settings.AfterDarkEnabled) &&
                !settings.Offline && !settings.Quiet && !CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)) && WindowsDesktop.CanShowPrivateNotification);
        // Disposes the sprite with its window, and clears the field only if it still refers to
        // this window, since a newer notice may already have replaced it.
        window.Closed += (_, _) =>
        {
            sprite.Dispose();
            if (ReferenceEquals(afterDarkNotice, window)) afterDarkNotice = null;
        };
        return true;
    }

    /// <summary>
    /// Returns early without taking the lock when there is no subscription, an interactive mail
    /// action is running, or the feature is off.
    /// </summary>
    private async Task ScanAiSpamBacklog()
    {
        if (!HasSubscriptionFeatures || interactiveMailActions > 0 || !store.AiSpamOptions.Enabled) return;
        // Captured before waiting on the semaphore, so a profile switch during the wait is
        // detected and the scan is abandoned.
        var generation = profileGeneration;
        var detected = new List<AiSpamRecord>();
        await operation.WaitAsync(lifetime.Token);
        try
        {
            if (interactiveMailActions > 0 || generation != profileGeneration || quiescing) return;
            // Works on a snapshot of the accounts so the background task does not enumerate the
            // live collection.
            var current = accounts.ToList();
            // Only receiving accounts are processed, each with a fresh workflow. The callback lets
            // the workflow see, through a volatile read from the worker thread, whether an
            // interactive action has started.
            detected = await Task.Run(() => Torterix.Core.AccountChecks.Receiving(current)
                .SelectMany(account => new AiSpamWorkflow(store).Process(account, current, lifetime.Token,
                    () => Volatile.Read(ref interactiveMailActions) > 0).Detected)
                .ToList());
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { DiagnosticLog.Event("ai-spam.recovery.failed", exception: exception); }
        finally { operation.Release(); }
        // Notices are shown after the semaphore is released. If the scan failed or was cancelled,
        // the list stays empty but folders are still refreshed.
        foreach (var record in detected) ShowAiSpamNotice(record);
        RefreshFolders();
    }

    private AiLearningNotice BeginAiLesson()
    {
        // Only one lesson notice exists at a time; the Closed handler clears the field only if it
        // still holds this notice.
        aiLearningNotice?.Close();
        var notice = new AiLearningNotice(this, WindowsDesktop.ReducedMotion || !settings.Animations,
            lifetime.Token);
        aiLearningNotice = notice;
        notice.Closed += (_, _) => { if (ReferenceEquals(aiLearningNotice, notice)) aiLearningNotice = null; };
        return notice;
    }

    private async Task TeachAiSpam(bool spam)
    {
        if (!HasSubscriptionFeatures) { await OfferUpgrade("AI Spam Guardian"); return; }
        var selected = SelectedRows().ToList();
        // aiLessonBusy blocks a second lesson, or a restore, from starting while one is running.
        if (selected.Count == 0 || aiLessonBusy) return;
        var generation = profileGeneration;
        aiLessonBusy = true;
        var notice = BeginAiLesson();
        var acquired = false;
        try
        {
            // Awaiting an empty render-priority dispatch lets the freshly created notice draw
            // before the method possibly blocks on the semaphore.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            await operation.WaitAsync(lifetime.Token);
            acquired = true;
            // A profile switch or shutdown during the wait closes the notice without touching the
            // store.
            if (generation != profileGeneration || quiescing) { notice.Close(); return; }
            await Task.Run(() =>
            {
                // Marking as spam needs no lookup. Rows in the AI SPAM folder are restored with a
                // lesson only if an unrestored record is found among the records returned by
                // AiSpamRecent(1000). Any other row is learned as ordinary mail.
                foreach (var row in selected)
                {
                    // Cancellation stops between rows, so rows already handled keep their changes.
                    lifetime.Token.ThrowIfCancellationRequested();
                    if (spam) store.MarkAiSpam(row.Id);
                    else if (row.Folder == "__ai_spam")
                    {
                        var restoring = store.AiSpamRecent(1000).FirstOrDefault(x => x.LocalMessageId == row.Id && !x.IsRestored);
                        if (restoring is not null) store.RestoreAiSpam(restoring.Key, true);
                    }
                    else store.LearnAiSpam(row.Id, false);
                }
            }, lifetime.Token);
            // Runs back on the calling context after the worker completes, so the folder refresh
            // and status text reflect every processed row.
            RefreshFolders();
            notice.Complete(spam, selected.Count);
            status.Text = spam ? Localization.T("Moved to AI SPAM. The local AI learned your correction. No automatic reply was sent.") : Localization.T("The local AI learned this example as ordinary mail.");
        }
        catch (OperationCanceledException) { notice.Close(); }
        catch (Exception exception) { notice.Failed(); await Info(Localization.T("AI learning"), exception.Message); }
        finally
        {
            // WaitAsync can throw on cancellation before the semaphore is held; the flag keeps a
            // release from happening without a matching wait.
            if (acquired) operation.Release();
            aiLessonBusy = false;
        }
    }

    private async Task RestoreAiSpamSelected(MailRow? selected = null)
    {
        // The explicit row wins over the table selection; nothing happens with neither or while a
        // lesson is running.
        if ((selected ?? table.SelectedItem as MailRow) is not { } row || aiLessonBusy) return;
        var record = store.AiSpamRecent(1000).FirstOrDefault(x => x.LocalMessageId == row.Id && !x.IsRestored);
        // Without a matching unrestored record the user is pointed to the Guardian dialog instead
        // of restoring anything.
        if (record is null)
        {
            await Info(Localization.T("AI Spam Guardian"), Localization.T("Open Tools → AI Spam Guardian to review detections and restore a message."));
            return;
        }
        // Without subscription features the message is restored with false for the lesson flag, on
        // the UI thread, with no lesson notice.
        if (!HasSubscriptionFeatures)
        {
            var lockedGeneration = profileGeneration;
            var locked = false;
            try
            {
                await operation.WaitAsync(lifetime.Token);
                locked = true;
                if (quiescing || profileGeneration != lockedGeneration) return;
                store.RestoreAiSpam(record.Key, false);
                RefreshFolders();
                status.Text = Localization.T("Message restored.");
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { await Info(Localization.T("Restore message"), Friendly(exception)); }
            finally { if (locked) operation.Release(); }
            return;
        }
        // The subscriber path restores with true on a worker thread and reports the sender as
        // trusted.
        aiLessonBusy = true;
        var notice = BeginAiLesson();
        var acquired = false;
        var generation = profileGeneration;
        try
        {
            await operation.WaitAsync(lifetime.Token);
            acquired = true;
            if (generation != profileGeneration || quiescing) { notice.Close(); return; }
            await Task.Run(() => store.RestoreAiSpam(record.Key, true), lifetime.Token);
            RefreshFolders();
            notice.Complete(false, 1);
            status.Text = Localization.T("Not spam. Message restored and sender trusted by your local AI.");
        }
        catch (OperationCanceledException) { notice.Close(); }
        catch (Exception exception)
        {
            notice.Failed();
            await Info(Localization.T("Restore message"), exception.Message);
        }
        finally
        {
            if (acquired) operation.Release();
            aiLessonBusy = false;
        }
    }

    public void ShowAiSpamNotice(AiSpamRecord detected, bool preview = false)
    {
        // Re-posts itself to the UI thread when called from a background thread, such as from a
        // scan worker.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        { Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowAiSpamNotice(detected, preview)); return; }
        if (!HasSubscriptionFeatures) return;
        var options = store.AiSpamOptions;
        // Previews skip the enabled, animation, quiet-hours and shutdown checks, but still require
        // subscription features.
        if (!preview && (!options.Enabled || !options.Animations ||
            CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)) || lifetime.IsCancellationRequested)) return;
        // While a real notice is open, further detections only bump the count shown in its title,
        // so a burst of three gives one window reading 3 messages.
        if (!preview && aiSpamNoticeWindow is not null)
        {
            aiSpamNoticeCount++;
            if (aiSpamNoticeTitle is not null)
                aiSpamNoticeTitle.Text = Localization.F($"AI Detected Spam · {aiSpamNoticeCount:N0} messages");
            return;
        }
        // Only a preview reaches this with a window still open; it replaces the existing notice
        // and resets the count.
        aiSpamNoticeWindow?.Close();
        aiSpamNoticeCount = 1;
        var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var scale = screen?.Scaling ?? 1;
        // Keeps the card 28 units narrower than the screen's working width: on a 400-unit-wide
        // area the width becomes 372 instead of 448.
        var width = Math.Min(SpamDialogWidth, (screen?.WorkingArea.Width ?? 1000) / scale - 28);
        var window = new Window
        {
            Title = preview ? Localization.T("AI Spam Guardian — preview") : Localization.T("AI Detected Spam — TORTERIX"),
            Width = width, Height = 336, MinWidth = 320, CanResize = false,
            ShowInTaskbar = false, ShowActivated = false, WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent], Topmost = settings.NotifierAlwaysOnTop,
            Icon = Icon
        };
        aiSpamNoticeWindow = window;
        var stage = new AiSpamRobotStage { Height = 116, ReducedMotion = reduced };
        var title = SpamText(Localization.T("AI Detected Spam"), 23);
        aiSpamNoticeTitle = title;
        var        subtitle = SpamText(preview ? Localization.T("A practice ‘shoo!’ No email was scanned, moved or sent.") : Localization.T("Shoo, spam. Not today. Unwanted mail is parked in AI SPAM on this PC."), 12, SpamMuted);
        // When the record has a reply job, the live outgoing status is preferred; if the job is
        // gone, the status stored on the record is used.
        var replyState = detected.ReplyJobId.Length > 0 ? store.GetOutgoing(detected.ReplyJobId)?.Status ?? detected.ReplyStatus : detected.ReplyStatus;
        var privacy = SpamText(preview ? Localization.T("PREVIEW ONLY") : AiSpamReplyCaption(replyState), 10, SpamTeal);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { SpamButton(Localization.T("Review AI SPAM"), () => {
                // The window closes first, then the main window is revealed and the recent section
                // is chosen before the dialog opens.
                window.Close(); Reveal(); aiSpamOpenSection = "recent"; AiSpamDialog(); }, true),
                SpamButton(Localization.T("Dismiss"), window.Close) }
        };
        var content = Ui.Column(stage, title, subtitle, privacy, buttons);
        content.Spacing = 9;
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = SpamLine, BorderThickness = new Thickness(1), CornerRadius = new Avalonia.CornerRadius(16),
            Padding = new Thickness(20, 8, 20, 18), Margin = new Thickness(6), Child = content
        };
        window.Content = card;
        var watch = Stopwatch.StartNew();
        // Redraws about every 32 ms, or every 250 ms with reduced motion; the same tick closes the
        // notice after 10 seconds for a preview or 12 otherwise.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(reduced ? 250 : 32) };
        timer.Tick += (_, _) =>
        {
            stage.Time = watch.Elapsed.TotalMilliseconds; stage.InvalidateVisual();
            if (watch.Elapsed > TimeSpan.FromSeconds(preview ? 10 : 12)) window.Close();
        };
        // App shutdown posts a close to the UI thread; the registration is disposed on close so it
        // does not outlive the window.
        var stopped = lifetime.Token.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(window.Close));
        window.Closed += (_, _) => { timer.Stop(); stopped.Dispose(); if (ReferenceEquals(aiSpamNoticeWindow, window)) { aiSpamNoticeWindow = null; aiSpamNoticeTitle = null; } };
        window.Show();
        // Places the window 12 units in from the right and 348 up from the bottom, the fixed 336
        // height plus 12, both scaled to pixels.
        if (screen is not null)
            window.Position = new PixelPoint(screen.WorkingArea.Right - (int)((width + 12) * scale),
                screen.WorkingArea.Bottom - (int)(348 * scale));
        timer.Start();
    }

    /// <summary>
    /// Sizes of 19 and up are treated as headings and drawn semi-bold.
    /// </summary>
    private static TextBlock SpamText(string text, double size = 13, IBrush? color = null) => new()
    {
        Text = text, FontSize = size, Foreground = color ?? SpamInk,
        FontWeight = size >= 19 ? FontWeight.SemiBold : FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap
    };
    private static Border SpamCard(Control content) => new()
    {
        Background = Brushes.White, BorderBrush = SpamLine, BorderThickness = new Thickness(1),
        CornerRadius = new Avalonia.CornerRadius(12), Padding = new Thickness(20), Child = content
    };
    private static Button SpamButton(string label, Action action, bool primary = false)
    {
        // Build the button in the palette's semantic colors.
        var button = Ui.Button(label, action, primary);
        button.Background = primary ? SpamTeal : Brushes.White;
        button.Foreground = primary ? Brushes.White : SpamInk;
        button.BorderBrush = primary ? SpamTeal : SpamLine;
        button.MinHeight = 35;
        button.CornerRadius = new Avalonia.CornerRadius(7);
        // Gives screen readers the label even though the button's colours are overridden.
        AutomationProperties.SetName(button, label);
        return button;
    }
    private static Border SpamTag(string label, IBrush? background = null) => new()
    {
        Background = background ?? SpamPale, Padding = new Thickness(9, 4), CornerRadius = new Avalonia.CornerRadius(5),
        HorizontalAlignment = HorizontalAlignment.Left, Child = SpamText(label, 10, SpamTeal)
    };
    private static Control SpamHeader(string title, string caption) => Ui.Column(
        SpamText(title, 20), SpamText(caption, 12, SpamMuted));
    private static Control SpamDivider() => new Border { Background = SpamLine, Height = 1, Margin = new Thickness(0, 4) };
    private static Control SpamEmpty(string title, string detail) => new Border
    {
        Padding = new Thickness(24),
        Child = Ui.Column(SpamTag(Localization.T("A LITTLE LESS NOISE")), SpamText(title, 21), SpamText(detail, 13, SpamMuted))
    };
    /// <summary>
    /// Known delivery states map to fixed captions, and both "none" and an empty string read "No
    /// automatic reply". Any other state is shown with underscores turned into spaces, for example
    /// "rate_limited" becomes "rate limited", and is still passed through localization.
    /// </summary>
    private static string AiSpamReplyCaption(string value) => Localization.T(value switch
    {
        "accepted" or "sent" => "Reply accepted by outgoing server",
        "prepared" or "queued" or "connecting" => "Reply queued",
        "submitting" => "Reply delivery in progress",
        "uncertain" => "Reply needs review · delivery uncertain",
        "held" => "Reply held for review",
        "failed" => "Reply needs attention",
        "cancelled" => "Reply cancelled",
        "disabled" or "off" => "Automatic reply is off",
        "none" or "" => "No automatic reply",
        _ => value.Replace('_', ' ')
    });
}
