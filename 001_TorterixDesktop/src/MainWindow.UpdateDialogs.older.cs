/*
 * Shows the two update windows and holds per-window state objects that serve the same roles.
 * ShowUpdateAnnouncementOlder opens at most one announcement, tracked in updateAnnouncement. It
 * has Later and Update now buttons, a progress bar fed by updates.Changed, and a Closing handler
 * that can hold the window open during an install. UpdateDialogOlder shows status, notes and
 * progress, and enables Check and Restart according to the stage. Both windows subscribe to
 * updates.Changed, apply status on the UI thread and unsubscribe on Closed. The two session
 * classes keep the same controls in fields, so their handlers are methods rather than closures;
 * every field starts as null! and must be set before any method runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;

namespace Torterix.Desktop;

// Another ShowUpdateAnnouncement and UpdateDialog: they call Onboarding, Message,
// RestartForReadyUpdate, QueueActivationMessage, UpdateStatus.Available and a three-argument Check,
// none of which exists. MainWindow.Updates.cs builds both on their compiled session classes
// (UpdateAnnouncementSession, UpdateWindowSession, moved from MainWindow.PackWorkspace.older.cs).
public sealed partial class MainWindow
{
    internal async Task ShowUpdateAnnouncementOlder(Torterix.Core.NativeRelease release)
    {
        // A second call only brings the open announcement forward, so only one exists while
        // updateAnnouncement is set.
        if (updateAnnouncement != null) { updateAnnouncement.Activate(); return; }
        // updateAnnouncement is assigned together with the new dialog; the Closed handler frees it
        // unless the app is quiescing.
        var dialog = updateAnnouncement = Dialog(Torterix.Core.Localization.T("A fresh TORTERIX is ready"), 610, 610, false);
        dialog.MinWidth = 480; FitCreativeWindow(dialog, 610, 610);
        // Close must remain responsive even while a full verified installer is
        // being written. These two flags distinguish Later from an accidental
        // window close; Update now manages its own deferral explicitly.
        var installing = false; var deferred = false;
        var panel = new StackPanel { Margin = new Thickness(30, 24), Spacing = 16 };
        panel.Children.Add(new Border { Width = 58, Height = 58, CornerRadius = new CornerRadius(16), Background = Ui.Pale, HorizontalAlignment = HorizontalAlignment.Left, Child = Ui.Icon("download", 28, Ui.Blue) });
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.T("A little newer. A little better."), 27));
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0} → {1}", AppVersion, release.Version), 13, Ui.Muted));
        panel.Children.Add(Ui.Text(Torterix.Core.Localization.T("WHAT’S NEW"), 10, Ui.Blue));
        var notes = Ui.Text(Torterix.Core.UpdateAnnouncements.Notes(release), 14); notes.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(new Border { Padding = new Thickness(18), Background = Ui.Pale, CornerRadius = new CornerRadius(10), Child = new ScrollViewer { MaxHeight = 240, Content = notes } });
        var detail = Ui.Text(Torterix.Core.Localization.T("Keep working while the update downloads. Update now saves your drafts and restarts TORTERIX when it is ready."), 12, Ui.Muted);
        detail.TextWrapping = TextWrapping.Wrap; panel.Children.Add(detail);
        var progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, IsVisible = false }; panel.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        // These are declared before assignment so each button's handler can reach the other; both
        // are set before any click can arrive.
        Button? now = null, later = null;
        // Later marks the close as deliberate, so the Closing handler lets it through.
        later = Ui.Button(Torterix.Core.Localization.T("Later"), () => { deferred = true; dialog.Close(); }, false);
        now = Ui.Button(Torterix.Core.Localization.T("Update now"), async () => {
            if (installing) return;
            // When Onboarding() is true, the window closes and InstallUpdate runs directly with
            // quiescing set. On failure the listening and watch state is restored, the update is
            // announced again and the error is shown.
            if (Onboarding()) { quiescing = true; installing = true; dialog.Close(); try { await InstallUpdate(); } catch (Exception e) { quiescing = false; installing = false; quiescing = false; watchPaused = false; StartListening(); MaybeAnnounceUpdate(); await Message(e.Message, Torterix.Core.Localization.T("Update")); } return; }
            // Otherwise Update now is hidden, Later is disabled and progress is shown while
            // VerifyReady and RestartForReadyUpdate run; a throw restores the buttons and puts the
            // message in detail.
            installing = true; now!.IsVisible = false; later!.IsEnabled = false; progress.IsVisible = true; detail.Text = Torterix.Core.Localization.T("Preparing a verified TORTERIX update…");
            try { await updates!.VerifyReady(lifetime.Token); await RestartForReadyUpdate(); }
            catch (Exception e) { installing = false; now.IsVisible = true; later.IsEnabled = true; detail.Text = e.Message; }
        }, true);
        actions.Children.Add(later); actions.Children.Add(now); panel.Children.Add(actions); dialog.Content = panel;
        // Subscribing and then applying the current status at once lets the window show a download
        // that is already under way.
        if (updates != null) { updates.Changed += ApplyChanged; ApplyChanged(updates.Status); }
        // async void because it serves as an event handler; the body is dispatched to the UI
        // thread before any control is touched.
        async void ApplyChanged(Torterix.Core.UpdateStatus state) {
            await Dispatcher.UIThread.InvokeAsync(async () => {
                if (state.Stage is "downloading" or "verifying" or "ready") {
                    // While downloading or verifying, detail shows the status Detail followed by
                    // the percent, for example Detail plus " 40%"; at "ready" a fixed message
                    // replaces it.
                    detail.Text = state.Stage == "ready" ? Torterix.Core.Localization.T("Downloaded. Installing after you are done…") : $"{state.Detail} {state.Percent}%";
                    progress.Value = state.Percent;
                }
                // MaybeAnnounceUpdate is queued at Background priority, after pending
                // higher-priority UI work.
                await Dispatcher.UIThread.InvokeAsync(MaybeAnnounceUpdate, DispatcherPriority.Background);
                // Reaching "ready" clears installing, so the Closing handler no longer holds the
                // window open.
                if (state.Stage == "ready") installing = false;
            });
        }
        // The close is cancelled only while installing, with Later not pressed, no quiescing and
        // the window inactive. In that case the controls return to their idle state and detail
        // goes back to its opening text instead of closing.
        dialog.Closing += (_, e) => {
            if (!installing || deferred || quiescing || dialog.IsActive) return;
            e.Cancel = true; installing = false; now.IsVisible = true; later.IsEnabled = true; progress.IsVisible = false; detail.Text = Torterix.Core.Localization.T("Keep working while the update downloads. Update now saves your drafts and restarts TORTERIX when it is ready.");
        };
        dialog.Closed += (_, _) => {
            if (updates != null) updates.Changed -= ApplyChanged;
            // Only outside quiescing is the slot freed for a later announcement and
            // QueueActivationMessage called.
            if (!quiescing) { updateAnnouncement = null; QueueActivationMessage(); }
        };
        await dialog.ShowDialog(this);
    }

    async Task UpdateDialogOlder()
    {
        // Starts the updater if there is none, since the handlers below dereference updates.
        if (updates == null) StartUpdates();
        var dialog = Dialog(Torterix.Core.Localization.T("TORTERIX updates"), 600, 570, true);
        var notes = Ui.Text("", 13, Ui.Muted); notes.TextWrapping = TextWrapping.Wrap;
        var text = Ui.Text("", 14); text.TextWrapping = TextWrapping.Wrap;
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        Button? restart = null, check = null;
        restart = Ui.Button(Torterix.Core.Localization.T("Restart & update"), async () => { if (Onboarding()) { quiescing = true; dialog.Close(); try { await InstallUpdate(); } catch (Exception e) { quiescing = false; watchPaused = false; StartListening(); MaybeAnnounceUpdate(); await Message(e.Message, Torterix.Core.Localization.T("Update")); } return; } restart!.IsEnabled = false; text.Text = Torterix.Core.Localization.T("Preparing a verified TORTERIX update installation…"); try { await RestartForReadyUpdate(); } catch (Exception e) { restart.IsEnabled = true; text.Text = e.Message; } }, true);
        // Check does nothing during onboarding. Both buttons are disabled while it runs, and
        // afterwards Apply sets them from the new status, whether the check succeeded or threw.
        check = Ui.Button(Torterix.Core.Localization.T("Check for updates"), async () => { if (Onboarding()) return; check!.IsEnabled = restart!.IsEnabled = false; text.Text = Torterix.Core.Localization.T("Checking the TORTERIX update channel…"); try { await updates!.Check(false, lifetime.Token, true); text.Text = updates.Status.Available == null ? Torterix.Core.Localization.T("You are up to date.") : updates.Status.Detail; Apply(updates.Status); } catch (Exception e) { text.Text = e.Message; Apply(updates!.Status); } }, false);
        // Status events are posted to the UI thread before Apply writes to controls.
        void Changed(Torterix.Core.UpdateStatus s) => Dispatcher.UIThread.Post(() => Apply(s));
        updates!.Changed += Changed;
        // Fills the controls from the current status before the window is shown.
        Apply(updates.Status);
        void Apply(Torterix.Core.UpdateStatus s) {
            text.Text = Torterix.Core.UpdateAnnouncements.Detail(s, Version.Parse(AppVersion));
            notes.Text = s.Available == null ? "" : Torterix.Core.UpdateAnnouncements.Notes(s.Available);
            progress.Value = s.Percent;
            // Restart is usable only outside onboarding, with a release available and the stage at
            // "ready" or "error".
            restart!.IsEnabled = !Onboarding() && s.Available != null && s.Stage is "ready" or "error";
            // Check is disabled while checking, downloading or verifying, or once an update is
            // ready.
            check!.IsEnabled = !Onboarding() && s.Stage is not ("checking" or "downloading" or "verifying" or "ready");
        }
        // Unsubscribing on close stops later status events from reaching this window.
        dialog.Closed += (_, _) => updates!.Changed -= Changed;
        dialog.Content = Ui.Column(Ui.Text(Torterix.Core.Localization.Format("TORTERIX {0}", AppVersion), 25), Ui.Text(Torterix.Core.Localization.T("Updates download quietly. Your mail stays on this PC."), 13, Ui.Muted), text, new ScrollViewer { Content = notes, MaxHeight = 180 }, progress, check, restart, Ui.Button(Torterix.Core.Localization.T("Close"), dialog.Close, false));
        await dialog.ShowDialog(this);
    }

    // The session classes of these dialogs as MainWindow.PackWorkspace.older.cs holds them; the built copies are
    // UpdatePromptDialog and UpdateStatusDialog in MainWindow.DialogContexts.cs.
    private sealed class UpdateAnnouncementSession
    {
        /// <summary>
        /// Set once Defer has stored the postponement, so a window postpones its release at most
        /// once.
        /// </summary>
        public bool deferred;
        public MainWindow owner = null!;
        public NativeRelease release = null!;
        public Window dialog = null!;
        public bool installing;
        public Button now = null!;
        public Button later = null!;
        public TextBlock detail = null!;
        public ProgressBar progress = null!;

        internal void Defer()
        {
            if (deferred) return;
            deferred = true;
            // Records Later for this release version at the current UTC time in settings, then
            // saves them through store.Settings.
            UpdateAnnouncements.Later(owner.settings, release.Version, DateTimeOffset.UtcNow);
            owner.store.Settings = owner.settings;
        }

        /// <summary>
        /// Closing then sees deferred already set, so Defer does not run twice.
        /// </summary>
        internal void Later()
        {
            Defer();
            dialog.Close();
        }

        /// <summary>
        /// Ignored while an install is running or when there is no updater; both buttons stay
        /// disabled for the whole attempt.
        /// </summary>
        internal async void InstallNow()
        {
            if (installing || owner.updates == null) return;
            installing = true;
            now.IsEnabled = later.IsEnabled = false;
            try
            {
                // A download is needed unless a ready file exists and the available release is
                // this same version; for example, a ready file for another version still triggers
                // Download.
                if (owner.updates.ReadyFile == null || owner.updates.Available?.Version != release.Version)
                    await owner.updates.Download(owner.lifetime.Token);
                detail.Text = Localization.T("Saving your drafts and preparing the update…");
                await owner.InstallUpdate();
            }
            catch (Exception e)
            {
                // Any failure, a cancelled lifetime token included, is shown in detail and both
                // buttons are enabled for another try.
                detail.Text = Localization.Format("Update not installed: {0}", e.Message);
                installing = false;
                now.IsEnabled = later.IsEnabled = true;
            }
        }

        internal void StatusChanged(UpdateStatus state)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Events that arrive after this dialog stopped being the current announcement are
                // dropped.
                if (owner.updateAnnouncement != dialog) return;
                progress.IsVisible = state.Stage is "downloading" or "verifying";
                progress.Value = state.Percent;
                // detail is overwritten during download or verification, or at any stage while an
                // install started here runs; only the downloading stage gets a percent suffix.
                if (installing || state.Stage is "downloading" or "verifying")
                    detail.Text = state.Detail + (state.Stage == "downloading" ? " " + state.Percent + "%" : "");
            });
        }

        internal void Closing(object? sender, WindowClosingEventArgs e)
        {
            // While installing, a close is cancelled unless the app is quiescing for the install;
            // a close without an install counts as Later.
            if (installing && !owner.quiescing)
            {
                e.Cancel = true;
                return;
            }
            if (!installing) Defer();
        }

        internal void Closed(object? sender, EventArgs e)
        {
            if (owner.updates != null) owner.updates.Changed -= StatusChanged;
            owner.updateAnnouncement = null;
            // Removing the version from announcedUpdates lets the same release be announced again.
            owner.announcedUpdates.Remove(release.Version);
        }
    }

    private sealed class UpdateWindowSession
    {
        public Button restart = null!;
        public Button check = null!;
        public TextBlock text = null!;
        public MainWindow owner = null!;
        public TextBlock notes = null!;
        public ProgressBar progress = null!;
        public Window dialog = null!;

        /// <summary>
        /// Both buttons are disabled during InstallUpdate; on failure they come back and the error
        /// is shown through Info.
        /// </summary>
        internal async void Restart()
        {
            try
            {
                restart.IsEnabled = false;
                check.IsEnabled = false;
                text.Text = Localization.T("Hold on, we’re updating your app. Saving drafts and finishing outgoing mail…");
                await owner.InstallUpdate();
            }
            catch (Exception ex)
            {
                restart.IsEnabled = true;
                check.IsEnabled = true;
                await owner.Info(Localization.T("Update not installed"), ex.Message);
            }
        }

        internal async void CheckNow()
        {
            await owner.updates.Check(true, owner.lifetime.Token);
        }

        /// <summary>
        /// Notes come from updates.Available rather than from the status and are headed by WHAT'S
        /// NEW. Restart is visible only at "ready", and check is disabled while checking,
        /// downloading or verifying.
        /// </summary>
        internal void Show(UpdateStatus state)
        {
            text.Text = state.Detail;
            notes.Text = owner.updates?.Available is { } available ? Localization.T("WHAT’S NEW") + "\n\n" + UpdateAnnouncements.Notes(available) : "";
            progress.Value = state.Percent;
            progress.IsVisible = state.Stage is "downloading" or "verifying";
            restart.IsVisible = state.Stage == "ready";
            check.IsEnabled = !(state.Stage is "checking" or "downloading" or "verifying");
        }

        internal void StatusChanged(UpdateStatus state)
        {
            // Posted to the UI thread because Show writes to controls.
            Dispatcher.UIThread.Post(() => Show(state));
        }

        internal void Closed(object? sender, EventArgs e)
        {
            owner.updates.Changed -= StatusChanged;
        }

        internal void Close()
        {
            dialog.Close();
        }
    }
}
