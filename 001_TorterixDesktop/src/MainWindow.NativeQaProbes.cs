/*
 * Nested helper classes for MainWindow: QA probes that drive native, setup, audio, font, clipboard
 * and media behaviour, a notice-dialog builder, and the state and handlers of the AI spam settings
 * dialog. Each QA class appends the label of every passed check to a shared list and throws on the
 * first failure, so the list shows how far a run got. The polling helpers re-test a condition with
 * short fixed delays and then check it one final time. The AI spam dialog class holds its
 * controls, rebuilds its three list boxes from window.store, refreshes only the lists of the
 * selected tab, and on close detaches itself from the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MailKit.Security;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SelectedRowFilter
    {
        public string selected = "";

        /// <summary>
        /// Exact, case-sensitive equality against the stored id, with no trimming or normalisation.
        /// </summary>
        internal bool Matches(MailRow row) => row.Id == selected;
    }

    /// <summary>
    /// Fake network, discovery and verification hooks for setup QA. Its counters are changed with
    /// Interlocked so that calls arriving together still each add one.
    /// </summary>
    private sealed class IsolatedSetupQa
    {
        public List<string> checks;
        public int networkAttempts;
        public int discovered;
        public List<(string ImapHost, string SmtpHost, bool FixturePassword)> attempts;
        public MainWindow window;

        /// <summary>
        /// Labels are appended only after they pass, in order, so a thrown label is never in
        /// checks.
        /// </summary>
        internal void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        internal async Task WaitFor(Func<bool> ready, string label)
        {
            // Polls up to 150 times at 40 ms (about 6 seconds), then checks once more, so a
            // condition that turns true after the last poll still passes.
            for (int i = 0; i < 150 && !ready(); i++) await Task.Delay(40);
            Check(ready(), label);
        }

        internal string BlockNetwork()
        {
            // Counts each attempt and returns a message instead of throwing, so the caller's own
            // error path runs.
            Interlocked.Increment(ref networkAttempts);
            return "Network forbidden in isolated setup QA.";
        }

        internal Task<Discovery> Discover(string email, CancellationToken cancellation)
        {
            Interlocked.Increment(ref discovered);
            // Only the one fixture address is accepted; any other input throws. A match gets a
            // known result from Autoconfig.Known built with the fixed host.
            if (email != "person@custom.example") throw new Exception("Unexpected discovery input");
            return Task.FromResult(Autoconfig.Known(email, "mx.zoho.com"));
        }

        internal Task Verify(MailAccount account, CancellationToken cancellation)
        {
            lock (attempts)
            {
                // The list is locked while it is written. Each entry records both hosts and
                // whether the fixture password was supplied.
                attempts.Add((account.ImapHost, account.SmtpHost, account.Password == "qa-fixture-only"));
            }
            // Verification always fails. The first recorded attempt (Count 1) reports the
            // "incoming" stage and every later one reports "outgoing", wrapping an authentication
            // error.
            return Task.FromException(new MailVerificationException(attempts.Count == 1 ? "incoming" : "outgoing", new AuthenticationException("fixture-private-server-response")));
        }

        /// <summary>
        /// Detects the setup dialog by matching the exact title text among the windows this window
        /// owns.
        /// </summary>
        internal bool ConnectWindowOpen() => window.OwnedWindows.Any(w => w.Title == "Connect your email");
    }

    private sealed class AudioDeliveryQa
    {
        public List<string> checks;

        internal void Check(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        internal async Task WaitForClip(Func<bool> ready)
        {
            // Up to 200 polls at 50 ms (about 10 seconds) before the final check.
            for (int i = 0; i < 200 && !ready(); i++) await Task.Delay(50);
            Check(ready(), "The real native audio device starts the delivery clip");
        }
    }

    private sealed class NoticeDialogContent
    {
        public StackPanel body;
        public Window dialog;

        internal void AddSection(string heading, string text)
        {
            // Heading and paragraph are both passed through Localization.T. The paragraph wraps at
            // 660 pixels and uses the muted style.
            body.Children.Add(Ui.Text(Localization.T(heading), 19, null));
            TextBlock paragraph = Ui.Text(Localization.T(text), 13, Ui.Muted);
            paragraph.TextWrapping = TextWrapping.Wrap;
            paragraph.MaxWidth = 660;
            body.Children.Add(paragraph);
        }

        internal void Close() => dialog.Close();
    }

    private sealed class NativeWindowQa
    {
        public List<string> checks;
        public MainWindow window;
        public int pulses;
        public Func<bool> readyCheck;
        public Func<bool> retryCheck;

        internal void Check(bool pass, string label)
        {
            if (!pass) throw new Exception(label);
            checks.Add(label);
        }

        internal int WindowState()
        {
            // Without a platform handle the value 0 is passed to the native state query.
            nint handle = window.TryGetPlatformHandle()?.Handle ?? 0;
            return MacNative.torterix_window_state(handle);
        }

        /// <summary>
        /// Counts each raised event; tests compare the count before and after an action.
        /// </summary>
        internal void OnPulse(object sender, EventArgs e) => pulses++;

        /// <summary>
        /// Each of the three senders posts an activation for this window's profile with no
        /// arguments and returns what Send reports.
        /// </summary>
        internal bool SendFirstActivation() => NativeActivation.Send(window.profile, Array.Empty<string>());

        internal bool SendSecondActivation() => NativeActivation.Send(window.profile, Array.Empty<string>());

        internal bool SendThirdActivation() => NativeActivation.Send(window.profile, Array.Empty<string>());
    }

    private sealed class NativeFontQa
    {
        public List<string> checks;
        public MainWindow window;

        internal void Check(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }

        internal async Task WaitFor(Func<bool> test, string label)
        {
            // Up to 120 polls at 50 ms before the final check.
            for (int i = 0; i < 120 && !test(); i++) await Task.Delay(50);
            Check(test(), label);
        }
    }

    private sealed class SignatureFontProbe
    {
        public SignatureRichEditor rich;
        public NativeFontQa qa;

        internal bool IsReady() => rich.NativeReady;

        internal bool HasFont(string family, double size)
        {
            string font = rich.NativeFont;
            // The raw native font JSON is written to the profile before parsing, so a failed wait
            // leaves the last value seen on disk. Parsing throws on malformed JSON or a missing
            // "family" or "size" property. Size matches within 0.01, so 13.005 counts as 13.
            File.WriteAllText(Path.Combine(qa.window.profile, "native-font-current.json"), font);
            using JsonDocument document = JsonDocument.Parse(font);
            return document.RootElement.GetProperty("family").GetString() == family
                && Math.Abs(document.RootElement.GetProperty("size").GetDouble() - size) < 0.01;
        }
    }

    private sealed class NativeClipboardQa
    {
        public List<string> checks;
        public MainWindow window;

        internal void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitFor(Func<bool> test, string name)
        {
            // Up to 200 polls at 30 ms (about 6 seconds).
            for (int n = 0; n < 200 && !test(); n++) await Task.Delay(30);
            Check(test(), name);
        }

        internal void WritePasteboard(int kind, byte[] bytes)
        {
            // A native result of 0 counts as failure, and the failure label names the pasteboard
            // kind.
            Check(MacNative.torterix_clipboard_fixture_write(kind, bytes, bytes.Length) != 0, "AppKit accepts private pasteboard type " + kind);
        }
    }

    private sealed class NativeMediaProbe
    {
        public SignatureRichEditor rich;
        public AttachmentPreviewWindow media;
        public string startupProfile;
        public StationeryPack pack;
        public NativeClipboardQa qa;

        internal bool EditorReady() => rich.NativeReady;

        internal bool PreviewReady() => media.Ready;

        internal bool VideoVisible() => media.Media.NativeVideoVisible;

        /// <summary>
        /// Ready once the startup probe file exists in the startup profile folder.
        /// </summary>
        internal bool StartupProbeWritten() => File.Exists(Path.Combine(startupProfile, "startup-probe.json"));

        /// <summary>
        /// Installed when any custom stationery entry carries this pack's id.
        /// </summary>
        internal bool PackInstalled() => qa.window.store.Settings.CustomStationery.Any(s => s.PackId == pack.Id);
    }

    private sealed partial class AiSpamSettingsDialog
    {
        public MainWindow window;
        public TextBlock strengthLabel;
        public Slider strength;
        public TextBlock strengthHint;
        public Window dialog;
        public TextBox reply;
        public CheckBox replies;
        public StackPanel accountChoices;
        public CheckBox allAccounts;
        public ListBox recentList;
        public bool restoreGuard;
        public TextBlock recentDetail;
        public Action refreshAll;
        public Button restore;
        public ListBox bansList;
        public TextBlock banDetail;
        public Button unban;
        public ListBox trustedList;
        public TextBlock trustedDetail;
        public Button untrust;
        public TabControl tabs;
        public TextBlock result;
        public Dictionary<CheckBox, string> mailboxChoices;
        public TextBox auth;
        public Button save;
        public AiSpamOptions original;
        public CheckBox enabled;
        public CheckBox animation;
        public bool dialogGone;
        public int generation;

        internal void PreviewNotice()
        {
            // Shows a fixed sample record with a score of 99.7. No message is involved.
            window.ShowAiSpamNotice(new AiSpamRecord("preview", "", "", "", "preview@example.invalid", "A sample unwanted message", DateTimeOffset.UtcNow, 99.7, "Preview only. No email was scanned or sent.", "", "disabled", false), true);
        }

        internal void UpdateStrength()
        {
            strengthLabel.Text = Localization.T(AiSpamStrength.Label(strength.Value));
            // Hint bands by slider value: below 34 is strict, 34 up to below 67 is balanced, and
            // 67 and above is broad. For example, 50 gives the balanced text and 67 gives the
            // broad one.
            strengthHint.Text = strength.Value < 34
                ? Localization.T("Only the strongest matches are quarantined. Fewer mistakes; more unwanted mail may reach your Inbox.")
                : strength.Value < 67
                    ? Localization.T("A balance between catching unwanted mail and keeping uncertain messages in your Inbox.")
                    : Localization.T("More messages can be quarantined. Review AI SPAM regularly for genuine messages.");
        }

        internal void OnStrengthChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateStrength();

        internal void ShowModelReset()
        {
            window.status.Text = Localization.T("Learned corrections erased. The starter model is ready for new lessons.");
        }

        internal void UpdateReplyState()
        {
            // GetValueOrDefault treats an unset (null) check state as unchecked, so a null replies
            // state disables the reply box. Per-account choices are disabled while "all accounts"
            // is checked.
            reply.IsEnabled = replies.IsChecked.GetValueOrDefault();
            accountChoices.IsEnabled = !allAccounts.IsChecked.GetValueOrDefault();
        }

        internal void OnRepliesChanged(object sender, RoutedEventArgs e) => UpdateReplyState();

        internal void OnAllAccountsChanged(object sender, RoutedEventArgs e) => UpdateReplyState();

        internal void OnRecentSelected(object sender, SelectionChangedEventArgs e)
        {
            // Restore is enabled only for a record not yet restored and only while restoreGuard is
            // false. Any other selection, including the placeholder, disables it.
            if (recentList.SelectedItem is ListBoxItem { Tag: AiSpamRecord record })
            {
                restore.IsEnabled = !record.IsRestored && !restoreGuard;
                recentDetail.Text = record.Summary + "\n" + AiSpamReplyCaption(record.ReplyStatus) + (record.IsRestored ? " · Restored by you." : "");
                return;
            }
            restore.IsEnabled = false;
        }

        internal void RefreshRecent()
        {
            // Clearing drops the selection, so restore is disabled up front. At most 100 recent
            // records are requested.
            recentList.Items.Clear();
            restore.IsEnabled = false;
            foreach (AiSpamRecord record in window.store.AiSpamRecent(100))
            {
                Grid row = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("*,145"),
                    ColumnSpacing = 12,
                    Margin = new Thickness(7, 8)
                };
                // Three lines: the subject (or a localized placeholder when it is empty), the
                // sender with the local time, and the reply caption, which is teal unless the
                // record was restored.
                StackPanel text = Ui.Column(new Control[]
                {
                    SpamText(record.Subject.Length > 0 ? record.Subject : Localization.T("(No subject)"), 14, null),
                    SpamText(record.Sender + " · " + record.Created.LocalDateTime.ToString("dd MMM, HH:mm", Localization.Culture), 11, SpamMuted),
                    SpamText(AiSpamReplyCaption(record.ReplyStatus), 11, record.IsRestored ? SpamMuted : SpamTeal)
                });
                text.Spacing = 4;
                // Every text line is limited to one line and cut with an ellipsis so rows keep a
                // fixed height.
                foreach (TextBlock line in text.Children.OfType<TextBlock>())
                {
                    line.TextTrimming = TextTrimming.CharacterEllipsis;
                    line.MaxLines = 1;
                }
                row.Children.Add(text);
                StackPanel badge = Ui.Column(new Control[]
                {
                    SpamTag(record.IsRestored ? Localization.T("RESTORED") : Localization.T("AI DETECTED SPAM"), null),
                    SpamText(Localization.Format("Model score {0}", new object[] { record.Score.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) }), 11, SpamMuted)
                });
                badge.Spacing = 6;
                Grid.SetColumn(badge, 1);
                row.Children.Add(badge);
                recentList.Items.Add(new ListBoxItem
                {
                    Tag = record,
                    Content = row,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(7),
                    Margin = new Thickness(0, 1)
                });
            }
            // The empty-state item is disabled and has no Tag, so the selection handlers treat it
            // as no selection.
            if (recentList.Items.Count == 0)
            {
                recentList.Items.Add(new ListBoxItem
                {
                    IsEnabled = false,
                    Content = SpamEmpty(Localization.T("A quieter inbox starts here."), Localization.T("Detections appear when enabled protection checks new incoming mail. Preview the animation any time; it does not send mail."))
                });
            }
        }

        /// <summary>
        /// Handler only: exceptions from the save or the refresh are caught and shown in banDetail.
        /// Lists are rebuilt only after the save finishes.
        /// </summary>
        internal async void UnbanSelected()
        {
            if (bansList.SelectedItem is not ListBoxItem { Tag: AiSpamBan selected }) return;
            try
            {
                await SaveOperation(() => window.store.UnbanAiSpam(selected.Sender));
                banDetail.Text = Localization.Format("{0} is unbanned and trusted. Use Not spam in Recent detections to restore a message too.", new object[] { selected.Sender });
                refreshAll();
            }
            catch (Exception e)
            {
                banDetail.Text = e.Message;
            }
        }

        internal void OnBanSelected(object sender, SelectionChangedEventArgs e)
        {
            // Enabled only when the selected item is tagged with a ban, which excludes the
            // placeholder.
            unban.IsEnabled = bansList.SelectedItem is ListBoxItem { Tag: AiSpamBan };
        }

        internal void RefreshBans()
        {
            bansList.Items.Clear();
            unban.IsEnabled = false;
            foreach (AiSpamBan ban in window.store.AiSpamBans())
            {
                StackPanel content = Ui.Column(new Control[]
                {
                    SpamText(ban.Sender, 14, null),
                    SpamText(Localization.Format("Banned {0}", new object[] { ban.Created.LocalDateTime.ToString("dd MMM yyyy, HH:mm", Localization.Culture) }), 11, SpamMuted),
                    SpamText(ban.Reason, 12, SpamMuted)
                });
                content.Spacing = 4;
                bansList.Items.Add(new ListBoxItem
                {
                    Content = content,
                    Tag = ban,
                    Padding = new Thickness(14, 10),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                });
            }
            if (bansList.Items.Count == 0)
            {
                bansList.Items.Add(new ListBoxItem
                {
                    IsEnabled = false,
                    Content = SpamEmpty(Localization.T("No one on the naughty list."), Localization.T("A banned sender appears here after a confident spam detection. You can unban an address or correct a mistake at any time."))
                });
            }
        }

        internal async void UntrustSelected()
        {
            if (trustedList.SelectedItem is not ListBoxItem { Tag: string sender }) return;
            try
            {
                // The store change runs through SaveOperation first. The confirmation text and the
                // list refresh happen only if it completes without an exception.
                await SaveOperation(() => window.store.UntrustAiSpam(sender));
                trustedDetail.Text = Localization.Format("{0} will be checked normally on future arrivals. Existing messages are unchanged.", new object[] { sender });
                refreshAll();
            }
            catch (Exception e)
            {
                trustedDetail.Text = e.Message;
            }
        }

        internal void OnTrustedSelected(object sender, SelectionChangedEventArgs e)
        {
            // Enabled only when the selected item is tagged with a sender string.
            untrust.IsEnabled = trustedList.SelectedItem is ListBoxItem { Tag: string };
        }

        internal void RefreshTrusted()
        {
            trustedList.Items.Clear();
            untrust.IsEnabled = false;
            // Each item's Tag holds the sender string that UntrustSelected reads back.
            foreach (string sender in window.store.AiSpamTrustedSenders())
            {
                trustedList.Items.Add(new ListBoxItem
                {
                    Content = SpamText(sender, 13, null),
                    Tag = sender,
                    Padding = new Thickness(12, 10)
                });
            }
            if (trustedList.Items.Count == 0)
            {
                trustedList.Items.Add(new ListBoxItem
                {
                    IsEnabled = false,
                    Content = SpamEmpty(Localization.T("Room for your real people."), Localization.T("Restoring a mistake or choosing Unban & trust adds the exact address here. Your existing contacts are always protected too."))
                });
            }
        }

        /// <summary>
        /// Rebuilds all three lists. Each rebuild also disables its own action button.
        /// </summary>
        internal void RefreshLists()
        {
            RefreshRecent();
            RefreshBans();
            RefreshTrusted();
        }

        internal void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selection changes in the inner list boxes
            // also reach this handler. The source check ignores them.
            if (!ReferenceEquals(e.Source, tabs)) return;
            // Tab 1 refreshes recent detections and tab 2 refreshes bans and trusted senders.
            // Other tabs trigger no refresh.
            if (tabs.SelectedIndex == 1)
            {
                RefreshRecent();
                return;
            }
            if (tabs.SelectedIndex == 2)
            {
                RefreshBans();
                RefreshTrusted();
            }
        }

        internal void CloseDialog() => dialog.Close();

        internal void OnDialogClosed(object sender, EventArgs e)
        {
            // The window's references are cleared only if they still point to this dialog, so
            // closing an older dialog cannot detach a newer one.
            dialogGone = true;
            if (window.aiSpamSettingsWindow == dialog)
            {
                window.aiSpamSettingsWindow = null;
                window.aiSpamTabs = null;
            }
        }
    }
}
