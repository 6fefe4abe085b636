/*
 * Creates and restores encrypted complete backups from the main window, plus a small self-test
 * helper. Both paths recheck subscription features after each await, flush pending drafts, and
 * take the shared operation lock so sync work cannot overlap the backup service. Restore runs in
 * two stages: BackupService.Inspect authenticates and summarizes the file, then the user approves
 * in a review dialog. Only after approval does BackupService.Restore replace the profile, after
 * which window state is reloaded and background services restart in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
using System.Text.Json;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task CreateBackup(Window dialog, TextBox password, TextBox confirm, TextBlock result, Panel buttons)
    {
        // Passwords are validated before the file picker opens; a null password counts as length
        // 0, so two empty boxes match but fail the 12-character rule.
        if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
        if (password.Text != confirm.Text) { result.Text = Localization.T("Backup passwords do not match."); return; }
        if ((password.Text?.Length ?? 0) < 12) { result.Text = Localization.T("Use at least 12 characters."); return; }
        var path = await Ui.File(dialog, true, Localization.T("Save encrypted complete backup"), "torterixbackup");
        if (path is null) return;
        // Features are checked again because they can change while the picker is awaited.
        if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
        try
        {
            // ToArray snapshots the flushers so the backup includes unsaved drafts; a throwing
            // flusher aborts before the lock is taken, so nothing needs releasing.
            foreach (var flush in draftFlushers.Values.ToArray()) flush();
        }
        catch (Exception x) { result.Text = x.Message; return; }
        syncCancel?.Cancel();
        // Sync is cancelled first so the uncancellable wait for the lock does not sit behind a
        // long sync.
        await operation.WaitAsync(CancellationToken.None, "BackupDialog");
        // The lock is already held here, so this early exit must release it itself.
        if (!HasSubscriptionFeatures) { operation.Release(); await OfferUpgrade("Backup and restore"); return; }
        buttons.IsEnabled = false;
        try
        {
            result.Text = Localization.T("Creating encrypted backup…"); var secret = password.Text!;
            // Runs off the UI thread; lifetime.Token lets window shutdown cancel the write.
            await Task.Run(() => BackupService.Create(store, accounts, path, secret, lifetime.Token));
            result.Text = Localization.T("Backup complete. Store the password separately; it cannot be recovered.");
        }
        catch (Exception x) { result.Text = Friendly(x); }
        finally { buttons.IsEnabled = true; operation.Release(); }
    }

    private async Task RestoreBackup(Window dialog, TextBox password, TextBlock result, Panel buttons)
    {
        if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
        var path = await Ui.File(dialog, false, Localization.T("Open complete backup"), "torterixbackup");
        if (path is null) return;
        if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
        buttons.IsEnabled = false;
        try
        {
            // A null password becomes an empty string, and Inspect decides whether it
            // authenticates.
            result.Text = Localization.T("Authenticating and checking backup…"); var secret = password.Text ?? "";
            // prepared is disposed when this method returns, which is after the review dialog
            // closes, so the Restore handler can only use it while the dialog is open.
            using var prepared = await Task.Run(() => BackupService.Inspect(path, secret, profile, lifetime.Token));
            var review = Dialog(Localization.T("Review restore"), 550, 440, true);
            var r = prepared.Review;
            var approved = new CheckBox { Content = Localization.T("Replace this native profile with the backup") };
            var ok = Ui.Button(Localization.T("Restore on this PC"), async () =>
            {
                // Clicking without ticking the confirmation does nothing.
                if (approved.IsChecked != true) return;
                if (!HasSubscriptionFeatures) { await OfferUpgrade("Backup and restore"); return; }
                try
                {
                    foreach (var flush in draftFlushers.Values.ToArray()) flush();
                }
                catch (Exception x) { await Info(Localization.T("Draft needs attention"), x.Message); return; }
                review.IsEnabled = false; // no accounts, sender cleanup, polling or sync work may run during file replacement
                quiescing = true;
                StopAfterDark();
                await StopSenderCleanup();
                await StopAttachmentIndex();
                await StopVerificationCourier();
                syncCancel?.Cancel();
                await StopListening();
                await operation.WaitAsync(CancellationToken.None, "BackupDialog");
                try
                {
                // The lock is held here, so returning still passes through the finally block that
                // releases it and restarts services.
                if (!HasSubscriptionFeatures)
                {
                    review.IsEnabled = true;
                    Dispatcher.UIThread.Post(ShowWorkspace);
                    return;
                }
                // Other owned windows are closed before the profile files change; the backup
                // dialog and review stay open until success.
                foreach (var other in OwnedWindows.ToArray()) if (!ReferenceEquals(other, review) && !ReferenceEquals(other, dialog)) other.Close();
                profileGeneration++;
                readerVersion++;
                engine.CloseConnections();
                var backup = await Task.Run(() => BackupService.Restore(prepared, profile));
                accounts = vault.Load();
                settings = store.Settings;
                NormalizeNotifierSelection();
                settings.AfterDarkEnabled = false;
                settings.SuperheroesEnabled = false;
                store.Settings = settings;
                var gratitudePath = Path.Combine(profile, "premium-customer.dpapi");
                // The premium-customer file in the profile is removed before PrepareMembership
                // runs.
                if (File.Exists(gratitudePath)) File.Delete(gratitudePath);
                PrepareMembership();
                PrepareAfterDark();
                RefreshEdition();
                RefreshMailboxPlan();
                ApplyAppearance();
                // The restored interval is clamped, e.g. 0 becomes 1 minute and 90 becomes 60.
                poll.Interval = TimeSpan.FromMinutes(Math.Clamp(settings.CheckMinutes, 1, 60));
                selectedFolder = null;
                review.Close();
                dialog.Close();
                ShowWorkspace();
                WarmAttachmentIndex();
                // backup is the location of the previous profile copy, shown so the user can find
                // it.
                await Info(Localization.T("Restore complete"), Localization.F($"{r.Messages:N0} messages restored. TORTERIX starts offline.\n\nPrevious profile kept at:\n{backup}\n\nReview your accounts before going online. Providers may ask you to sign in again."));
                }
                catch (Exception x)
                {
                    review.IsEnabled = true;
                    await Info(Localization.T("Restore failed"), Friendly(x));
                }
                finally
                {
                    // Runs on success, failure or loss of features, so quiescing is lifted and
                    // every stopped service restarts.
                    quiescing = false;
                    watchPaused = false;
                    operation.Release();
                    StartListening();
                    StartSenderCleanup();
                    StartAfterDark();
                }
            });
            // Legacy backups get an extra line noting they are converted to native data.
            var summary = Ui.Text(
                $"{r.Messages:N0} complete messages\n{r.Accounts} accounts · {r.Drafts} native drafts\nCreated {r.Created.LocalDateTime:g}\n\nAccounts are encrypted again for this Windows user.\nRestored outgoing mail is held for review.\nThe current profile is kept as a recovery copy." +
                (r.Legacy ? "\n\nThis older backup is converted to native mail, drafts, creative settings, contacts and rules." : ""),
                13, null);
            summary.TextWrapping = TextWrapping.Wrap;
            review.Content = new ScrollViewer { Content = Ui.Column(summary, approved, ok, Ui.Button(Localization.T("Cancel"), review.Close, false)) };
            await review.ShowDialog(dialog);
            result.Text = "";
        }
        catch (Exception x) { result.Text = Friendly(x); }
        finally { buttons.IsEnabled = true; }
    }

    private sealed partial class SelfTest
    {
        /// <summary>
        /// checks collects the text of each passed check in order.
        /// </summary>
        public List<string> checks = null!;
        public MainWindow owner = null!;

        internal void Check(bool ok, string text)
        {
            // A failed check throws, so later checks are skipped and only passed texts are
            // recorded.
            if (!ok) throw new Exception(text);
            checks.Add(text);
        }

        internal async Task WaitFor(Func<bool> ok, string text)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (!ok() && timer.ElapsedMilliseconds < 6000) await Task.Delay(40);
            Check(ok(), text);
        }
    }
}
