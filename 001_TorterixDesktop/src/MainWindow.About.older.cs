/*
 * Builds the About window and a shared frame for other dialogs, both from code-created Avalonia
 * controls. AboutDialog stacks a logo, taglines, three character images, version text, link
 * buttons and a collapsible policy section in a scrolling row above a fixed footer. It then shows
 * the window modally and waits for it to close. Every bitmap it loads is recorded so that the
 * window's Closed handler can dispose of it. DialogSurface wraps any content in a header, body and
 * footer grid, choosing a header icon from words in the title.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns only once the modal window has closed, because it awaits ShowDialog at the end.
    /// </summary>
    internal async Task AboutDialog()
    {
        var dialog = Dialog(Localization.T("About TORTERIX"), 730, 650, false);
        dialog.MinWidth = 480; dialog.Background = Ui.Pale;
        var ds = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // Every Bitmap created below is added here, so the Closed handler can release them all
        // together.
        var bitmaps = new List<Bitmap>();
        var panel = new StackPanel { Margin = new(38, 27), Spacing = 17, HorizontalAlignment = HorizontalAlignment.Center };
        var logoBitmap = new Bitmap(MediaPath("assets/logo.png")); bitmaps.Add(logoBitmap);
        panel.Children.Add(new Image { Source = logoBitmap, Width = 180, Height = 65, Stretch = Stretch.Uniform });
        var headline=Ui.Text(Localization.T("A little more personal."),32,null);headline.HorizontalAlignment=HorizontalAlignment.Center;panel.Children.Add(headline);
        var tx=Ui.Text(Localization.T("Proper email. Unexpected characters.\nA little joy in every hello."),15,Ui.Muted);tx.TextAlignment=TextAlignment.Center;panel.Children.Add(tx);
        var characterRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Spacing=0};
        // First throws if the catalog has no character with one of these ids, so all three ids
        // must exist in catalog.Characters before the dialog opens.
        foreach(var id in new[]{"pip","percy","trixie"}){var bitmap=new Bitmap(CartoonPath(catalog.Characters.First(c=>c.Id==id),3));bitmaps.Add(bitmap);characterRow.Children.Add(new Image{Source=bitmap,Width=155,Height=165,Stretch=Stretch.Uniform});}
        panel.Children.Add(characterRow);
        var versionText=Ui.Text(Localization.F($"TORTERIX {AppVersion}  ·  WINDOWS"),11,Ui.Blue);versionText.HorizontalAlignment=HorizontalAlignment.Center;panel.Children.Add(versionText);
        var aboutPrivacy=Ui.Text(Localization.T("Your mail, saved on your PC. Ready for your next hello."),12,Ui.Muted);aboutPrivacy.TextAlignment=TextAlignment.Center;aboutPrivacy.TextWrapping=TextWrapping.Wrap;panel.Children.Add(aboutPrivacy);
        var aboutLinks=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Spacing=10};aboutLinks.Children.Add(Ui.Button(Localization.T("Visit TORTERIX"),()=>WindowsDesktop.Open("https://torterix.example/")));aboutLinks.Children.Add(Ui.Button(Localization.T("Help & support"),()=>WindowsDesktop.Open("https://torterix.example/support/")));panel.Children.Add(aboutLinks);
        // Wrapping lets this long text reflow to the expander's width.
        var checks = Ui.Text(Localization.T("TORTERIX uses required installation and version checks: a random installation ID, app version, operating-system family and version, architecture, app language, install/update/uninstall dates, approximate connection country, last check-in and a one-way Windows device hash that preserves the original trial after reinstalling. Mailbox addresses, messages, passwords, contacts and attachments are excluded. Raw connection IPs are not saved in installation records. Checks run on launch and about every six hours, with a verified offline allowance up to 24 hours. A minimum-version rule can pause sending and syncing until an update; downloaded mail and exports stay available. Your trial lasts 30 days, followed by an account and active licence for online mail. No payment occurs unless you subscribe."),12,Ui.Muted);checks.TextWrapping=TextWrapping.Wrap;
        var aboutTrust=Ui.Column(checks,Ui.Button(Localization.T("Installation & access…"),()=>InstallationDialog()),Ui.Button(Localization.T("Privacy policy"),()=>WindowsDesktop.Open("https://torterix.example/privacy/")),Ui.Button(Localization.T("Software licence"),()=>WindowsDesktop.Open("https://torterix.example/terms/")));
        var aboutExpander=new Expander{Header=Localization.T("Policies, privacy & installation checks"),Content=aboutTrust,HorizontalAlignment=HorizontalAlignment.Stretch};panel.Children.Add(aboutExpander);
        // The content goes into row 0, sized "*", inside a ScrollViewer. Tall content therefore
        // scrolls while the footer in the "Auto" row stays visible.
        ds.Children.Add(new ScrollViewer { Content = panel });
        var footer = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(26, 14) };
        var made = Ui.Text(Localization.T("MADE WITH FEELING BY ASIA DESIGN LAB"), 10, Ui.Muted); made.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(made);
        // The final true argument is passed to Ui.Button for this one button only.
        var ok = Ui.Button(Localization.T("Lovely. Let’s go."), () => dialog.Close(), true); Grid.SetColumn(ok, 1);
        footer.Children.Add(ok); Grid.SetRow(footer,1); ds.Children.Add(footer);
        // The handler is attached before ShowDialog, so the bitmaps are disposed of on any close,
        // including the footer button calling dialog.Close().
        dialog.Closed += (_, _) => { foreach (var item in bitmaps) item.Dispose(); };
        dialog.Content = ds;
        await dialog.ShowDialog(this);
    }
    static Control DialogSurface(string title, Control content)
    {
        var grid = new Grid { RowDefinitions = new("Auto,*,Auto") };
        var header = new Grid { ColumnDefinitions = new("44,*"), ColumnSpacing = 13, Margin = new(24, 20) };
        // Checks run in order and the first match wins, so "Backup accounts" gets "archive". Only
        // the "account" check ignores case, while Contains(string) on the others is ordinal and
        // case-sensitive. A title with none of the words falls back to "mail".
        var iconName = title.Contains("Backup") ? "archive" : title.Contains("account", StringComparison.OrdinalIgnoreCase) ? "users" : title.Contains("notifier") ? "paw" : title.Contains("appearance") ? "sun" : "mail";
        var icon = Ui.Icon(iconName, 23, Ui.Blue);
        // The 42-pixel badge sits in the fixed 44-pixel first column of the header.
        header.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new(11), Background = Ui.Pale, Child = icon });
        var titleText = Ui.Text(title, 23, null); titleText.TextWrapping = TextWrapping.Wrap;
        var titles = Ui.Column(Ui.Text(Localization.T("TORTERIX / MAKE YOURSELF AT HOME"), 8, Ui.Muted), titleText);
        titles.Spacing = 5; Grid.SetColumn(titles, 1); header.Children.Add(titles);
        grid.Children.Add(Ui.LineBorder(header));
        // Only a StackPanel is wrapped in a ScrollViewer, so long stacked forms scroll inside the
        // "*" body row. Any other control is placed as it is.
        if (content is StackPanel) content = new ScrollViewer { Content = content };
        var body = new Border { Margin = new(24,18), Child = content }; Grid.SetRow(body, 1); grid.Children.Add(body);
        var footer = new Border { Padding = new(24,10), Background = Ui.Pale, Child = Ui.Text(Localization.T("A LITTLE MORE PERSONAL.  /  ASIA DESIGN LAB"), 9, Ui.Muted) };
        // Row 2 is "Auto", so the footer keeps its natural height while the body row takes the
        // remaining space.
        Grid.SetRow(footer, 2); grid.Children.Add(footer);
        return grid;
    }
}
