/*
 * Builds the modal About dialog and a reusable three-row dialog layout for the main window.
 * AboutDialog stacks the brand logo, taglines, three character images, a version badge, link
 * buttons and a collapsible legal notice in a scrolling body, with a footer holding the close
 * button. Every bitmap it loads goes into one list that is disposed when the dialog closes.
 * DialogSurface wraps any content in a header, a padded centre and a fixed footer, choosing the
 * header icon from keywords in the title.
 */
using Torterix.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Completes only when the user closes the dialog, because the final ShowDialog is awaited with
    /// this window as owner.
    /// </summary>
    internal async Task AboutDialog()
    {
        var dialog = Dialog(Localization.T("About TORTERIX"), 730, 650);
        dialog.MinWidth = 480;
        dialog.Background = Ui.Pale;
        // Row 0 takes all remaining height for the scrolling body, and row 1 sizes to the footer,
        // so the close button stays visible however tall the body grows.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // Collects each Bitmap created below so the Closed handler can dispose them all together.
        var bitmaps = new List<Bitmap>();
        var body = new StackPanel
        {
            Spacing = 17,
            Margin = new Thickness(38, 27),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var brand = new Bitmap(MediaPath("assets/logo.png"));
        bitmaps.Add(brand);
        body.Children.Add(new Image { Source = brand, Width = 180, Height = 65, Stretch = Stretch.Uniform });
        var tagline = Ui.Text(Localization.T("A little more personal."), 32, null);
        tagline.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(tagline);
        var intro = Ui.Text(Localization.T("Proper email. Unexpected characters.\nA little joy in every hello."), 15, Ui.Muted);
        intro.TextAlignment = TextAlignment.Center;
        body.Children.Add(intro);

        var pets = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 0 };
        foreach (var id in new[] { "pip", "percy", "trixie" })
        { var bitmap = new Bitmap(CartoonPath(catalog.Characters.First(c => c.Id == id), 3)); bitmaps.Add(bitmap);
            pets.Children.Add(new Image { Source = bitmap, Width = 155, Height = 165, Stretch = Stretch.Uniform });
        }
        body.Children.Add(pets);

        var releaseVersion = AppVersion;
        var versionBadge = Ui.Text(Localization.F($"TORTERIX {releaseVersion}  ·  WINDOWS"), 11, Ui.Blue);
        versionBadge.Name = "AboutVersionBadge";
        versionBadge.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(versionBadge);
        var storage = Ui.Text(Localization.T("Your mail, saved on your PC. Ready for your next hello."), 12, Ui.Muted);
        storage.TextAlignment = TextAlignment.Center;
        storage.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(storage);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        actions.Children.Add(Ui.Button(Localization.T("Visit TORTERIX"), () =>
            WindowsDesktop.Open("https://torterix.example/"), false));
        actions.Children.Add(Ui.Button(Localization.T("Help & support"), OpenPlatformHelp, false));
        body.Children.Add(actions);

        var legal = Ui.Text(Localization.T("TORTERIX uses required installation and version checks: a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country, last check-in and a one-way Windows device hash that preserves the original trial after reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded. Raw connection IPs are not saved in installation records. Checks run on launch and about every six hours, with a verified offline allowance up to 24 hours. A minimum-version rule can pause sending and syncing until an update; downloaded mail and exports stay available. Your trial lasts 30 days, followed by an account and active licence for online mail. No payment occurs unless you subscribe."), 12, Ui.Muted);
        legal.TextWrapping = TextWrapping.Wrap;
        var legalActions = Ui.Column(legal,
            Ui.Button(Localization.T("Installation & access…"), () => InstallationDialog(), false),
            Ui.Button(Localization.T("Privacy policy"), () => WindowsDesktop.Open("https://torterix.example/privacy/"), false),
            Ui.Button(Localization.T("Software licence"), () => WindowsDesktop.Open("https://torterix.example/terms/"), false));
        // An Expander starts collapsed, so the long notice stays out of the way until opened.
        var transparency = new Expander { Header = Localization.T("Policies, privacy & installation checks"), Content = legalActions, HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(transparency);
        // The ScrollViewer defaults to row 0; with a minimum width of 480 the wrapped text can
        // exceed the dialog height and scroll instead of clipping.
        root.Children.Add(new ScrollViewer { Content = body });

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(26, 14) };
        var credit = Ui.Text(Localization.T("MADE WITH FEELING BY BRIGHTFIELD STUDIO"), 10, Ui.Muted);
        credit.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(credit);
        var closeButton = Ui.Button(Localization.T("Lovely. Let’s go."), () => dialog.Close(), primary: true);
        Grid.SetColumn(closeButton, 1); footer.Children.Add(closeButton);
        Grid.SetRow(footer, 1); root.Children.Add(footer);
        // The images are gone once the dialog closes, so their bitmaps can be released here.
        dialog.Closed += (_, _) => { foreach (var bitmap in bitmaps) bitmap.Dispose(); };
        dialog.Content = root;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Passed as the Help &amp; support button's action and simply forwards to MacHelpDialog.
    /// </summary>
    private void OpenPlatformHelp() => MacHelpDialog();


    /// <summary>
    /// Lays out a header with an icon and title, the content in the star row, and a pale footer
    /// strip.
    /// </summary>
    private static Control DialogSurface(string title, Control content)
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        // The fixed 44-wide column holds the 42×42 icon tile, and the title wraps in the remaining
        // width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*"), ColumnSpacing = 13, Margin = new Thickness(24, 20) };
        // The checks run in order and the first match wins. "Backup", "notifier" and "appearance"
        // are case-sensitive, while "account" ignores case. For example, "Backup account" gives
        // archive, "Account settings" gives users, and "Appearance" with a capital A falls through
        // to mail.
        var icon = Ui.Icon(title.Contains("Backup") ? "archive" : title.Contains("account", StringComparison.OrdinalIgnoreCase) ? "users" : title.Contains("notifier") ? "paw" : title.Contains("appearance") ? "sun" : "mail", 23, Ui.Blue);
        header.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(11), Background = Ui.Pale, Child = icon });
        var heading = Ui.Text(title, 23);
        heading.TextWrapping = TextWrapping.Wrap;
        var text = Ui.Column(Ui.Text(Localization.T("TORTERIX / MAKE YOURSELF AT HOME"), 8, Ui.Muted), heading);
        text.Spacing = 5; Grid.SetColumn(text, 1); header.Children.Add(text);
        root.Children.Add(Ui.LineBorder(header));
        // StackPanel content would grow past the star row, so it is made scrollable. Other
        // controls are placed as given and handle their own overflow.
        if (content is StackPanel) content = new ScrollViewer { Content = content };
        var center = new Border { Margin = new Thickness(24, 18), Child = content };
        Grid.SetRow(center, 1); root.Children.Add(center);
        var footer = new Border { Padding = new Thickness(24, 10), Background = Ui.Pale, Child = Ui.Text(Localization.T("A LITTLE MORE PERSONAL.  /  BRIGHTFIELD STUDIO"), 9, Ui.Muted) };
        Grid.SetRow(footer, 2); root.Children.Add(footer);
        return root;
    }
}
