using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Tools → Message rules & blocked senders… as a user reaches it (HeadlessDesktop: the program's window behind the
// installation check, on a profile made beforehand).
[Collection("Desktop")]
public sealed class RulesDialogTests
{
    static Window Dialog(string title)
    {
        Window? dialog = null;
        Assert.True(HeadlessDesktop.Until(() => (dialog = HeadlessDesktop.Windows().LastOrDefault(w => w.Title == title && w.IsVisible)) != null), title + " is not shown");
        return dialog!;
    }

    static void Click(Window dialog, string caption) =>
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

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
        store.Settings = store.Settings with { Offline = true };
        store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox"), new MailFolder(account.Id, "Receipts", "Receipts", "folder")]);
        var rules = HeadlessDesktop.Run(() =>
        {
            MainWindow window = null!; try { window = HeadlessDesktop.Open(profile); } catch (Exception e) { File.WriteAllText("/tmp/h16a-dbg.txt", e.ToString() + "\n" + Environment.StackTrace); throw; }
            HeadlessDesktop.BehindTheCheck(window);
            static IEnumerable<MenuItem> Items(ItemsControl menu) => menu.Items.OfType<MenuItem>().SelectMany(m => Items(m).Prepend(m));
            Items(window.GetVisualDescendants().OfType<Menu>().First()).Single(m => m.Header as string == "Message rules & blocked senders…").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var dialog = Dialog("Message rules & blocked senders");
            Click(dialog, "Add rule");
            var editor = Dialog("Message rule");
            var boxes = editor.GetVisualDescendants().OfType<TextBox>().ToList();
            boxes.Single(b => b.PlaceholderText == "Rule name").Text = "Keep receipts";
            boxes.Single(b => b.PlaceholderText == "Contains").Text = "receipt";
            var scope = Named<ComboBox>(editor, "Rule mailbox");
            scope.SelectedItem = scope.Items.OfType<MailAccount>().Single(a => a.Id == account.Id);
            var destination = Named<ComboBox>(editor, "Rule destination");
            destination.SelectedItem = destination.Items.OfType<MailFolder>().Single(f => f.Path == "Receipts");
            Click(editor, "Save rule");
            Assert.True(HeadlessDesktop.Until(() => !editor.IsVisible), "the rule editor stays open");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Shows(dialog, "Keep receipts · subject “receipt” → Receipts")), "the new rule is not listed");
            dialog.Close();
            return ((MailStore)typeof(MainWindow).GetField("store", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!).Rules;
        });
        var rule = Assert.Single(rules);
        Assert.Equal(("Keep receipts", "subject", "receipt", "move", "Receipts", account.Id, true), (rule.Name, rule.Field, rule.Contains, rule.Action, rule.Destination, rule.AccountId, rule.Enabled));
    }
}
