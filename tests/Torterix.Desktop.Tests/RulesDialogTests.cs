/*
 * Builds an offline profile with one mailbox and two saved folders before the UI starts. On the UI
 * thread, it adds a rule through the rules dialog and its editor, then checks that the dialog
 * lists the rule. The rule the window's store holds is handed back by Run and checked off the UI
 * thread.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Tools → Message rules & blocked senders… as a user reaches it (HeadlessDesktop: the program's window behind the
// installation check, on a profile made beforehand).
[Collection("Desktop")]
public sealed class RulesDialogTests
{
    /// <summary>
    /// Finds a control by its accessibility name; Single throws when no control or more than one
    /// matches, so each name used here must be unique in the dialog.
    /// </summary>
    static T Named<T>(Window dialog, string name) where T : Control =>
        dialog.GetVisualDescendants().OfType<T>().Single(c => AutomationProperties.GetName(c) == name);

    [Fact]
    public void AGeneralRuleAddedThroughTheDialogIsSaved()
    {
        var profile = HeadlessDesktop.NewProfile("rules");
        Directory.CreateDirectory(profile);
        var account = new MailAccount { Id = "acct-rita", Name = "rita", Email = "rita@example.invalid", Username = "rita", Password = "-", ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid" };
        new AccountVault(profile).Save([account]);
        // Offline, so that the window opens no connection to the made-up server.
        var store = new MailStore(profile);
        // The with-expression keeps every loaded setting and changes only Offline.
        store.Settings = store.Settings with { Offline = true };
        // Saving the folders first gives the editor's destination list a Receipts entry to pick.
        store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox"), new MailFolder(account.Id, "Receipts", "Receipts", "folder")]);
        var rules = HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            HeadlessDesktop.Pick(window, "Message rules & blocked senders…");
            var dialog = HeadlessDesktop.Dialog("Message rules & blocked senders");
            HeadlessDesktop.Click(dialog, "Add rule");
            var editor = HeadlessDesktop.Dialog("Message rule");
            var boxes = editor.GetVisualDescendants().OfType<TextBox>().ToList();
            boxes.Single(b => b.PlaceholderText == "Rule name").Text = "Keep receipts";
            boxes.Single(b => b.PlaceholderText == "Contains").Text = "receipt";
            var scope = Named<ComboBox>(editor, "Rule mailbox");
            scope.SelectedItem = scope.Items.OfType<MailAccount>().Single(a => a.Id == account.Id);
            var destination = Named<ComboBox>(editor, "Rule destination");
            destination.SelectedItem = destination.Items.OfType<MailFolder>().Single(f => f.Path == "Receipts");
            HeadlessDesktop.Click(editor, "Save rule");
            Assert.True(HeadlessDesktop.Until(() => !editor.IsVisible), "the rule editor stays open");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(dialog, "Keep receipts · subject “receipt” → Receipts")), "the new rule is not listed");
            dialog.Close();
            // Reads the window's own store through its private field, so the result is what the
            // open window saved.
            return ((MailStore)HeadlessDesktop.Field(window, "store")!).Rules;
        });
        var rule = Assert.Single(rules);
        // One tuple compares all seven fields, so a mismatch shows every value at once.
        Assert.Equal(("Keep receipts", "subject", "receipt", "move", "Receipts", account.Id, true), (rule.Name, rule.Field, rule.Contains, rule.Action, rule.Destination, rule.AccountId, rule.Enabled));
    }
}
