/*
 * Two groups of code are here. The first is the save, reset and restore handlers of the AI spam
 * settings dialog: they check the input, then send each store change through SaveOperation, which
 * serializes it behind the window's shared operation gate. The second is a set of small check
 * holders used by UI self-tests; their predicates read the main window's rows, its reader visuals
 * and its owned preview windows. Require appends each passing check name to a shared list and
 * throws an exception carrying that name on failure, and WaitUntil polls a predicate before
 * handing it to Require.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class AiSpamSettingsDialog
    {
        /// <summary>
        /// Validation runs in a fixed order: reply text, then account choice, then trusted servers.
        /// Each failure shows a coral message, returns the dialog to the first tab, and stops
        /// before any saving starts.
        /// </summary>
        async void SaveAiOptions()
        {
            if (replies.IsChecked == true && String.IsNullOrWhiteSpace(reply.Text))
            {
                result.Foreground = SpamCoral; result.Text = Localization.T("Write your automatic reply before enabling it.");
                tabs.SelectedIndex = 0; reply.Focus();
                return;
            }
            // When all accounts is checked, an empty AccountIds list is saved in place of the
            // individual mailbox choices.
            var accountIds = allAccounts.IsChecked == true ? new List<string>()
                : mailboxChoices.Where((kv) => kv.Key.IsChecked == true).Select((kv) => kv.Value).ToList();
            if (allAccounts.IsChecked != true && accountIds.Count == 0)
            {
                result.Foreground = SpamCoral; result.Text = Localization.T("Choose at least one account, or select all receiving accounts.");
                tabs.SelectedIndex = 0;
                return;
            }
            // Entries are split on CR, LF, comma or semicolon, trimmed, lowercased and
            // de-duplicated ordinally, so "MX.Example.com, mx.example.com;\n relay.test" becomes
            // ["mx.example.com", "relay.test"].
            var trusted = (auth.Text ?? "").Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((x) => x.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToList();
            // The limit of 30 is counted after de-duplication. Any colon or slash is rejected,
            // which excludes URLs, ports and IPv6 literals even where CheckHostName would accept
            // them.
            if (trusted.Count > 30 || trusted.Any((id) => Uri.CheckHostName(id) == UriHostNameType.Unknown || id.Contains('/') || id.Contains(':')))
            {
                result.Foreground = SpamCoral; result.Text = Localization.T("Use up to 30 receiver server IDs, such as mx.example.com, without URLs or paths.");
                tabs.SelectedIndex = 0;
                return;
            }
            // The button stays disabled until the finally block, so a second click cannot start
            // another save while this one waits for the gate.
            save.IsEnabled = false;
            result.Foreground = SpamMuted;
            result.Text = Localization.T("Waiting for the current mail operation, then saving your preferences…");
            try
            {
                // The with expression copies the last saved options and overrides only these
                // fields, so any other option values carry over unchanged.
                var options = original with
                {
                    Enabled = enabled.IsChecked == true, ReplyEnabled = replies.IsChecked == true, ReplyText = reply.Text ?? "",
                    MinimumScore = AiSpamStrength.Threshold(strength.Value), Animations = animation.IsChecked == true,
                    AccountIds = accountIds, TrustedAuthServers = trusted
                };
                await SaveOperation(() => window.store.SaveAiSpamOptions(options));
                // original is replaced only after the store call succeeds. After a failure, the
                // next save still builds on the last persisted options.
                original = options;
                result.Foreground = SpamTeal;
                result.Text = options.Enabled
                    ? (options.ReplyEnabled ? Localization.T("Guardian saved. New mail will be checked; eligible senders can receive your reply.") : Localization.T("Guardian saved. New mail will be checked; automatic replies are off."))
                    : Localization.T("Guardian is off. Your stored detections remain available for review.");
                window.RefreshFolders();
            }
            catch (Exception e) { result.Foreground = SpamCoral; result.Text = e.Message; }
            finally { save.IsEnabled = true; }
        }

        /// <summary>
        /// The confirm button runs the reset through SaveOperation and closes the prompt only on
        /// success. On failure the error appears in a separate info window and the prompt stays
        /// open.
        /// </summary>
        async void ResetAiLearning()
        {
            Window prompt = window.Dialog(Localization.T("Reset your AI learning"), 470, 260, true);
            prompt.Content = Ui.Column(SpamText(Localization.T("Forget the examples you marked as spam or ordinary mail? Messages, quarantine and sender controls stay unchanged."), 13, null),
                SpamButton(Localization.T("Reset learned corrections"), async () =>
                {
                    try
                    {
                        await SaveOperation(window.store.ResetAiSpamLearning);
                        ShowModelReset();
                        prompt.Close();
                    }
                    catch (Exception e) { await window.Info(Localization.T("AI learning"), e.Message); }
                }, true),
                SpamButton(Localization.T("Cancel"), prompt.Close, false));
            await prompt.ShowDialog(dialog);
        }

        async void RestoreRecentSpam()
        {
            // The restore only proceeds when the selected list item's Tag is an AiSpamRecord; any
            // other selection returns silently.
            if (recentList.SelectedItem is not ListBoxItem { Tag: AiSpamRecord selected }) return;
            // restoreGuard stops a second restore from starting while the first is still awaiting
            // the gate or the store call. The finally block clears it on every path.
            if (restoreGuard) return;
            restoreGuard = true;
            try
            {
                await SaveOperation(() => window.store.RestoreAiSpam(selected.Key, true));
                recentDetail.Text = Localization.T("Message restored. The sender is unbanned, trusted, and the local model learned from your correction.");
                window.RefreshFolders(); refreshAll();
            }
            catch (Exception e) { recentDetail.Text = e.Message; }
            finally { restoreGuard = false; }
        }

        /// <summary>
        /// The checks run after the gate is acquired because membership, dialog state and profile
        /// can all change while waiting. If WaitAsync throws, Release is skipped, which matches the
        /// gate never having been taken.
        /// </summary>
        async Task SaveOperation(Action change)
        {
            await window.operation.WaitAsync(window.lifetime.Token, "AiSpamDialog");
            try
            {
                if (!window.HasSubscriptionFeatures)
                    throw new InvalidOperationException(Localization.T("AI Spam Guardian requires a membership."));
                if (dialogGone)
                    throw new OperationCanceledException(Localization.T("The guardian window closed before the change could be saved."));
                // generation is compared with the window's current profileGeneration, so any
                // profile switch since the dialog opened blocks the save, as does a quiescing
                // window.
                if (generation != window.profileGeneration || window.quiescing)
                    throw new InvalidOperationException(Localization.T("The mail profile changed. Reopen AI Spam Guardian before saving."));
                // The store change runs on the thread pool while this method still holds the gate.
                // The token only prevents the task from starting if cancellation has already
                // happened.
                await Task.Run(change, window.lifetime.Token);
            }
            finally { window.operation.Release(); }
        }
    }

    /// <summary>
    /// Holds the attachment preview checks. checks and Owner must be assigned before use, because
    /// both are declared null-forgiving.
    /// </summary>
    private sealed class AttachmentPreviewChecks
    {
        public List<string> checks = null!;
        public MainWindow Owner = null!;

        internal void Require(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitUntil(Func<bool> pass, string name)
        {
            // Polls up to 400 times at 30 ms, about 12 seconds. The predicate is then evaluated
            // once more inside Require, so a condition that turns true at the very end still
            // passes.
            for (var n = 0; n < 400 && !pass(); n++) await Task.Delay(30);
            Require(pass(), name);
        }

        /// <summary>
        /// Exactly six buttons must carry an automation name starting with "Preview attachment:";
        /// five or seven both fail.
        /// </summary>
        internal bool HasSixPreviewButtons() =>
            Owner.reader.GetVisualDescendants().OfType<Button>()
                .Count((b) => AutomationProperties.GetName(b)?.StartsWith("Preview attachment:") ?? false) == 6;

        internal bool HasPdfPreviewReady() => Owner.OwnedWindows.OfType<PdfAttachmentPreview>().Any((v) => v.Ready);

        internal bool HasHtmlPreviewReady() => Owner.OwnedWindows.OfType<AttachmentPreviewWindow>().Any((v) => v.Ready);
    }

    /// <summary>
    /// zoom records a baseline zoom level, and IsZoomedIn passes only once the ready PDF view
    /// reports a larger value.
    /// </summary>
    private sealed class PdfPreviewChecks
    {
        public PdfAttachmentPreview pdfView = null!;
        public double zoom;
        public AttachmentPreviewWindow htmlView = null!;
        public string MessageId = "";
        public AttachmentPreviewChecks Owner = null!;
        public Func<MailRow, bool>? RowFilter;

        internal bool IsPdfLoaded() => pdfView.Ready;
        internal bool IsOnPageOne() => pdfView.Ready && pdfView.Page == 1u;
        internal bool IsPageZero() => pdfView.Ready && pdfView.Page == 0u;
        internal bool IsZoomedIn() => pdfView.Ready && pdfView.Zoom > zoom;
        internal bool IsPdfPreviewReady() => pdfView.Ready;
        internal bool IsHtmlReady() => htmlView.Ready;
        /// <summary>
        /// ??= stores MatchesMessageId on first use. If a RowFilter was assigned beforehand, that
        /// filter is used instead.
        /// </summary>
        internal bool HasMatchingRow() => Owner.Owner.rows.Any(RowFilter ??= MatchesMessageId);
        internal bool MatchesMessageId(MailRow r) => r.Id == MessageId;
        internal bool MatchesRowId(MailRow r) => r.Id == MessageId;
    }

    private sealed class ImagePreviewChecks
    {
        public List<string> checks = null!;
        public MainWindow Owner = null!;

        internal void Require(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitUntil(Func<bool> pass, string name)
        {
            // Same polling as the attachment checks, but capped at 200 tries, about 6 seconds.
            for (var n = 0; n < 200 && !pass(); n++) await Task.Delay(30);
            Require(pass(), name);
        }

        /// <summary>
        /// Unlike the attachment count, this needs an exact automation name match for one specific
        /// image button.
        /// </summary>
        internal bool HasImagePreviewButton() =>
            Owner.reader.GetVisualDescendants().OfType<Button>()
                .Any((b) => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg");

        internal bool HasImagePreviewWindow() => Owner.OwnedWindows.OfType<ImageAttachmentPreview>().Any();

        internal bool IsImagePreviewReady() => Owner.OwnedWindows.OfType<ImageAttachmentPreview>().Any((v) => v.PreviewReady);
    }

    private sealed class ImageAttachmentChecks
    {
        public string MessageId = "";
        public ImageAttachmentPreview viewer = null!;
        public Window messageWindow = null!;
        public int savedOriginal;
        public ImageAttachmentPreview direct = null!;
        public ImageAttachmentPreview broken = null!;
        public ImagePreviewChecks Owner = null!;
        public Func<MailRow, bool>? RowFilter;

        internal bool HasMatchingRow() => Owner.Owner.rows.Any(RowFilter ??= MatchesMessageId);
        internal bool MatchesMessageId(MailRow r) => r.Id == MessageId;
        internal bool MatchesRowId(MailRow r) => r.Id == MessageId;
        internal bool IsViewerReady() => viewer.PreviewReady;
        internal bool IsSecondPicture() => viewer.PreviewReady && viewer.PictureIndex == 1;
        internal bool IsFirstPicture() => viewer.PreviewReady && viewer.PictureIndex == 0;
        internal bool IsSecondPictureShown() => viewer.PreviewReady && viewer.PictureIndex == 1;

        internal bool HasImagePreviewButtonInMessage() =>
            messageWindow.GetVisualDescendants().OfType<Button>()
                .Any((b) => AutomationProperties.GetName(b) == "Preview image: Holiday photo.jpg");

        internal bool HasReadyImageInMessage() => messageWindow.OwnedWindows.OfType<ImageAttachmentPreview>().Any((v) => v.PreviewReady);

        /// <summary>
        /// Decodes the MIME part's transfer encoding into memory and compares the bytes exactly
        /// with the generated test image. The cast throws if the entity is not a MimePart. The
        /// method completes synchronously and counts each call in savedOriginal, which WasSavedOnce
        /// expects to be exactly 1.
        /// </summary>
        internal Task VerifySavedOriginalBytes(MimeEntity entity, string name, Window owner)
        {
            using var stream = new MemoryStream();
            ((MimePart)entity).Content.DecodeTo(stream);
            Owner.Require(stream.ToArray().AsSpan().SequenceEqual(CreateTestJpeg(SKEncodedImageFormat.Png)), "Save callback receives the unchanged original image bytes");
            savedOriginal++;
            return Task.CompletedTask;
        }

        internal bool IsDirectReady() => direct.PreviewReady;
        internal bool WasSavedOnce() => savedOriginal == 1;
        /// <summary>
        /// The broken viewer counts as failed only when loading has finished and a non-empty error
        /// message is set.
        /// </summary>
        internal bool IsBrokenViewerFailed() => !broken.Loading && broken.Error.Length > 0;
    }

    private sealed class NotificationChecks
    {
        public MimeMessage notice = null!;
        public byte[] raw = null!;
        public int listChanges;
        public bool exposedEmpty;
        public MainWindow Owner = null!;

        internal MailStore.Download CreateDownload(int i) => new((uint)i, notice, raw, true, false, null);

        /// <summary>
        /// Counts every change notification. exposedEmpty is OR-assigned, so once any notification
        /// sees zero rows it stays true.
        /// </summary>
        internal void CountListChange(object? sender, NotifyCollectionChangedEventArgs args)
        {
            listChanges++;
            exposedEmpty |= Owner.rows.Count == 0;
        }

        /// <summary>
        /// The reader's first TextBlock must show the notice subject, while the list still holds
        /// 500 rows with a Notification row on top.
        /// </summary>
        internal bool HasNotificationSubject() =>
            Owner.rows.Count == 500 && Owner.rows[0].Folder == "Notification" && Owner.htmlView != null
            && Owner.reader.Children.OfType<TextBlock>().FirstOrDefault()?.Text == notice.Subject;

        /// <summary>
        /// Passes only when the first row, the selected row and the reader heading all match the
        /// inbox bulk-selection message.
        /// </summary>
        internal bool HasInboxSelection() =>
            Owner.rows.Count == 500 && Owner.rows[0].Folder == "INBOX"
            && (Owner.table.SelectedItem as MailRow)?.Folder == "INBOX"
            && Owner.reader.Children.OfType<TextBlock>().FirstOrDefault()?.Text == "Fictional bulk selection";
    }

    private sealed class ArrivedMessageCheck
    {
        public string arrivedId = "";
        public NotificationChecks Owner = null!;

        internal bool IsArrivedAtTop() => Owner.Owner.rows[0].Id == arrivedId;
    }

    private sealed partial class BulkSelectionQa
    {
        public List<string> checks = null!;
        public int networkAttempts;
        public MainWindow Owner = null!;

        internal void Require(bool ok, string description)
        {
            if (!ok) throw new Exception(description);
            checks.Add(description);
        }

        internal async Task WaitUntil(Func<bool> ready, string description)
        {
            // Polls up to 500 times at 40 ms, about 20 seconds, the longest wait among these
            // checks.
            for (var i = 0; i < 500 && !ready(); i++) await Task.Delay(40);
            Require(ready(), description);
        }

        internal string BlockExternalFetch()
        {
            // Interlocked keeps the count correct if fetch attempts arrive from several threads.
            Interlocked.Increment(ref networkAttempts);
            return "External mail is disabled in bulk selection QA.";
        }

        internal bool IsInboxLoaded() => Owner.selectedFolder == "INBOX" && Owner.rows.Count == 500;

        /// <summary>
        /// The checks expect 705 checked messages while only 500 rows are loaded. Requiring
        /// selectingAll to be false means the select-all pass has finished.
        /// </summary>
        internal bool HasAllMessagesChecked() => !Owner.selectingAll && Owner.checkedMessages.Count == 705;

        /// <summary>
        /// Requires exactly 705 read actions with a true Value, so one missing or one extra action
        /// both fail.
        /// </summary>
        internal bool HasAllReadActions() => Owner.store.Actions.Count((a) => a.Action == "read" && a.Value) == 705;

        internal bool HasCheckedMessagesSettled() => !Owner.selectingAll && Owner.checkedMessages.Count == 705;

        /// <summary>
        /// Counts the unread side, meaning read actions with a false Value, again requiring exactly
        /// 705.
        /// </summary>
        internal bool HasAllUnreadActions() => Owner.store.Actions.Count((a) => a.Action == "read" && !a.Value) == 705;

        internal bool HasCheckedMessagesStable() => !Owner.selectingAll && Owner.checkedMessages.Count == 705;
    }
}
