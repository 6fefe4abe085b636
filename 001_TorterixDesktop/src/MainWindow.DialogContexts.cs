/*
 * Small nested helper objects that hold the state captured by MainWindow's dialogs, event handlers
 * and mailbox cleanup, so each callback can reach its data through fields. Folder cleanup passes
 * through a chain of them: FolderFilterContext holds the host, the work window and the stop
 * checks, CleanupRun adds the running totals and a cancellation source, and the plan and run
 * helpers reach both through their ProgressState and PlanContext links. The two update dialogs
 * turn update status events into UI changes on the UI thread, and they detach from the Changed
 * event when closed. The spam notice and verification code windows are animated by a
 * DispatcherTimer, and on close they release their timer and registration and clear the host's
 * reference only if it still points at them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
	private sealed partial class SaveContext
	{
		internal async Task<StationeryTemplate> RequireEmbeddedImages() {
			// The `with` expression makes a copy of the captured template that holds the embedded
			// HTML, and that copy is validated. Cancelling the editor's lifetime token stops the
			// embedding.
			var current = captured with { Html = await StationeryImport.Embed(captured.Html, Editor.Owner.profile, null, Editor.lifetime.Token) };
			return StationeryTemplates.Validate(current);
		}
	}

	private sealed class SelectionContext
	{
		public StationeryTemplate item;
		public DesignEditor Prompt;

		internal async void HandleTemplatePick() {
			// Picks that arrive after the editor closed, or while it is busy, are ignored. If the
			// user declines to discard their changes, the template is not loaded and the list is
			// refreshed instead.
			if (Prompt.closed || Prompt.busy) return;
			if (await Prompt.ConfirmDiscard()) Prompt.LoadTemplate(item, null);
			else Prompt.RefreshTemplateList();
		}
	}

	private sealed class DeleteTarget
	{
		public string TemplateId;

		/// <summary>
		/// Returns true for every template whose Id differs from TemplateId, and false only for the
		/// template with that Id.
		/// </summary>
		internal bool MatchesId(StationeryTemplate s) => s.Id != TemplateId;
	}

	private sealed class FolderFilterContext
	{
		public MainWindow Host;
		public MailboxWorkWindow work;
		public Func<bool> QaStopRequestedCheck;
		public Func<bool> StopRequestedCheck;

		/// <summary>
		/// Leaves out the folder at the local trash path and every folder of a LocalOnly account.
		/// Single throws if no account, or more than one account, has the folder's AccountId.
		/// </summary>
		internal bool IsSyncableFolder(MailFolder f) =>
			f.Path != "TORTERIX Local Trash" && !Host.accounts.Single(a => a.Id == f.AccountId).LocalOnly;
	}

	/// <summary>
	/// Holds the cleanup totals from folders already finished, so that progress for the current
	/// folder can be offset by them.
	/// </summary>
	private sealed class CleanupRun
	{
		public CancellationTokenSource reading;
		public int done;
		public int total;
		public int server;
		public int local;
		public int skipped;
		public FolderFilterContext FilterContext;
		public Action<MailboxWorkProgress> ProgressSink;

		internal void CancelReading() => reading.Cancel();

		internal void ForwardProgress(MailboxWorkProgress p) =>
			FilterContext.work.Report(p with { Completed = done + p.Completed, Total = total, ServerConfirmed = server + p.ServerConfirmed, LocalRemoved = local + p.LocalRemoved, Skipped = skipped + p.Skipped });
	}

	private sealed class FolderAccountMatch
	{
		public MailFolder folder;
		public CleanupRun ProgressState;

		internal bool MatchesFolderAccount(MailAccount a) => a.Id == folder.AccountId;
	}

	private sealed class FolderAccountScope
	{
		public MailAccount account;
		public FolderAccountMatch FolderContext;

		internal Task<FolderEmptyPlan> PlanEmptyFolder() {
			var run = FolderContext.ProgressState;
			var host = run.FilterContext.Host;
			// In QA mode a test hook, when one is set, takes the place of the engine. Both receive
			// the reading token, so CancelReading stops planning.
			return Program.IsQa && host.emptyFolderPrepareQa != null
				? host.emptyFolderPrepareQa(account, FolderContext.folder, run.FilterContext.work, run.reading.Token)
				: host.engine.PrepareEmptyFolder(account, FolderContext.folder, run.FilterContext.work, run.reading.Token);
		}
	}

	private sealed class EmptyPlanAccountMatch
	{
		public FolderEmptyPlan plan;
		public CleanupRun ProgressState;

		internal bool MatchesPlanAccount(MailAccount a) => a.Id == plan.AccountId;
	}

	private sealed class EmptyFolderRunner
	{
		public MailAccount account;
		public InlineMailboxProgress aggregate;
		public EmptyPlanAccountMatch PlanContext;

		internal Task<FolderEmptyJob> RunEmptyFolder() {
			var filter = PlanContext.ProgressState.FilterContext;
			var host = filter.Host;
			// The ??= creates each stop-check delegate on first use and keeps it on the shared
			// FolderFilterContext, so later runs reuse it. Both delegates read the work window's
			// StopRequested flag.
			if (!Program.IsQa || host.emptyFolderRunQa == null)
				return host.engine.EmptyFolder(account, PlanContext.plan, aggregate, host.lifetime.Token, filter.StopRequestedCheck ??= () => filter.work.StopRequested);
			return host.emptyFolderRunQa(account, PlanContext.plan, aggregate, host.lifetime.Token, filter.QaStopRequestedCheck ??= () => filter.work.StopRequested);
		}
	}

	private sealed class QaChecker
	{
		public List<string> checks;
		public MainWindow Host;
		public List<string> images;

		/// <summary>
		/// A failed check throws with the given text. A passed check is recorded in checks.
		/// </summary>
		internal void Check(bool ok, string text) {
			if (!ok) throw new InvalidOperationException(text);
			checks.Add(text);
		}

		/// <summary>
		/// Polls every 30 ms for up to 8000 ms, then checks once more, so a condition that is still
		/// false fails with the text.
		/// </summary>
		internal async Task WaitFor(Func<bool> ready, string text) {
			var clock = Stopwatch.StartNew();
			while (!ready() && clock.ElapsedMilliseconds < 8000) await Task.Delay(30);
			Check(ready(), text);
		}

		internal async Task CaptureScreenshot(Window window, string name) {
			// Waits 120 ms before capturing, then records the file name with a .png extension.
			await Task.Delay(120);
			await NativeQa.Capture(window, Host.profile, name, 1d);
			images.Add(name + ".png");
		}

		internal string GetInstallationProblem() => Host.InstallationProblem;

		internal bool MembershipDialogOpen() => Host.membershipDialog != null;

		internal bool MembershipDialogShown() => Host.membershipDialog != null;

		internal bool MembershipDialogPresent() => Host.membershipDialog != null;
	}

	// The QA control endpoint takes an empty JSON object as its request body.
	private sealed record StatsRequest;

	private sealed class ControlClient
	{
		public Dictionary<string, string> Settings;
		public HttpClient helper;

		/// <summary>
		/// Parses the clock file's text as a long with invariant culture, so the machine's locale
		/// does not change how it is read.
		/// </summary>
		internal long ReadClockFile() => long.Parse(File.ReadAllText(Settings["clockFile"]), CultureInfo.InvariantCulture);

		internal async Task<Dictionary<string, long>> PostControlAction(string action) {
			// Posts an empty JSON object to the endpoint URL followed by "/" and the action. A
			// non-success status throws, and a success body is read as a map from name to number.
			using var response = await helper.PostAsJsonAsync(Settings["controlEndpoint"] + "/" + action, new StatsRequest());
			response.EnsureSuccessStatusCode();
			return Torterix.Core.Json.Read<Dictionary<string, long>>(await response.Content.ReadAsStringAsync());
		}
	}

	private sealed class UpdatePromptDialog
	{
		public bool deferred;
		public MainWindow Host;
		public NativeRelease release;
		public Window dialog;
		public bool installing;
		public Button now;
		public Button later;
		public TextBlock detail;
		public ProgressBar progress;

		internal void DeferUpdate() {
			// The flag makes deferral happen once, even though both the Later button and closing
			// the dialog lead here.
			if (deferred) return;
			deferred = true;
			UpdateAnnouncements.Later(Host.settings, release.Version, DateTimeOffset.UtcNow);
			// Assigns the settings changed by Later back to the store.
			Host.store.Settings = Host.settings;
		}

		internal void DeferAndClose() {
			DeferUpdate();
			dialog.Close();
		}

		internal async void StartInstall() {
			// Guards against a second start while an install is running, and against the case
			// where no updater exists.
			if (installing || Host.updates == null) return;
			installing = true;
			now.IsEnabled = later.IsEnabled = false;
			try {
				// Downloads again when no file is ready or when the available version is not the
				// one this dialog announced.
				if (Host.updates.ReadyFile == null || Host.updates.Available?.Version != release.Version)
					await Host.updates.Download(Host.lifetime.Token);
				detail.Text = Localization.T("Saving your drafts and preparing the update…");
				await Host.InstallUpdate();
			} catch (Exception e) {
				detail.Text = Localization.Format("Update not installed: {0}", e.Message);
				installing = false;
				now.IsEnabled = later.IsEnabled = true;
			}
		}

		internal void OnUpdateStatusChanged(UpdateStatus state) {
			Dispatcher.UIThread.Post(() => {
				// Status events may arrive from another thread, so they are posted to the UI
				// thread. They are dropped once this dialog is no longer the host's current
				// announcement.
				if (Host.updateAnnouncement != dialog) return;
				progress.IsVisible = state.Stage is "downloading" or "verifying";
				progress.Value = state.Percent;
				if (installing || state.Stage is "downloading" or "verifying")
					detail.Text = state.Detail + (state.Stage == "downloading" ? " " + state.Percent + "%" : "");
			});
		}

		internal void OnDialogClosing(object sender, WindowClosingEventArgs e) {
			// Closing during an install is cancelled unless the host is quiescing. Closing without
			// an install counts as choosing Later.
			if (installing && !Host.quiescing) {
				e.Cancel = true;
				return;
			}
			if (!installing) DeferUpdate();
		}

		internal void OnDialogClosed(object sender, EventArgs e) {
			if (Host.updates != null) Host.updates.Changed -= OnUpdateStatusChanged;
			Host.updateAnnouncement = null;
			// Removing the version from the announced set lets that version be announced again.
			Host.announcedUpdates.Remove(release.Version);
		}
	}

	private sealed class UpdateStatusDialog
	{
		public Button restart;
		public Button check;
		public TextBlock text;
		public MainWindow Host;
		public TextBlock notes;
		public ProgressBar progress;
		public Window dialog;

		internal async void StartRestartInstall() {
			try {
				restart.IsEnabled = false;
				check.IsEnabled = false;
				text.Text = Localization.T("Hold on, we’re updating your app. Saving drafts and finishing outgoing mail…");
				await Host.InstallUpdate();
			} catch (Exception e) {
				restart.IsEnabled = true;
				check.IsEnabled = true;
				await Host.Info(Localization.T("Update not installed"), e.Message);
			}
		}

		internal async void CheckForUpdates() {
			await Host.updates.Check(true, Host.lifetime.Token);
		}

		internal void ApplyStatus(UpdateStatus state) {
			text.Text = state.Detail;
			var available = Host.updates?.Available;
			notes.Text = available != null ? Localization.T("WHAT’S NEW") + "\n\n" + UpdateAnnouncements.Notes(available) : "";
			progress.Value = state.Percent;
			progress.IsVisible = state.Stage is "downloading" or "verifying";
			// Restart appears only in the ready stage, and Check stays disabled while checking,
			// downloading or verifying.
			restart.IsVisible = state.Stage == "ready";
			check.IsEnabled = !(state.Stage is "checking" or "downloading" or "verifying");
		}

		internal void OnStatusChanged(UpdateStatus state) {
			// The forwarder captures this event's state, so the UI-thread callback applies exactly
			// that state.
			var forwarder = new UpdateStatusForwarder { Owner = this, state = state };
			Dispatcher.UIThread.Post(forwarder.Apply);
		}

		internal void OnDialogClosed(object sender, EventArgs e) {
			Host.updates.Changed -= OnStatusChanged;
		}

		internal void CloseDialog() => dialog.Close();
	}

	private sealed class UpdateStatusForwarder
	{
		public UpdateStatus state;
		public UpdateStatusDialog Owner;

		internal void Apply() => Owner.ApplyStatus(state);
	}

	private sealed class AiSpamNoticeController
	{
		public MainWindow Host;
		public AiSpamRecord detected;
		public bool preview;
		public Window window;
		public AiSpamRobotStage stage;
		public Stopwatch watch;
		public DispatcherTimer timer;
		public CancellationTokenRegistration stopped;

		internal void ShowNotice() => Host.ShowAiSpamNotice(detected, preview);

		internal void RevealAndOpenRecent() {
			window.Close();
			Host.Reveal();
			Host.aiSpamOpenSection = "recent";
			Host.AiSpamDialog();
		}

		internal void CloseNotice() => window.Close();

		internal void OnTick(object sender, EventArgs e) {
			stage.Time = watch.Elapsed.TotalMilliseconds;
			stage.InvalidateVisual();
			// The notice closes itself after 10 seconds in preview and after 12 seconds otherwise.
			if (watch.Elapsed > TimeSpan.FromSeconds(preview ? 10 : 12)) window.Close();
		}

		internal void CloseNoticeLater() => Dispatcher.UIThread.Post(window.Close);

		internal void OnClosed(object sender, EventArgs e) {
			timer.Stop();
			stopped.Dispose();
			// The host's fields are cleared only if they still point at this window, so a newer
			// notice keeps its own reference.
			if (Host.aiSpamNoticeWindow == window) {
				Host.aiSpamNoticeWindow = null;
				Host.aiSpamNoticeTitle = null;
			}
		}
	}

	private sealed partial class CopyCodeScope
	{
		public IBrush InkBrush;
		public IBrush teal;
		public IBrush line;
		public bool preview;
		public MainWindow Host;
		public VerificationCodeNotice code;
		public Window window;
		public Button copy;
		public VerificationCourierArtwork stage;
		public Border sign;
		public double signWidth;
		public Stopwatch clock;
		public DispatcherTimer timer;
		public CancellationTokenRegistration cancelled;
		public TextBlock digits;
		public TextBlock sender;
		public TextBlock mailbox;

		internal TextBlock CreateText(string value, double size, IBrush brush = null) =>
			new TextBlock { Text = value, FontSize = size, Foreground = brush ?? InkBrush, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };

		internal Button CreateButton(string text, Action action, bool primary = false) {
			var button = Ui.Button(text, action, false);
			button.Background = primary ? teal : Brushes.Transparent;
			button.Foreground = primary ? Brushes.White : teal;
			button.BorderBrush = primary ? teal : line;
			button.CornerRadius = new CornerRadius(8);
			AutomationProperties.SetName(button, text);
			return button;
		}

		/// <summary>
		/// The frame's second item places the sign, its first item is passed with the sign's
		/// rectangle to the notifier hit test outside QA, and its third item closes the window.
		/// </summary>
		internal void PositionSign(double elapsed) {
			var frame = stage.At(elapsed, Host.HasSubscriptionFeatures);
			Canvas.SetLeft(sign, frame.Item2.X);
			Canvas.SetTop(sign, frame.Item2.Y);
			if (!Program.IsQa)
				WindowsDesktop.SetNotifierHitTest(window, frame.Item1, new Rect(frame.Item2.X, frame.Item2.Y, signWidth, sign.Bounds.Height));
			if (frame.Item3) window.Close();
		}

		internal void OnFrame(object sender, EventArgs e) {
			// Outside preview the window closes once code notices are no longer allowed or the
			// code has expired. In QA a fixed host time takes the place of the clock.
			if (!preview && (!Host.CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)) {
				window.Close();
				return;
			}
			PositionSign(Program.IsQa && Host.codeCourierQaTime is double qaTime ? qaTime : clock.Elapsed.TotalMilliseconds);
		}

		internal void CloseLater() => Dispatcher.UIThread.Post(window.Close);

		internal void OnClosed(object sender, EventArgs e) {
			timer.Stop();
			cancelled.Dispose();
			stage.Dispose();
			// Clears the code, sender and mailbox text and disables copy once the window has
			// closed.
			digits.Text = "";
			this.sender.Text = "";
			mailbox.Text = "";
			copy.IsEnabled = false;
			// Only the current courier window clears the host's state and posts the next pending
			// code, so closing an older window does not skip a code.
			if (Host.codeCourierWindow == window) {
				Host.codeCourierWindow = null;
				Host.visibleCode = null;
				Dispatcher.UIThread.Post(Host.ShowNextVerificationCode);
			}
		}
	}
}
