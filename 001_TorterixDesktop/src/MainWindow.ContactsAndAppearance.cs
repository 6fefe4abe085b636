/*
 * Builds the main window's address book, sender shortcuts, the message rules and blocked senders
 * dialog, the appearance dialog, and the access checks for stationery. Each dialog creates its
 * controls in code. It keeps its state in local variables that its local functions capture, and
 * redraws through a local Render. Lists are read from the store, changed, and then assigned back
 * through the store's setter, so every edit is saved as a whole list. Stationery access is allowed
 * either by a subscription or by purchase receipts, which are cached per signed-in owner and
 * refreshed at most every six hours unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the address book as a modal dialog. A search list on the left feeds a detail form on
    /// the right. When the dialog closes, the main window reloads contacts and redraws its message
    /// cards so new names and icons appear.
    /// </summary>
    private async Task ContactsDialog()
    {
        var dialog = Dialog(Localization.T("Your people — address book"), 960, 680);
        dialog.MinWidth = 720;
        dialog.MinHeight = 520;
        FitCreativeWindow(dialog, 960, 680);
        // The address book always uses the light variant with its own fixed colours, whatever the
        // application's theme is.
        dialog.RequestedThemeVariant = ThemeVariant.Light;
        var ink = Brush.Parse("#294D3E");
        var muted = Brush.Parse("#748472");
        var line = Brush.Parse("#DDE5DB");

        // The rows are a 88-pixel header, a 64-pixel search and button bar, the list and form
        // filling the rest, and a 48-pixel footer.
        var outer = new Grid { RowDefinitions = new RowDefinitions("88,64,*,48"), Background = Brushes.White };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("58,*,Auto"), Margin = new Thickness(24, 18) };
        header.Children.Add(new Border { Child = Ui.Icon("contacts", 27, ink), Background = Brush.Parse("#E9F0E1"), CornerRadius = new CornerRadius(14), Width = 46, Height = 46 });
        var headingText = Ui.Column(Ui.Text(Localization.T("Your people"), 25, ink), Ui.Text(Localization.T("Good conversations start with a familiar name."), 12, muted));
        headingText.Spacing = 3; Grid.SetColumn(headingText, 1); header.Children.Add(headingText);
        // Render fills this with the number of contacts that match the current search, not the
        // total.
        var count = Ui.Text("", 12, muted); count.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(count, 2); header.Children.Add(count);
        outer.Children.Add(header);

        var search = Ui.Input(Localization.T("Find a person…"));
        var finder = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(24, 8), ColumnSpacing = 8 };
        finder.Children.Add(search);
        var list = new ListBox();
        list.Background = Brushes.Transparent; list.BorderThickness = new Thickness(0); list.Padding = new Thickness(8);
        // A null item gets an empty Border. Otherwise the row shows the buddy badge, the name, and
        // a second line of company and email, with notes added only when they are not empty.
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Contact>((c, _) => c is null ? new Border() : new Border { Padding = new(10), Child = new Grid { ColumnDefinitions = new("44,*"), Children = { new BuddyBadge(c.BuddyIconId, c.Name, 34), new StackPanel { Spacing = 2, [Grid.ColumnProperty] = 1, Children = { Ui.Text(c.Name, 13, ink), Ui.Text(c.Company + "  •  " + c.Email + (c.Notes is { Length: > 0 } ? "  •  " + c.Notes : ""), 11, muted) } } } } });

        var name = Ui.Input(Localization.T("Name"));
        var email = Ui.Input(Localization.T("Email"));
        var company = Ui.Input(Localization.T("Company"));
        var phone = Ui.Input(Localization.T("Phone"));
        var notes = Ui.Input(Localization.T("A little reminder about this person…")); notes.AcceptsReturn = true; notes.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        notes.MinHeight = 84;
        // The closures below share three values. selected is the contact shown in the form,
        // buddyId is the icon chosen for it but not yet saved, and editing decides whether
        // ShowForm shows inputs with Save or a read-only view with Edit and Delete.
        Contact selected = null;
        string buddyId = "";
        bool editing = false;

        var form = new StackPanel { Spacing = 12, Margin = new Thickness(26, 20) };
        var formTitle = Ui.Text(Localization.T("Make room for a little hello."), 23, ink);
        var detail = Ui.Text(Localization.T("Add someone you know, or bring your address book with you."), 12, muted);
        detail.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var avatar = Ui.Text("+", 27, ink);
        avatar.HorizontalAlignment = HorizontalAlignment.Center; avatar.VerticalAlignment = VerticalAlignment.Center;
        var preview = new Border
        {
            Child = avatar, Width = 48, Height = 48,
            CornerRadius = new CornerRadius(24), Background = Brush.Parse("#EDF1E5"), HorizontalAlignment = HorizontalAlignment.Left
        };
        var heroRow = new Grid { ColumnDefinitions = new ColumnDefinitions("62,*") };
        heroRow.Children.Add(preview);
        var heroText = Ui.Column(formTitle, detail);
        heroText.Spacing = 4;
        Grid.SetColumn(heroText, 1); heroRow.Children.Add(heroText);
        form.Children.Add(heroRow);

        var fields = new StackPanel { Spacing = 7, IsVisible = false };
        Field(Localization.T("NAME"), name);
        Field(Localization.T("EMAIL ADDRESS"), email);
        var twoFields = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        var companyPanel = Ui.Column(Ui.Text(Localization.T("COMPANY"), 11, muted), company);
        companyPanel.Spacing = 5;
        var phonePanel = Ui.Column(Ui.Text(Localization.T("PHONE"), 11, muted), phone);
        phonePanel.Spacing = 5;
        twoFields.Children.Add(companyPanel); Grid.SetColumn(phonePanel, 1); twoFields.Children.Add(phonePanel);
        fields.Children.Add(twoFields);
        Field(Localization.T("NOTES — ONLY ON YOUR PC"), notes);
        var buddyPreview = new Border { Child = new BuddyBadge("", "Your person", 30) };
        var icon = Ui.Button(Localization.T("Choose buddy icon…"), ChooseBuddyIcon);
        var iconRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        iconRow.Children.Add(buddyPreview);
        iconRow.Children.Add(icon);
        // While editing a contact that has no chosen icon, the badge preview follows the address
        // as it is typed.
        email.TextChanged += (_, _) => { if (editing && buddyId.Length == 0) RefreshBuddyPreview(email.Text, ""); };
        Field(Localization.T("BUDDY ICON"), iconRow);
        // Single requires exactly one direct TextBlock child with this label. The company and
        // phone labels sit inside their own columns, so they are not counted.
        var iconLabel = fields.Children.OfType<TextBlock>().Single(text => text.Text == Localization.T("BUDDY ICON"));
        fields.Children.Remove(iconLabel);
        fields.Children.Remove(iconRow);
        // Before the move the children are name label and input (0–1), email label and input
        // (2–3), the company/phone grid (4), notes (5–6), and then the icon label and row.
        // Inserting at 4 and 5 places the icon between email and the company/phone grid.
        fields.Children.Insert(4, iconLabel);
        fields.Children.Insert(5, iconRow);
        form.Children.Add(fields);

        var error = Ui.Text("", 12, Ui.Coral);
        error.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // Picking a row always leaves edit mode, so a selection only shows the read-only view.
        list.SelectionChanged += (_, _) => { editing = false; ShowForm(list.SelectedItem as Contact); };
        search.TextChanged += (_, _) => Render();
        // Clearing the selection raises SelectionChanged, which sets editing to false. For that
        // reason editing is set to true only after the selection is cleared, before the blank form
        // is shown.
        var add = Ui.Button(Localization.T("Add person"), () => { list.SelectedItem = null; editing = true; ShowForm(null); }, true); Grid.SetColumn(add, 1);
        finder.Children.Add(add);
        // The task is discarded because ImportContacts catches its own exceptions and shows them
        // in the form's error line.
        var import = Ui.Button(Localization.T("Import CSV…"), () => _ = ImportContacts()); Grid.SetColumn(import, 2);
        finder.Children.Add(import);
        var export = Ui.Button(Localization.T("Export CSV…"), () => ExportContacts()); Grid.SetColumn(export, 3);
        finder.Children.Add(export); Grid.SetRow(finder, 1); outer.Children.Add(finder);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("290,*"), Margin = new Thickness(16, 8, 16, 0) };
        body.Children.Add(new Border { Child = list, Background = Brush.Parse("#F5F7F0"), CornerRadius = new CornerRadius(12), BorderBrush = line, BorderThickness = new Thickness(1) });
        var right = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        var scroll = new ScrollViewer { Content = form };
        right.Children.Add(scroll);
        var rightFooter = Ui.Column(error, actions);
        rightFooter.Margin = new Thickness(26, 5, 26, 10); rightFooter.Spacing = 5; Grid.SetRow(rightFooter, 1);
        right.Children.Add(rightFooter);
        Grid.SetColumn(right, 1); body.Children.Add(right); Grid.SetRow(body, 2); outer.Children.Add(body);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(24, 8) };
        footer.Children.Add(Ui.Text(Localization.T("A little more personal. Your address book, on your PC."), 11, muted));
        Button done = Ui.Button(Localization.T("Done"), () => dialog.Close());
        Grid.SetColumn(done, 1); footer.Children.Add(done);
        Grid.SetRow(footer, 3); outer.Children.Add(footer);

        // Appends a small caption and its input to the fields panel, in call order. This is why
        // the icon row is moved afterwards.
        void Field(string label, Control input)
        {
            fields.Children.Add(Ui.Text(label, 11, muted));
            fields.Children.Add(input);
        }
        // A null icon id counts as empty, and a blank address makes the badge use a placeholder
        // label instead.
        void RefreshBuddyPreview(string address, string iconId) =>
            buddyPreview.Child = new BuddyBadge(iconId ?? "", string.IsNullOrWhiteSpace(address) ? "Your person" : address, 30);
        async void ChooseBuddyIcon()
        {
            // A null result means the picker was dismissed, so the previously chosen icon stays.
            string pickedFile = await BuddyPicker(dialog, buddyId, email.Text ?? "");
            if (pickedFile is null) return;
            buddyId = pickedFile;
            RefreshBuddyPreview(email.Text, buddyId);
        }
        // A confirmation over the address book: the action gives true; Cancel or closing gives false.
        async Task<bool> Ask(string title, string message, string action, bool danger)
        {
            var prompt = Dialog(title, 460, 240, false);
            var text = Ui.Text(message, 13); text.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            var buttons = new WrapPanel();
            buttons.Children.Add(Ui.Button(Localization.T("Cancel"), () => prompt.Close(false)));
            buttons.Children.Add(Ui.Button(action, () => prompt.Close(true), !danger));
            var content = Ui.Column(Ui.Text(title, 20), text, buttons); content.Margin = new Thickness(22);
            prompt.Content = content;
            return await prompt.ShowDialog<bool>(dialog);
        }
        // Import adds only people whose address is not already in the book, ignoring case, so
        // existing contacts are never overwritten.
        async Task ImportContacts()
        {
            // A null path means the file dialog was cancelled, and nothing is read.
            var file = await Ui.File(dialog, false, Localization.T("Import contacts"), "csv");
            if (file is null) return;
            try
            {
                var imported = MailStore.ParseCsv(await File.ReadAllTextAsync(file));
                var people = store.Contacts;
                foreach (var person in imported)
                    if (!people.Any(p => p.Email.Equals(person.Email, StringComparison.OrdinalIgnoreCase))) people.Add(person);
                store.Contacts = people;
                Render();
            }
            catch (Exception ex) { error.Text = Friendly(ex); }
        }
        async void ExportContacts()
        {
            var file = await Ui.File(dialog, true, Localization.T("Export contacts"), "csv");
            if (file is null) return;
            // Writes the whole stored book, not only the rows the search currently shows.
            try { await File.WriteAllTextAsync(file, MailStore.ContactsCsv(store.Contacts)); }
            catch (Exception ex) { error.Text = Friendly(ex); }
        }
        void Render()
        {
            string needle = search.Text ?? "";
            var filtered = store.Contacts.Where(p => needle.Length == 0 || (p.Name + " " + p.Email).Contains(needle, StringComparison.CurrentCultureIgnoreCase)).ToList();
            list.ItemsSource = filtered;
            count.Text = Localization.Format("{0} PEOPLE", filtered.Count);
        }
        // Fills the form from person, or clears it when person is null. It also rebuilds the
        // action buttons for the current editing mode, so it must be called again whenever editing
        // changes.
        void ShowForm(Contact person)
        {
            selected = person;
            name.Text = person?.Name ?? "";
            email.Text = person?.Email ?? ""; company.Text = person?.Company ?? ""; phone.Text = person?.Phone ?? ""; notes.Text = person?.Notes ?? "";
            buddyId = person?.BuddyIconId ?? "";
            RefreshBuddyPreview(email.Text, buddyId);
            // The round preview shows the name's first character in upper case, so "ada" shows
            // "A". With no name it shows "+".
            avatar.Text = string.IsNullOrEmpty(person?.Name) ? "+" : person.Name[..1].ToUpperInvariant();
            fields.IsVisible = editing;
            formTitle.Text = person is null ? Localization.T("Make room for a little hello.") : person.Name;
            detail.Text = person is null ? Localization.T("Add someone you know, or bring your address book with you.") : person.Email;
            error.Text = "";
            // The buttons are recreated on each call, so each button captures the person shown at
            // that moment.
            actions.Children.Clear();
            if (editing)
            {
                actions.Children.Add(Ui.Button(Localization.T("Save details"), () =>
                {
                    string typedEmail = (email.Text ?? "").Trim();
                    // Nothing is written until the address passes NativeMail.ValidAddress, and an
                    // empty address is refused first.
                    if (typedEmail.Length == 0 || !NativeMail.ValidAddress(typedEmail)) { error.Text = Localization.T("Enter a valid email address before saving."); return; }
                    string typedName = (name.Text ?? "").Trim();
                    // A contact saved without a name takes its address as its name.
                    if (typedName.Length == 0) typedName = typedEmail;
                    var people = store.Contacts;
                    // The stored entry is found again by Id. If nothing was selected, or that Id
                    // is no longer in the book, index stays -1 and a new contact with a fresh
                    // 32-character hex id is appended.
                    var saved = selected is null ? null : people.FirstOrDefault(p => p.Id == selected.Id);
                    var index = saved is null ? -1 : people.IndexOf(saved);
                    // Contact is an immutable record, so the edited entry replaces the stored one.
                    saved = (saved ?? new Contact(Guid.NewGuid().ToString("N"), typedName, typedEmail)) with
                    {
                        Name = typedName, Email = typedEmail, Company = company.Text ?? "", Phone = phone.Text ?? "", Notes = notes.Text ?? "",
                        BuddyIconId = BuddyIcons.Valid(buddyId)
                    };
                    if (index < 0) people.Add(saved); else people[index] = saved;
                    store.Contacts = people;
                    // Leaving edit mode before Render and ShowForm means the saved contact comes
                    // back in the read-only view with Edit and Delete.
                    editing = false;
                    Render();
                    ShowForm(saved);
                }, true));
            }
            else if (person is not null)
            {
                // Only the explicit action enables typing. Clicking a row must not reveal the form.
                actions.Children.Add(Ui.Button(Localization.T("Edit"), () => { editing = true; ShowForm(person); }, true));
                actions.Children.Add(Ui.Button(Localization.T("Delete"), async () =>
                {
                    // Passing danger as true means the Remove button is shown without the primary
                    // style. Cancelling or closing the prompt returns before anything is removed.
                    if (!await Ask(Localization.T("Remove this person?"), Localization.T("Their photo, notes and details will leave Torterix on this PC. Your label history remains untouched."), Localization.T("Remove"), true)) return;
                    var people = store.Contacts;
                    // Removal is by Id. Clearing the selection and calling ShowForm(null) returns
                    // the form to its blank welcome state.
                    people.RemoveAll(p => p.Id == person.Id); store.Contacts = people; editing = false; list.SelectedItem = null; Render(); ShowForm(null);
                }));
            }
        }

        // Fills the list and the blank form before the content is attached and the dialog is
        // shown.
        Render();
        ShowForm(null);
        dialog.Content = outer;
        await dialog.ShowDialog(this);
        // This runs only after the modal dialog closes. It copies the edited contacts into the
        // main window's list and rebinds the card list through null so its items are rebuilt with
        // the new contacts.
        buddyPeople = store.Contacts;
        ConfigureColumns();
        cardList.ItemsSource = null;
        cardList.ItemsSource = rows;
        await ShowSelected();
    }

    /// <summary>
    /// Adds the first From mailbox of the selected message as a contact unless its address is
    /// already stored, ignoring case. The confirmation is shown either way.
    /// </summary>
    private async Task AddSender()
    {
        if (table.SelectedItem is not MailRow row) return;
        MailboxAddress sender = store.Message(row.Id).From.Mailboxes.FirstOrDefault(); if (sender is null) return;
        var contacts = store.Contacts;
        if (!contacts.Any(c => c.Email.Equals(sender.Address, StringComparison.OrdinalIgnoreCase)))
        {
            // A sender with no display name is stored under their address.
            contacts.Add(new Contact(Guid.NewGuid().ToString("N"), string.IsNullOrEmpty(sender.Name) ? sender.Address : sender.Name, sender.Address));
            store.Contacts = contacts;
        }
        await Info(Localization.T("Added to your people"), sender.ToString());
    }

    /// <summary>
    /// Adds the first From address of the selected message to the blocked list once, comparing
    /// without regard to case, then explains where blocked messages go.
    /// </summary>
    private async Task BlockSender()
    {
        if (table.SelectedItem is not MailRow row) return;
        MailboxAddress sender = store.Message(row.Id).From.Mailboxes.FirstOrDefault(); if (sender is null) return;
        var blocked = store.Blocked;
        if (!blocked.Contains(sender.Address, StringComparer.OrdinalIgnoreCase)) { blocked.Add(sender.Address); store.Blocked = blocked; }
        await Info(Localization.T("Sender blocked"), Localization.Format("Future messages from {0} will move to Junk when received. Manage this under Tools → Message rules & blocked senders.", sender.Address));
    }

    /// <summary>
    /// Opens a scrolling dialog that lists rules in their stored order and blocked senders, each
    /// with its own controls. Every change writes the list back to the store and rebuilds the
    /// panel.
    /// </summary>
    private async Task RulesAndBlocked()
    {
        var dialog = Dialog(Localization.T("Message rules & blocked senders"), 740, 590, true);
        var panel = new StackPanel { Spacing = 12 };
        // A rule reads as its name, then what it matches and what it does.
        string RuleLabel(MailRule rule) => Localization.Format("{0} · {1} “{2}” → {3}", rule.Name, Localization.T(rule.Field), rule.Contains,
            rule.Action == "move" ? store.Folders(rule.AccountId).FirstOrDefault(f => f.Path == rule.Destination)?.Name ?? rule.Destination : Localization.T(rule.Action));
        // Rules run in list order, so moving one swaps it with its neighbour.
        void MoveRule(string id, int offset)
        {
            // For example, with rules [A, B, C], moving C up gives i = 2 and j = 1, so the result
            // is [A, C, B]. Moving A up gives j = -1 and changes nothing, as does an unknown id.
            var rules = store.Rules; var i = rules.FindIndex(r => r.Id == id); var j = i + offset;
            if (i < 0 || j < 0 || j >= rules.Count) return;
            (rules[i], rules[j]) = (rules[j], rules[i]); store.Rules = rules; Render();
        }
        void RemoveRule(string id) { var rules = store.Rules; rules.RemoveAll(r => r.Id == id); store.Rules = rules; Render(); }
        // The rules run over what each inbox holds now, as they would for new arrivals.
        async void ApplyRulesToInbox()
        {
            try
            {
                // Local-only accounts are skipped, as are accounts without an inbox folder. Rules
                // run over the rows that store.Rows returns for each inbox, one account after
                // another.
                foreach (var account in accounts.Where(a => !a.LocalOnly))
                    if (store.Folders(account.Id).FirstOrDefault(f => f.Kind == "inbox") is { } inbox)
                        await engine.ApplyRules(account, store.Rows(account.Id, inbox.Path, "", 0, 500), lifetime.Token);
                // Reloads the main window's rows and folders so the moved messages show there.
                // Errors go to the main status line because nothing waits on this method.
                ReloadRows(); RefreshFolders();
            }
            catch (Exception ex) { status.Text = Friendly(ex); }
        }
        // Clears and rebuilds the whole panel from the store. Edit and Add pass Render to SaveRule
        // so the list redraws after a rule is saved.
        void Render()
        {
            panel.Children.Clear();
            panel.Children.Add(Ui.Text("Recognise their face.", 24, null));
            panel.Children.Add(Ui.Text(Localization.T("Automatic actions happen when a message arrives. Blocking moves future messages to Junk and never deletes anything."), 12, Ui.Muted));
            panel.Children.Add(Ui.Bold("RULES IN ORDER"));
            foreach (MailRule rule in store.Rules)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"), Margin = new Thickness(0, 4) };
                var text = Ui.Text(RuleLabel(rule), 12.5); text.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis; row.Children.Add(text);
                var up = Ui.Button("↑", () => MoveRule(rule.Id, -1)); var down = Ui.Button("↓", () => MoveRule(rule.Id, 1)); var remove = Ui.Button("✕", () => RemoveRule(rule.Id)); var edit = Ui.Button(Localization.T("Edit"), () => SaveRule(rule, dialog, Render));
                Grid.SetColumn(up, 1); Grid.SetColumn(down, 2); Grid.SetColumn(remove, 3); Grid.SetColumn(edit, 4);
                row.Children.Add(up); row.Children.Add(down); row.Children.Add(remove); row.Children.Add(edit); panel.Children.Add(row);
            }
            panel.Children.Add(Ui.Button(Localization.T("Add rule"), () => SaveRule(null, dialog, Render)));
            panel.Children.Add(Ui.Bold("BLOCKED SENDERS"));
            foreach (string sender in store.Blocked)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4) };
                row.Children.Add(Ui.Text(sender, 12.5));
                // Removes every entry equal to this address, ignoring case, then checks mail so
                // that sender's messages are fetched again under the new list.
                var unblock = Ui.Button(Localization.T("Allow"), async () => { var blocked = store.Blocked; blocked.RemoveAll(item => item.Equals(sender, StringComparison.OrdinalIgnoreCase)); store.Blocked = blocked; Render(); await CheckMail(); });
                Grid.SetColumn(unblock, 1); row.Children.Add(unblock); panel.Children.Add(row);
            }
            if (store.Blocked.Count == 0) panel.Children.Add(Ui.Text(Localization.T("No blocked senders. Open a message, choose Message, then See and react."), 12, Ui.Muted));
            // ApplyRulesToInbox returns at its first await, so Render runs while the rules are
            // still being applied.
            panel.Children.Add(Ui.Button(Localization.T("Apply these rules now"), () => { ApplyRulesToInbox(); Render(); }, true));
        }
        Render();
        dialog.Content = new ScrollViewer { Content = panel };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lets the user pick a skin, a reading pane position, a list layout and a preview size between
    /// 20 and 80. Nothing changes until Apply is pressed.
    /// </summary>
    private async Task AppearanceDialog()
    {
        var dialog = Dialog(Localization.T("Skins & appearance"), 500, 500, true);
        var theme = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "light", "dark" }, SelectedItem = settings.Theme };
        var pane = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "bottom", "right", "hidden" }, SelectedItem = settings.ReadingPane };
        var layout = new ComboBox { ItemTemplate = Ui.LocalizedChoice, ItemsSource = new[] { "classic", "modern" }, SelectedItem = settings.Layout };
        var ratio = new Slider { Minimum = 20, Maximum = 80, Value = settings.PreviewPercent };
        var apply = Ui.Button(Localization.T("Apply"), () =>
        {
            // Any combo box left without a selection falls back to light, bottom or classic.
            settings.Theme = theme.SelectedItem as string ?? "light"; settings.ReadingPane = pane.SelectedItem as string ?? "bottom"; settings.Layout = layout.SelectedItem as string ?? "classic"; settings.PreviewPercent = ratio.Value;
            // The settings are saved before ApplyAppearance reads them. The workspace is rebuilt
            // after the dialog closes so the new pane and layout take effect.
            store.Settings = settings; ApplyAppearance(); dialog.Close(); ShowWorkspace();
        }, true);
        dialog.Content = Ui.Column(Ui.Text(Localization.T("Make yourself at home"), 24), Ui.Text(Localization.T("Skin"), 13), theme, Ui.Text(Localization.T("Reading pane"), 13), pane, Ui.Text(Localization.T("Message list"), 13), layout, Ui.Text(Localization.T("Preview size"), 13), ratio, apply);
        await dialog.ShowDialog(this);
    }

    private void ApplyAppearance()
    {
        Ui.Theme(settings.Theme); Background = Ui.Canvas;
        // The toolbar is recoloured only when the root's second child is a Border holding a Grid.
        // Any other layout leaves it as it was.
        if (root.Children.Count > 1 && root.Children[1] is Border border && border.Child is Grid toolbar) toolbar.Background = Ui.Toolbar(settings.Theme);
        if (Application.Current is { } app) app.RequestedThemeVariant = settings.Theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>
    /// With a subscription, this goes straight to compose. Otherwise it opens the letters library
    /// when at least one custom stationery is unlocked, and offers the upgrade when none is.
    /// </summary>
    private void CreativeGallery()
    {
        if (HasSubscriptionFeatures) { Compose(); return; }
        if (settings.CustomStationery.Any(CanUsePaper)) { OpenCreativeLibrary("Letters"); return; } OfferCreativeUpgrade("Stationery");
    }

    /// <summary>
    /// Receipts belong to this owner string. A QA run with the corporate flag uses a fixed subject,
    /// a signed-in membership uses its account subject, and otherwise the owner is empty, meaning
    /// no one.
    /// </summary>
    private string PaperOwner => Program.IsQa && corporateSignedInForQa ? "synthetic-corporate-account" : membership?.SignedIn == true ? membership.AccountSubject : "";

    private PurchasedStationery PaperReceipts
    {
        get
        {
            string owner = PaperOwner;
            // The receipts are rebuilt only when the owner changes, and are null for an empty
            // owner. Resetting lastPaperOrderCheck to its default makes the next refresh for a new
            // owner run without waiting out the six hours.
            if (purchasedPapers?.Subject != owner) { purchasedPapers = owner.Length == 0 ? null : new PurchasedStationery(profile, owner); lastPaperOrderCheck = default; }
            return purchasedPapers;
        }
    }

    /// <summary>
    /// A subscription unlocks every paper. Without one, a paper is usable only when the current
    /// owner's receipts include its design.
    /// </summary>
    private bool CanUsePaper(StationeryTemplate paper) => HasSubscriptionFeatures || (PaperReceipts?.HasDesign(paper) ?? false);

    private bool AllowPaper(StationeryTemplate paper)
    {
        if (CanUsePaper(paper)) return true;
        OfferCreativeUpgrade("Stationery");
        return false;
    }

    /// <summary>
    /// Lists only the custom stationery the user may use, and offers the upgrade instead when that
    /// list is empty.
    /// </summary>
    private async Task PurchasedPaperChoices(Window owner, Action<StationeryTemplate> use)
    {
        var owned = settings.CustomStationery.Where(CanUsePaper).ToList();
        if (owned.Count == 0) { await OfferUpgrade("Stationery"); return; }
        var dialog = Dialog(Localization.T("Your company letterheads"), 540, 540);
        var papers = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
        // Access is checked again when a paper is clicked, not only when the list is built. With
        // no use callback, the chosen paper opens in a new message.
        foreach (var paper in owned) papers.Children.Add(Ui.Button(paper.Name, () => { if (!AllowPaper(paper)) return; dialog.Close(); if (use is null) Compose(customStationery: paper); else use(paper); }));
        papers.Children.Add(Ui.Button(Localization.T("Close"), () => dialog.Close()));
        dialog.Content = new ScrollViewer { Content = papers };
        await dialog.ShowDialog(owner ?? this);
    }

    /// <summary>
    /// Returns the order check that is already running, so overlapping calls share one request.
    /// Otherwise it starts a new check or returns a completed task.
    /// </summary>
    private Task RefreshPurchasedPaperOrders(bool force = false)
    {
        Task pending = checkingPaperOrders;
        if (pending is not null && !pending.IsCompleted) return checkingPaperOrders;
        // Because && binds tighter than ||, the six-hour limit applies only when force is false.
        // With the last check two hours ago, a normal call does nothing, while a forced call
        // starts a refresh.
        if (Program.IsQa || quiescing || settings.Offline || PaperReceipts is null || membership is null
            || !force && DateTimeOffset.UtcNow - lastPaperOrderCheck < TimeSpan.FromHours(6))
            return Task.CompletedTask;
        checkingPaperOrders = pending = RefreshPaperOrders(membership, PaperOwner);
        return pending;
    }
}

/// <summary>
/// Used by the address book's Save, which refuses to store a contact whose address fails this
/// check.
/// </summary>
static class NativeMail
{
    // An address counts as valid when MimeKit reads it as one mailbox with an @ in it.
    internal static bool ValidAddress(string address) => MailboxAddress.TryParse(address, out var mailbox) && mailbox.Address.Contains('@');
}
