/*
 * Runs the AI spam settings dialog: it validates and saves options, manages the trusted-sender,
 * recent-detection and learning views, and keeps the owning window's references to the dialog in
 * step with its lifetime. Every store change goes through AiSpamOperation, which holds the owner's
 * shared operation lock and rejects the change if the dialog closed or the mail profile changed
 * while it waited. After a successful change the handlers rebuild the affected lists, and
 * sometimes the owner's folders, so the views match the store. DialogClosed sets the dialogGone
 * flag that AiSpamOperation checks. Failures are caught and shown as text in the dialog.
 */
using Torterix.Core;
using Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class AiSpamSettingsScope
    {
        /// <summary>
        /// Runs as async void, so the catch keeps a failed untrust in trustedDetail instead of
        /// letting it escape the handler. On success RefreshAll rebuilds all three views, not just
        /// the trusted list.
        /// </summary>
        internal async void UntrustSelected()
        {
            if (trustedList.SelectedItem is not ListBoxItem { Tag: string sender }) return;
            try { await AiSpamOperation(() => owner.store.UntrustAiSpam(sender)); trustedDetail.Text = Localization.Format("{0} will be checked normally on future arrivals. Existing messages are unchanged.", sender); RefreshAll(); } catch (Exception x) { trustedDetail.Text = x.Message; }
        }

        /// <summary>
        /// The empty-list placeholder has no Tag, so selecting it, or clearing the selection,
        /// disables the untrust button.
        /// </summary>
        internal void TrustedSelectionChanged(object? source, SelectionChangedEventArgs e) => untrust.IsEnabled = trustedList.SelectedItem is ListBoxItem { Tag: string };

        internal void UpdateTrusted()
        {
            // Clearing the items also drops the selection, so untrust is disabled here until a
            // real sender is selected again.
            trustedList.Items.Clear(); untrust.IsEnabled = false;
            foreach (var sender in owner.store.AiSpamTrustedSenders()) trustedList.Items.Add(new ListBoxItem { Content = SpamText(sender, 13), Tag = sender, Padding = new(12, 10) });
            // The placeholder is disabled and has no Tag, so TrustedSelectionChanged and
            // UntrustSelected both ignore it.
            if (trustedList.Items.Count == 0) trustedList.Items.Add(new ListBoxItem { IsEnabled = false, Content = SpamEmpty(Localization.T("Room for your real people."), Localization.T("Restoring a mistake or choosing Unban & trust adds the exact address here. Your existing contacts are always protected too.")) });
        }

        internal void RefreshAll() { UpdateHistory(); UpdateRecent(); UpdateTrusted(); }

        internal void TabsSelectionChanged(object? source, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so controls inside the tabs can raise it here
            // too; only the tab control's own changes pass. Index 1 reloads history and index 2
            // reloads recent and trusted; index 0 reloads nothing.
            if (!ReferenceEquals(e.Source, tabs)) return; if (tabs.SelectedIndex == 1) UpdateHistory(); else if (tabs.SelectedIndex == 2) { UpdateRecent(); UpdateTrusted(); }
        }

        internal void CloseDialog() => dialog.Close();

        internal async void SaveSettings()
        {
            // Each validation failure switches to the first tab and returns before anything is
            // saved, so the user sees the field that caused it.
            if (replies.IsChecked == true && string.IsNullOrWhiteSpace(reply.Text))
            {
                result.Foreground = SpamCoral; result.Text = Localization.T("Write your automatic reply before enabling it."); tabs.SelectedIndex = 0; reply.Focus(); return;
            }
            // An empty list means all receiving accounts. Otherwise the list holds the ids of the
            // checked mailboxes, and an empty list there is rejected on the next line.
            var ids = allAccounts.IsChecked == true ? new List<string>() : mailboxChoices.Where(kv => kv.Key.IsChecked == true).Select(kv => kv.Value).ToList();
            if (allAccounts.IsChecked != true && ids.Count == 0) { result.Foreground = SpamCoral; result.Text = Localization.T("Choose at least one account, or select all receiving accounts."); tabs.SelectedIndex = 0; return; }
            // Splits on line breaks, commas and semicolons, trims, lowercases and removes
            // duplicates. For example "MX.Example.com; mx.example.com\nrelay.example.org" gives
            // mx.example.com and relay.example.org.
            var servers = (auth.Text ?? "").Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToList();
            // CheckHostName accepts names and IP addresses. The '/' and ':' tests also reject
            // URLs, ports and IPv6 literals.
            if (servers.Count > 30 || servers.Any(id => Uri.CheckHostName(id) == UriHostNameType.Unknown || id.Contains('/') || id.Contains(':'))) { result.Foreground = SpamCoral; result.Text = Localization.T("Use up to 30 receiver server IDs, such as mx.example.com, without URLs or paths."); tabs.SelectedIndex = 0; return; }
            save.IsEnabled = false; result.Foreground = SpamMuted; result.Text = Localization.T("Waiting for the current mail operation, then saving your preferences…");
            try
            {
                // Built from original with a with-expression, so any option fields this dialog
                // does not edit keep their stored values.
                var options = original with
                {
                    Enabled = enabled.IsChecked == true,
                    ReplyEnabled = replies.IsChecked == true,
                    ReplyText = reply.Text ?? "",
                    MinimumScore = AiSpamStrength.Threshold(strength.Value),
                    Animations = animation.IsChecked == true,
                    AccountIds = ids,
                    TrustedAuthServers = servers
                };
                // original is updated only after the store accepts the options, so a failed save
                // leaves later saves based on the last persisted options.
                await AiSpamOperation(() => owner.store.SaveAiSpamOptions(options)); original = options;
                result.Foreground = SpamTeal; result.Text = options.Enabled ? (options.ReplyEnabled ? Localization.T("Guardian saved. New mail will be checked; eligible senders can receive your reply.") : Localization.T("Guardian saved. New mail will be checked; automatic replies are off.")) : Localization.T("Guardian is off. Your stored detections remain available for review.");
                owner.RefreshFolders();
            }
            catch (Exception ex) { result.Foreground = SpamCoral; result.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        }

        /// <summary>
        /// Serialises dialog changes with the owner's other mail operations through the shared
        /// operation lock. The change then runs on the thread pool, and its exceptions reach the
        /// caller.
        /// </summary>
        internal async Task AiSpamOperation(Action change)
        {
            await owner.operation.WaitAsync(owner.lifetime.Token, "AiSpamDialog");
            try
            {
                // These checks run after the lock is acquired because the dialog may have closed,
                // or the profile changed, while this call was waiting. The finally block still
                // releases the lock when they throw.
                if (dialogGone) throw new OperationCanceledException(Localization.T("The guardian window closed before the change could be saved."));
                if (generation != owner.profileGeneration || owner.quiescing) throw new InvalidOperationException(Localization.T("The mail profile changed. Reopen AI Spam Guardian before saving."));
                await Task.Run(change, owner.lifetime.Token);
            }
            finally { owner.operation.Release(); }
        }

        internal void DialogClosed(object? source, EventArgs e)
        {
            // Any operation still waiting for the lock will see this flag and cancel instead of
            // writing to the store.
            dialogGone = true;
            // Clears the owner's references only if they still point at this dialog, so a newer
            // dialog's references are not removed.
            if (ReferenceEquals(owner.aiSpamSettingsWindow, dialog)) { owner.aiSpamSettingsWindow = null; owner.aiSpamTabs = null; }
        }

        internal async void PromptResetLearning()
        {
            var prompt = owner.Dialog(Localization.T("Reset your AI learning"), 470, 260, true);
            // When a reset fails, the prompt stays open and the error is shown in a separate
            // message, so the user can retry or cancel.
            prompt.Content = Ui.Column(SpamText(Localization.T("Forget the examples you marked as spam or ordinary mail? Messages, quarantine and sender controls stay unchanged."), 13), SpamButton(Localization.T("Reset learned corrections"), async () => {
                try
                {
                    await AiSpamOperation(owner.store.ResetAiSpamLearning); UpdateLearning(); prompt.Close();
                }
                catch (Exception ex) { await owner.Info(Localization.T("AI learning"), ex.Message); }
            }, true), SpamButton(Localization.T("Cancel"), prompt.Close, false));
            await prompt.ShowDialog(dialog);
        }

        internal async void RestoreRecent()
        {
            // restoreGuard is set before the first await, so a second click during a pending
            // restore returns at once. The finally block always clears it.
            if ((recentList.SelectedItem as ListBoxItem)?.Tag is not AiSpamRecord selected || restoreGuard) return; restoreGuard = true;
            try { await AiSpamOperation(() => owner.store.RestoreAiSpam(selected.Key, true)); recentDetail.Text = Localization.T("Message restored. The sender is unbanned, trusted, and the local model learned from your correction."); owner.RefreshFolders(); RefreshAll(); }
            catch (Exception ex) { recentDetail.Text = ex.Message; } finally { restoreGuard = false; }
        }
    }
}
