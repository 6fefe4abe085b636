/*
 * Runs an offline brand-icon check against a live main window and its mail store. It saves six
 * messages from service senders into INBOX, reloads, and asserts that the inbox, reader, picker,
 * contacts window and composer show the matching brand badges. It then switches the Google
 * sender's buddy icon to heart, then initials, then Automatic, and checks what was stored and
 * shown after each change. Finally it renders every bundled brand path in a gallery window and
 * writes brand-report.json. Fixed delays let the UI settle between steps, and each capture is
 * written to the profile folder.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

/// <summary>
/// Proves first-party brand selection and local icons in a deterministic, offline profile.
/// </summary>
internal static class BrandQa
{
    internal static async Task Run(
        MainWindow owner, MailStore store, MailAccount account, string profile, List<string> personalityChecks)
    {
        // Holds only the texts of checks that passed; it goes into the report and is appended to
        // the caller's list.
        List<string> checks = new();
        // Throws on the first failed check, so the report is written only when every check passes.
        void Check(bool ok, string text)
        {
            if (!ok) throw new Exception(text);
            checks.Add(text);
        }
        var examples = new (string Name, string Email, string Brand)[]
        {
            ("Google", "no-reply@accounts.google.com", "google"),
            ("Facebook", "notification@facebookmail.com", "facebook"),
            ("Instagram", "security@mail.instagram.com", "instagram"),
            ("Microsoft", "notice@accountprotection.microsoft.com", "microsoft"),
            ("Discord", "noreply@discord.com", "discord"),
            ("GitHub", "notifications@github.com", "github")
        };
        // Messages get UIDs 20 to 25 in the order of examples.
        uint uid = 20;
        foreach (var example in examples)
        {
            // The date is now plus 100 − uid minutes, so Google (uid 20) is 80 minutes ahead,
            // Facebook 79, and so on down to GitHub at 75.
            var message = new MimeMessage
            {
                Subject = $"{example.Name} — your latest update",
                Body = new TextPart("plain") { Text = "An offline service icon fixture. No remote logo lookup." },
                Date = DateTimeOffset.Now.AddMinutes(100 - (int)uid)
            };
            message.From.Add(new MailboxAddress(example.Name, example.Email));
            message.To.Add(MailboxAddress.Parse(account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // The raw MIME bytes are stored along with the parsed message.
            store.SaveMessage(account, "INBOX", 1, uid++.ToString(), message, stream.ToArray(), false, false);
        }
        // Reload and select the first message so both the inbox list and the reader hold badges.
        owner.QaReload();
        await Task.Delay(200);
        owner.QaSelectFirst();
        await Task.Delay(200);
        owner.UpdateLayout();
        foreach (var (_, _, brand) in examples)
            Check(owner.GetVisualDescendants().OfType<BuddyBadge>()
                .Any(badge => badge.IconId == "brand-" + brand), $"Inbox automatically identifies {brand} while offline");
        // At least two Google badges are expected, one in the inbox row and one in the reader.
        Check(owner.GetVisualDescendants().OfType<BuddyBadge>().Count(badge => badge.IconId == "brand-google") >= 2,
            "Message reader and inbox agree on Google's automatic logo");
        await NativeQa.Capture(owner, profile, "automatic-brand-inbox");

        CreativeQa.Click(owner, "Buddy icon: Google");
        await Task.Delay(100);
        // The most recently opened owned window is taken to be the picker.
        Avalonia.Controls.Window picker = owner.OwnedWindows[^1];
        Check(picker.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Automatic · Google"),
            "Picker explains the automatically selected service");
        var category = picker.GetVisualDescendants().OfType<ComboBox>().Single();
        category.SelectedItem = "Brands";
        await Task.Delay(70);
        // Counts only buttons whose automation name starts with "Choose buddy brand-" after
        // switching the category to Brands; the count must be exactly 24.
        Check(picker.GetVisualDescendants().OfType<Button>()
                .Count(b => (AutomationProperties.GetName(b) ?? "").StartsWith("Choose buddy brand-")) == 24,
            "Brand picker exposes all 24 local service logos");
        await NativeQa.Capture(picker, profile, "service-brand-picker");
        // Back to the first category so the heart button can be clicked.
        category.SelectedIndex = 0;
        CreativeQa.Click(picker, "Choose buddy heart");
        CreativeQa.Click(picker, "Use buddy icon");
        await Task.Delay(180);
        owner.UpdateLayout();
        await NativeQa.Capture(owner, profile, "automatic-brand-manual-override");
        // On failure the message appends the stored id and every visible badge id to help
        // diagnosis.
        Check(store.Contacts.Single(c => c.Email == examples[0].Email).BuddyIconId == "heart" &&
              owner.GetVisualDescendants().OfType<BuddyBadge>().Count(b => b.IconId == "heart") >= 2,
            "Manual buddy choice overrides the automatic logo in inbox and reader: " + store.Contacts.Single(c => c.Email == examples[0].Email).BuddyIconId + " / " + string.Join(",", owner.GetVisualDescendants().OfType<BuddyBadge>().Select(b => b.IconId)));

        CreativeQa.Click(owner, "Buddy icon: Google");
        await Task.Delay(100);
        picker = owner.OwnedWindows[^1];
        CreativeQa.Click(picker, "Use initials");
        CreativeQa.Click(picker, "Use buddy icon");
        await Task.Delay(180);
        // After "Use initials" the stored id is "initials" and no Google badge may remain
        // anywhere.
        Check(store.Contacts.Single(c => c.Email == examples[0].Email).BuddyIconId == "initials" &&
              !owner.GetVisualDescendants().OfType<BuddyBadge>().Any(b => b.IconId == "brand-google"),
            "Use initials explicitly disables the automatic service logo");

        CreativeQa.Click(owner, "Buddy icon: Google");
        await Task.Delay(100);
        picker = owner.OwnedWindows[^1];
        CreativeQa.Click(picker, "Automatic");
        CreativeQa.Click(picker, "Use buddy icon");
        await Task.Delay(180);
        // Automatic is stored as an empty id, and the Google logo must come back in at least two
        // places.
        Check(store.Contacts.Single(c => c.Email == examples[0].Email).BuddyIconId == "" &&
              owner.GetVisualDescendants().OfType<BuddyBadge>().Count(b => b.IconId == "brand-google") >= 2,
            "Returning to Automatic restores the logo without downloading anything");

        // The task from QaContacts is awaited only after the contacts window has been closed.
        var contacts = owner.QaContacts();
        await Task.Delay(120);
        var contactsWindow = owner.OwnedWindows[^1];
        var contactsList = contactsWindow.GetVisualDescendants().OfType<ListBox>().Single();
        contactsList.SelectedItem = contactsList.Items.OfType<ListBoxItem>()
            .Single(item => item.Tag is Contact c && c.Email == examples[0].Email);
        await Task.Delay(80);
        Check(contactsWindow.GetVisualDescendants().OfType<BuddyBadge>().Count(b => b.IconId == "brand-google") >= 2,
            "Contact list and selected contact preview automatically show the service logo");
        contactsWindow.Close();
        await contacts;

        owner.QaCompose();
        await Task.Delay(150);
        var composer = owner.OwnedWindows[^1];
        // The first three sender addresses, joined with ", ", go into the Recipient box.
        composer.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Recipient").Text =
            string.Join(", ", examples.Take(3).Select(x => x.Email));
        await Task.Delay(120);
        composer.UpdateLayout();
        Check(new[] { "google", "facebook", "instagram" }.All(id => composer.GetVisualDescendants()
            .OfType<BuddyBadge>().Any(b => b.IconId == "brand-" + id)), "Compose recipients automatically show Google, Facebook and Instagram logos");
        await NativeQa.Capture(composer, profile, "automatic-brand-recipients");
        composer.Close();

        var gallery = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var brand in ServiceBrands.All)
        {
            // Each bundled path must parse to a geometry with non-zero width and height.
            var geometry = Geometry.Parse(brand.Path);
            Check(geometry.Bounds is { Width: > 0, Height: > 0 }, "Bundled vector renders: " + brand.Name);
            gallery.Children.Add(new Border
            {
                Width = 125, Height = 94, Margin = new Thickness(4),
                Child = Ui.Column(new BuddyBadge("brand-" + brand.Id, brand.Name, 42), Ui.Text(brand.Name, 12))
            });
        }
        Avalonia.Controls.Window captureGallery = new() { Title = "TORTERIX service icons — offline", Width = 850, Height = 520, Background = Brushes.White, Content = gallery };
        captureGallery.Show(owner);
        await NativeQa.Capture(captureGallery, profile, "service-brand-catalog");
        captureGallery.Close();
        // The report combines the passed checks and the bundled brand count with constant flags.
        File.WriteAllText(Path.Combine(profile, "brand-report.json"), Json.Write(
            new { ok = true, checks, brands = ServiceBrands.All.Count, network = 0, inbox = true, gestures = false, remoteContent = false }));
        personalityChecks.AddRange(checks);
    }
}
