/*
 * Builds the main window's address-book dialog, adds or blocks the sender of the selected message,
 * and provides the dialogs for message rules, blocked senders and appearance. Each dialog builds
 * its controls in code and keeps its working state in local variables that nested functions
 * capture. Changes are saved by reading a list from store, changing it and assigning it back,
 * after which the dialog's Refresh rebuilds what is shown. In the contacts dialog, Refresh filters
 * the list and calls ShowForm, which also rebuilds the action buttons; Save and Remove write to
 * store and then call Refresh. When a dialog closes, the main view is updated again, through the
 * list rebinding after contacts or through ApplyAppearance and ShowWorkspace after appearance.
 */
#pragma warning disable CS8632

// Contacts, sender blocking, message rules and appearance.
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Torterix.Core;
using Microsoft.Win32;
using MimeKit;
using System.Net.Http;
using MimeKit.Cryptography;
using SkiaSharp;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Torterix.Desktop;

public partial class MainWindow
{
    async Task ContactsDialog()
    {
        var people = Dialog(Localization.T("Your people — address book"), 960, 680);
        people.MinWidth = 720; people.MinHeight = 520;
        FitCreativeWindow(people, 960, 680);
        // The address book is always drawn in the light variant, whatever settings.Theme holds.
        people.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        var ink = Brush.Parse("#294D3E"); var muted = Brush.Parse("#748472"); var line = Brush.Parse("#DDE5DB");
        // The rows hold, from top to bottom, the header, the filter bar, the list beside the form,
        // and the footer with Done.
        var root = new Grid { RowDefinitions = new("88,64,*,48"), Background = Brushes.White };
        var header = new Grid { ColumnDefinitions = new("58,*,Auto"), Margin = new(24, 18) };
        header.Children.Add(new Border { Child = Ui.Icon("contacts", 27, ink), Background = Brush.Parse("#E9F0E1"), CornerRadius = new(14), Width = 46, Height = 46 });
        var title = Ui.Column(Ui.Text(Localization.T("Your people"), 25, ink), Ui.Text(Localization.T("Good conversations start with a familiar name."), 12, muted)); title.Spacing = 3; Grid.SetColumn(title, 1); header.Children.Add(title);
        var count = Ui.Text("", 12, muted); count.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(count, 2); header.Children.Add(count);
        root.Children.Add(header);
        var filter = Ui.Input(Localization.T("Find a person…")); var filters = new Grid { ColumnDefinitions = new("*,Auto,Auto,Auto"), ColumnSpacing = 8, Margin = new(24, 8) }; filters.Children.Add(filter);
        var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(8) };
        var name = Ui.Input(Localization.T("Name")); var email = Ui.Input(Localization.T("Email")); var company = Ui.Input(Localization.T("Company")); var phone = Ui.Input(Localization.T("Phone"));
        var notes = Ui.Input(Localization.T("A little reminder about this person…")); notes.AcceptsReturn = true; notes.TextWrapping = TextWrapping.Wrap; notes.MinHeight = 84;
        // selected is the contact shown in the form, or null for a new one. buddyId is the icon
        // that Save will store. editing is true only while the blank new-person form is open,
        // which keeps Refresh from replacing that form with the list selection.
        Contact? selected = null; string buddyId = ""; bool editing = false;
        var form = new StackPanel { Spacing = 12, Margin = new(26, 20) };
        var formTitle = Ui.Text(Localization.T("Make room for a little hello."), 23, ink);
        var detail = Ui.Text(Localization.T("Add someone you know, or bring your address book with you."), 12, muted); detail.TextWrapping = TextWrapping.Wrap;
        var avatar = Ui.Text("+", 27, ink); avatar.HorizontalAlignment = HorizontalAlignment.Center; avatar.VerticalAlignment = VerticalAlignment.Center;
        var avatarFrame = new Border { Child = avatar, Width = 48, Height = 48, CornerRadius = new(24), Background = Brush.Parse("#EDF1E5"), HorizontalAlignment = HorizontalAlignment.Left };
        var heading = new Grid { ColumnDefinitions = new("62,*") }; heading.Children.Add(avatarFrame);
        var titleText = Ui.Column(formTitle, detail); titleText.Spacing = 4; Grid.SetColumn(titleText, 1); heading.Children.Add(titleText);
        form.Children.Add(heading);
        // Each Field call adds two children, the label and then its control, so the positions in
        // fields depend on the order of these calls.
        var fields = new StackPanel { Spacing = 7, IsVisible = false }; void Field(string label, Control c) { fields.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = muted }); fields.Children.Add(c); }
        Field(Localization.T("NAME"), name); Field(Localization.T("EMAIL ADDRESS"), email);
        var twoFields = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12 };
        var companyField = Ui.Column(Ui.Text(Localization.T("COMPANY"), 11, muted), company); companyField.Spacing = 5;
        var phoneField = Ui.Column(Ui.Text(Localization.T("PHONE"), 11, muted), phone); phoneField.Spacing = 5;
        twoFields.Children.Add(companyField); Grid.SetColumn(phoneField, 1); twoFields.Children.Add(phoneField); fields.Children.Add(twoFields);
        Field(Localization.T("NOTES — ONLY ON YOUR PC"), notes);
        Border buddyPreview = new() { Child = new BuddyBadge("", "Your person", 30) };
        // BuddyPicker yields null on cancel, and then buddyId and the preview are left unchanged.
        // Otherwise the preview is rebuilt with the chosen icon.
        var chooseBuddy = Ui.Button(Localization.T("Choose buddy icon…"), async () => { if (await BuddyPicker(people, buddyId, email.Text ?? "") is { } chosen) { buddyId = chosen; buddyPreview.Child = new BuddyBadge(email.Text ?? "", name.Text ?? "", 30, buddyId); } });
        var buddyChooser = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        buddyChooser.Children.Add(buddyPreview); buddyChooser.Children.Add(chooseBuddy);
        // Typing an address redraws the preview from the current address and name only. The
        // buddyId variable is not touched here, so Save still stores whatever was last chosen.
        email.TextChanged += (_, _) => buddyPreview.Child = new BuddyBadge(email.Text ?? "", name.Text ?? "", 30);
        Field(Localization.T("BUDDY ICON"), buddyChooser);
        // The variable holds the BUDDY ICON label, whatever its name says. Single throws unless
        // exactly one label has that localized text.
        var notesLabel = fields.Children.OfType<TextBlock>().Single(t => t.Text == Localization.T("BUDDY ICON"));
        fields.Children.Remove(notesLabel); fields.Children.Remove(buddyChooser);
        // Before this, fields holds the name label and box, the email label and box, twoFields,
        // the notes label and box, and then the buddy label and chooser. After removing the buddy
        // pair and inserting it at 4 and 5, the order is name, email, buddy icon, company/phone,
        // notes.
        fields.Children.Insert(4, notesLabel); fields.Children.Insert(5, buddyChooser);
        form.Children.Add(fields);
        var error = Ui.Text("", 12, Ui.Coral); error.TextWrapping = TextWrapping.Wrap;
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        void ShowForm(Contact? c)
        {
            // Addresses ending in @torterix.local are shown read-only: the form is disabled and no
            // Save or Remove button is offered. A null contact is also counted as "read" here, but
            // the form stays enabled because of the "|| c is null" below.
            bool read = c is null || c.Email.EndsWith("@torterix.local", StringComparison.OrdinalIgnoreCase);
            // Passing null switches the form to the new-person state (editing = true). Any real
            // contact clears editing, so the next Refresh may move the form to the list selection.
            selected = c; editing = c is null; buddyId = c?.BuddyId ?? ""; error.Text = "";
            if (c is null) { name.Text = email.Text = company.Text = phone.Text = notes.Text = ""; formTitle.Text = Localization.T("Make room for a little hello."); detail.Text = Localization.T("Add someone you know, or bring your address book with you."); fields.IsVisible = true; buddyPreview.Child = new BuddyBadge("", "Your person", 30); }
            else if (read) { name.Text = c.Name; email.Text = c.Email; formTitle.Text = Localization.T("They deserve quiet, cozy animations."); detail.Text = Localization.T("torterix.local opens the world of Anidote, not an inbox."); fields.IsVisible = false; }
            else { name.Text = c.Name; email.Text = c.Email; company.Text = c.Company ?? ""; phone.Text = c.Phone ?? ""; notes.Text = c.Notes ?? ""; formTitle.Text = Localization.T("A small update can make room for cake."); detail.Text = Localization.T("A private note, a buddy icon, and the quiet confidence that comes with knowing who it is."); fields.IsVisible = true; buddyPreview.Child = new BuddyBadge(email.Text ?? "", name.Text ?? "", 30, c.BuddyId ?? ""); }
            form.IsEnabled = !read || c is null; error.Text = ""; actions.Children.Clear();
            // The buttons are rebuilt on every call, so their handlers act on the current selected
            // value. Read-only entries get only Write email and Back. Write email closes the
            // address book after Compose opens.
            if (c is not null) { if (!read) actions.Children.Add(Ui.Button(Localization.T("Save changes"), async () => await Save(), true)); actions.Children.Add(Ui.Button(Localization.T("Write email"), () => { Compose(false, false, selected!.Email, false, null, null, null, null); people.Close(); })); actions.Children.Add(Ui.Button(Localization.T("Back to all people"), () => ShowForm(null))); if (!read) actions.Children.Add(Ui.Button(Localization.T("Remove"), async () => await Remove(), false)); }
            else { actions.Children.Add(Ui.Button(Localization.T("Add person"), async () => await Save(), true)); actions.Children.Add(Ui.Button(Localization.T("Import CSV…"), async () => await ImportCsv())); actions.Children.Add(Ui.Button(Localization.T("Export CSV…"), async () => await ExportCsv())); }
        }
        void Refresh()
        {
            // The query is trimmed, so "  ann " filters the same way as "ann".
            var all = store.Contacts; var q = (filter.Text ?? "").Trim();
            // Matching ignores case across name, email and company. For example, "acme" matches a
            // contact whose company is "ACME Ltd". With an empty query, the unfiltered store list
            // itself is shown.
            var shown = string.IsNullOrEmpty(q) ? all : all.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Email.Contains(q, StringComparison.OrdinalIgnoreCase) || (c.Company ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            buddyPeople = store.Contacts;
            // The template is set again on every refresh. The second line joins company, address
            // and, only when notes are non-empty, the notes, with bullets between them.
            list.ItemTemplate = new FuncDataTemplate<Contact>((c, _) => new Border { Padding = new(10), Child = new Grid { ColumnDefinitions = new("44,*"), Children = { new BuddyBadge(c.Email, c.Name, 34, c.BuddyId), new StackPanel { Spacing = 2, Children = { Ui.Text(c.Name, 13, ink), Ui.Text(c.Company + "  •  " + c.Email + (c.Notes is { Length: > 0 } ? "  •  " + c.Notes : ""), 11, muted) } }.Let(x => Grid.SetColumn((Control)x, 1)) } } });
            // With 3 of 10 contacts matching the filter, the header reads "3 of 10".
            list.ItemsSource = shown; count.Text = $"{shown.Count} of {all.Count}";
            // The form follows the list selection, or else the first match. If nothing matches,
            // FirstOrDefault gives null, and ShowForm(null) opens the blank form and sets editing.
            if (!editing) ShowForm(list.SelectedItem as Contact ?? shown.FirstOrDefault());
        }
        async Task Save()
        {
            // This guards the same read-only rule as ShowForm, in case Save is reached while an
            // @torterix.local entry is selected.
            if (selected is not null && selected.Email.EndsWith("@torterix.local", StringComparison.OrdinalIgnoreCase)) return;
            string em = email.Text?.Trim() ?? "";
            if (!Regex.IsMatch(em, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { error.Text = Localization.T("Please use an address like name@place.com."); return; }
            // An edit keeps the existing Id and State. A new contact gets a 32-hex-digit GUID and
            // Contact.StateApproved. Only the name and email are trimmed.
            var all = store.Contacts; var item = new Contact(selected?.Id ?? Guid.NewGuid().ToString("N"), name.Text?.Trim(), em, company.Text, phone.Text, notes.Text, UpdateNow(), buddyId, selected?.State ?? Contact.StateApproved);
            // A contact with a matching Id is replaced in place, and any other is appended.
            // ShowForm(item) after Refresh keeps the saved contact on screen and clears editing.
            int i = all.FindIndex(c => c.Id == item.Id); if (i < 0) all.Add(item); else all[i] = item; store.Contacts = all; Refresh(); ShowForm(item);
        }
        async Task Remove()
        {
            if (selected is null || selected.Email.EndsWith("@torterix.local", StringComparison.OrdinalIgnoreCase)) return;
            // Activate brings the address book forward again after the question. A result of 0 is
            // the only answer that goes on to remove the contact.
            var r = await Ui.AskAsync(this, Localization.T("Say goodbye?"), Localization.Format("Remove {0} from your people? {1}", new object[] { selected.Name, Localization.T("This only affects this PC.") })); people.Activate();
            // The removal matches by Id, so only this contact goes. Because editing is false here,
            // Refresh moves the form to the list selection or the first remaining person.
            if (r != 0) return; var all = store.Contacts; all.RemoveAll(c => c.Id == selected.Id); store.Contacts = all; Refresh();
        }
        list.SelectionChanged += (_, _) => ShowForm(list.SelectedItem as Contact); filter.TextChanged += (_, _) => Refresh();
        // The index-based SetColumn calls rely on the filter box being child 0, so the three
        // buttons become children 1, 2 and 3.
        filters.Children.Add(Ui.Button(Localization.T("Add person"), () => ShowForm(null), true)); Grid.SetColumn(filters.Children[1], 1);
        filters.Children.Add(Ui.Button(Localization.T("Import CSV…"), async () => await ImportCsv())); Grid.SetColumn(filters.Children[2], 2);
        filters.Children.Add(Ui.Button(Localization.T("Export CSV…"), async () => await ExportCsv())); Grid.SetColumn(filters.Children[3], 3); Grid.SetRow(filters, 1); root.Children.Add(filters);
        var listBox = new Border { Child = list, Background = Brush.Parse("#F5F7F0"), CornerRadius = new(12), BorderBrush = line, BorderThickness = new(1) };
        var editor = new Grid { ColumnDefinitions = new("290,*") }; editor.Margin = new(16, 8, 16, 0); editor.Children.Add(listBox);
        var scroller = new Grid { RowDefinitions = new("*,Auto") }; scroller.Children.Add(new ScrollViewer { Content = form }); var footer = Ui.Column(error, actions); footer.Margin = new(26, 5, 26, 10); footer.Spacing = 5; Grid.SetRow(footer, 1); scroller.Children.Add(footer);
        Grid.SetColumn(scroller, 1); editor.Children.Add(scroller); Grid.SetRow(editor, 2); root.Children.Add(editor);
        var bottom = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(24, 8) }; bottom.Children.Add(Ui.Text(Localization.T("A little more personal. Your address book, on your PC."), 11, muted));
        bottom.Children.Add(Ui.Button(Localization.T("Done"), () => people.Close())); Grid.SetColumn(bottom.Children[1], 1); Grid.SetRow(bottom, 3); root.Children.Add(bottom);
        // The dialog opens on the blank add form. After it closes, the card list's ItemsSource is
        // set to null and then to rows, which forces the list to rebind and pick up changed names
        // and icons.
        Refresh(); ShowForm(null); people.Content = root; await people.ShowDialog(this); buddyPeople = store.Contacts; ConfigureColumns(); cardList.ItemsSource = null; cardList.ItemsSource = rows; await ShowSelected();
    }
    async Task AddSender()
    {
        // The command does nothing unless a message row is selected in the table.
        if (table.SelectedItem is not MailRow row) return;
        // Only the first From mailbox is used. A message with no From mailbox is ignored.
        var sender = store.Message(row.Id).From.Mailboxes.FirstOrDefault(); if (sender is null) return;
        var current = store.Contacts; bool exists = current.Any(c => c.Email.Equals(sender.Address, StringComparison.OrdinalIgnoreCase));
        // When the sender has no display name, the address is used as the contact name.
        if (!exists) { current.Add(new Contact(Guid.NewGuid().ToString("N"), string.IsNullOrEmpty(sender.Name) ? sender.Address : sender.Name, sender.Address)); store.Contacts = current; }
        // The confirmation is shown even when the address was already in the address book.
        await Info(Localization.T("Added to your people"), sender.ToString());
    }

    async Task BlockSender()
    {
        if (table.SelectedItem is not MailRow row) return;
        var sender = store.Message(row.Id).From.Mailboxes.FirstOrDefault(); if (sender is null) return;
        var blocked = store.Blocked;
        // The address is stored once, in the case it arrived with, and the duplicate check ignores
        // case.
        if (!blocked.Contains(sender.Address, StringComparer.OrdinalIgnoreCase)) { blocked.Add(sender.Address); store.Blocked = blocked; }
        await Info(Localization.T("Sender blocked"), Localization.Format("Future messages from {0} will move to Junk when received. Manage this under Tools → Message rules & blocked senders.", new object[] { sender.Address }));
    }

    async Task RulesAndBlocked()
    {
        var dialog = Dialog(Localization.T("Message rules & blocked senders"), 740, 590, true);
        StackPanel panel = new() { Spacing = 12 };
        // Every change rebuilds the whole panel from store, so the rule and blocked lists always
        // show what is saved.
        void Refresh()
        {
            panel.Children.Clear();
            panel.Children.Add(Ui.Text(Localization.T("A kind way to keep nuisances out"), 24, null));
            panel.Children.Add(Ui.Text(Localization.T("Rules stay on this PC and run locally when mail arrives. Blocked addresses are moved to Junk immediately."), 13, null));
            panel.Children.Add(Ui.Text(Localization.T("Rules"), 18, null));
            if (store.Rules.Count == 0) panel.Children.Add(Ui.Text(Localization.T("No rules yet — your next idea can live happily ever after."), 12, null));
            // The loop walks a new list from ToList, so the delete handlers can rewrite
            // store.Rules without changing the sequence being enumerated.
            foreach (MessageRule rule in store.Rules.ToList())
            {
                var enabled = new CheckBox { IsChecked = rule.Enabled, Content = Localization.T("On") };
                // The toggle reads the rules again, finds this rule by Id, sets Enabled and saves.
                // It does not rebuild the panel, because the checkbox already shows the new state.
                enabled.IsCheckedChanged += (_, _) => { var rs = store.Rules; rs.First(r => r.Id == rule.Id).Enabled = enabled.IsChecked == true; store.Rules = rs; };
                var delete = Ui.Button(Localization.T("Delete"), () => { var rs = store.Rules; rs.RemoveAll(r => r.Id == rule.Id); store.Rules = rs; Refresh(); });
                // Any stored field value not listed here is shown as "sender".
                string fieldName = rule.Field switch
                {
                    "recipient" => Localization.T("recipient"),
                    "subject" => Localization.T("subject"),
                    "body" => Localization.T("body"),
                    "cc" => Localization.T("Cc"),
                    "account" => Localization.T("account"),
                    _ => Localization.T("sender")
                };
                // Any operation other than "endsWith" or "is" is shown as "contains".
                string operationName = rule.Operation == "endsWith" ? Localization.T("ends with") :
                    rule.Operation == "is" ? Localization.T("is") : Localization.T("contains");
                panel.Children.Add(new Border { Padding = new(10), Background = Brush.Parse("#FFF"), CornerRadius = new(10), BorderBrush = Brush.Parse("#DDE5DB"), BorderThickness = new(1), Child = new Grid { ColumnDefinitions = new("*,Auto,Auto"), Children = { Ui.Text($"{fieldName}  {operationName}  “{rule.Value}”", 12, null), enabled, delete } } });
                Grid.SetColumn(enabled, 1); Grid.SetColumn(delete, 2);
            }
            // The combo boxes hold untranslated keys, which are what get saved. Ui.LocalizedChoice
            // only translates them for display.
            var field = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "sender", "recipient", "subject", "body", "cc", "account" }, SelectedItem = "sender" };
            var op = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "contains", "is", "endsWith" }, SelectedItem = "contains" };
            var value = Ui.Input(Localization.T("Text to match"), ""); var target = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "inbox", "junk", "flag" }, SelectedItem = "inbox" };
            panel.Children.Add(Ui.Text(Localization.T("New rule"), 17)); panel.Children.Add(new Grid { ColumnDefinitions = new("150,140,*,140"), ColumnSpacing = 8, Children = { field, op, value, target } });
            Grid.SetColumn(op, 1); Grid.SetColumn(value, 2); Grid.SetColumn(target, 3);
            // A blank or whitespace-only value saves nothing. A new rule gets an Id of "r" plus a
            // GUID, and a missing choice falls back to sender, contains or inbox.
            panel.Children.Add(Ui.Button(Localization.T("Save rule"), () => { var rs = store.Rules; if (string.IsNullOrWhiteSpace(value.Text)) return; rs.Add(new MessageRule("r" + Guid.NewGuid().ToString("N"), value.Text!.Trim(), field.SelectedItem?.ToString() ?? "sender", op.SelectedItem?.ToString() ?? "contains", target.SelectedItem?.ToString() ?? "inbox")); store.Rules = rs; Refresh(); }, true));
            panel.Children.Add(Ui.Text(Localization.T("Blocked senders"), 18));
            if (store.Blocked.Count == 0) panel.Children.Add(Ui.Text(Localization.T("Nobody is on the no-visitor list."), 12));
            foreach (string blocked in store.Blocked.ToList())
            {
                // Unblocking removes every entry equal to this address with case ignored,
                // including copies stored in different case.
                var unblock = Ui.Button(Localization.T("Unblock"), () => { var bs = store.Blocked; bs.RemoveAll(b => b.Equals(blocked, StringComparison.OrdinalIgnoreCase)); store.Blocked = bs; Refresh(); });
                panel.Children.Add(new Border { Padding = new(10), Background = Brush.Parse("#FFE8E8"), CornerRadius = new(10), Child = new Grid { ColumnDefinitions = new("*,Auto"), Children = { Ui.Text(blocked, 12, null), unblock } } });
                Grid.SetColumn(unblock, 1);
            }
        }
        Refresh(); dialog.Content = new ScrollViewer { Content = panel }; await dialog.ShowDialog(this);
    }
    async Task AppearanceDialog()
    {
        var dialog = Dialog(Localization.T("Skins & appearance"), 500, 500, true);
        // Each combo box starts on the saved setting, and the saved key is also what Apply writes
        // back.
        var theme = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "light", "dark" }, SelectedItem = settings.Theme };
        var pane = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "bottom", "right", "hidden" }, SelectedItem = settings.ReadingPane };
        var layout = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "classic", "modern" }, SelectedItem = settings.Layout };
        // The preview size can be set only from 20 to 80, starting from the saved percentage.
        var ratio = new Slider { Minimum = 20, Maximum = 80, Value = settings.PreviewPercent };
        dialog.Content = Ui.Column(
            Ui.Text(Localization.T("Make yourself at home"), 24), Ui.Text(Localization.T("Skin"), 13), theme, Ui.Text(Localization.T("Reading pane"), 13), pane, Ui.Text(Localization.T("Message list"), 13), layout, Ui.Text(Localization.T("Preview size"), 13), ratio,
            Ui.Button(Localization.T("Apply"), () => { settings.Theme = theme.SelectedItem as string ?? "light"; settings.ReadingPane = pane.SelectedItem as string ?? "bottom"; settings.Layout = layout.SelectedItem as string ?? "classic"; settings.PreviewPercent = ratio.Value; store.Settings = settings; ApplyAppearance(); dialog.Close(); ShowWorkspace(); }, true));
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// The custom palette is applied first, then the window background, then the toolbar, and
    /// finally the Avalonia theme variant for the whole app.
    /// </summary>
    void ApplyAppearance()
    {
        Ui.Theme(settings.Theme); Background = Ui.Canvas;
        // The toolbar brush is set only when the second child of root is a Border around a Grid.
        // Any other layout leaves the toolbar as it is.
        if (root.Children.Count > 1 && root.Children[1] is Border badge && badge.Child is Grid headingLayout) headingLayout.Background = Ui.Toolbar(settings.Theme);
        // Only "dark" selects the dark variant, and every other theme value maps to light.
        if (Avalonia.Application.Current is { } app) app.RequestedThemeVariant = settings.Theme == "dark" ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
    }

    /// <summary>
    /// Opens a compose window with both leading flags set to false and no other arguments.
    /// </summary>
    void CreativeGallery() { Compose(false, false); }

}
