/*
 * Builds the main mail window for one profile: the constructor opens profile-scoped storage and
 * the account vault, creates the OAuth helper and sync engine, then stacks a menu row, a scrolling
 * toolbar, the body and a status footer into the shared root grid. It also starts a polling timer
 * for quiet mail checks and hooks the window's open, close, state and key events. Tool and
 * ToolContent make the toolbar's icon buttons. The mailbox properties work out which account is
 * active, and MailboxChanged resets paging, selection and the query when the picker changes.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
using Torterix.Native.Windows;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    public MainWindow(string profile)
    {
        // Store and google are created before the engine, which takes both. Only with --qa-sync
        // does the engine get a CA certificate, read from fixture-ca.pem in the profile folder;
        // otherwise it gets null.
        this.profile = profile; store = new(profile); vault = new(profile); accounts = vault.Load(); settings = store.Settings; google = new(Path.Combine(AppContext.BaseDirectory, "oauth-clients.json"), () => OpenCurrentReader()); engine = new(store, google, Program.Args.Contains("--qa-sync") ? X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(profile, "fixture-ca.pem"))) : null); engine.InboxDownloaded += VerificationInboxDownloaded;
        // A lambda rather than the list itself, so the engine reads whatever the accounts field
        // holds at the time of each call.
        engine.AccountsForSpamProtection = () => accounts;
        PrepareInstallationAccess();
        PrepareAfterDark();
        Title = Localization.T("TORTERIX — Email with a little personality"); Width = 1350; Height = 900; MinWidth = 760; MinHeight = 560;
        Background = Ui.Canvas; Foreground = Ui.Ink; ApplyAppearance();
        Icon = new WindowIcon(Path.Combine(AppContext.BaseDirectory, "assets", "app.ico"));
        var top = new Grid { ColumnDefinitions = new("*,Auto"), Background = Ui.Canvas };
        top.Children.Add(BuildMenu());
        var stamp = Ui.Text(Program.Args.Contains("--qa-packs-workspace") ? Localization.T("LOCAL TEST · FICTIONAL MAIL / PAYMENTS") : Localization.T("TORTERIX  by  CYMEDEX"), 8, Ui.Muted);
        stamp.LetterSpacing = 1; stamp.VerticalAlignment = VerticalAlignment.Center; stamp.Margin = new Thickness(0, 0, 18, 0); Grid.SetColumn(stamp, 1); top.Children.Add(stamp); root.Children.Add(top);
        var toolBar = new Grid { ColumnDefinitions = new("*,248"), Background = Ui.Toolbar(settings.Theme) }; var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(10, 7) };
        bar.Children.Add(Tool(Localization.T("Write"), "write", () => Compose())); getMail = Tool(Localization.T("Get mail"), "mail", () => Get()); bar.Children.Add(getMail); bar.Children.Add(new Border { Width = 1, Height = 44, Background = Ui.Line, Margin = new Thickness(8, 0) });
        bar.Children.Add(Tool(Localization.T("Reply"), "reply", () => Reply())); bar.Children.Add(Tool(Localization.T("Forward"), "forward", () => Forward())); bar.Children.Add(Tool(Localization.T("Delete"), "delete", () => Delete())); bar.Children.Add(new Border { Width = 1, Height = 44, Background = Ui.Line, Margin = new Thickness(8, 0) });
        bar.Children.Add(Tool(Localization.T("Contacts"), "contacts", () => Contacts())); bar.Children.Add(Tool(Localization.T("Notifier"), "paw", () => Notifier())); bar.Children.Add(Tool(Localization.T("Stationery"), "flower", CreativeGallery)); bar.Children.Add(Tool(Localization.T("Skins"), "sun", () => Skins())); bar.Children.Add(Tool(Localization.T("Gallery"), "heart", () => Browse()));
        var toolScroll = new ScrollViewer { Content = bar, ClipToBounds = true, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        toolBar.Children.Add(toolScroll); digital.Margin = new Thickness(0, 9, 12, 9); Grid.SetColumn(digital, 1); toolBar.Children.Add(digital); var toolLine = Ui.LineBorder(toolBar); Grid.SetRow(toolLine, 1); root.Children.Add(toolLine); Grid.SetRow(body, 2); root.Children.Add(body);
        var foot = new Grid { ColumnDefinitions = new("*,Auto"), Background = Ui.Pale }; status.Margin = new Thickness(10, 5); status.TextTrimming = TextTrimming.CharacterEllipsis; foot.Children.Add(status);
        var brand = Ui.Button(Localization.T("WeltaRel ↗   ·   CYMEDEX"), () => WindowsDesktop.Open("https://www.sister-app.example/")); brand.FontSize = 10; brand.MinHeight = 22; brand.Padding = new Thickness(8, 2);
        brand.Background = Brushes.Transparent; brand.BorderThickness = new Thickness(0); Grid.SetColumn(brand, 1); foot.Children.Add(brand); Grid.SetRow(foot, 3); root.Children.Add(foot); Content = root;
        // The interval is clamped to 1–60 minutes and set only here. For example, CheckMinutes 0
        // polls every minute and 90 polls every 60.
        poll = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Clamp(settings.CheckMinutes, 1, 60)) };
        // Each tick posts the check to the UI thread and discards the returned task, so the timer
        // does not wait for it.
        poll.Tick += (_, _) => Dispatcher.UIThread.Post(() => _ = QuietGet());
        poll.Start();
        // Reconciling is awaited before Refresh and the save, so the state that gets saved is the
        // reconciled one.
        Opened += (_, _) => Dispatcher.UIThread.Post(async () => { await ReconcileStartupWindowState(); Refresh(); SaveStartupWindowState(); });
        // All shutdown steps share one try with an empty catch. If one step throws, the steps
        // after it are skipped silently and closing goes on.
        Closing += (_, e) => { try { SaveStartupWindowState(); digital.Save(store); FlushDrafts(); operation.RequestStop(); lifetime.Cancel(); new RearrangementJournal(store).Rollback(settings.Theme); } catch { } };
        // Only WindowState changes count, and maximizing is ignored. Minimizing or restoring
        // closes creative sessions first. Minimizing also minimizes owned windows, while other
        // states reconcile at background priority.
        PropertyChanged += (_, e) =>
        {
            if (e.Property != WindowStateProperty)
                return;
            var state = WindowState;
            if (state == WindowState.Maximized)
                return;
            CloseCreativeSessions();
            if (state == WindowState.Minimized)
                WindowsDesktop.MinimizeOwnedWindows();
            else
                Dispatcher.UIThread.Post(() => _ = ReconcileStartupWindowState(), DispatcherPriority.Background);
        };
        // Runs after Closing, where the operation and lifetime were already asked to stop and
        // cancel, so only disposal is left here.
        Closed += (_, _) => { notifierPackGate.Dispose(); lifetime.Dispose(); draftFlushers.Clear(); afterDarkCancel.Dispose(); operation.Dispose(); };
        // Space typed while focus is inside the search box stays with the box; every other key
        // goes to ReaderKey.
        KeyDown += (_, e) => { if (search.IsKeyboardFocusWithin && e.Key == Avalonia.Input.Key.Space) return; ReaderKey(e); };
    }
    /// <summary>
    /// Creates the flat button with an empty label and then swaps in icon-and-text content. The
    /// automation name is set to the text because the content is no longer a plain string.
    /// </summary>
    Button Tool(string text, string icon, Action action)
    {
        var button = Ui.Flat("", action);
        button.Content = ToolContent(text, icon);
        button.Padding = new Thickness(9, 3); button.MinWidth = 60;
        AutomationProperties.SetName(button, text);
        return button;
    }
    StackPanel ToolContent(string text, string icon, bool letter = false)
    {
        // Icons share colours in pairs, such as write and paw. Any icon not listed, such as mail,
        // forward or heart, falls through to the blue default, and wash below uses the same
        // grouping.
        var color = icon switch { "write" or "paw" => "#D68159", "reply" or "flower" => "#8B9F69", "sun" or "contacts" => "#BDA55D", "delete" => "#A8A99E", _ => "#7FA2BB" };
        var iconBrush = Brush.Parse(color);
        var wash = icon switch { "write" or "paw" => "#FBE6DC", "reply" or "flower" => "#E8EEDB", "sun" or "contacts" => "#F5ECD2", "delete" => "#ECECE8", _ => "#E2EDF5" };
        var washBrush = Brush.Parse(wash);
        var row = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(new Border { Width = 36, Height = 36, Background = washBrush, CornerRadius = new(8), Padding = new(7), Child = Ui.Icon(icon, 24, iconBrush) });
        // The letter flag only changes the label colour. Tool never passes it, so toolbar labels
        // use Ui.Ink.
        row.Children.Add(new TextBlock { Text = Localization.T(text), FontSize = 11, Foreground = letter ? Brush.Parse("#294D3E") : Ui.Ink, TextWrapping = TextWrapping.Wrap, MaxWidth = 85, TextAlignment = TextAlignment.Center });
        return row;
    }
    /// <summary>
    /// False when nothing is selected or the selection is not a MailAccount, because the null Id
    /// does not match.
    /// </summary>
    bool AllAccountsSelected => (accountPicker.SelectedItem as MailAccount)?.Id == AllAccountsId;
    bool UnifiedInboxSelected => AllAccountsSelected && selectedFolder == AllInboxes;
    /// <summary>
    /// Fallback order: the picked account unless it is the all-accounts entry, then the saved
    /// MailboxAccountId, then a default non-local account, then any non-local one, then the first.
    /// With no accounts at all this is null.
    /// </summary>
    MailAccount Active => accountPicker.SelectedItem is MailAccount choice && choice.Id != AllAccountsId
        ? choice
        : accounts.FirstOrDefault(a => a.Id == settings.MailboxAccountId) ?? accounts.FirstOrDefault(a => a.Default && !a.LocalOnly) ?? accounts.FirstOrDefault(a => !a.LocalOnly) ?? accounts.FirstOrDefault();
    /// <summary>
    /// An id with no matching account comes back as the label itself.
    /// </summary>
    string MailboxLabel(string accountId) => accounts.FirstOrDefault(a => a.Id == accountId)?.Email ?? accountId;
    void MailboxChanged()
    {
        // Ignored while switching is set, when the selection is not an account, or when its id is
        // neither the all-accounts entry nor a loaded account.
        if (switching || accountPicker.SelectedItem is not MailAccount choice || (choice.Id != AllAccountsId && !accounts.Any(a => a.Id == choice.Id)))
            return;
        // The all-accounts entry opens the unified inbox, while a single account starts with no
        // folder chosen.
        selectedFolder = AllAccountsSelected ? AllInboxes : null;
        page = 0; checkedMessages.Clear(); rows.Clear();
        // Keeps the other query fields and resets only the filter and the all-folders scope.
        mailQuery = mailQuery with { Filter = "all", AllFolders = false };
        // The settings object is assigned back to store.Settings so the change is kept.
        settings.MailboxAccountId = choice.Id; store.Settings = settings;
        // These run after the selection state is reset, so they use the new account and empty
        // rows.
        UpdateAvatar(); ConfigureColumns(); UpdateFilterStyles(); RefreshFolders();
    }
}
