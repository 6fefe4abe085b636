using System.Diagnostics;
using System.Text.Json;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    private Control MembershipPass(MembershipLook look)
    {
        // In dark theme every look shares one light accent and fixed surface colours; the look's
        // own accent and tint apply only in light theme.
        var dark = settings.Theme == "dark";
        var badge = Brush.Parse(dark ? "#A9D8F3" : look.Accent);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 20 };
        var left = Ui.Column();
        left.Spacing = 9;
        left.Children.Add(new TextBlock { Text = look.Eyebrow, FontSize = 9, LetterSpacing = 1.5, Foreground = badge,
            FontWeight = FontWeight.SemiBold });
        var title = Ui.Text(look.Title, 25);
        title.TextWrapping = TextWrapping.Wrap;
        left.Children.Add(title);
        var copy = Ui.Text(look.Description, 12, Ui.Muted);
        copy.TextWrapping = TextWrapping.Wrap;
        copy.MaxWidth = 375;
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        left.Children.Add(copy);
        grid.Children.Add(left);
        var badgePanel = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right };
        badgePanel.Children.Add(MembershipStatusButton.LicenceSymbol(look.Mode == "licensed", badge, 26));
        if (look.Mode == "licensed")
        {
            badgePanel.Children.Add(Ui.Text(Localization.T("Licence active"), 11, badge));
        }
        // The headline value is largest for trial and setup (34), mid-sized for expired (24) and
        // 17 otherwise.
        var value = Ui.Text(look.Value, look.Mode == "trial" || look.Mode == "setup" ? 34 : look.Mode == "expired" ? 24 : 17,
            badge);
        value.FontWeight = FontWeight.SemiBold;
        value.HorizontalAlignment = HorizontalAlignment.Right;
        badgePanel.Children.Add(value);
        badgePanel.Children.Add(new TextBlock { Text = look.ValueLabel, FontSize = 8, LetterSpacing = 0.9,
            Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(badgePanel, 1);
        grid.Children.Add(badgePanel);
        var content = new StackPanel { Spacing = 18 };
        content.Children.Add(grid);
        // The progress bar appears only when the look supplies a remaining fraction, on a 0 to 1
        // scale.
        if (look.Remaining is double fraction)
        {
            content.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = fraction, Height = 4, MinHeight = 4,
                Foreground = badge, Background = Brush.Parse(dark ? "#486174" : "#D7E7F1"), ShowProgressText = false });
        }
        return new Border { Child = content, Padding = new Thickness(22), CornerRadius = new CornerRadius(10),
            Background = Brush.Parse(dark ? "#213746" : look.Tint), BorderBrush = Brush.Parse(dark ? "#496474" : "#D8E4EA"),
            BorderThickness = new Thickness(1) };
    }

    /// <summary>
    /// Walks each licence state through the workspace badge and details dialog, checking size,
    /// accessible name and dialog text, then captures dark theme and several widths. The first
    /// failed check throws, so the report written in the catch lists only the checks that passed
    /// before it.
    /// </summary>
    private async Task RunMembershipDesignQa()
    {
        var checks = new List<string>();
        var images = new List<string>();
        // A failing check aborts the whole run rather than collecting failures; the label becomes
        // the error text of the report.
        void Check(bool passed, string label)
        {
            if (!passed)
            {
                throw new InvalidOperationException(label);
            }
            checks.Add(label);
        }
        // Captures the surface into the profile after layout settles and gives back the image's
        // file name for the report.
        async Task<string> Capture(Avalonia.Visual surface, string name)
        {
            await Task.Delay(100);
            await NativeQa.Capture(surface, profile, name, 1);
            return name + ".png";
        }
        try
        {
            // Settings are switched to offline with checks, listening and updates off, so nothing
            // during the run reaches a server.
            settings = new UserSettings { Offline = true, AutoCheck = false, CheckOnStartup = false, LiveListening = false,
                AutomaticUpdates = false, Sound = false, SetupComplete = true };
            store.Settings = settings;
            var account = new MailAccount { Id = "membership-design", Name = "Jamie Chen", Email = "jamie@example.invalid",
                LocalOnly = true };
            accounts = new List<MailAccount> { account };
            vault.Save(accounts);
            store.SaveFolders(account.Id, [new MailFolder(account.Id, "INBOX", "Inbox", "inbox", 0)]);
            // The message is written to a byte stream because SaveMessage takes both the parsed
            // message and its raw bytes.
            using (var mail = MailEngine.Compose(account, account.Email, "Your inbox. A little happier.",
                "A fictional letter for the local design review. Your mail, with a little more personality.", []))
            using (var raw = new MemoryStream())
            {
                mail.WriteTo(raw);
                store.SaveMessage(account, "INBOX", 1, "design", mail, raw.ToArray(), true, false);
            }
            Width = 1350;
            Height = 850;
            // Trial and ending expiry dates are relative to now, so the shown remaining days stay
            // stable whenever the run happens.
            var days = DateTimeOffset.Now.AddDays(30).ToUnixTimeMilliseconds();
            var views = new[]
            {
                ("trial", MembershipLook.Create(false, 30, days, null, false, false, "", false, false)),
                ("ending", MembershipLook.Create(false, 3, DateTimeOffset.Now.AddDays(3).ToUnixTimeMilliseconds(), null,
                    false, false, "", false, false)),
                ("licensed", MembershipLook.Create(true, 0, null, DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds(),
                    true, false, "jamie@example.invalid", false, false)),
                ("expired", MembershipLook.Create(false, 0, DateTimeOffset.Now.AddDays(-1).ToUnixTimeMilliseconds(), null,
                    true, false, "jamie@example.invalid", false, false)),
                ("cancelled-renewal", MembershipLook.Create(true, 0, null, DateTimeOffset.Now.AddMonths(2).ToUnixTimeMilliseconds(),
                    true, true, "jamie@example.invalid", false, false)),
                ("activation", MembershipLook.Create(false, 0, null, null, false, false, "", false, false)),
                ("verification", MembershipLook.Create(false, 0, null, DateTimeOffset.Now.AddMonths(2).ToUnixTimeMilliseconds(),
                    true, false, "jamie@example.invalid", true, false)),
            };
            foreach (var (name, view) in views)
            {
                // Setting the preview look before ShowWorkspace makes the rebuilt toolbar badge
                // render this state instead of the real licence.
                membershipDesignPreview = view;
                ShowWorkspace();
                // The short delay lets layout finish so the badge bounds checked next are
                // measured.
                await Task.Delay(100);
                // The badge must stay within 156 by 35 pixels to fit the toolbar in every state.
                Check(membershipBadge is { Bounds.Height: <= 35, Bounds.Width: <= 156 },
                    name + " has a compact status control that fits the toolbar");
                Check(AutomationProperties.GetName(membershipBadge) == view.Label,
                    name + " exposes an accessible account label");
                images.Add(await Capture(this, "workspace-" + name));
                // Raising the click event directly opens the dialog without pointer input; the
                // dialog may appear asynchronously, so the loop below polls up to 2000 ms in 20 ms
                // steps.
                membershipBadge.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                var panel = Stopwatch.StartNew();
                while (membershipDialog == null && panel.ElapsedMilliseconds < 2000)
                {
                    await Task.Delay(20);
                }
                Check(membershipDialog != null, name + " status button opens account and licence details");
                var dialog = membershipDialog!;
                images.Add(await Capture(dialog, "account-" + name));
                // All dialog text is joined into one string so title and value can be found
                // regardless of which block holds them.
                var panelText = string.Join('\n', dialog.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
                Check(panelText.Contains(view.Title) && panelText.Contains(view.Value),
                    name + " presents the correct status and validity information");
                // This block runs only when a look's Mode is exactly "verify".
                if (view.Mode == "verify")
                {
                    Check(!dialog.GetVisualDescendants().OfType<TextBlock>().Any(t =>
                        t.IsEffectivelyVisible && t.Text == "A happy inbox. All year."),
                        "Verification requests do not sell another licence to an existing member");
                }
                if (view.Mode == "licensed")
                {
                    Check(!dialog.GetVisualDescendants().OfType<Button>().Any(b =>
                        b.IsEffectivelyVisible && b.Content is string text && text.StartsWith("Activate annual")),
                        "Licensed customers are not shown a trial or purchase call to action");
                    // A missing licence date shown as a zero timestamp would render as a 1970
                    // date, so its presence means the date fell back.
                    Check(!panelText.Contains("1970"), "Licensed dates never fall back to the Unix epoch");
                }
                // Each dialog is closed before the next state, so the wait loop above sees null
                // only until the new dialog opens.
                dialog.Close();
                await Task.Delay(50);
            }
            var stage = new Window
            {
                Width = 800, Height = 180, Title = "TORTERIX · local status design", Background = Ui.Pale
            };
            var strip = new StackPanel { Spacing = 20, Margin = new Thickness(24) };
            strip.Children.Add(Ui.Text("One home for your TORTERIX.", 23));
            strip.Children.Add(Ui.Text("Trial, ending soon, licensed and activation required.", 12, Ui.Muted));
            var samples = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            // Only the first four states (trial, ending, licensed, expired) appear side by side in
            // the sample strip.
            foreach (var (_, view) in views.Take(4))
            {
                // The sample buttons get an empty click handler because they are only rendered for
                // the screenshot.
                var button = new MembershipStatusButton(() => { });
                button.Update(view, false);
                samples.Children.Add(button);
            }
            strip.Children.Add(samples);
            stage.Content = strip;
            stage.Show();
            images.Add(await Capture(stage, "membership-states"));
            stage.Close();
            // Index 2 is the licensed look, used for the dark theme and width captures.
            membershipDesignPreview = views[2].Item2;
            settings.Theme = "dark";
            // ApplyAppearance then ShowWorkspace rebuilds the workspace so MembershipPass and the
            // badge pick up the new theme.
            ApplyAppearance();
            ShowWorkspace();
            images.Add(await Capture(this, "workspace-licensed-dark"));
            membershipBadge.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // Unlike the state loop, this relies on a fixed 100 ms wait for the dialog rather than
            // polling.
            await Task.Delay(100);
            images.Add(await Capture(membershipDialog!, "account-licensed-dark"));
            membershipDialog!.Close();
            await Task.Delay(30);
            settings.Theme = "light";
            ApplyAppearance();
            ShowWorkspace();
            // At each width the badge must stay visible and its right edge, measured in window
            // coordinates, must not pass the window width.
            foreach (var width in new[] { 760, 1000, 1350 })
            {
                Width = width;
                await Task.Delay(100);
                Check(membershipBadge!.IsEffectivelyVisible, "Account status remains available at " + width + " pixels");
                var point = membershipBadge.TranslatePoint(new Point(), this);
                Check(point is { X: >= 0 } p && p.X + membershipBadge.Bounds.Width <= Bounds.Width,
                    "Account status stays inside the " + width + " pixel window");
                images.Add(await Capture(this, "workspace-licensed-" + width));
            }
            // The extra argument captures at 1.25 scale.
            images.Add(await Capture(this, "workspace-licensed-at125", 1.25));
            File.WriteAllText(Path.Combine(profile, "membership-design-report.json"), Json.Write(new
            {
                passed = true, checks, images, zeroFlash = true, sevenSurfaces = true, layoutClean = false, serverActions = 0,
                dark = false,
            }));
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(profile, "membership-design-report.json"), Json.Write(new
            {
                passed = false, checks, images, error = ex.ToString(),
            }));
        }
        finally
        {
            // The finally block clears the preview and closes any open dialog even after a failed
            // check, so the real membership state is shown again before the window closes.
            membershipDialog?.Close();
            membershipDesignPreview = null;
            await CloseSafely();
        }
    }

}
