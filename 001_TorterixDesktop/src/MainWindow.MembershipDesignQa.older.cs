/*
 * Draws the membership pass card and runs a scripted design check of the membership status
 * control. The check seeds an offline local account with one inbox message. It then steps through
 * a fixed list of membership looks, placing each in membershipDesignPreview and rebuilding the
 * workspace. Each time it clicks the toolbar badge, waits for membershipDialog and checks what the
 * dialog shows. Screenshots and check results go into a JSON report in the profile folder, and the
 * finally block clears the preview and closes the window.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailKit;
using MailKit.Net.Imap;
using System.Diagnostics;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
#region Account, settings and status presentation

private Task activation;
private readonly string profile;
private readonly MailStore store;
private readonly AccountVault vault;
private System.Collections.Generic.List<MailAccount> accounts;
private UserSettings settings;
private readonly TextBlock status;
private MembershipStatusButton membershipBadge;
/// <summary>
/// The design check sets this to the look it is showing and clears it in its finally block.
/// </summary>
private MembershipLook membershipDesignPreview;
private MembershipClient membership;
/// <summary>
/// The design check polls and closes this after raising a click on the badge, so it must be filled
/// when the click opens the details window.
/// </summary>
private Window membershipDialog;

/// <summary>
/// Builds a bordered card with a wrapping text column on the left and a right-aligned status
/// column. Below them sits an optional progress bar. In the dark theme, fixed colours replace the
/// look's Accent and Tint.
/// </summary>
private Control MembershipPass(MembershipLook look)
{
    // Only the exact value "dark" selects the dark palette; any other theme value uses the look's
    // own colours.
    bool dark = settings.Theme == "dark";
    IBrush accent = Brush.Parse(dark ? "#A9D8F3" : look.Accent);
    Grid row = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        ColumnSpacing = 20
    };
    StackPanel copy = Ui.Column();
    copy.Spacing = 9;
    copy.Children.Add(new TextBlock
    {
        Text = look.Eyebrow,
        FontSize = 9,
        LetterSpacing = 1.5,
        Foreground = accent,
        FontWeight = FontWeight.SemiBold
    });
    TextBlock title = Ui.Text(look.Title, 25);
    title.TextWrapping = TextWrapping.Wrap;
    copy.Children.Add(title);
    TextBlock detail = Ui.Text(look.Description, 12, Ui.Muted);
    detail.TextWrapping = TextWrapping.Wrap;
    detail.MaxWidth = 375;
    detail.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
    copy.Children.Add(detail);
    row.Children.Add(copy);
    StackPanel status = new() { Spacing = 5 };
    status.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
    status.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
    // The symbol gets true only for mode "licensed"; every other mode draws the unlicensed form at
    // size 26.
    status.Children.Add(MembershipStatusButton.LicenceSymbol(look.Mode == "licensed", accent, 26));
    if (look.Mode == "licensed")
        status.Children.Add(Ui.Text(Localization.T("Licence active"), 11, accent));
    // Value size follows the mode: "trial" or "setup" gives 34, "expired" gives 24 and any other
    // mode 17, so a licensed look shows its value at 17.
    TextBlock value = Ui.Text(look.Value, look.Mode == "trial" || look.Mode == "setup" ? 34
        : look.Mode == "expired" ? 24 : 17, accent);
    value.FontWeight = FontWeight.SemiBold;
    value.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
    status.Children.Add(value);
    status.Children.Add(new TextBlock
    {
        Text = look.ValueLabel,
        FontSize = 8,
        LetterSpacing = 0.9,
        Foreground = Ui.Muted,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
    });
    Grid.SetColumn(status, 1);
    row.Children.Add(status);
    StackPanel content = new() { Spacing = 18 };
    content.Children.Add(row);
    // The bar is added only when Remaining has a value, and the 0 to 1 range treats it as a
    // fraction, so 0.25 fills a quarter of the bar.
    if (look.Remaining is { } remaining)
        content.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = remaining,
            Height = 4,
            MinHeight = 4,
            Foreground = accent,
            Background = Brush.Parse(dark ? "#486174" : "#D7E7F1"),
            ShowProgressText = false
        });
    return new Border
    {
        Child = content,
        Padding = new Thickness(22),
        CornerRadius = new CornerRadius(10),
        Background = Brush.Parse(dark ? "#213746" : look.Tint),
        BorderBrush = Brush.Parse(dark ? "#496474" : "#D8E4EA"),
        BorderThickness = new Thickness(1)
    };
}
#endregion

/// <summary>
/// Every failure, including a thrown exception, still ends in a written report and a closed window,
/// because of the catch and finally blocks.
/// </summary>
async Task RunMembershipDesignQa()
{
    QaCheckRecorder qa = new();
    qa.Host = this;
    qa.checks = new System.Collections.Generic.List<string>();
    qa.images = new System.Collections.Generic.List<string>();
    try
    {
        // Automatic checks, live listening, updates and sound are turned off and setup is marked
        // complete before anything is shown.
        settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false,
            LiveListening = false, AutomaticUpdates = false, Sound = false, SetupComplete = true };
        store.Settings = settings;
        MailAccount account = new()
        {
            Id = "membership-design", Name = "Jamie Chen",
            Email = "jamie@example.invalid", LocalOnly = true
        };
        accounts = new() { account };
        vault.Save(accounts);
        // A single INBOX folder is saved before the message, which is then stored under that
        // folder with uid 1.
        store.SaveFolders(account.Id, new[] { new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0) });
        using (MimeMessage message = MailEngine.Compose(account, account.Email,
            "Your inbox. A little happier.",
            "A fictional letter for the local design review. Your mail, with a little more personality.",
            Array.Empty<string>()))
        using (MemoryStream content = new())
        {
            // The message is written to a buffer because SaveMessage takes both the parsed message
            // and its raw bytes.
            message.WriteTo(content);
            store.SaveMessage(account, "INBOX", 1, "design", message, content.ToArray(), true);
        }
        Width = 1350; Height = 850;
        // All expiry values are Unix milliseconds relative to now; for example, the "ending" look
        // expires three days ahead.
        long activeUntil = DateTimeOffset.Now.AddDays(30).ToUnixTimeMilliseconds();
        (string Name, MembershipLook View)[] views =
        {
            ("trial", MembershipLook.Create(false, 30, activeUntil, null, false, false, "", false, false)),
            ("ending",
                MembershipLook.Create(false, 3, DateTimeOffset.Now.AddDays(3).ToUnixTimeMilliseconds(),
                    null, false, false, "", false, false)),
            ("licensed", MembershipLook.Create(true, 0, null,
                DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds(), true, false,
                "jamie@example.invalid", false, false)),
            ("expired",
                MembershipLook.Create(false, 0, DateTimeOffset.Now.AddDays(-1).ToUnixTimeMilliseconds(),
                    null, true, false, "jamie@example.invalid", false, false)),
            ("cancelled-renewal",
                MembershipLook.Create(true, 0, null, DateTimeOffset.Now.AddMonths(2).ToUnixTimeMilliseconds(),
                    true, true, "jamie@example.invalid", false, false)),
            ("activation",
                MembershipLook.Create(false, 0, null, null, false, false, "", false, false)),
            ("verification",
                MembershipLook.Create(false, 0, null, DateTimeOffset.Now.AddMonths(2).ToUnixTimeMilliseconds(),
                    true, false, "jamie@example.invalid", true, false))
        };
        // Each name is used only to label checks and screenshot files.
        foreach ((string name, MembershipLook view) in views)
        {
            membershipDesignPreview = view;
            ShowWorkspace();
            // The short delay lets layout run so the badge's Bounds are measured before they are
            // checked.
            await Task.Delay(100);
            // The badge must fit within 156 by 35 pixels.
            qa.Check(membershipBadge != null && membershipBadge.Bounds.Height <= 35
                && membershipBadge.Bounds.Width <= 156, $"{name} has a compact status control that fits the toolbar");
            qa.Check(AutomationProperties.GetName(membershipBadge) == view.Label,
                $"{name} exposes an accessible account label");
            await qa.CaptureAsync(this, $"workspace-{name}", 1);
            // The click is simulated by raising the button's routed Click event directly on the
            // badge.
            membershipBadge.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(
                Avalonia.Controls.Button.ClickEvent));
            Stopwatch timer = Stopwatch.StartNew();
            // Polls every 20 ms and gives up after 2 seconds, leaving membershipDialog null if
            // nothing opened.
            while (membershipDialog == null && timer.ElapsedMilliseconds < 2000)
                await Task.Delay(20);
            qa.Check(membershipDialog != null, $"{name} status button opens account and licence details");
            Window dialog = membershipDialog;
            await qa.CaptureAsync(dialog, $"account-{name}", 1);
            // All TextBlock texts in the dialog are joined with newlines, so the Title and Value
            // checks search the whole window at once.
            string text = string.Join('\n', dialog.GetVisualDescendants()
                .OfType<TextBlock>().Select(t => t.Text));
            qa.Check(text.Contains(view.Title) && text.Contains(view.Value),
                $"{name} presents the correct status and validity information");
            if (view.Mode == "verify")
                qa.Check(!dialog.GetVisualDescendants().OfType<TextBlock>()
                    .Any(t => t.IsEffectivelyVisible && t.Text == "A happy inbox. All year."),
                    "Verification requests do not sell another licence to an existing member");
            if (view.Mode == "licensed")
            {
                qa.Check(!dialog.GetVisualDescendants().OfType<Button>()
                    .Any(b => b.IsEffectivelyVisible && b.Content is string text
                        && text.StartsWith("Activate annual")),
                    "Licensed customers are not shown a trial or purchase call to action");
                // A year of 1970 anywhere in the text would mean a date was built from a zero
                // timestamp.
                qa.Check(!text.Contains("1970"),
                        "Licensed dates never fall back to the Unix epoch");
            }
            // The dialog is closed and given 50 ms before the next look is shown.
            dialog.Close();
            await Task.Delay(50);
        }
        // A separate 800 by 180 window lines up badges for the first four looks (trial, ending,
        // licensed, expired), each with a click action that does nothing.
        Window stage = new()
        {
            Width = 800,
            Height = 180,
            Title = "TORTERIX · local status design",
            Background = Ui.Pale
        };
        StackPanel page = new StackPanel
        {
            Spacing = 20,
            Margin = new(24)
        };
        page.Children.Add(Ui.Text("One home for your TORTERIX.", 23));
        page.Children.Add(Ui.Text("Trial, ending soon, licensed and activation required.",
            12, Ui.Muted));
        StackPanel row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18
        };
        foreach ((string _, MembershipLook look) in views.Take(4))
        {
            MembershipStatusButton button = new(() => { });
            button.Update(look, false);
            row.Children.Add(button);
        }
        page.Children.Add(row);
        stage.Content = page;
        stage.Show();
        await qa.CaptureAsync(stage, "membership-states", 1);
        stage.Close();
        // Index 2 is the licensed look; the dark-theme screenshots reuse it.
        membershipDesignPreview = views[2].View;
        settings.Theme = "dark";
        ApplyAppearance();
        ShowWorkspace();
        await qa.CaptureAsync(this, "workspace-licensed-dark", 1);
        membershipBadge.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(
            Avalonia.Controls.Button.ClickEvent));
        // Unlike the loop above, this waits a fixed 100 ms instead of polling for the dialog.
        await Task.Delay(100);
        await qa.CaptureAsync(membershipDialog, "account-licensed-dark", 1);
        membershipDialog.Close();
        await Task.Delay(30);
        // The theme is set back to light before the width checks, so those screenshots use the
        // light palette.
        settings.Theme = "light";
        ApplyAppearance();
        ShowWorkspace();
        // At each width, the badge's top-left corner is translated into window coordinates. For
        // example, at 760 pixels a badge at X 600 that is 156 wide ends at 756 and passes.
        foreach (int width in new[] { 760, 1000, 1350 })
        {
            Width = width;
            await Task.Delay(100);
            qa.Check(membershipBadge.IsEffectivelyVisible,
                $"Account status remains available at {width} pixels");
            Avalonia.Point? position = membershipBadge.TranslatePoint(new(0, 0), this);
            qa.Check(position.HasValue && position.Value.X >= 0
                && position.Value.X + membershipBadge.Bounds.Width <= Bounds.Width,
                $"Account status stays inside the {width} pixel window");
            await qa.CaptureAsync(this, $"workspace-licensed-{width}", 1);
        }
        // The same window is captured once more at a scale of 1.25.
        await qa.CaptureAsync(this, "workspace-licensed-at125", 1.25);
        // The report holds the recorded check messages and image names along with fixed flag
        // values.
        File.WriteAllText(Path.Combine(profile, "membership-design-report.json"),
            Json.Write(new QaReport3<bool, System.Collections.Generic.List<string>,
                System.Collections.Generic.List<string>, bool, bool, bool, int, bool>(
                true, qa.checks, qa.images, true, true, false, 0, false)));
    }
    catch (Exception exception)
    {
        // Any exception overwrites the same report file with passed set to false and the full
        // exception text.
        File.WriteAllText(Path.Combine(profile, "membership-design-report.json"),
            Json.Write(new { passed = false, qa.checks, qa.images, error = exception.ToString() }));
    }
    finally
    {
        // Clearing the preview lets the badge return to the real membership state before the
        // window closes.
        membershipDialog?.Close();
        membershipDesignPreview = null;
        await CloseSafely();
    }
}
}
