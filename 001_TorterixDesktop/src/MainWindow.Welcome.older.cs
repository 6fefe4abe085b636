/*
 * Builds the first-run welcome screen, keeps the window inside the current screen's working area,
 * builds the main menu bar, applies a reading-pane choice and unhooks a control from its parent.
 * ShowWelcome hides the first two rows of root and places a scrollable two-column layout into
 * body. The logo bitmap and the character preview live only as long as that layout stays in the
 * visual tree. Menu handlers and View that change the layout update settings, assign it to
 * store.Settings, then call ShowWorkspace so the rebuilt workspace reads the new values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Collapses root's first two rows to zero height and hides its first two children, so the
    /// welcome shell put into body fills the window; this assumes root has at least two rows and
    /// two children, otherwise the indexers throw.
    /// </summary>
    private void ShowWelcome()
    {
        root.RowDefinitions[0].Height = new GridLength(0);
        root.RowDefinitions[1].Height = new GridLength(0);
        root.Children[0].IsVisible = false;
        root.Children[1].IsVisible = false;
        // ink colours headings and the filled step badge, muted colours all secondary text.
        var ink = Brush.Parse("#294D3E");
        var muted = Brush.Parse("#6D806B");
        // Row 0 is a fixed 86-unit header strip; the star row 1 gives the remaining height to the
        // content grid added further down.
        var shell = new Grid { RowDefinitions = new RowDefinitions("86,*"), Background = Brush.Parse("#F5F7F0"), Margin = new Thickness(0) };
        var top = new Grid { ColumnDefinitions = new("48,*,Auto"), Margin = new Thickness(38, 20, 38, 18) };
        // The bitmap is read from the assets folder under the application directory when it is
        // constructed, so a missing file fails here; it is disposed in the handler at the end of
        // this method.
        var logo = new Bitmap(Path.Combine(AppContext.BaseDirectory, "assets", "logo.png"));
        top.Children.Add(new Image { Source = logo, Width = 39, Height = 39, HorizontalAlignment = HorizontalAlignment.Left });
        var brand = new StackPanel { Spacing = 1 };
        brand.Children.Add(Ui.Text(Localization.T("torterix"), 29, ink));
        var tagline = Ui.Text(Localization.T("A LITTLE MORE PERSONAL."), 7, muted);
        tagline.LetterSpacing = 1.1;
        brand.Children.Add(tagline);
        Grid.SetColumn(brand, 1);
        top.Children.Add(brand);
        // The button shows the native name of the language whose Code equals
        // Localization.Language, and clicking it opens LanguageDialog; First throws if no entry
        // matches the current code.
        var english = Ui.Flat("🌐  " + Localization.Languages.First(l => l.Code == Localization.Language).NativeName, LanguageDialog);
        english.LetterSpacing = 1;
        english.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(english, 2);
        top.Children.Add(english);
        shell.Children.Add(Ui.LineBorder(top, Brushes.Transparent));

        // The left column is fixed at 300 units and the card takes the rest of the width, with 40
        // units between them.
        var content = new Grid { ColumnDefinitions = new("300,*"), ColumnSpacing = 40, Margin = new Thickness(38, 35, 38, 30) };
        var left = new StackPanel { Spacing = 23 };
        var kicker = Ui.Text(Localization.T("YOUR MAIL. A LITTLE MORE YOU."), 9, muted);
        kicker.FontWeight = FontWeight.SemiBold;
        kicker.LetterSpacing = 1;
        left.Children.Add(kicker);
        var greeting = Ui.Text(Localization.T("Every great hello\nstarts here."), 34, ink);
        greeting.FontWeight = FontWeight.SemiBold;
        greeting.LineHeight = 40;
        left.Children.Add(greeting);
        var intro = Ui.Text(Localization.T("First, bring your email home.\nThen meet your new delivery crew."), 14, muted);
        intro.LineHeight = 24;
        left.Children.Add(intro);
        var steps = new StackPanel { Spacing = 17 };
        // Each tuple is (badge number, title, subtitle); the title and subtitle go through
        // Localization.T, the badge number does not.
        foreach (var step in new[] { ("1", "Your email account", "Keep the address you already love."), ("2", "Your animal notifier", "Choose who brings the good news."), ("3", "Your happy inbox", "Your mail, saved on your computer.") })
        {
            var grid = new Grid { ColumnDefinitions = new("42,*") };
            // Only step "1" is highlighted, with white text here and an ink-filled circle below;
            // steps 2 and 3 get muted text on a transparent circle, which marks the first step as
            // the current one.
            var badge = Ui.Text(step.Item1, 12, step.Item1 == "1" ? Brushes.White : muted);
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            badge.VerticalAlignment = VerticalAlignment.Center;
            // A 32 by 32 border with corner radius 16 draws the badge as a circle.
            grid.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = step.Item1 == "1" ? ink : Brushes.Transparent, BorderBrush = Brush.Parse("#CDDAC3"), BorderThickness = new Thickness(1), Child = badge });
            var text = new StackPanel { Spacing = 5 };
            var title = Ui.Text(Localization.T(step.Item2), 12, ink);
            title.FontWeight = FontWeight.SemiBold;
            text.Children.Add(title);
            text.Children.Add(Ui.Text(Localization.T(step.Item3), 10, muted));
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            steps.Children.Add(grid);
        }
        left.Children.Add(steps);
        // The preview needs a catalog character with Id "pip" and Edition "classic"; First throws
        // if the catalog has none.
        var preview = new CharacterThumbnail(catalog.Characters.First(c => c.Id == "pip" && c.Edition == "classic")) { Width = 185, Height = 190, HorizontalAlignment = HorizontalAlignment.Left };
        left.Children.Add(preview);
        content.Children.Add(left);

        var box = new StackPanel { Spacing = 22, Margin = new Thickness(29) };
        var eyebrow = Ui.Text(Localization.T("STEP 1 OF 3 · CONNECT YOUR EMAIL"), 9, muted);
        eyebrow.LetterSpacing = 1;
        box.Children.Add(eyebrow);
        var heading = Ui.Text(Localization.T("Your address. We’ll do the rest."), 27, ink);
        heading.FontWeight = FontWeight.SemiBold;
        heading.TextWrapping = TextWrapping.Wrap;
        box.Children.Add(heading);
        box.Children.Add(new Border { Height = 1, Background = Brush.Parse("#E0E6D8") });
        var explanation = Ui.Text(Localization.T("Connect the email address you already use. TORTERIX finds your provider’s secure settings and brings your messages onto this computer."), 14, muted);
        explanation.TextWrapping = TextWrapping.Wrap;
        explanation.LineHeight = 24;
        box.Children.Add(explanation);
        var addButton = Ui.Button(Localization.T("Connect your email"), AddAccount, true);
        addButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        addButton.Height = 44;
        addButton.FontSize = 14;
        box.Children.Add(addButton);
        box.Children.Add(Ui.Button(Localization.T("Restore a complete TORTERIX backup"), BackupDialog, false));
        var privacy = Ui.Text(Localization.T("Your mail. Your computer.\nDownloaded emails, attachments and settings stay in your local TORTERIX mail file."), 12, muted);
        privacy.TextWrapping = TextWrapping.Wrap;
        privacy.LineHeight = 21;
        box.Children.Add(new Border { Background = Brush.Parse("#F5F8F2"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Child = privacy });
        var card = new Border { CornerRadius = new CornerRadius(15), BorderBrush = Brush.Parse("#DAE2D2"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top, Background = Brushes.White, Child = box };
        Grid.SetColumn(card, 1);
        content.Children.Add(card);
        Grid.SetRow(content, 1);
        shell.Children.Add(content);
        // Horizontal scrolling is disabled so the wrapped texts fit the window width, while the
        // layout can still scroll vertically on short windows.
        body.Child = new ScrollViewer { Content = shell, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // When body.Child is later replaced, shell leaves the visual tree and this handler
        // releases the thumbnail and the logo bitmap; it runs on every detach.
        shell.DetachedFromVisualTree += (_, _) => { preview.Dispose(); logo.Dispose(); };
    }

    /// <summary>
    /// Acts only on a normal window, so maximized or minimized windows are left alone; it falls
    /// back to the primary screen and does nothing if neither screen is known.
    /// </summary>
    private void FitWorkingArea()
    {
        if (WindowState != WindowState.Normal) return;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // WorkingArea is in physical pixels and window sizes are device-independent, so the
        // margins are taken off and the result is divided by Scaling, with floors of 320 by 240; a
        // 1920 by 1040 area at scale 1.5 gives (1920-32)/1.5 = 1258.7 and (1040-64)/1.5 = 650.7.
        var availableWidth = Math.Max(320, (area.Width - 32) / scale);
        var availableHeight = Math.Max(240, (area.Height - 64) / scale);
        // The 760 by 560 minimum drops to the available space on small screens, and the current
        // size can only shrink here, never grow.
        MinWidth = Math.Min(760, availableWidth);
        MinHeight = Math.Min(560, availableHeight);
        Width = Math.Min(Width, availableWidth);
        Height = Math.Min(Height, availableHeight);
        // Centring works in physical pixels, so Width and Height are multiplied back by scale;
        // clamping at 0 keeps the window from starting left of or above the area. With area width
        // 1920, Width 1000 and scale 1.5, X is area.X + (1920-1500-16)/2 = area.X + 202.
        Position = new PixelPoint(
            area.X + Math.Max(0, (int)((area.Width - Width * scale - 16) / 2)),
            area.Y + Math.Max(0, (int)((area.Height - Height * scale - 40) / 2)));
    }

    /// <summary>
    /// Gives code elsewhere in the same assembly a way to run the private FitWorkingArea.
    /// </summary>
    internal void QaFitWorkingArea() => FitWorkingArea();

    private Menu BuildMenu()
    {
        // Local helper that makes a MenuItem with the given header and runs the action on every
        // Click, ignoring the event arguments.
        MenuItem Item(string caption, Action action)
        {
            var item = new MenuItem { Header = caption };
            item.Click += (_, _) => action();
            return item;
        }

        // The drafts item is kept in a field as well as being placed in the File menu.
        savedDraftsMenu = Item(Localization.T("Saved drafts…"), DraftsDialog);

        var menu = new Menu { Background = Ui.Canvas, FontSize = 12 };
        // Each top-level entry is a Menu call with a caption and its items, and Reading pane and
        // Message list nest further Menu calls. The layout items set settings.Layout, assign
        // store.Settings, then rebuild with ShowWorkspace. Clear search resets mailQuery to "all"
        // with "newest" ordering and empties the search box before ReloadRows. Check for updates
        // appears under both Tools and Help.
        menu.ItemsSource = new[]
        {
            Menu(Localization.T("_File"), Item(Localization.T("New message    Ctrl+N"), () => Compose()), savedDraftsMenu,
                Item(Localization.T("Open / import .eml…"), ImportMessages),
                Item(Localization.T("Save message as…"), ExportMessage),
                Item(Localization.T("Save HTML…"), () => ExportSelectedAs("html")), Item(Localization.T("Save JSON…"), () => ExportSelectedAs("json")), Item(Localization.T("Print message…"), PrintSelected), new Separator(),
                Item(Localization.T("New folder…"), NewFolder), Item(Localization.T("Empty Trash…"), EmptyTrashFromMenu), Item(Localization.T("Backup & restore…"), BackupDialog), Item(Localization.T("Local mail file…"), () => Info(Localization.T("Local mail file"), Localization.F($"{store.Count:N0} complete messages\n\n{store.FilePath}"))), Item(Localization.T("Work offline / online"), ToggleOffline), Item(Localization.T("Set as default mail app…"), () => WindowsDesktop.Open("ms-settings:defaultapps?registeredAppUser=TORTERIX Native")), new Separator(),
                Item(Localization.T("Exit TORTERIX"), CloseSafely)),
            Menu(Localization.T("_Edit"), Item(Localization.T("Select all messages"), table.SelectAll), Item(Localization.T("Find downloaded mail    Ctrl+K"), () => search.Focus()), Item(Localization.T("Add sender to contacts"), AddSender), Item(Localization.T("Blocked senders…"), RulesAndBlocked)),
            Menu(Localization.T("_View"), Menu(Localization.T("Reading pane"), Item(Localization.T("Below messages"), () => View("bottom")), Item(Localization.T("Beside messages"), () => View("right")), Item(Localization.T("Hidden"), () => View("hidden"))),
                Menu(Localization.T("Message list"), Item(Localization.T("Classic table"), () => { settings.Layout = "classic"; store.Settings = settings; ShowWorkspace(); }),
                    Item(Localization.T("Conversation cards"), () => { settings.Layout = "modern"; store.Settings = settings; ShowWorkspace(); })),
                Item(Localization.T("Choose columns…"), ColumnsDialog), Item(Localization.T("Advanced search…"), AdvancedSearch), Item(Localization.T("Clear search & filters"), () => { mailQuery = new MailQuery("", "all", "newest", null, null, null, null, false); search.Text = ""; ReloadRows(); }), Item(Localization.T("Skins & appearance…"), AppearanceDialog)),
            Menu(Localization.T("_Tools"), Item(Localization.T("Windows startup & tray…"), () => Options("Windows & tray")),
                Item(Localization.T("Notification sounds…"), SoundLibrary),
                Item(Localization.T("Language…"), LanguageDialog),
                Item(Localization.T("Email accounts…"), AccountsDialog),
                Item(Localization.T("Contacts / address book…"), ContactsDialog),
                Item(Localization.T("Message rules & blocked senders…"), RulesAndBlocked),
                Item(Localization.T("Sender cleanup…"), () => SenderCleanupDialog()),
                Item(Localization.T("AI Spam Guardian…"), AiSpamDialog),
                Item(Localization.T("Verification code courier…"), VerificationCourierDialog),
                Item(Localization.T("Corporate Design Pack…"), CorporateSettings),
                Item("Hollywood Scandals pack…", () => AfterDarkSettings(false, true)), Item(Localization.T("Superheroes pack…"), () => AfterDarkSettings(true)), Item(Localization.T("After Dark pack…"), () => AfterDarkSettings(false)), Item(Localization.T("Choose notifier…"), ChooseNotifier), Item(Localization.T("Animate notifier"), () => ShowNotifier(1)), Item(Localization.T("Stationery & greeting cards…"), CreativeGallery), Item(Localization.T("Character gallery…"), () => CartoonGallery()),
                Item(Localization.T("Outbox & pending actions…"), OutboxDialog),
                Item(Localization.T("Signatures…"), () => SignaturesDialog()), Item(Localization.T("My stationery…"), () => StationeryDialog(this, item => Compose(stationery: item))), Item(Localization.T("Send effects…"), () => Options("Send effects")), Item(Localization.T("Options…"), () => Options("")), Item(Localization.T("Check for updates…"), UpdateDialog)),
            Menu(Localization.T("_Message"), Item(Localization.T("Reply    Ctrl+R"), () => Compose(reply: true)), Item(Localization.T("Reply all    Ctrl+Shift+R"), () => Compose(reply: true, replyAll: true)), Item(Localization.T("Forward    Ctrl+F"), () => Compose(forward: true)), Item(Localization.T("Mark read / unread"), ToggleReadSelected), Item(Localization.T("Flag / unflag"), FlagSelected), Item(Localization.T("Move to folder…"), () => PickDestination(false)), Item(Localization.T("Copy to folder…"), () => PickDestination(true)), Item(Localization.T("Archive"), () => SpecialMove("archive")), Item(Localization.T("Delete / move to host Trash"), DeleteSelected), Item(Localization.T("Clean up this sender…"), () => SenderCleanupDialog()), Item(Localization.T("Restore to Inbox"), () => SpecialMove("inbox")), Item(Localization.T("Permanently delete…"), PermanentDeleteSelected), Item(Localization.T("Properties…"), MessageProperties)),
            Menu(Localization.T("_Help"), Item(Localization.T("Invite a friend…"), InviteFriend), Item(Localization.T("Membership & licence…"), MembershipDialog), Item(Localization.T("Diagnostics & logs…"), DiagnosticsDialog), Item(Localization.T("Check for updates…"), UpdateDialog), Item(Localization.T("TORTERIX website"), () => WindowsDesktop.Open("https://mail-app.example/")), Item(Localization.T("ADL Messenger"), () => WindowsDesktop.Open("https://messenger.example/")), Item(Localization.T("About TORTERIX"), AboutDialog))
        };
        return menu;
    }

    /// <summary>
    /// The settings are changed and assigned to store.Settings before ShowWorkspace runs, so the
    /// rebuild uses the new mode; the menu passes "bottom", "right" or "hidden".
    /// </summary>
    private void View(string mode)
    {
        settings.ReadingPane = mode;
        store.Settings = settings;
        ShowWorkspace();
    }

    /// <summary>
    /// Frees a control from its current container so it can be added elsewhere, since an Avalonia
    /// control can have only one parent. A Panel parent loses it from Children, a Decorator or
    /// ContentControl has its single slot cleared, and any other parent, or none, is left as it is.
    /// </summary>
    private static void Detach(Control control)
    {
        if (control.Parent is Panel panel) panel.Children.Remove(control);
        else if (control.Parent is Decorator decorator) decorator.Child = null;
        else if (control.Parent is ContentControl content) content.Content = null;
    }
}
