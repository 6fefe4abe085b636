/*
 * Runs a scripted pass over the main window that covers HTML table layout, forwarding, replying,
 * the creative composer, contacts, rules and HTML rendering under the dark skin, throwing an
 * Exception at the first failed expectation. Each window is opened through an owner Qa method or
 * shown directly, given a short fixed delay, then searched by content, placeholder or automation
 * name, with clicks raised through Click. Saved results are read back from MailStore, rendered
 * results from the visual tree, and NativeQa.Capture records each window before it closes. Order
 * matters because each new window is picked up as the last entry in OwnedWindows.
 */
using Torterix.Core;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using MimeKit;

namespace Torterix.Desktop;

internal static class CreativeQa
{
    /// <summary>
    /// Raises ClickEvent on the first Button whose Content or automation name equals the label,
    /// bypassing pointer input. If no button matches, First throws InvalidOperationException and
    /// the run stops; the static Equals tolerates null Content.
    /// </summary>
    internal static void Click(Window w, string label) => w.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, label) || AutomationProperties.GetName(b) == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static async Task Run(MainWindow owner, string profile, MailStore store)
    {
        await owner.QaCreativeFrames(profile);
        // Two cells, Saturday and Sunday, share the middle row, between a heading row and a footer
        // row that each use colspan 2.
        var tableMessage = new MimeMessage { Body = new TextPart("html") { Text = "<style>.heading{background-color:#edf2e6;color:#294d3e;padding:18px}.copy{font-size:16px;color:#314b42}</style><table border='0' cellpadding='12'><tr><td colspan='2' class='heading'><h2>Your weekend letter</h2></td></tr><tr><td class='copy'><p>Saturday</p><p>Breakfast with friends.</p></td><td class='copy'><p>Sunday</p><p>A little time outdoors.</p></td></tr><tr><td colspan='2'><p>Have a lovely weekend.</p></td></tr></table>" } };
        // The view is disposed when this block ends, after its window has been captured and
        // closed.
        using (var tableHtml = new NativeHtmlView(tableMessage, null, null, false))
        {
            var tableWindow = new Window { Width = 720, Height = 460, Background = Brushes.White, Content = tableHtml };
            tableWindow.Show(owner);
            // Waits so the shown window can build and lay out its visual tree before it is
            // queried.
            await Task.Delay(100);
            // A two-column Grid must appear; a single column means the table was flattened.
            if (!tableHtml.GetVisualDescendants().OfType<Grid>().Any(g => g.ColumnDefinitions.Count == 2)) throw new Exception("HTML table columns were flattened.");
            var saturday = tableHtml.GetVisualDescendants().OfType<SelectableTextBlock>().First(t => t.Inlines != null && t.Inlines.OfType<Run>().Any(r => r.Text == "Saturday"));
            var sunday = tableHtml.GetVisualDescendants().OfType<SelectableTextBlock>().First(t => t.Inlines != null && t.Inlines.OfType<Run>().Any(r => r.Text == "Sunday"));
            // Left edges are compared in window coordinates. Saturday at X 40 and Sunday at X 360
            // passes, but equal X values, as when the cells stack vertically, fail.
            if (saturday.TranslatePoint(new(), tableWindow)!.Value.X >= sunday.TranslatePoint(new(), tableWindow)!.Value.X) throw new Exception("HTML table columns overlap.");
            await NativeQa.Capture(tableWindow, profile, "native-html-table");
            tableWindow.Close();
        }
        await owner.QaWindowsIntegration();
        await owner.QaOpenMessage();
        await Task.Delay(100);
        // The last owned window is assumed to be the message QaOpenMessage opened.
        var opened = owner.OwnedWindows.Last();
        await NativeQa.Capture(opened, profile, "opened-message");
        opened.Close();
        owner.QaSelectFirst(); owner.QaForward(); await Task.Delay(100);
        var fwd = owner.OwnedWindows.Last();
        Click(fwd, "Save draft");
        // Single demands exactly one draft with this subject, so a missing draft or an existing
        // duplicate in the profile throws.
        var forward = store.Drafts().Single(d => d.Subject == "Fwd: Your mail, on this PC.");
        // The single attachment must decode as UTF-8 to the exact sentence, and the body must
        // still carry the original text.
        if (forward.Attachments.Count != 1 || System.Text.Encoding.UTF8.GetString(AttachmentFiles.Read(forward.Attachments[0])) != "Forward this complete attachment." || !forward.Body.Contains("A proper desktop home for your mail.")) throw new Exception("Forward did not preserve the original body and attachment.");
        fwd.Close(); owner.QaReply(); await Task.Delay(100);
        var rep = owner.OwnedWindows.Last();
        Click(rep, "Save draft");
        // Requires the Re: subject, the quoted wrote marker in the body and a non-null InReplyTo.
        if (!store.Drafts().Any(d => d.Subject == "Re: Your mail, on this PC." && d.Body.Contains("wrote —") && d.InReplyTo != null)) throw new Exception("Reply lost original text or threading.");
        rep.Close();
        owner.QaCompose(); await Task.Delay(200);
        var composer = owner.OwnedWindows.Last();
        var boxes = composer.GetVisualDescendants().OfType<TextBox>().ToList();
        // Each field is found by its placeholder, so these strings must match the composer's
        // placeholders exactly.
        boxes.First(b => b.PlaceholderText == "Recipient").Text = "creative@example.invalid";
        boxes.First(b => b.PlaceholderText == "Cc").Text = "copy@example.invalid";
        boxes.First(b => b.PlaceholderText == "Bcc").Text = "hidden@example.invalid";
        boxes.First(b => b.PlaceholderText == "Subject").Text = "Complete creative draft";
        var body = boxes.First(b => b.PlaceholderText == "Write your message…");
        body.Text = "Keep this original sentence.";
        body.Focus(); body.SelectAll();
        // The caret then moves to the end and the selection collapses to an empty range there, so
        // later steps start from the end of the text.
        Click(composer, "B"); Click(composer, "I"); body.CaretIndex = body.Text.Length; body.SelectionStart = body.SelectionEnd = body.CaretIndex;
        var tabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
        // Tabs 1, 2 and 3 are expected to be the card, expression and attachment pages; each
        // switch waits before buttons are searched.
        tabs.SelectedIndex = 1; await Task.Delay(100);
        tabs.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Use birthday-card").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Adding the card must not displace the typed sentence from the start of the body.
        if (!body.Text.StartsWith("Keep this original sentence.")) throw new Exception("Greeting card replaced the existing draft.");
        tabs.SelectedIndex = 2; await Task.Delay(100);
        tabs.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Use expression-1").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        tabs.SelectedIndex = 3; await Task.Delay(100);
        // Only a visible button with string content starting with Attach matches, skipping buttons
        // on other pages.
        tabs.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Content is string s && s.StartsWith("Attach ")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(composer, "Save draft");
        var draft = store.Drafts().Single(d => d.Subject == "Complete creative draft");
        // Formatting is checked per character. The sentence has 28 characters, so
        // LetterFormatting.At is asked for indices 0 to 27, and each must report Bold and Italic;
        // a single unformatted character fails. The stored draft must also keep both copy fields,
        // a cartoon, a card and one attachment.
        if (draft.Cc != "copy@example.invalid" || draft.Bcc != "hidden@example.invalid" || !Enumerable.Range(0, "Keep this original sentence.".Length).All(i => LetterFormatting.At(draft.TextStyles, i) is { Bold: true, Italic: true }) || draft.Cartoons.Count == 0 || draft.Card == null || draft.Attachments.Count != 1) throw new Exception("Creative composer lost content or formatting.");
        if (!composer.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Voice note") || AutomationProperties.GetName(b) == "Voice note")) throw new Exception("Native voice recorder is missing.");
        await NativeQa.Capture(composer, profile, "creative-composer");
        composer.Close();
        // The QaContacts task is awaited only after the contact window closes, and the window is
        // driven while it is held.
        var contacts = owner.QaContacts(); await Task.Delay(100);
        var people = owner.OwnedWindows.Last(); Click(people, "Add person"); await Task.Delay(100);
        // The editor fields are searched in the same contact window; editor is simply another name
        // for people.
        var editor = people; var editorBoxes = editor.GetVisualDescendants().OfType<TextBox>().ToList();
        editorBoxes.First(b => b.PlaceholderText == "Name").Text = "QA Friend";
        editorBoxes.First(b => b.PlaceholderText == "Email").Text = "friend@example.invalid";
        Click(editor, "Save contact"); await Task.Delay(100);
        if (!store.Contacts.Any(c => c.Name == "QA Friend")) throw new Exception("Contact editor did not save.");
        await NativeQa.Capture(people, profile, "contacts");
        people.Close(); await contacts;
        var ruleTask = owner.QaRules(); await Task.Delay(100);
        var rules = owner.OwnedWindows.Last(); Click(rules, "Add rule"); await Task.Delay(100);
        // The rule editor is owned by the rules window, so it comes from rules.OwnedWindows rather
        // than from the main window.
        var cue = rules.OwnedWindows.Last(); var rb = cue.GetVisualDescendants().OfType<TextBox>().ToList();
        rb.First(b => b.PlaceholderText == "Rule name").Text = "QA flag";
        rb.First(b => b.PlaceholderText == "Contains").Text = "hello";
        // Any ComboBox whose ItemsSource is a string sequence containing flag matches, whatever
        // the concrete collection type.
        cue.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource is System.Collections.Generic.IEnumerable<string> s && s.Contains("flag")).SelectedItem = "flag";
        Click(cue, "Save rule"); await Task.Delay(100);
        if (!store.Rules.Any(r => r.Name == "QA flag" && r.Action == "flag")) throw new Exception("Rule editor did not save.");
        await NativeQa.Capture(rules, profile, "rules");
        rules.Close(); await ruleTask;
        var message = new MimeMessage();
        // One cid image, one remote image, a script and an iframe let the check separate embedded
        // content from remote and active content.
        var builder = new BodyBuilder { HtmlBody = "<div style='background-color:#eaf2df;color:#334433;font-weight:bold;font-size:20px'><h2>A native letter</h2><p>Formatted text stays readable.</p><img src='cid:local-image' width='64' height='64'><img src='https://tracking.invalid/pixel'><script>UNSAFE_SCRIPT_TEXT</script><iframe src='https://tracking.invalid/frame'></iframe></div>" };
        // The ContentId matches the cid: reference, per the MIME Content-ID convention for cid
        // URLs.
        builder.LinkedResources.Add(Path.Combine(AppContext.BaseDirectory, "assets/messenger-logo.png")).ContentId = "local-image";
        message.Body = builder.ToMessageBody();
        // Declared with using var, this view and the dark one below are disposed only when Run
        // returns.
        using var html = new NativeHtmlView(message, null, null, false);
        var hw = new Window { Width = 650, Height = 450, Background = Brushes.White, Content = html }; hw.Show(owner);
        await Task.Delay(150);
        // Requires at least one rendered Image, exactly one blocked image, matching the single
        // remote img, and no TextBlock containing the script text.
        if (!html.GetVisualDescendants().OfType<Image>().Any() || html.BlockedImages != 1 || html.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("UNSAFE_SCRIPT_TEXT") ?? false)) throw new Exception("Native HTML did not block remote/active content.");
        await NativeQa.Capture(hw, profile, "native-html"); hw.Close();
        owner.QaView("bottom", "classic", "dark");
        var darkMessage = new MimeMessage { Body = new TextPart("html") { Text = "<p>Readable HTML without a specified color.</p>" } };
        using var darkHtml = new NativeHtmlView(darkMessage, null, null, false);
        var darkWindow = new Window { Width = 600, Height = 300, Content = darkHtml }; darkWindow.Show(owner);
        await Task.Delay(100);
        // Unstyled text must keep a solid black foreground and the view a solid white background
        // while the dark skin is active. A non-solid brush fails either test.
        if (!darkHtml.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => t.Foreground is ISolidColorBrush b && b.Color == Colors.Black) || darkHtml.Background is not ISolidColorBrush page || page.Color != Colors.White) throw new Exception("Dark skin made unstyled email text unreadable.");
        await NativeQa.Capture(darkWindow, profile, "native-html-dark-skin"); darkWindow.Close();
        // Switches back to the light skin with the same first two arguments and reselects the
        // first message.
        owner.QaView("bottom", "classic", "light"); owner.QaSelectFirst();
    }
}
