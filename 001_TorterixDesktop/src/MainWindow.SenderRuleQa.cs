/*
 * Test support for a sender rule QA run. SenderRuleQa records each passed check, polls conditions,
 * counts attempts to use the network, and seeds MIME messages straight into the store.
 * SenderRuleQaScenario keeps the ids and objects of one run and exposes predicates over mail rows,
 * folders, pending actions, rules and open windows. SignatureDialogState holds the controls and
 * flags of the signature dialog.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Principal;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;
using MimeKit;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed class SenderRuleQa
    {
        public List<string> checks;
        public int networkAttempts;
        public MainWindow owner;

        internal void Check(bool ok, string name)
        {
            // A failed check throws with its name, so the checks list holds only passed names, in
            // the order they passed.
            if (!ok) throw new Exception(name);
            checks.Add(name);
        }

        internal async Task WaitFor(Func<bool> ready, string name)
        {
            // Polls up to 150 times at 40 ms intervals, about 6 seconds in total. The condition is
            // then evaluated once more, and Check throws if it is still false.
            for (var i = 0; i < 150 && !ready(); i++) await Task.Delay(40);
            Check(ready(), name);
        }

        internal string BlockNetwork()
        {
            // Each call is counted with Interlocked, so callers on any thread are tallied. The
            // method returns the refusal text and does not throw.
            Interlocked.Increment(ref networkAttempts);
            return "External network is forbidden in sender rule QA.";
        }

        internal string SeedMessage(MailAccount account, uint uid, string folder, string sender, string subject)
        {
            // The date is set uid minutes in the past, so a higher uid is older. For example, uid
            // 3 is dated 3 minutes ago. The message id is built from the account id and the uid.
            using var message = new MimeMessage
            {
                Subject = subject,
                Date = DateTimeOffset.UtcNow.AddMinutes(-uid),
                MessageId = $"sender-rule-{account.Id}-{uid}@fixture.invalid",
                Body = new TextPart("plain") { Text = "Fictional offline message." }
            };
            message.From.Add(new MailboxAddress("Fictional sender", sender));
            message.To.Add(new MailboxAddress("Fixture owner", account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // The serialized bytes are passed along with the parsed message, and the store's
            // string result is returned.
            return owner.store.SaveMessage(account, folder, uid, "fixture-uidvalidity", message, stream.ToArray(), false, false);
        }

        /// <summary>
        /// All five auto-move predicates test the same window title. Their different names only
        /// label separate steps of a run.
        /// </summary>
        internal bool FirstAutoMoveDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Automatically move this sender");

        internal bool SecondAutoMoveDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Automatically move this sender");

        internal bool FirstReviewDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Review existing messages");

        internal bool ThirdAutoMoveDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Automatically move this sender");

        internal bool SecondReviewDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Review existing messages");

        /// <summary>
        /// Counts pending actions of kind "move" whatever their status, and is true only when there
        /// are exactly two.
        /// </summary>
        internal bool TwoMovesQueued() => owner.store.Actions.Count(a => a.Action == "move") == 2;

        /// <summary>
        /// Returns false when the table is missing or its items are not LocalMailEntry values.
        /// </summary>
        internal bool FixtureRowListed() =>
            owner.localMailTable?.ItemsSource is IEnumerable<LocalMailEntry> entries && entries.Any(x => x.Id == "sender-rule-fixture");

        internal bool FourthAutoMoveDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Automatically move this sender");

        internal bool FifthAutoMoveDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Automatically move this sender");

        internal bool RulesDialogOpen() => owner.OwnedWindows.Any(w => w.Title == "Message rules & blocked senders");
    }

    private sealed class SenderRuleQaScenario
    {
        public string first;
        public MailAccount work;
        public string late;
        public string other;
        public string elsewhere;
        public string homeMessage;
        public string googleMessage;
        public MailRule existingGoogle;
        public Window rulesDialog;
        public SenderRuleQa qa;

        /// <summary>
        /// Requires the unified inbox to be selected as well as a loaded row with the first
        /// message's id. IsFirst and MatchesFirst are identical.
        /// </summary>
        internal bool FirstRowVisible() => qa.owner.UnifiedInboxSelected && qa.owner.rows.Any(IsFirst);

        internal bool IsFirst(MailRow r) => r.Id == first;

        internal bool MatchesFirst(MailRow r) => r.Id == first;

        internal bool IsWorkFolder(MailFolder f) => f.AccountId == work.Id;

        internal bool IsQueuedWorkArchiveMove(PendingAction a) => a.AccountId == work.Id && a.Destination == "WorkArchive" && a.Status == "queued";

        /// <summary>
        /// True when the action's message id is any one of the four other seeded ids.
        /// </summary>
        internal bool IsOtherMessage(PendingAction a) => new[] { late, other, elsewhere, homeMessage }.Contains(a.MessageId);

        internal bool GoogleRowVisible() => qa.owner.UnifiedInboxSelected && qa.owner.rows.Any(IsGoogleMessage);

        internal bool IsGoogleMessage(MailRow r) => r.Id == googleMessage;

        internal bool MatchesGoogleMessage(MailRow r) => r.Id == googleMessage;

        /// <summary>
        /// Matches the existing rule only if its destination is "gmail:TRASH" and it is disabled.
        /// </summary>
        internal bool IsDisabledGoogleTrashRule(MailRule r) => r.Id == existingGoogle.Id && r.Destination == "gmail:TRASH" && !r.Enabled;

        /// <summary>
        /// Looks at windows owned by the rules dialog rather than by the main window.
        /// </summary>
        internal bool RuleEditorOpen() => rulesDialog.OwnedWindows.Any(w => w.Title == "Message rule");
    }

    private sealed partial class SignatureDialogState
    {
        public string accountId;
        public MainWindow owner;
        public bool closed;
        public TextBlock error;
        public bool busy;
        public ComboBox mode;
        public SignatureRichEditor rich;
        public TextBox text;
        public EmailSignature selected;
        public TextBox name;
        public Border preview;
        public NativeHtmlView previewView;
        public DispatcherTimer debounce;
        public bool loading;
        public ComboBox account;
        public CheckBox autoNew;
        public CheckBox autoReplies;
        public Border editorBorder;
        public WrapPanel toolbar;
        public WrapPanel imageTools;
        public TextBlock imageHint;
        public ListBox list;
        public int previousMode;
        public IBrush ink;
        public IBrush muted;
        public ComboBox fonts;
        public ComboBox sizes;
        public ComboBox colours;
        public string[] palette;
        public Window dialog;
        public NumericUpDown width;
        public Action<EmailSignature> insert;
    }
}
