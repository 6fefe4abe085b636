/*
 * Drives the main window through a scripted check of HTML rendering, forwarding, replying, the
 * composer, contacts, rules and dark-skin text, and throws an Exception with a descriptive message
 * at the first expectation that fails. Each step opens a window, either through an owner Qa method
 * or by showing a new Window, waits a short fixed delay, finds controls by content, placeholder or
 * automation name, and raises click events through Click. Results are checked against the
 * MailStore or the rendered visual tree, and each window is captured with NativeQa.Capture before
 * it closes. Steps must run in order, since each new window is taken as the last entry in
 * OwnedWindows.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using MimeKit;
using System.Threading.Tasks;

namespace Torterix.Desktop;

internal static class CreativeQa {
    /// <summary>
    /// Picks the first Button whose Content equals the label, or whose automation name does, and
    /// raises ClickEvent on it directly instead of simulating pointer input. First throws
    /// InvalidOperationException when nothing matches, which ends the run, and the static object
    /// Equals compares null Content without throwing.
    /// </summary>
    internal static void Click(Window w, string label) => w.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, label) || AutomationProperties.GetName(b) == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static async Task Run(MainWindow owner, string profile, MailStore store) {
        await owner.QaCreativeFrames(profile);
        // The table has a two-column middle row, Saturday and Sunday, between a heading and a
        // footer that each span both columns, and the checks below rely on that layout.
        var tableMessage = new MimeMessage { Body = new TextPart("html") { Text = "<style>.heading{background-color:#edf2e6;color:#294d3e;padding:18px}.copy{font-size:16px;color:#314b42}</style><table border='0' cellpadding='12'><tr><td colspan='2' class='heading'><h2>Your weekend letter</h2></td></tr><tr><td class='copy'><p>Saturday</p><p>Breakfast with friends.</p></td><td class='copy'><p>Sunday</p><p>A little time outdoors.</p></td></tr><tr><td colspan='2'><p>Have a lovely weekend.</p></td></tr></table>" } };
        using (var tableHtml = new NativeHtmlView(tableMessage)) {
            var tableWindow = new Window { Width = 720, Height = 460, Background = Brushes.White, Content = tableHtml };
            tableWindow.Show(owner);
            // The short delay gives the new window time to build and lay out its visual tree
            // before it is searched.
            await Task.Delay(100);
            // A Grid with two column definitions must exist; otherwise the colspan table was
            // rendered as a single column.
            if (!tableHtml.GetVisualDescendants().OfType<Grid>().Any(g => g.ColumnDefinitions.Count == 2)) throw new Exception("HTML table columns were flattened.");
            var saturday = tableHtml.GetVisualDescendants().OfType<SelectableTextBlock>().First(t => t.Inlines is not null && t.Inlines.OfType<Run>().Any(r => r.Text == "Saturday"));
            var sunday = tableHtml.GetVisualDescendants().OfType<SelectableTextBlock>().First(t => t.Inlines is not null && t.Inlines.OfType<Run>().Any(r => r.Text == "Sunday"));
            // Compares the cells' left edges in window coordinates. For example, Saturday at X 40
            // and Sunday at X 360 passes, while equal X values, as when the cells are stacked,
            // fail.
            if (saturday.TranslatePoint(new Point(), tableWindow)!.Value.X >= sunday.TranslatePoint(new Point(), tableWindow)!.Value.X) throw new Exception("HTML table columns overlap.");
            await NativeQa.Capture(tableWindow, profile, "native-html-table"); tableWindow.Close();
        }
        await owner.QaWindowsIntegration();
        await owner.QaOpenMessage();
        await Task.Delay(100);
        // The message window is taken as the last owned window, so nothing else may open an owned
        // window between QaOpenMessage and this line.
        var opened = owner.OwnedWindows.Last();
        await NativeQa.Capture(opened, profile, "opened-message");
        opened.Close();
        owner.QaSelectFirst(); owner.QaForward();
        await Task.Delay(100);
        var cc = owner.OwnedWindows.Last();
        Click(cc, "Save draft");
        // Single requires exactly one draft with this subject, so a profile that already holds
        // such a draft, or where none was saved, throws here.
        var forward = store.Drafts().Single(d => d.Subject == "Fwd: Your mail, on this PC.");
        // The forward must keep one attachment whose bytes decode as UTF-8 to the exact expected
        // sentence, and its body must still contain the original line.
        if (forward.Attachments.Count != 1 || System.Text.Encoding.UTF8.GetString(AttachmentFiles.Read(forward.Attachments[0])) != "Forward this complete attachment." || !forward.Body.Contains("A proper desktop home for your mail.")) throw new Exception("Forward did not preserve the original body and attachment.");
        cc.Close();
        owner.QaReply(); await Task.Delay(100); var reply = owner.OwnedWindows.Last(); Click(reply, "Save draft");
        // A reply passes only with the Re: subject, a body that quotes the original with the wrote
        // marker, and InReplyTo set for threading.
        if (!store.Drafts().Any(d => d.Subject == "Re: Your mail, on this PC." && d.Body.Contains("wrote —") && d.InReplyTo is not null)) throw new Exception("Reply lost original text or threading.");
        reply.Close();
        owner.QaCompose(); await Task.Delay(200); var composer = owner.OwnedWindows.Last();
        var boxes = composer.GetVisualDescendants().OfType<TextBox>().ToList();
        // Fields are found by placeholder text, so renaming a placeholder in the composer breaks
        // these lookups.
        boxes.First(b => b.PlaceholderText == "Recipient").Text = "creative@example.invalid";
        boxes.First(b => b.PlaceholderText == "Cc").Text = "copy@example.invalid";
        boxes.First(b => b.PlaceholderText == "Bcc").Text = "hidden@example.invalid";
        boxes.First(b => b.PlaceholderText == "Subject").Text = "Complete creative draft";
        var body = boxes.First(b => b.PlaceholderText == "Write your message…");
        body.Text = "Keep this original sentence.";
        Click(composer, "B"); Click(composer, "I");
        var tabs = composer.GetVisualDescendants().OfType<TabControl>().Single();
        // Tab indices 1, 2 and 3 are expected to hold the card, expression and attachment pages in
        // that order. Each switch waits so the page's buttons exist before they are searched.
        tabs.SelectedIndex = 1; await Task.Delay(100);
        tabs.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Use birthday-card").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Applying the card must leave the typed sentence at the start of the body.
        if (!body.Text.StartsWith("Keep this original sentence.")) throw new Exception("Greeting card replaced the existing draft.");
        tabs.SelectedIndex = 2; await Task.Delay(100);
        tabs.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Use expression-1").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        tabs.SelectedIndex = 3; await Task.Delay(100);
        // IsEffectivelyVisible limits the match to an Attach button that is actually shown. The
        // as-cast gives null for non-string content, so the == true test skips such buttons.
        tabs.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && (b.Content as string)?.StartsWith("Attach ")==true).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(composer, "Save draft");
        var content = store.Drafts().Single(d => d.Subject == "Complete creative draft");
        // Everything is checked on the stored draft, not the window: both copy fields, the Bold
        // and Italic flags, at least one cartoon, a card and exactly one attachment.
        if (content.Cc != "copy@example.invalid" || content.Bcc != "hidden@example.invalid" || !content.Bold || !content.Italic || content.Cartoons.Count==0 || content.Card is null || content.Attachments.Count != 1) throw new Exception("Creative composer lost content or formatting.");
        if (!composer.GetVisualDescendants().OfType<Button>().Any(b => Equals(b.Content, "Voice note") || AutomationProperties.GetName(b) == "Voice note")) throw new Exception("Native voice recorder is missing.");
        await NativeQa.Capture(composer, profile, "creative-composer");
        composer.Close();
        // The task from QaContacts is held and awaited only after the contact window is closed;
        // the window is driven in between.
        var contacts = owner.QaContacts();
        await Task.Delay(100); var contactWindow = owner.OwnedWindows.Last(); Click(contactWindow, "Add person"); await Task.Delay(100);
        var people = contactWindow.GetVisualDescendants().OfType<TextBox>().ToList();
        people.First(b => b.PlaceholderText == "Name").Text = "QA Friend";
        people.First(b => b.PlaceholderText == "Email").Text = "friend@example.invalid";
        Click(contactWindow, "Save contact"); await Task.Delay(100);
        if (!store.Contacts.Any(c => c.Name == "QA Friend")) throw new Exception("Contact editor did not save.");
        await NativeQa.Capture(contactWindow, profile, "contacts"); contactWindow.Close(); await contacts;
        var ruleTask = owner.QaRules(); await Task.Delay(100); var ruleWindow = owner.OwnedWindows.Last(); Click(ruleWindow, "Add rule"); await Task.Delay(100);
        // The rule editor is owned by the rules window rather than the main window, so it is taken
        // from ruleWindow.OwnedWindows.
        var editor = ruleWindow.OwnedWindows.Last(); var fields = editor.GetVisualDescendants().OfType<TextBox>().ToList();
        fields.First(b => b.PlaceholderText == "Rule name").Text = "QA flag";
        fields.First(b => b.PlaceholderText == "Contains").Text = "hello";
        // Only a ComboBox whose ItemsSource is a string array containing flag matches.
        editor.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource is string[] values && values.Contains("flag")).SelectedItem = "flag";
        Click(editor, "Save rule"); await Task.Delay(100);
        if (!store.Rules.Any(r => r.Name == "QA flag" && r.Action == "flag")) throw new Exception("Rule editor did not save.");
        await NativeQa.Capture(ruleWindow, profile, "rules"); ruleWindow.Close(); await ruleTask;

        // The body mixes one cid image, one remote image, a script and an iframe, so the check
        // below can separate local content from remote and active content.
        var mime = new MimeMessage(); var htmlBody = new BodyBuilder { HtmlBody="<div style='background-color:#eaf2df;color:#334433;font-weight:bold;font-size:20px'><h2>A native letter</h2><p>Formatted text stays readable.</p><img src='cid:local-image' width='64' height='64'><img src='https://tracking.invalid/pixel'><script>UNSAFE_SCRIPT_TEXT</script><iframe src='https://tracking.invalid/frame'></iframe></div>" };
        // The ContentId matches the cid: reference in the img tag, following the MIME Content-ID
        // convention for cid URLs.
        htmlBody.LinkedResources.Add(System.IO.Path.Combine(AppContext.BaseDirectory,"assets/messenger-logo.png")).ContentId="local-image"; mime.Body=htmlBody.ToMessageBody();
        using var html = new NativeHtmlView(mime); var hw = new Window { Width = 650, Height = 450, Background = Brushes.White, Content = html };
        hw.Show(owner); await Task.Delay(150);
        // Passes only when at least one Image renders, BlockedImages is exactly 1, matching the
        // single remote img, and no TextBlock shows the script text.
        if (!html.GetVisualDescendants().OfType<Image>().Any()||html.BlockedImages!=1||html.GetVisualDescendants().OfType<TextBlock>().Any(t=>t.Text?.Contains("UNSAFE_SCRIPT_TEXT") == true)) throw new Exception("Native HTML did not block remote/active content.");
        await NativeQa.Capture(hw, profile, "native-html"); hw.Close();
        owner.QaView("bottom", "classic", "dark");
        var styled=new MimeMessage{ Body=new TextPart("html"){ Text="<p>Readable HTML without a specified color.</p>" } };
        using var darkHtml=new NativeHtmlView(styled);
        var dw=new Window{ Width=600, Height=300, Content=darkHtml }; dw.Show(owner); await Task.Delay(100);
        // Some SelectableTextBlock must have a solid foreground of exactly the parsed colour; any
        // other brush type or colour fails.
        if(!darkHtml.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t=>t.Foreground is ISolidColorBrush b && b.Color == Color.Parse("#253746"))) throw new Exception("Dark skin made unstyled email text unreadable.");
        await NativeQa.Capture(dw, profile, "native-html-dark-skin"); dw.Close();
        // Restores the light skin with the same first two arguments and reselects the first
        // message, leaving the main window as it was before the dark check.
        owner.QaView("bottom", "classic", "light");
        owner.QaSelectFirst();
    }
}
