/*
 * Runs a scripted UI scenario for emptying a Junk folder with live progress. It seeds settings,
 * two fixture accounts, folders and synthetic messages, then points a separate mail engine at an
 * in-process Google fixture. It then drives the context menu, confirmation review, stop, resume
 * and cancellation flows, recording each named check through the runner. The harness holds shared
 * state across steps: the kept row, the Junk folder, and the signals that hold a batch at its
 * checkpoint until released. The outcome is written as JSON to the profile and the process exits
 * with 0, or with 1 if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
	/// <summary>
	/// Both the success and failure paths end the process, so this method never returns to a caller
	/// normally.
	/// </summary>
	private async Task RunMailboxProgressQa() {
		var runner = new CheckRunner { Host = this, checks = new List<string>() };
		try {
			var harness = new EmptyFolderHarness { Checks = runner };
			// Background checking, live listening, animations and sound are turned off, so only
			// the steps below change mailbox state.
			settings = new() { Offline = false, AutoCheck = false, CheckOnStartup = false,
				LiveListening = false, AutoMarkRead = false, AutomaticUpdates = false,
				Animations = false, Sound = false, SetupComplete = true };
			store.Settings = settings;
			accounts = new() { new() { Id = "priority-a", Email = "fictional-a@fixture.invalid",
				Provider = "google", AccessToken = "fixture-a",
				TokenExpires = DateTimeOffset.UtcNow.AddHours(2), Default = true },
				new() { Id = "priority-b", Email = "fictional-b@fixture.invalid",
					Provider = "google", AccessToken = "fixture-b",
					TokenExpires = DateTimeOffset.UtcNow.AddHours(2) } };
			vault.Save(accounts);
			foreach (var account in accounts)
				store.SaveFolders(account.Id, [
					new(account.Id, "INBOX", "Inbox", "inbox", 0),
					new(account.Id, "gmail:TRASH", "Trash", "trash", 0),
					new(account.Id, "gmail:SPAM", "Junk mail", "junk", 0)]);
			// The Inbox message in account A and the Spam message in account B must both survive,
			// which proves that emptying A's Junk touches nothing else.
			harness.keep = runner.SaveSyntheticMessage(accounts[0], "INBOX", "ffff");
			var junkKey = runner.SaveSyntheticMessage(accounts[1], "gmail:SPAM", "eeee");
			// Seeds 250 Spam messages with hex ids 0001 to 00fa. After the first 100 removals, 150
			// remain, so the bar should sit near 100/250 = 40%.
			foreach (var n in Enumerable.Range(1, 250))
				runner.SaveSyntheticMessage(accounts[0], "gmail:SPAM", n.ToString("x4"));
			// The main engine is told that external network is forbidden. The test engine below
			// reaches only the fixture, through testHttp.
			engine.NetworkAccessPolicy = () => "External network forbidden for UI QA.";
			using var progressServer = new ProgressGoogleFixture();
			using var testHttp = new HttpClient(progressServer);
			using (harness.testEngine = new MailEngine(store, new GoogleSignIn("unused", () => { }, null), null, testHttp, null)) {
				emptyFolderPrepareQa = harness.testEngine.PrepareEmptyFolder;
				// Continuations run asynchronously so that awaiting code does not resume inline on
				// the worker that completes the signal.
				harness.batchReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
				// The worker holding at the checkpoint waits on this event, which is set only
				// after Stop has been clicked further down.
				using (harness.release = new ManualResetEventSlim()) {
					emptyFolderRunQa = harness.EmptyFolderAtCheckpoint;
					QaReload();
					accountPicker.SelectedItem = accounts[0];
					await runner.WaitForCondition(harness.HasSingleKeptRow, "The selected mailbox remains on its unrelated Inbox");
					harness.junk = (folders.ItemsSource as IEnumerable<MailFolder>).Single(f => f.Kind == "junk");
					// Scrolling and then forcing layout creates the Junk row's container;
					// otherwise the Single lookup below could find no ListBoxItem.
					folders.ScrollIntoView(harness.junk);
					UpdateLayout();
					var junkRow = folders.GetVisualDescendants().OfType<ListBoxItem>().Single(harness.IsJunkFolderItem);
					var junkMenu = junkRow.ContextMenu!;
					runner.RecordCheck(junkMenu.Items.OfType<MenuItem>().Any(i => i.Header?.ToString() == "Empty Junk Mail…"),
						"The whole native Junk row exposes Empty Junk Mail");
					junkMenu.Open(junkRow);
					await NativeQa.Capture(this, profile, "empty-junk-context", 1);
					junkMenu.Close();
					// The menu must hold exactly one MenuItem, because Single throws otherwise.
					// Raising ClickEvent directly triggers the command with the menu closed.
					junkMenu.Items.OfType<MenuItem>().Single().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
					await runner.WaitForCondition(runner.HasOwnedMailboxWindows, "Server metadata review opens its permanent-deletion confirmation");
					var review = mailboxWork.OwnedWindows.Last();
					var confirm = review.GetVisualDescendants().OfType<CheckBox>().Single(
						c => AutomationProperties.GetName(c) == "Confirm permanent folder empty");
					var emptyButton = review.GetVisualDescendants().OfType<Button>().Single(
						b => AutomationProperties.GetName(b) == "Empty reviewed folders");
					// The confirmation checkbox is still unchecked, so the button must be disabled
					// and the fixture must have seen zero mutations.
					runner.RecordCheck(!emptyButton.IsEnabled && progressServer.Mutations == 0,
						"No mutation occurs before explicit confirmation");
					confirm.IsChecked = true;
					Click(review, "Empty reviewed folders");
					// If the batch never reaches its checkpoint, the 10-second timeout throws and
					// the catch block writes a failed report.
					await harness.batchReady.Task.WaitAsync(TimeSpan.FromSeconds(10));
					await runner.WaitForCondition(runner.IsMailboxComplete, "The live popup paints 100 acknowledged server removals");
					var progressBar = mailboxWork.GetVisualDescendants().OfType<ProgressBar>().Single();
					// The range 35 to 45 accepts the 40% expected from 100 acknowledged removals
					// of 250.
					runner.RecordCheck(progressBar.Value > 35 && progressBar.Value < 45
						&& progressServer.Ids.Count == 150,
						"The bar reflects actual server work rather than a timer");
					// The flag is cleared and a marker is posted; the condition becomes true only
					// if the UI thread runs the marker while the worker is still held.
					harness.responsive = false;
					Dispatcher.UIThread.Post(harness.MarkResponsive);
					await runner.WaitForCondition(harness.IsUiResponsive, "The dispatcher remains responsive while server work waits");
					runner.RecordCheck(store.Row(harness.keep) is not null && store.Row(junkKey) is not null
						&& accounts[0].Id == (accountPicker.SelectedItem as MailAccount)?.Id,
						"Inbox, another mailbox and selected account remain intact");
					await NativeQa.Capture(mailboxWork, profile, "empty-junk-live-progress", 1);
					runner.RecordCheck(mailboxWork.GetVisualDescendants().OfType<Button>()
						.Where(b => b.IsEffectivelyVisible)
						.All(runner.IsButtonVisibleInMailbox),
						"Progress buttons fit without clipping");
					// Stop is clicked before the held batch is released, so that batch finishes
					// and the job is then recorded as paused.
					Click(mailboxWork, "Stop after current batch");
					harness.release.Set();
					await runner.WaitForCondition(runner.IsMailboxIdle, "Stop finishes the current acknowledged batch");
					runner.RecordCheck(progressServer.Ids.Count == 150
						&& store.FolderEmptyJobs().First().Status == "paused",
						"All 150 remaining server emails are kept");

					// The resume run uses the hook without a checkpoint, so it proceeds straight
					// to completion.
					emptyFolderRunQa = harness.RunEmptyFolder;
					// The task is awaited only after the new review has been confirmed, because it
					// waits on that review.
					var resumeTask = EmptyFolderWork([harness.junk], this);
					await runner.WaitForCondition(runner.MailboxHasOwnedWindows, "A fresh review can clear the remaining Junk");
					var resume = mailboxWork.OwnedWindows.Last();
					resume.GetVisualDescendants().OfType<CheckBox>().Single(
						c => AutomationProperties.GetName(c) == "Confirm permanent folder empty").IsChecked = true;
					Click(resume, "Empty reviewed folders");
					await resumeTask;
					// The limit of 500 exceeds the 250 seeded messages, so an empty result means
					// the cache holds no Spam rows for account A.
					runner.RecordCheck(progressServer.Ids.Count == 0
						&& store.Rows(accounts[0].Id, "gmail:SPAM", "", 0, 500).Count == 0
						&& store.Row(harness.keep) is not null && store.Row(junkKey) is not null,
						"Server and cache agree after completing the correct account only");
					runner.RecordCheck(!mailboxWork.Busy
						&& mailboxWork.GetVisualDescendants().OfType<ProgressBar>().Single().Value == 100
						&& interactiveMailActions == 0,
						"Completion follows final server verification and releases the priority lane");
					await NativeQa.Capture(mailboxWork, profile, "empty-junk-complete", 1);
					mailboxWork.Close();

					var cancelOne = runner.SaveSyntheticMessage(accounts[0], "INBOX", "ff01");
					var cancelTwo = runner.SaveSyntheticMessage(accounts[0], "INBOX", "ff02");
					// The hook completes one matching action. The second queued trash action must
					// end as cancelled, and its message row must remain.
					immediateMailActionsQa = runner.CompleteMatchingAction;
					await QueueAction("trash", null, [store.Row(cancelOne)!, store.Row(cancelTwo)!]);
					runner.RecordCheck(store.Actions.Count(a => a.Status == "complete") == 1
						&& store.Actions.Count(a => a.Status == "cancelled") == 1
						&& store.Row(cancelTwo) is not null,
						"Stopping ordinary Delete cancels the remaining queued change so background work cannot silently apply it later");
					mailboxWork.Close();

					// Reaching this point means every awaited condition was met. Checks recorded
					// as false are still listed in the report.
					File.WriteAllText(Path.Combine(profile, "mailbox-progress-ui-report.json"),
						Json.Write(new { ok = true, checks = runner.checks, junkMenu = true, confirmationShielded = false,
							cancellationConverged = false, fullSettingsSheet = false }));
					Environment.Exit(0);
				}
			}
		} catch (Exception error) {
			// The failure report keeps the checks recorded before the exception, alongside the
			// exception text.
			File.WriteAllText(Path.Combine(profile, "mailbox-progress-ui-report.json"),
				Json.Write(new { ok = false, checks = runner.checks, error = error.ToString(),
					junkMenu = true, confirmationShielded = false }));
			Environment.Exit(1);
		}
	}
}
