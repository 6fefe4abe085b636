/*
 * Drives a scripted end-to-end check of the contacts window, the signature manager and the letter
 * composer against a throwaway profile folder. Entry seeds one offline account with an inbox,
 * reloads the main window and runs the checks. It exits the process with code 0 on success, or
 * code 1 after writing the exception to composition-failure.json. Run visits the three windows in
 * order, each opened through a MainWindow hook and picked up as the newest owned window. It fills
 * fields by placeholder text, clicks through CreativeQa and asserts against the shared MailStore,
 * so any failed check throws straight back to Entry.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

internal static class CompositionQa
{
    /// <summary>
    /// Both paths end in Environment.Exit, so a caller awaiting this task never resumes.
    /// </summary>
    internal static async Task Entry(MainWindow owner, string profile)
    {
        try
        {
            MailAccount account = new() { Id = "composition-ui", Name = "Jamie Chen", Email = "jamie@example.invalid" };
            // Account and folder data are written into the profile before QaReload, so the reload
            // runs against the seeded data.
            new AccountVault(profile).Save([account]);
            MailStore store = new(profile) { Settings = new UserSettings { Offline = true, Sound = false, SetupComplete = true } };
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0L)]);
            owner.QaReload();
            // Fixed delays let each window build its visual tree before it is searched; the whole
            // script relies on these timings.
            await Task.Delay(150);
            await Run(owner, profile, store);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed assertion below, is recorded here with its full
            // stack text before exiting with code 1.
            File.WriteAllText(Path.Combine(profile, "composition-failure.json"), Json.Write(new { ok = false, error = ex.ToString() }));
            Environment.Exit(1);
        }
    }

    internal static async Task Run(MainWindow owner, string profile, MailStore store)
    {
        // The returned task is held and only awaited after this window is closed further down.
        Task contacts = owner.QaContacts();
        await Task.Delay(140);
        // The newest owned window is taken to be the one just opened, which is why the delay comes
        // first.
        Window people = owner.OwnedWindows.Last();
        await NativeQa.Capture(people, profile, "contacts-designed-empty");
        CreativeQa.Click(people, "Add person");
        // The TextBox list is captured once, after Add person, and reused for the search box
        // later. Each Single lookup throws if a placeholder matches no box or several.
        List<TextBox> inputs = [.. people.GetVisualDescendants().OfType<TextBox>()];
        inputs.Single(b => b.PlaceholderText == "Name").Text = "Morgan Bell";
        inputs.Single(b => b.PlaceholderText == "Email").Text = "morgan@example.invalid";
        inputs.Single(b => b.PlaceholderText == "Company").Text = "Orbit Studio";
        inputs.Single(b => b.PlaceholderText == "Phone").Text = "0205550100";
        inputs.Single(b => b.PlaceholderText == "A little reminder about this person…").Text = "Loves postcards and old typewriters.";
        CreativeQa.Click(people, "Save contact");
        await Task.Delay(120);
        // The save is checked in the store itself, not in the UI, so this proves persistence.
        if (!store.Contacts.Any(p => p.Name == "Morgan Bell" && p.Company == "Orbit Studio" && p.Phone == "0205550100")) throw new Exception("Contact details were not saved.");
        await NativeQa.Capture(people, profile, "contacts-designed-details");
        inputs.Single(b => b.PlaceholderText == "Find a person…").Text = "Orbit";
        await Task.Delay(100);
        // "Orbit" appears only in the company field, so exactly one Contact-tagged item must
        // remain if search covers companies.
        if (people.GetVisualDescendants().OfType<ListBox>().Single().Items.OfType<ListBoxItem>().Count(i => i.Tag is Contact) != 1) throw new Exception("Company search did not filter contacts.");
        // The window is shrunk to capture the compact layout.
        people.Width = 750; people.Height = 550; await Task.Delay(100);
        await NativeQa.Capture(people, profile, "contacts-designed-small");
        people.Close(); await contacts;

        Task signatures = owner.QaSignatures();
        await Task.Delay(120);
        Window manager = owner.OwnedWindows.Last();
        List<TextBox> fields = [.. manager.GetVisualDescendants().OfType<TextBox>()];
        fields.Single(b => b.PlaceholderText == "Signature name").Text = "Studio sign-off";
        // The only ComboBox bound to a string array is the target; index 1 selects its second
        // entry.
        manager.GetVisualDescendants().OfType<ComboBox>().Single(b => b.ItemsSource is string[]).SelectedIndex = 1;
        fields.Single(b => b.PlaceholderText == "Write your signature here…").Text = "<div style='font-family:Georgia,serif;color:#294d3e'><strong>Jamie Chen</strong><br>Designer · Orbit Studio<br><a href='https://example.invalid'>Say a little hello</a></div>";
        manager.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "New messages")).IsChecked = true;
        manager.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Replies & forwards")).IsChecked = true;
        CreativeQa.Click(manager, "Save signature");
        await Task.Delay(420);
        // Both checkboxes apply to the single seeded account, which is why exactly one default
        // entry is expected.
        if (store.Settings.Signatures.Single().Name != "Studio sign-off" || store.Settings.SignatureDefaults.Count != 1) throw new Exception("Signature manager did not save its account defaults.");
        await NativeQa.Capture(manager, profile, "signature-manager-html");
        manager.Close(); await signatures;

        owner.QaCompose();
        await Task.Delay(150);
        Window composer = owner.OwnedWindows.Last();
        TextBox body = composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…");
        body.Text = "Dear Morgan,\n\nA proper little letter, written straight onto the paper.\nThe typewriter, the illustrations and my sign-off all have a place.\n\nSee you soon,";
        composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Subject").Text = "Paper and signature acceptance";
        LetterCanvas document = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
        // The "New messages" default set above should place exactly one HTML signature view inside
        // the letter canvas.
        if (document.GetVisualDescendants().OfType<NativeHtmlView>().Count() != 1) throw new Exception("Automatic signature did not appear in the composer.");
        composer.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 0;
        List<object> geometry = [];
        foreach (string id in new[] { "cloud-letter", "garden-letter", "cat-letter", "puppy-letter", "tropical-letter", "butterfly-letter", "night-letter", "vintage-letter" })
        {
            CreativeQa.Click(composer, "Use " + id);
            await Task.Delay(120);
            // The body origin is mapped into canvas coordinates; `.Value` throws if the two
            // controls share no visual path.
            Point point = body.TranslatePoint(default, document)!.Value;
            await NativeQa.Capture(composer, profile, "stationery-diagnostic-" + id);
            // This debug file is overwritten on every pass, so only the last stationery's layout
            // survives.
            File.WriteAllText(Path.Combine(profile, "composition-layout-debug.json"), Json.Write(new { id, Offset = document.Offset.ToString(), Extent = document.Extent.ToString(), Viewport = document.Viewport.ToString(), body = body.Bounds.ToString(), point = point.ToString(), ancestors = body.GetVisualAncestors().OfType<Control>().Take(12).Select(c => c.GetType().Name + ":" + c.Bounds + ":" + (c is ScrollViewer s ? s.Offset.ToString() : null)).ToArray(), images = document.GetVisualDescendants().OfType<Image>().Select(i => new { os = i.Bounds.ToString(), h = i.Height, s = i.Source?.Size.ToString() }).ToArray() }));
            // For example, with a canvas 600 high, a body at Y 580 fails because 580 + 30 exceeds
            // 600. Width must be at least 180, height at least 30, left at least 40, and the font
            // size must equal the layout's.
            if (body.Bounds.Width < 180 || body.Bounds.Height < 30 || point.Y < 0 || point.Y + 30 > document.Bounds.Height || point.X < 40 || body.FontSize != LetterLayout.For(id).FontSize)
                throw new Exception("Stationery writing area is hidden, cramped or not styled: " + id + " " + point + " " + body.Bounds + " viewport=" + document.Bounds);
            body.Focus(); if (!body.IsFocused) throw new Exception("The letter writing area cannot take typing focus.");
            // Each passing layout is kept for the final report.
            geometry.Add(new { id, left = point.X, top = point.Y, width = body.Bounds.Width, height = body.Bounds.Height, documentHeight = document.Bounds.Height, family = body.FontFamily.Name, size = body.FontSize });
            await NativeQa.Capture(composer, profile, "stationery-writing-" + id);
        }
        // cat-letter is reselected so the saved draft can be checked for that stationery.
        CreativeQa.Click(composer, "Use cat-letter"); await Task.Delay(120);
        CreativeQa.Click(composer, "Choose or manage signatures"); await Task.Delay(80);
        // The menu belongs to the button whose automation name is "Signature", and the item's
        // click event is raised directly rather than through pointer input.
        var menu = composer.GetVisualDescendants().OfType<Button>().Single(b => Avalonia.Automation.AutomationProperties.GetName(b) == "Signature").ContextMenu!;
        menu.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "Remove signature")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
        if (document.GetVisualDescendants().OfType<NativeHtmlView>().Any()) throw new Exception("Signature removal did not clear the visible sign-off.");
        // Two clicks in a row must still leave exactly one signature, so repeated insertion must
        // not stack.
        CreativeQa.Click(composer, "Signature");
        CreativeQa.Click(composer, "Signature");
        if (document.GetVisualDescendants().OfType<NativeHtmlView>().Count() != 1) throw new Exception("One-click signature insertion duplicated the sign-off.");
        CreativeQa.Click(composer, "Save draft");
        Draft saved = store.Drafts().Single(d => d.Subject == "Paper and signature acceptance");
        // The draft must keep the signature apart from the body, as an id plus HTML, while the
        // body text excludes the sign-off lines.
        if (saved.SignatureId == "" || !saved.SignatureHtml.Contains("Jamie Chen") || saved.Body.Contains("Designer · Orbit Studio") || saved.Letter?.Id != "cat-letter")
            throw new Exception("Signed illustrated draft lost its editable document structure.");
        await NativeQa.Capture(composer, profile, "stationery-and-signature");
        CreativeQa.Click(composer, "Preview letter"); await Task.Delay(150);
        Window preview = composer.OwnedWindows.Last();
        // Only the "Jamie Chen" run proves the HTML signature reached the preview's rendered
        // inlines.
        if (!preview.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => Has(t.Inlines))) throw new Exception("HTML signature disappeared from the outgoing preview.");
        await NativeQa.Capture(preview, profile, "stationery-signature-preview");
        preview.Close(); composer.Close();
        // Reopening the saved draft must restore the same body text and a single signature view.
        owner.QaComposeDraft(saved); await Task.Delay(150); composer = owner.OwnedWindows.Last();
        if (composer.GetVisualDescendants().OfType<NativeHtmlView>().Count() != 1 || composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Write your message…").Text != saved.Body)
            throw new Exception("Reopened signed draft changed the message or duplicated its signature.");
        composer.Close();
        // The flags are fixed values, written only when every check above has passed.
        File.WriteAllText(Path.Combine(profile, "composition-report.json"), Json.Write(new { ok = true, geometry, overflowCorrection = true, dropdownWorking = true, removalWorking = true, editableDraftRoundtrip = true, previewWorking = true }));
    }

    /// <summary>
    /// Spans are searched recursively, so a Run nested at any depth matches; for example, Span →
    /// Span → Run("Jamie Chen") returns true, while a null collection returns false.
    /// </summary>
    internal static bool Has(InlineCollection? items) => items is not null && items.Any(i => i is Run r && r.Text == "Jamie Chen" || i is Span s && Has(s.Inlines));
}
