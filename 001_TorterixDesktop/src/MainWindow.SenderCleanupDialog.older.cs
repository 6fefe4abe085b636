/*
 * Partial main-window code for a sender-cleanup dialog that previews, then runs, removal of one
 * sender's stored mail. It also holds a review dialog for cleanup moves that were interrupted, a
 * send-feedback trigger and a throttled repair of sent copies. The cleanup dialog keeps its state
 * in local variables captured by its handlers: preview, busy, revision and the history signature.
 * Editing any input discards the preview. The preview button builds a new preview off the UI
 * thread, and the action button hands that preview to the engine. A 600 ms timer redraws the
 * history tab only when the data behind it changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Raised with the plan right after a feedback session is created. It is not raised when the
	/// plan has neither animation nor sound, or when creating the session throws.
	/// </summary>
	internal event Action<SendFeedbackPlan>? SendFeedbackStarted;

	/// <summary>
	/// Stops the timer first so no further tick starts work, then signals cancellation and awaits
	/// the running task, so callers resume only after it ends. Each field may be null; a null task
	/// leaves nothing to await.
	/// </summary>
	async Task StopSenderCleanup()
	{
		senderCleanupTimer?.Stop();
		senderCleanupCancel?.Cancel();
		if (senderCleanupWork is not null) await senderCleanupWork;
	}

	async Task SenderCleanupDialog(MailRow? source = null, Window? owner = null)
	{
		// Keeps a single instance: a second call brings the open dialog forward instead of
		// building another.
		if (senderCleanupWindow is not null) { senderCleanupWindow.Activate(); return; }
		// Prefill order is the explicit source, then the table selection, then the card list
		// selection. It may stay null, which leaves the sender box empty.
		source ??= table.SelectedItem as MailRow ?? cardList.SelectedItem as MailRow;
		var dialog = Dialog(Localization.T("A little less clutter — sender cleanup"), 860, 780, true);
		dialog.MinWidth = 660; dialog.MinHeight = 600;
		senderCleanupWindow = dialog;
		// Captured so the history timer stops redrawing once the profile generation changes.
		int generation = profileGeneration;
		var sender = Ui.Input("sender@example.com", SenderCleanup.Address(source?.From) ?? "");
		AutomationProperties.SetName(sender, Localization.T("Cleanup sender address"));
		// Preselects the source's account when one matches, otherwise the first account, or null
		// when there are no accounts.
		var account = new ComboBox { ItemsSource = accounts.ToList(), SelectedItem = accounts.FirstOrDefault(a => a.Id == source?.AccountId) ?? accounts.FirstOrDefault(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
		AutomationProperties.SetName(account, Localization.T("Cleanup mailbox"));
		var all = new CheckBox { Content = Localization.T("All accounts"), IsChecked = false };
		AutomationProperties.SetName(all, Localization.T("Cleanup all accounts"));
		var inbox = new CheckBox { Content = Localization.T("Inbox only"), IsChecked = false };
		AutomationProperties.SetName(inbox, Localization.T("Cleanup Inbox only"));
		var starred = new CheckBox { Content = Localization.T("Keep starred emails"), IsChecked = true };
		AutomationProperties.SetName(starred, Localization.T("Cleanup keep starred"));
		var scope = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
		foreach (var item in new Control[] { all, inbox, starred }) { item.Margin = new Thickness(0, 0, 18, 0); scope.Children.Add(item); }
		var cleanupAction = new ComboBox { ItemsSource = new[] { Localization.T("Move to Trash"), Localization.T("Delete permanently") }, SelectedIndex = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
		AutomationProperties.SetName(cleanupAction, "Cleanup action");
		var emptyAfter = new CheckBox { Content = Localization.T("Review emptying Trash after cleanup"), IsChecked = false };
		AutomationProperties.SetName(emptyAfter, "Review empty Trash after cleanup");
		var safety = Ui.Text(Localization.T("Trash keeps messages on your PC and can be restored. Permanent deletion removes them from this PC and the server after confirmation."), 12, Ui.Muted);
		safety.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		var result = new StackPanel { Spacing = 10 };
		var history = new StackPanel { Spacing = 12 };
		var hint = Ui.Text(Localization.T("Preview first. Nothing changes until you confirm the cleanup."), 12, Ui.Muted); hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		// busy blocks overlapping preview and cleanup runs and also pauses history redraws.
		// revision counts scope edits, so a preview that finishes after an edit can be recognised
		// as stale. historySignature remembers the key of the last drawn history.
		CleanupPreview? preview = null; var busy = false; bool historyVisible = false; int revision = 0; string historySignature = "";
		var move = Ui.Button(Localization.T("Move emails to Trash"), () => { }, true); move.IsEnabled = false;
		AutomationProperties.SetName(move, Localization.T("Move sender emails to Trash"));
		var previewButton = Ui.Button(Localization.T("Preview cleanup"), () => { }, true);
		AutomationProperties.SetName(previewButton, Localization.T("Preview sender cleanup"));
		// Switching the action relabels the button and clears the preview, so the action stays
		// disabled until a preview is built with the chosen command.
		cleanupAction.SelectionChanged += (_, _) => { move.Content = SenderCleanup.ActionLabel(SelectedSenderCleanupCommand()); preview = null; move.IsEnabled = false; };
		// Forces a new preview, but unlike the scope inputs it leaves revision and the visible
		// result text unchanged.
		emptyAfter.IsCheckedChanged += (_, _) => { preview = null; move.IsEnabled = false; };
		// Example: a preview starts while revision is 3 and the user then types, making it 4. The
		// check after the await sees 3 != 4 and drops the result.
		sender.TextChanged += (_, _) => { revision++; preview = null; move.IsEnabled = false; result.Children.Clear(); };
		account.SelectionChanged += (_, _) => { revision++; preview = null; move.IsEnabled = false; result.Children.Clear(); };
		foreach (var box in new[] { all, inbox, starred }) box.IsCheckedChanged += (_, _) => { revision++; preview = null; move.IsEnabled = false; result.Children.Clear(); };
		var tabs = new TabControl(); var sendersPage = Ui.Column(new Control[] { Ui.Text(Localization.T("Make room for the good stuff."), 25), Ui.Text(Localization.T("Remove a sender’s downloaded emails in one go."), 13, Ui.Muted), Ui.Text(Localization.T("EXACT SENDER ADDRESS"), 10, Ui.Muted), sender, Ui.Text(Localization.T("MAILBOX"), 10, Ui.Muted), account, scope });
		var scopeHint = Ui.Text(Localization.T("Includes received mail in Inbox, Archive, Junk and custom folders. Sent mail, drafts, Outbox, Trash and AI SPAM stay protected. Gmail label copies count as one email."), 12, Ui.Muted); scopeHint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		sendersPage.Children.Add(scopeHint);
		sendersPage.Children.Add(Ui.Text(Localization.T("HOW SHOULD THESE EMAILS BE REMOVED?"), 10, Ui.Muted));
		sendersPage.Children.Add(cleanupAction); sendersPage.Children.Add(safety); sendersPage.Children.Add(emptyAfter); sendersPage.Children.Add(previewButton); sendersPage.Children.Add(result);
		tabs.ItemsSource = new[] {
			new TabItem { Header = Localization.T("Clean up a sender"), Content = new ScrollViewer { Content = sendersPage, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } },
			new TabItem { Header = Localization.T("Cleanup history"), Content = new ScrollViewer { Content = history, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } }
		};
		// Index 1 is the history tab. Opening it first has the store repair interrupted cleanups,
		// then redraws unless a preview or cleanup is running.
		tabs.SelectionChanged += (_, _) => { historyVisible = tabs.SelectedIndex == 1; if (historyVisible) store.RepairInterruptedSenderCleanups(accounts); if (historyVisible && !busy) Refresh(); };
		previewButton.Click += async (_, _) =>
		{
			if (busy || SenderCleanup.NormalizedSender(sender.Text) is null) return;
			// The revision snapshot and the action title are taken now, before the await, so they
			// describe the inputs the preview was requested with.
			busy = true; previewButton.IsEnabled = false; preview = null; move.IsEnabled = false; int selection = revision; result.Children.Clear(); var title = SenderCleanup.ActionTitle(SelectedSenderCleanupCommand()); result.Children.Add(Ui.Text(Localization.T("Building preview…"), 13)); Refresh();
			var cleanupScope = new SenderCleanupScope(all.IsChecked == true, inbox.IsChecked == true, starred.IsChecked == true);
			try
			{
				// A null account means every account. The control values are read here on the UI
				// thread because the worker started by Task.Run must not touch controls.
				var targetAccount = all.IsChecked == true ? null : account.SelectedItem as MailAccount; var senderText = sender.Text;
				var found = await Task.Run(() => store.PreviewSenderCleanup(targetAccount, senderText, cleanupScope));
				// A stale preview is dropped silently; the finally block still clears busy and
				// re-enables the button.
				if (selection != revision) return;
				preview = found; result.Children.Clear(); result.Children.Add(Ui.Text(Localization.Format("That’s {0:N0} emails from {1}.", found.Total, found.NormalizedSender), 14));
				result.Children.Add(Ui.Text(Localization.Format("MailBuddy (AI SPAM): {0:N0} • Needs review ({0:N0} + {1:N0}): {2:N0}", found.AiSpamInScope, found.Total - found.AiSpamInScope, found.Total), 13));
				// Example: with 3 other TORTERIX-marked messages and 2 held ones, the suffix reads
				// " (+5)".
				string guard = Localization.T("Guardrails: nothing changes until cleanup starts: plus other TORTERIX-assigned spam and held messages") + " (+" + (found.Other + found.Held) + ")";
				if (found.EmptyAfter == "before") guard += ", " + Localization.T("Trash will NOT be emptied BEFORE removal");
				else if (found.EmptyAfter == "now") guard += ", " + Localization.T("Trash will NOT be emptied");
				if (found.Command == CleanupCommand.DeleteOrphansPermanently) guard += ", " + Localization.T("scope: matching deleted-but-retained email");
				result.Children.Add(Ui.Text(guard + ".", 11, Ui.Muted));
				result.Children.Add(Ui.Text(Localization.T("Preview only. Nothing has changed yet."), 11, Ui.Muted));
				move.Content = title; move.IsEnabled = true;
				if (found.EmptyAfter == "local") result.Children.Add(Ui.Text("After cleanup, TORTERIX will guide a separate your-Trash-only permanent deletion review.", 12));
				hint.Text = Localization.T("Secure preview created from the current saved local state.");
				Refresh();
			}
			catch (Exception ex) { if (selection == revision) result.Children.Add(Ui.Text(ex.Message, 11, Ui.Danger)); }
			finally { busy = false; previewButton.IsEnabled = true; }
		};
		move.Click += async (_, _) =>
		{
			// Runs only from a built preview and a sender that still normalizes.
			if (busy || preview is null || SenderCleanup.NormalizedSender(sender.Text) is null) return;
			// Copies the preview into selected so an edit that nulls preview during the run cannot
			// change what runs. The scope inputs stay enabled, and any edit to them clears
			// preview, which the finally block reads when re-enabling this button.
			busy = true; var selected = preview; move.IsEnabled = false; cleanupAction.IsEnabled = false; emptyAfter.IsEnabled = false; previewButton.IsEnabled = false; result.Children.Clear(); result.Children.Add(Ui.Text(Localization.Format("⏳ {0} matching {1} in the background.", SenderCleanup.RunningText(selected.Command), Localization.Pluralize(selected.Total, "email", "emails")), 13)); Refresh();
			// Completion text appears only if the chosen action still matches the command that
			// ran. The empty-after box is unchecked only after success.
			try { var cleanup = await engine.StartSenderCleanup(store, settings, selected, Localization.T("Move MailBuddy AI SPAM and needs-review senders to Trash")); if (SelectedSenderCleanupCommand() == selected.Command) result.Children.Add(Ui.Text(SenderCleanup.CompletionText(selected.Command, cleanup), 13)); emptyAfter.IsChecked = false; await RefreshAsync(); }
			catch (SenderCleanupInterruptedPartially inconclusive)
			{
				// Shows the partial-interruption message and refreshes. If the dialog is still
				// open and the store's active job has uncertain items, the review dialog opens on
				// top of it.
				result.Children.Add(Ui.Text(SenderCleanup.UncertainMessage(selected.Command) + " " + inconclusive.Message, 11, Ui.Danger));
				await RefreshAsync();
				if (senderCleanupWindow is not null && store.ActiveSenderCleanupJob() is { Uncertain: > 0 } job) await ReviewSenderCleanup(job, senderCleanupWindow, () => Refresh());
			}
			catch (Exception ex) { result.Children.Add(Ui.Text(ex.Message, 11, Ui.Danger)); }
			finally { busy = false; previewButton.IsEnabled = true; move.IsEnabled = preview is not null; cleanupAction.IsEnabled = true; emptyAfter.IsEnabled = true; }
		};
		// The footer sits outside the tabs, so the hint, the action button and Close stay visible
		// on both tabs.
		var footer = new Control[] { hint, new WrapPanel { Children = { move, Ui.Button(Localization.T("Close"), () => dialog.Close()) } } };
		var body = Ui.Column(footer);
		// The tabs take the remaining height, and the footer in row 1 is sized to its content.
		var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
		grid.Children.Add(tabs);
		Grid.SetRow(body, 1);
		grid.Children.Add(body);
		dialog.Content = grid;
		void RefreshHistory()
		{
			// Skipped while the history tab is hidden, while work is running, or while the
			// dialog's DataContext is set.
			if (!historyVisible || busy || dialog.DataContext is not null) return;
			// The signature combines id, state, delete start and command for each of up to 120
			// jobs, plus the pending session's token, deadline and account. An unchanged signature
			// means no rebuild, so the 600 ms ticks stay cheap.
			var recent = store.SenderCleanupHistory(120); var next = ExpectedSenderCleanup(); string signature = Localization.OrderedKey(recent.Select(j => $"{j.Id}\t{j.State}\t{j.DeleteStartedUtc}\t{j.CleanupCommand}") .Append(next is null ? "no-session" : $"{next.Token}\t{next.Deadline}\t{next.AccountId}")); if (signature == historySignature) return; historySignature = signature;
			// A pending session without its own job row is shown first as a synthetic job with Id
			// -1. Its state label depends on whether it should start within the hour.
			history.Children.Clear(); var jobs = next is null ? recent : new[] { new SenderCleanupJob { Id = -1, Sender = next.NormalizedSender, State = next.SenderShouldStartWithinHour ? "CLEANUP QUEUED TO BEGIN" : "WAITING TO START", RequestedScope = next.Scope, CleanupCommand = next.Command, CreatedUtc = DateTime.UtcNow, SelectedTotal = next.Total, Candidates = next.Total, FinalizeUncertainOnConflict = true } }.Concat(recent);
			// Real jobs are reloaded by id for current detail, falling back to the history row.
			// The synthetic row is used as it is.
			if (!jobs.Any()) history.Children.Add(Ui.Text(Localization.T("No cleanup jobs yet."), 12, Ui.Muted));
			else foreach (var job in jobs) history.Children.Add(SenderCleanupJobPanel(job.Id < 0 ? job : store.SenderCleanupJob(job.Id) ?? job));
		}
		// While the history tab is not selected this returns at once, so drawing waits for the tab
		// switch or a timer tick.
		RefreshHistory();
		var refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) }; refresh.Tick += (_, _) =>
		{
			if (generation != profileGeneration || dialog.DataContext is not null) return;
			RefreshHistory();
		}; refresh.Start();
		// Clears the single-instance field only if it still points to this dialog.
		dialog.Closed += (_, _) => { refresh.Stop(); if (senderCleanupWindow == dialog) senderCleanupWindow = null; };
		// Modal to the given owner, or to the main window when none is given; the task completes
		// when the dialog closes.
		await dialog.ShowDialog(owner ?? this);
	}

	/// <summary>
	/// Lists up to 100 uncertain items of the job. Release marks them acknowledged in the store,
	/// calls the caller's refresh and closes. Keep held only closes, leaving the items tracked.
	/// </summary>
	async Task ReviewSenderCleanup(SenderCleanupJob job, Window owner, Action refresh)
	{
		var dialog = Dialog(Localization.T("Review interrupted cleanup"), 640, 560, true);
		var samples = store.SenderCleanupItems(job.Id, "uncertain", 100, false); var list = new StackPanel { Spacing = 12 };
		// Shows the account's email, or the raw account id when no loaded account matches.
		foreach (var item in samples) { var account = accounts.FirstOrDefault(a => a.Id == item.Row.AccountId)?.Email ?? item.Row.AccountId; var text = Ui.Text(item.Row.Subject + "\n" + account + " / " + item.Row.Folder, 12); text.TextWrapping = Avalonia.Media.TextWrapping.Wrap; list.Children.Add(text); }
		// Example: with 130 uncertain items and 100 samples, the line reads "Plus 30 …".
		if (job.Uncertain > samples.Count) list.Children.Add(Ui.Text(Localization.F($"Plus {job.Uncertain - samples.Count:N0} other interrupted moves in this cleanup."), 12));
		var warning = Ui.Text(Localization.T(job.Scope.Permanent ? "The server may have deleted the email before the connection dropped. Check mail and review the mailbox before taking any further action. TORTERIX never retries these uncertain deletions automatically." : "A server may have moved the email before the connection dropped. Check mail, then look in the original folder and Trash. TORTERIX will never retry these uncertain moves automatically."), 12, Ui.Muted); warning.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		var confirm = new CheckBox { Content = Localization.T("I checked these messages in their original folders and Trash.") }; AutomationProperties.SetName(confirm, Localization.T("Confirm interrupted cleanup review"));
		// Release is guarded twice: the button stays disabled until the box is checked, and the
		// handler checks the box again before acknowledging.
		var release = Ui.Button(Localization.T("Release reviewed items"), () => { if (confirm.IsChecked != true) return; store.AcknowledgeSenderCleanupUncertain(job.Id); refresh(); dialog.Close(); }, true); AutomationProperties.SetName(release, Localization.T("Release reviewed cleanup items")); release.IsEnabled = false;
		confirm.IsCheckedChanged += (_, _) => release.IsEnabled = confirm.IsChecked == true;
		var note = Ui.Text(Localization.T("Releasing stops tracking these interrupted moves. It does not move any email. A fresh cleanup preview can include messages still in their original folders."), 11, Ui.Muted); note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
		dialog.Content = Ui.Column(new Control[] { Ui.Text(Localization.T("Let’s check where they landed."), 23), warning, list, confirm, note, release, Ui.Button(Localization.T("Keep held"), () => dialog.Close()) });
		await dialog.ShowDialog(owner);
	}

	/// <summary>
	/// The plan comes from the preview settings if given, else the live settings, together with
	/// reduced motion and the local time of day. The previous session is disposed first, so at most
	/// one runs. Failures are logged, not thrown.
	/// </summary>
	void PlaySendFeedback(UserSettings? preview = null)
	{
		var probe = preview ?? settings; var plan = SendEffects.Plan(probe, WindowsDesktop.ReducedMotion, TimeOnly.FromDateTime(DateTime.Now));
		sendFeedback?.Dispose(); sendFeedback = null;
		if (!plan.Animate && !plan.Sound) return;
		try
		{
			// The offline flag always comes from the live settings, even when previewing other
			// settings.
			sendFeedback = new SendFeedbackSession(this, profile, probe, settings.Offline);
			SendFeedbackStarted?.Invoke(plan);
		}
		catch (Exception ex) { DiagnosticLog.Event("send.effect.unavailable", exception: ex); }
	}

	async Task RepairCopies()
	{
		// Throttled to one attempt per minute. The next time is set before trying the lock, so an
		// attempt skipped because the lock is busy still waits the full minute.
		if (DateTime.UtcNow < nextCopyRepair) return;
		nextCopyRepair = DateTime.UtcNow.AddMinutes(1);
		// With a zero wait, the repair is skipped whenever another operation holds the lock.
		// Release in finally is reached only after a successful wait.
		if (!await operation.WaitAsync(0, nameof(RepairCopies))) return;
		deliveryRunning = true;
		try
		{
			// Picks the first accepted delivery record whose "sent-copy:" state flag is true.
			// Local-only accounts are then excluded, and a missing account or outgoing job means
			// nothing to repair.
			var pending = store.DeliveryRecords("accepted").FirstOrDefault(j => store.GetState<bool>("sent-copy:" + j.Id));
			var account = pending is null ? null : accounts.FirstOrDefault(a => a.Id == pending.AccountId && !a.LocalOnly);
			var job = account is null ? null : store.GetOutgoing(pending!.Id);
			// Runs off the UI thread with the window lifetime token. A failure leaves the flag
			// set, so a later call can retry it.
			if (account is not null && job is not null) await Task.Run(() => engine.RepairSentCopy(account, job, lifetime.Token));
		}
		catch (Exception ex) { status.Text = Localization.Format("Your message is sent. The host Sent copy will retry: {0}", ex.Message); }
		finally { deliveryRunning = false; operation.Release(); }
	}
}
