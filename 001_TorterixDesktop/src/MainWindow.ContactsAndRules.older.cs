/*
 * Builds two modal dialogs for the main window: an address book for adding, editing, removing,
 * importing and exporting contacts, and a list of mail rules and blocked senders. Each dialog
 * keeps its state in local variables that nested functions capture, and it rebuilds its controls
 * from the store after each change instead of patching single rows. In the address book, render
 * fills the list from store.Contacts as filtered by the search box. Selecting a row calls
 * showPerson to load the form, and showPerson calls actbar so the buttons match the current
 * selection. Saving writes the whole list back to store.Contacts and then refreshes the list, the
 * form, buddyPeople and the window's columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using Torterix.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every control and handler is wired before the final await on ShowDialog. Because the method
    /// is async void, callers cannot await it or observe its exceptions.
    /// </summary>
    async void Contacts()
    {
        IBrush ink = Ui.Ink, muted = Ui.Muted;
        var dialog = Dialog(Localization.T("Address book"), 760, 520);
        var search = Ink("", 14, UserFacingText.SearchPlaceholder);
        var error = Ui.Text("", 11, Ui.Coral);
        var avatarText = Ui.Text("+", 22, ink);
        // selected is the contact being edited, or null for a new entry. editing switches actbar
        // from a lone Add button to the Save set. buddyId is the chosen icon id that goes into the
        // saved contact.
        var selected = null as Contact;
        var editing = false;
        var buddyId = "";
        var fields = Ui.Column();
        fields.IsVisible = false;
        var name = Ink("", 22, "Your person");
        var email = Ink("", 18, "name@example.com");
        var company = Ink("", 19, "Carrier or company");
        var phone = Ink("", 20, "Number");
        var notes = Ink("", 18, "Dietary needs, preferences, payroll number...");
        var found = Ui.Text("0", 16);
        var rows = new ListBox { Classes = { "torterixList" } };
        // The preview badge resolves from both buddyId and the typed email, and it falls back to
        // the "Your person" label while the name is null.
        var buddyPreview = new Border { Width = 34, Height = 30, CornerRadius = new CornerRadius(15), Background = Brush.Parse("#FFFFFF"), Child = new BuddyBadge(BuddyIcons.Resolve(buddyId, email.Text), name.Text ?? "Your person", 30) };
        void field(string label, Control input)
        {
            fields.Children.Add(Ui.Text(Localization.T(label), 11, muted));
            fields.Children.Add(input);
        }
        // A null result from the picker means nothing was chosen, so the previous buddyId and
        // preview stay as they are.
        async void pickBuddy()
        {
            var chosen = await BuddyPicker(dialog, buddyId, email.Text ?? "");
            if (chosen == null) return;
            buddyId = chosen;
            buddyPreview.Child = new BuddyBadge(BuddyIcons.Resolve(buddyId, email.Text), name.Text ?? "Your person", 30);
        }
        // The preview is rebuilt on each keystroke in name or email because the resolved icon and
        // label depend on both fields, not only on buddyId.
        void refreshBuddy(object? sender, TextChangedEventArgs e) => buddyPreview.Child = new BuddyBadge(BuddyIcons.Resolve(buddyId, email.Text), name.Text ?? "Your person", 30);
        var formTitle = Ui.Text("Someone new. A new hello.", 28);
        var detail = Ui.Text("Save their details. Keep the conversation close.", 12, muted);
        var actions = new WrapPanel { [Grid.RowProperty] = 5 };
        // Passing null clears every field for a new entry. editing still becomes true, so a blank
        // form also gets a Save button. Any earlier error text is cleared.
        void showPerson(Contact? person)
        {
            selected = person; editing = true; fields.IsVisible = true;
            name.Text = person?.Name ?? ""; email.Text = person?.Email ?? ""; company.Text = person?.Company ?? ""; phone.Text = person?.Phone ?? ""; notes.Text = person?.Notes ?? "";
            buddyId = person?.BuddyIconId ?? "";
            buddyPreview.Child = new BuddyBadge(BuddyIcons.Resolve(buddyId, person?.Email), person?.Name ?? "Your person", 30);
            avatarText.Text = person == null ? "+" : Initial(person.Name);
            formTitle.Text = person == null ? Localization.T("Someone new. A new hello.") : person.Name;
            detail.Text = person == null ? Localization.T("Save their details. Keep the conversation close.") : person.Email;
            error.Text = "";
            actbar();
        }

        // Rebuilds the whole list. The optional id reselects that contact after the rebuild.
        // Setting SelectedItem raises SelectionChanged, which calls showPerson again.
        void render(string? id = null)
        {
            var contacts = store.Contacts; var q = search.Text ?? "";
            // The filter is a case-insensitive substring match over name, email and company joined
            // by spaces. For example, "acme" matches a contact whose company is "ACME Ltd", and an
            // empty search matches every contact. The results are sorted by name in the current
            // culture.
            var shown = contacts.Where(c => (c.Name + " " + c.Email + " " + c.Company).Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The count is of all stored contacts, not of the filtered rows.
            found.Text = Localization.Format("{0} contacts", contacts.Count);
            rows.Items.Clear();
            foreach (var person in shown)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*"), Margin = new Thickness(4, 9) };
                row.Children.Add(new Border { Width = 37, Height = 37, CornerRadius = new CornerRadius(19), Background = Brush.Parse("#E7EEDE"), Child = new BuddyBadge(BuddyIcons.Resolve(person.BuddyIconId, person.Email), person.Name, 34) });
                var text = Ui.Column(Ui.Text(person.Name, 14, ink), Ui.Text(person.Email, 11, muted)); text.Spacing = 3; foreach (var l in text.Children.OfType<TextBlock>()) l.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(text, 1); row.Children.Add(text);
                rows.Items.Add(new ListBoxItem { Content = row, Tag = person, HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            // This placeholder is disabled and carries no Contact tag, so the selection handler
            // ignores it. Its text tells an empty address book apart from a search with no
            // matches.
            if (shown.Count == 0) rows.Items.Add(new ListBoxItem { IsEnabled = false, Content = Ui.Text(contacts.Count == 0 ? Localization.T("Your first hello starts here.\nAdd a person or import a CSV.") : Localization.T("No matches. Try a name or email."), 12, muted), Padding = new Thickness(16, 22) });
            if (id != null) { var item = rows.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as Contact)?.Id == id); if (item != null) rows.SelectedItem = item; }
        }
        void actbar()
        {
            actions.Children.Clear();
            if (!editing) { actions.Children.Add(Ui.Button(Localization.T("Add person"), () => { showPerson(null); }, true)); return; }
            actions.Children.Add(Ui.Button(Localization.T("Save contact"), () =>
            {
                if (string.IsNullOrWhiteSpace(name.Text) || !MimeKit.MailboxAddress.TryParse(email.Text, out var parsed) || !parsed.Address.Contains('@')) { error.Foreground = Ui.Coral; error.Text = Localization.T("Add a name and a valid email address."); return; }
                var list = store.Contacts;
                // The duplicate check skips the contact's own id, so re-saving an edited contact
                // with an unchanged email is allowed.
                if (list.Any(p => p.Id != selected?.Id && p.Email.Equals(parsed.Address, StringComparison.OrdinalIgnoreCase))) { error.Foreground = Ui.Coral; error.Text = Localization.T("That email address is already in your people."); return; }
                // Editing keeps the existing id. A new contact gets a GUID in "N" format, which is
                // 32 hex digits with no dashes.
                var person = new Contact(selected?.Id ?? Guid.NewGuid().ToString("N"), name.Text.Trim(), parsed.Address)
                {
                    Company = company.Text?.Trim() ?? "",
                    Phone = phone.Text?.Trim() ?? "",
                    Notes = notes.Text ?? "",
                    BuddyIconId = BuddyIcons.Valid(buddyId),
                };
                // The old entry is removed by id and the new one is appended. The list order does
                // not matter because render sorts by name. buddyPeople and ConfigureColumns update
                // the main window with the changed list.
                list.RemoveAll(p => p.Id == person.Id); list.Add(person); store.Contacts = list; buddyPeople = list; ConfigureColumns(); render(person.Id); showPerson(person);
                error.Foreground = ink; error.Text = Localization.T("Contact saved on this PC.");
            }, true));
            if (selected != null)
            {
                actions.Children.Add(Ui.Button(Localization.T("Write an email"), () =>
                {
                    // The sender is the active account unless that account is missing or
                    // local-only. In that case the default non-local account is used, then any
                    // non-local account.
                    var account = Active; var from = account == null || account.LocalOnly ? accounts.FirstOrDefault(a => !a.LocalOnly && a.Default) ?? accounts.FirstOrDefault(a => !a.LocalOnly) : account;
                    if (from == null) { error.Text = Localization.T("Add an email account before writing."); return; }
                    // The address book closes before the composer opens. The draft is addressed to
                    // the selected contact's email with an empty subject and body.
                    dialog.Close(); Compose(false, false, new Draft(Guid.NewGuid().ToString("N"), from.Id, selected.Email, "", "", new List<string>()), false);
                }, false));
                actions.Children.Add(Ui.Button(Localization.T("Remove"), async () =>
                {
                    // The confirmation is a nested modal owned by the address book dialog, not by
                    // the main window.
                    var confirm = Dialog(Localization.T("Remove contact?"), 430, 260, true);
                    // Removal filters by id and writes the remaining list back. The form then
                    // resets to a blank new entry and the list is rebuilt.
                    confirm.Content = Ui.Column(Ui.Text(Localization.Format("Remove {0} from your address book?", selected.Name), 16), Ui.Text(Localization.T("Your emails will stay safely in your mailbox."), 12), Ui.Button(Localization.T("Remove contact"), () => { store.Contacts = store.Contacts.Where(c => c.Id != selected.Id).ToList(); confirm.Close(); showPerson(null); render(); }, true), Ui.Button(Localization.T("Cancel"), () => confirm.Close(), false));
                    await confirm.ShowDialog(dialog);
                }, false));
            }
        }
        // The columns are the list, a 24-pixel gap and a 330-pixel form card. The rows are the
        // search area, a gap, the list and card, a gap, and a 150-pixel strip.
        var shell = new Grid { Margin = new Thickness(28), ColumnDefinitions = new ColumnDefinitions("*,24,330"), RowDefinitions = new RowDefinitions("Auto,12,*,14,150") };
        var leftTop = new StackPanel { Spacing = 10 };
        leftTop.Children.Add(search);
        // Import adds only people whose email is not already present, compared without case.
        // Duplicates inside the file are skipped as well, because contacts grows during the loop.
        // For example, with a@x stored and a file of A@X and b@y, added is 1. Read and parse
        // errors are shown in the error line. Export writes every stored contact.
        var actionRow = new WrapPanel(); actionRow.Children.Add(Ui.Button(Localization.T("Add person"), () => showPerson(null), true)); actionRow.Children.Add(Ui.Button(Localization.T("Import contacts"), async () => { var file = await Ui.File(dialog, false, Localization.T("Import contacts"), "csv"); if (file == null) return; try { var imported = MailStore.ParseCsv(await System.IO.File.ReadAllTextAsync(file)); var contacts = store.Contacts; var added = 0; foreach (var person in imported) { if (!contacts.Any(p => p.Email.Equals(person.Email, StringComparison.OrdinalIgnoreCase))) { contacts.Add(person); added++; } } store.Contacts = contacts; render(); detail.Text = Localization.Format("{0} people added. Your existing contacts are kept.", added); } catch (Exception exception) { error.Text = exception.Message; } }, false)); actionRow.Children.Add(Ui.Button(Localization.T("Export contacts"), async () => { var file = await Ui.File(dialog, true, Localization.T("Export contacts"), "csv"); if (file != null) try { await System.IO.File.WriteAllTextAsync(file, MailStore.ContactsCsv(store.Contacts)); detail.Text = Localization.T("Your address book was exported."); } catch (Exception ex) { error.Text = ex.Message; } }));
        actionRow.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close(), false));
        leftTop.Children.Add(actionRow); shell.Children.Add(leftTop); shell.Children.Add(found);
        shell.Children.Add(rows); Grid.SetRow(rows, 2);
        var right = Ui.Card(28);
        var body = new StackPanel { Spacing = 12 };
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("46,*") };
        top.Children.Add(avatarText);
        var heading = Ui.Column(formTitle, detail); Grid.SetColumn(heading, 1); top.Children.Add(heading);
        body.Children.Add(Ui.Column(Ui.Text(Localization.T("Address book"), 12, ink), Ui.Text(Localization.T("All contacts"), 25, ink), Ui.Text(Localization.T("Your person carries their carrier or company in their pocket."), 12, muted)));
        body.Children.Add(top);
        var followRow = new WrapPanel();
        followRow.Children.Add(Ui.Text(Localization.T("Buddy icon"), 11, muted));
        followRow.Children.Add(new Button { Content = buddyPreview, Classes = { "torterixCircleButton" }, Width = 34, Height = 34, Padding = new Thickness(2) });
        followRow.Children.Add(Ui.Button(Localization.T("Choose icon"), pickBuddy, false));
        body.Children.Add(followRow);
        field("Full name", name);
        field("Email address", email);
        field("Company or carrier", company);
        field("Mobile or work number", phone);
        field("Notes", notes);
        body.Children.Add(fields);
        body.Children.Add(actions);
        body.Children.Add(error);
        right.Child = new ScrollViewer { Content = body }; shell.Children.Add(right); Grid.SetColumn(right, 2); Grid.SetRow(right, 2);
        Grid.SetRow(actions, 4); Grid.SetColumnSpan(actions, 3);
        dialog.Content = shell;
        name.TextChanged += refreshBuddy;
        email.TextChanged += refreshBuddy;
        // Only items tagged with a Contact load the form, so clicking the placeholder does
        // nothing.
        rows.SelectionChanged += (_, _) => { if (rows.SelectedItem is ListBoxItem item && item.Tag is Contact person) showPerson(person); };
        search.TextChanged += (_, _) => render();
        // The list is filled first, and then the form opens as a blank new entry with its Save
        // button before the dialog is shown.
        render();
        showPerson(null);
        rows.Focus();
        AccessibilityRouter.ApplyKeyboardFocusVisuals(dialog);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Like the address book, this dialog rebuilds its whole panel from store.Rules and
    /// store.Blocked after each removal or unblock.
    /// </summary>
    async void Rules()
    {
        var dialog = Dialog(Localization.T("Rules"), 660, 560);
        var panel = Ui.Column();
        void render()
        {
            panel.Children.Clear(); panel.Children.Add(Ui.Text(Localization.T("Rules for new mail"), 23));
            foreach (var rule in store.Rules)
            {
                var check = new CheckBox { Content = Localization.Format("{0} · {1} contains “{2}” → {3}", rule.Name, rule.Field, rule.Contains, rule.Action), IsChecked = rule.Enabled };
                // Toggling a checkbox changes the rule object in place and then saves the rules,
                // and Track is given a label for the operation.
                check.IsCheckedChanged += (_, _) => { rule.Enabled = check.IsChecked == true; Track(SaveRules(), "rules save"); };
                panel.Children.Add(check);
                var tools = new WrapPanel();
                tools.Children.Add(Ui.Button(Localization.T("Edit"), () => Track(RuleEditor(rule), "rule edit"), false));
                // The rule is removed from store.Rules directly, saved, and then the panel is
                // rebuilt so its checkbox and buttons disappear.
                tools.Children.Add(Ui.Button(Localization.T("Remove"), () => { store.Rules.Remove(rule); Track(SaveRules(), "rule remove"); render(); }, false));
                panel.Children.Add(tools);
            }
            panel.Children.Add(Ui.Button(Localization.T("Add rule"), () => RuleEditor(null), true));
            panel.Children.Add(Ui.Text(Localization.T("Blocked senders"), 19));
            // Each Unblock button captures its own sender, because a foreach variable is scoped to
            // each iteration. The blocked list is read, changed and assigned back to store.Blocked
            // before saving.
            foreach (var sender in store.Blocked) panel.Children.Add(Ui.Button(Localization.Format("Unblock: {0}", sender), () => { var rules = store.Blocked; rules.Remove(sender); store.Blocked = rules; Track(SaveRules(), "sender unblock"); render(); }, false));
            panel.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close(), false));
        }
        // Escape closes the dialog. Every other key goes to VoiceOverNavigation.Handle for
        // screen-reader navigation.
        dialog.KeyDown += async (_, key) => { if (key.Key == Key.Escape) { dialog.Close(); return; } await VoiceOverNavigation.Handle(key, dialog); };
        // The panel is filled before it becomes the dialog content, so the dialog opens with its
        // rules already listed.
        render(); dialog.Content = new ScrollViewer { Content = panel }; await dialog.ShowDialog(this);
    }
}
