/*
 * Builds a modal editor for one mail rule and, on save, writes it back into the store's rule list.
 * Two nested helpers keep the form consistent. Changing the match field or the mailbox rebuilds
 * the action choices, which then refreshes the destination folders. Changing the action refreshes
 * only the destinations. The save handler validates the input, swaps the rule into the list by Id,
 * assigns the list back to the store, closes the editor and calls render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using MailKit.Search;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the rule editor; a null existing creates a new rule, otherwise the saved rule with the
    /// same Id is replaced and keeps its Id and Enabled state. The editor is owned by the rules
    /// dialog, whose list render redraws after a save.
    /// </summary>
    private async Task SaveRule(MailRule? existing, Window dialog, Action render)
    {
        var editor = Dialog(Localization.T("Message rule"), 510, 580, true);
        var name = Ui.Input(Localization.T("Rule name"), existing?.Name ?? "");
        var field = new ComboBox { ItemsSource = new[] { "sender", "sender-exact", "subject", "body" }, SelectedItem = existing?.Field ?? "subject", ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((value, _) => Ui.Text(value == "sender-exact" ? Localization.T("Exact sender address") : Localization.T(value ?? ""), 13)) };
        var contains = Ui.Input(Localization.T("Contains"), existing?.Contains ?? "");
        var action = new ComboBox { ItemsSource = new[] { "move", "archive", "junk", "trash", "read", "flag" }, SelectedItem = existing?.Action ?? "move", ItemTemplate = Ui.LocalizedChoice };
        // The first entry is a placeholder account with an empty Id that stands for all mailboxes;
        // local-only accounts are left out.
        var scope = new ComboBox { ItemsSource = new[] { new MailAccount { Id = "", Email = Localization.T("All mailboxes") } }.Concat(accounts.Where(a => !a.LocalOnly)).ToList() };
        AutomationProperties.SetName(field, "Rule match field");
        AutomationProperties.SetName(action, "Rule action");
        AutomationProperties.SetName(scope, "Rule mailbox");
        // A new rule has a null existing, so this picks the empty-Id "All mailboxes" entry.
        scope.SelectedItem = ((IEnumerable<MailAccount>)scope.ItemsSource!).FirstOrDefault(a => a.Id == (existing?.AccountId ?? ""));
        var destination = new ComboBox { ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MailFolder>((folder, _) => Ui.Text(folder?.Name ?? "", 13)) };
        AutomationProperties.SetName(destination, "Rule destination");
        bool exactSender() => field.SelectedItem as string == "sender-exact";
        void updateActions()
        {
            var selected = action.SelectedItem as string ?? existing?.Action ?? "move";
            // Exact-sender rules offer only move, read and flag.
            var actions = exactSender() ? new List<string> { "move", "read", "flag" } : new List<string> { "move", "archive", "junk", "trash", "read", "flag" };
            var scopedAccount = scope.SelectedItem as MailAccount;
            // When editing an exact-sender rule in its own mailbox, its saved action stays offered
            // even if it is not one of those three, so reopening the rule does not silently change
            // it.
            if (exactSender() && existing?.Field == "sender-exact" && existing.AccountId == scopedAccount?.Id && !actions.Contains(existing.Action)) actions.Add(existing.Action);
            action.ItemsSource = actions;
            // Keeps the current choice if it is still offered, else falls back to "move"; for
            // example, switching the field to sender-exact while "trash" is selected changes the
            // action to "move".
            action.SelectedItem = actions.Contains(selected) ? selected : actions[0];
            refreshDestinations();
        }
        void refreshDestinations()
        {
            var accountId = (scope.SelectedItem as MailAccount)?.Id;
            // The empty "All mailboxes" Id lists the folders of the Active account.
            var account = string.IsNullOrEmpty(accountId) ? Active : accounts.FirstOrDefault(a => a.Id == accountId);
            // Prefers the folder selected now, then the rule's saved destination, so a rebuild
            // keeps the user's choice.
            var previous = (destination.SelectedItem as MailFolder)?.Path ?? existing?.Destination;
            var exact = exactSender() && action.SelectedItem as string == "move";
            var targets = account is null
                ? new List<MailFolder>()
                : store.Folders(account.Id).Where(f => exact ? SenderFolderDestinationAllowed(account, f, existing) : f.Kind != "local").ToList();
            destination.ItemsSource = targets;
            // For an exact-sender move there is no default folder, so the user must pick one and
            // the move check at save time catches a missing pick.
            destination.SelectedItem = targets.FirstOrDefault(f => f.Path == previous) ?? (exact ? null : targets.FirstOrDefault());
        }
        field.SelectionChanged += (_, _) => updateActions();
        action.SelectionChanged += (_, _) => refreshDestinations();
        scope.SelectionChanged += (_, _) => updateActions();
        // Fills the action and destination lists once before the editor is shown.
        updateActions();
        var error = Ui.Text("", 12, Ui.Coral);
        editor.Content = new ScrollViewer { Content = Ui.Column(name, Ui.Text(Localization.T("Match field"), 13), field, contains, Ui.Text(Localization.T("Action"), 13), action, Ui.Text(Localization.T("For account"), 13), scope, Ui.Text(Localization.T("Destination folder"), 13), destination, error, Ui.Button(Localization.T("Save rule"), () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(contains.Text)) { error.Text = Localization.T("Give the rule a name and a non-empty matching phrase."); return; }
            // For exact-sender rules the text is reduced to one address by SenderCleanup.Address;
            // a null result fails the check below.
            var exact = field.SelectedItem as string == "sender-exact" ? SenderCleanup.Address(contains.Text) : null;
            var ruleAccount = scope.SelectedItem as MailAccount;
            // An exact-sender rule needs a valid address and a specific mailbox, not "All
            // mailboxes".
            if (field.SelectedItem as string == "sender-exact" && (exact is null || ruleAccount is null || ruleAccount.Id.Length == 0))
            {
                error.Text = Localization.T("Enter one valid sender address and choose its mailbox.");
                return;
            }
            if ((action.SelectedItem as string) == "move" && destination.SelectedItem is null) { error.Text = Localization.T("Choose a destination folder."); return; }
            // Removes the old copy of an edited rule so the add below replaces it instead of
            // duplicating it.
            var updated = store.Rules; updated.RemoveAll(r => r.Id == existing?.Id);
            // A new rule gets a 32-character hex Guid and starts enabled. An exact-sender rule
            // stores the cleaned address, not the typed text. A rule with no chosen folder gets an
            // empty destination.
            updated.Add(new MailRule(existing?.Id ?? Guid.NewGuid().ToString("N"), name.Text, field.SelectedItem as string ?? "subject", exact ?? contains.Text, action.SelectedItem as string ?? "read", (destination.SelectedItem as MailFolder)?.Path ?? "", existing?.Enabled ?? true) { AccountId = ruleAccount?.Id ?? "" });
            store.Rules = updated; editor.Close(); render();
        })) };
        // Awaits until the editor closes; it is modal to the rules dialog.
        await editor.ShowDialog(dialog);
    }

}
