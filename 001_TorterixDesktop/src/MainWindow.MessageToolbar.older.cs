/*
 * Nested helper classes of MainWindow that tie UI callbacks to window state. kc drives the licence
 * check and purchase flow; MessageToolbar and MessageViewer act on one open MimeMessage;
 * MailRowActions maps one MailRow onto MainWindow.Compose; CombinedInboxChecks seeds stored
 * messages and tests MainWindow.rows. Each class gets its collaborators through public fields
 * initialised with null!, so every field must be assigned before any method runs. The Begin
 * methods in kc build a Task-returning delegate once, keep it in a field and hand that same
 * instance to duh on every later call.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Torterix.Core;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class kc
    {
        /// <summary>
        /// Does nothing while busy is set. Otherwise it resets purchasing to false, unlike the
        /// purchase methods, which set it true. It also clears the pending challenge, the code box
        /// and the transfer check, calls dui, and expands the account section with focus on the
        /// email box.
        /// </summary>
        internal void CheckExistingLicence()
        {
            if (busy)
            {
                return;
            }
            purchasing = false;
            challenge = null;
            code.Text = "";
            transfer.IsChecked = false;
            feedback.Text = Localization.T("Sign in to check your existing licence. This does not open checkout.");
            dui();
            accountExpander.IsExpanded = true;
            email.Focus();
        }

        internal void BeginStandardPurchase()
        {
            // The delegate is created on the first call and kept in dud; later calls pass the same
            // instance to duh.
            duh(dud ?? (dud = new System.Func<System.Threading.Tasks.Task>(PurchaseStandard)));
        }

        /// <summary>
        /// Sets purchaseTier and purchasing before branching, so both stay set whichever branch
        /// runs.
        /// </summary>
        internal async System.Threading.Tasks.Task PurchaseStandard()
        {
            purchaseTier = "standard";
            purchasing = true;
            // client?.SignedIn != true is true for a null client as well as for a signed-out one,
            // so both cases get the email prompt instead of reaching duj.
            if (client?.SignedIn != true)
            {
                challenge = null;
                code.Text = "";
                transfer.IsChecked = false;
                dui();
                accountExpander.IsExpanded = true;
                email.Focus();
                feedback.Text = Localization.T("Start with your email above. We’ll verify it, then open secure checkout.");
            }
            else
            {
                await duj();
            }
        }

        internal void BeginVipPurchase()
        {
            duh(due ?? (due = new System.Func<System.Threading.Tasks.Task>(PurchaseVip)));
        }

        /// <summary>
        /// Same flow as PurchaseStandard; only the tier "vip" and the signed-out prompt text
        /// differ.
        /// </summary>
        internal async System.Threading.Tasks.Task PurchaseVip()
        {
            purchaseTier = "vip";
            purchasing = true;
            if (client?.SignedIn != true)
            {
                challenge = null;
                code.Text = "";
                transfer.IsChecked = false;
                dui();
                accountExpander.IsExpanded = true;
                email.Focus();
                feedback.Text = Localization.T("Verify your email to start Premium VIP. US$65 first year, then US$99/year automatically until canceled.");
            }
            else
            {
                await duj();
            }
        }

        internal void BeginRefreshLicence()
        {
            // Cached in duf like the other Begin delegates.
            duh(duf ?? (duf = new System.Func<System.Threading.Tasks.Task>(RefreshLicence)));
        }

        /// <summary>
        /// Awaits the membership refresh first and the installation check second, and only then
        /// reads client.Paid to pick the message.
        /// </summary>
        internal async System.Threading.Tasks.Task RefreshLicence()
        {
            await dua.RefreshMembership(true);
            await dua.CheckInstallation(true);
            // ?? binds tighter than ?:, so this reads as (client?.Paid ?? false) ? … : …; a null
            // client counts as unpaid and gets the second message.
            feedback.Text = client?.Paid ?? false ? Localization.T("Licence activated. Your inbox is ready.") : Localization.T("No active paid membership was found. Account creation alone does not activate a licence.");
        }

        internal void BeginTrialBilling()
        {
            duh(dug ?? (dug = new System.Func<System.Threading.Tasks.Task>(OpenTrialBilling)));
        }

        /// <summary>
        /// Throws rather than prompting when not signed in, so the exception goes to whatever
        /// awaits this task. The billing request for tier "standard" carries dua.lifetime.Token,
        /// which allows it to be cancelled.
        /// </summary>
        internal async System.Threading.Tasks.Task OpenTrialBilling()
        {
            if (client?.SignedIn != true)
            {
                throw new InvalidOperationException(Localization.T("Sign in first."));
            }
            var url = await client.OpenBilling(true, dua.lifetime.Token, "standard");
            dua.OpenMembershipBilling(url);
        }

        internal void PreviewCelebration()
        {
            // Shows the celebration with a locally built vip notice whose expiry is one year after
            // the current time, in Unix milliseconds. No membership state is read or changed here.
            dua.ShowActivationCelebration(new ActivationNotice("vip", DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds(), false), true);
        }

        internal void CloseDialog()
        {
            dialog.Close();
        }

        internal void Rerender()
        {
            // Skips dui while busy is set, the same guard CheckExistingLicence uses.
            if (!busy)
            {
                dui();
            }
        }

        /// <summary>
        /// Closed handler; it drops dua's references to the dialog and its membershipChanged value
        /// so they do not outlive the window.
        /// </summary>
        internal void DialogClosed(object? sender, System.EventArgs e)
        {
            dua.membershipChanged = null;
            dua.membershipDialog = null;
        }
    }

    /// <summary>
    /// Adds buttons for one message to the tools panel. owner is the window whose clipboard is used
    /// and which is passed to exports.
    /// </summary>
    private sealed class MessageToolbar
    {
        public Avalonia.Controls.WrapPanel tools = null!;

        public Avalonia.Controls.Window owner = null!;

        public MimeKit.MimeMessage message = null!;

        public MainWindow main = null!;

        internal void AddTool(string title, System.Action action)
        {
            // The title is localised for the label and again for the automation name, so assistive
            // tools get the same text that is shown.
            var button = Ui.Flat(Localization.T(title), action);
            button.MinHeight = 30;
            AutomationProperties.SetName(button, Localization.T(title));
            tools.Children.Add(button);
        }

        /// <summary>
        /// async void, so exceptions cannot reach the caller; the catch reports them through
        /// main.Info instead. When owner has no clipboard, the copy does nothing.
        /// </summary>
        internal async void CopyText()
        {
            try
            {
                var clipboard = owner.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(MessageExport.Text(message));
                }
            }
            catch (Exception exception)
            {
                await main.Info(Localization.T("Copy"), exception.Message);
            }
        }

        internal void ExportHtml()
        {
            // Both exports delegate to ExportMessageAs and differ only in the format string,
            // "html" or "json".
            main.ExportMessageAs(message, "html", owner);
        }

        internal void ExportJson()
        {
            main.ExportMessageAs(message, "json", owner);
        }
    }

    /// <summary>
    /// Binds one MailRow to MainWindow actions. The Compose calls differ only in the first, second
    /// and fourth flags: Reply passes true, false, false; ReplyAll sets the fourth to true; Forward
    /// passes false, true, false.
    /// </summary>
    private sealed class MailRowActions
    {
        public Torterix.Core.MailRow source = null!;

        public MainWindow main = null!;

        internal MimeKit.MimeMessage LoadMessage()
        {
            // Loads the full message from main.store by the row's Id on every call; nothing is
            // cached here.
            return main.store.Message(source.Id);
        }

        internal void Reply()
        {
            main.Compose(true, false, null, false, source, null, null, null);
        }

        internal void ReplyAll()
        {
            main.Compose(true, false, null, true, source, null, null, null);
        }

        internal void Forward()
        {
            main.Compose(false, true, null, false, source, null, null, null);
        }

        internal void RestoreFromAiSpam()
        {
            main.RestoreAiSpamSelected(source);
        }
    }

    /// <summary>
    /// State for one open message window. host shows either the NativeHtmlView held in html or a
    /// selectable text view, and each switch disposes the current html view first, so at most one
    /// exists at a time.
    /// </summary>
    private sealed class MessageViewer
    {
        public Avalonia.Controls.Window window = null!;

        public MimeKit.MimeMessage message = null!;

        public Avalonia.Controls.TextBlock header = null!;

        public NativeHtmlView? html;

        public Avalonia.Controls.Border host = null!;

        public MailRowActions actions = null!;

        internal void CleanUpSender()
        {
            actions.main.SenderCleanupDialog(actions.source, window);
        }

        /// <summary>
        /// async void with its own catch, so failures surface through Info rather than escaping. A
        /// null path writes nothing.
        /// </summary>
        internal async void SaveMessage()
        {
            try
            {
                var path = await Ui.File(window, true, Localization.T("Save complete message"), "eml");
                if (path != null)
                {
                    await message.WriteToAsync(path);
                }
            }
            catch (Exception exception)
            {
                await actions.main.Info(Localization.T("Save complete message"), exception.Message);
            }
        }

        internal void Print()
        {
            try
            {
                // Falls back from TextBody to the HTML body converted by MailText.FromHtml, and to
                // an empty string when both are null. The printed text is the header, a blank
                // line, then the body.
                var body = message.TextBody ?? MailText.FromHtml(message.HtmlBody ?? "");
                NativePrinting.Print(window, message.Subject ?? "TORTERIX message", header.Text + "\n\n" + body);
            }
            catch (Exception exception)
            {
                // Print is synchronous, so the Info task is discarded instead of awaited.
                _ = actions.main.Info(Localization.T("Printing"), exception.Message);
            }
        }

        internal void ShowText()
        {
            // The html view is disposed and cleared before host.Child is replaced, so no disposed
            // view stays referenced.
            html?.Dispose();
            html = null;
            host.Child = SelectableMailText(MessageExport.Text(message));
            host.Child.Focus();
        }

        internal void ShowHtml()
        {
            html?.Dispose();
            html = null;
            // Messages without an HTML body fall back to the text view; so does any exception
            // thrown while building the HTML view.
            if (message.HtmlBody == null)
            {
                ShowText();
                return;
            }
            try
            {
                // The lambda re-reads settings.Offline each time it runs, so remote access follows
                // later changes to that setting. Automatic images stay off for rows in "__ai_spam"
                // even when the setting is on.
                html = new NativeHtmlView(message, new MailImageCache(actions.main.profile, null), () => !actions.main.settings.Offline, actions.main.settings.AutomaticImages && actions.source.Folder != "__ai_spam", null);
                host.Child = html;
            }
            catch
            {
                ShowText();
            }
        }

        internal void Close()
        {
            window.Close();
        }

        internal void WindowClosed(object? sender, System.EventArgs e)
        {
            // Disposes whichever html view is current when the window closes; the text view needs
            // no disposal.
            html?.Dispose();
        }
    }

    private sealed partial class CombinedInboxChecks
    {
        /// <summary>
        /// These fields must be set before the predicates below run; they compare rows and folders
        /// against the Id or Email of these accounts.
        /// </summary>
        public MainWindow main = null!;

        public Torterix.Core.MailAccount work = null!;

        public Torterix.Core.MailAccount archive = null!;

        public Torterix.Core.MailAccount primary = null!;

        /// <summary>
        /// Composes a message from the account to itself and dates it one hour ahead plus uid
        /// minutes, so each uid gets a distinct Date (uid 3 gives now + 1 h 3 min). It then saves
        /// the parsed message together with its raw bytes under the given folder and uid. The using
        /// block disposes the message after saving.
        /// </summary>
        internal void SeedMessage(Torterix.Core.MailAccount account, string folder, uint uid, string subject)
        {
            using (var message = MailEngine.Compose(account, account.Email, subject, "Complete local account-specific body", Array.Empty<string>()))
            {
                message.Date = DateTimeOffset.UtcNow.AddHours(1).AddMinutes(uid);
                using var stream = new MemoryStream();
                message.WriteTo(stream);
                main.store.SaveMessage(account, folder, uid, "1", message, stream.ToArray(), false, false);
            }
        }

        internal bool WorkPageLoaded()
        {
            // Checks the count of 500 and that the first row belongs to work; the other rows are
            // not inspected.
            return main.rows.Count == 500 && main.rows[0].AccountId == work.Id;
        }

        internal bool IsArchiveOrSent(Torterix.Core.MailRow r)
        {
            // True for any row of the archive account, and for any account's row whose folder is
            // exactly "Sent".
            return r.AccountId == archive.Id || r.Folder == "Sent";
        }

        internal bool WorkPairLoaded()
        {
            // All is only reached once Count is 2, so an empty list cannot pass through the
            // vacuous All.
            return main.rows.Count == 2 && main.rows.All(r => r.AccountId == work.Id);
        }

        internal bool FullPageLoaded()
        {
            return main.rows.Count == 500;
        }

        internal bool IsWork(Torterix.Core.MailRow r)
        {
            return r.AccountId == work.Id;
        }

        internal bool IsOtherAccountFolder(Torterix.Core.MailFolder f)
        {
            return f.AccountId != work.Id;
        }

        internal bool IsPrimary(Torterix.Core.MailRow r)
        {
            return r.AccountId == primary.Id;
        }

        /// <summary>
        /// UnifiedInboxFilled, UnifiedRowsLoaded, UnifiedInboxRefilled, UnifiedRowsReloaded and
        /// UnifiedRowsRestored all test the same two conditions, in one order or the other.
        /// </summary>
        internal bool UnifiedInboxFilled()
        {
            return main.UnifiedInboxSelected && main.rows.Count == 500;
        }

        internal bool UnifiedRowsLoaded()
        {
            return main.rows.Count == 500 && main.UnifiedInboxSelected;
        }

        internal bool SingleAccountPairLoaded()
        {
            // True only when the all-accounts view is off and exactly two rows are loaded,
            // whichever account they come from.
            return !main.AllAccountsSelected && main.rows.Count == 2;
        }

        internal bool IsNotWork(Torterix.Core.MailRow r)
        {
            return r.AccountId != work.Id;
        }

        internal bool UnifiedInboxRefilled()
        {
            return main.UnifiedInboxSelected && main.rows.Count == 500;
        }

        internal bool PrimaryPageLoaded()
        {
            // All would be true for an empty list, but the count check of 500 rules that out
            // first.
            return main.rows.Count == 500 && main.rows.All(r => r.AccountId == primary.Id);
        }

        internal bool UnifiedRowsReloaded()
        {
            return main.rows.Count == 500 && main.UnifiedInboxSelected;
        }

        internal bool ShowsPrimaryAccount(Avalonia.Controls.TextBlock t)
        {
            // Ordinal prefix match on the primary email followed by " · "; a null Text yields
            // false.
            return t.Text?.StartsWith(primary.Email + " · ", StringComparison.Ordinal) ?? false;
        }

        internal bool UnifiedRowsRestored()
        {
            return main.rows.Count == 500 && main.UnifiedInboxSelected;
        }
    }
}
