/*
 * Builds and runs the application's main mail window for one profile. The constructor loads the
 * creative catalogs, the profile's settings store and account vault, the Google client and the
 * sync engine. It then lays out a four-row grid (menu, toolbar, body, status bar), starts the
 * auto-check timer and hooks the window's open, close, state and key events. The small handlers
 * below route toolbar buttons, the timer and shortcuts to Compose, CheckMail and the dialogs, and
 * hold closing back until the closing flag is set. The account-picker properties at the end choose
 * the active mailbox and reset the view when it changes.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// profile is a folder path: the store and vault are opened on it, and the QA sync path reads
    /// fixture-ca.pem from it.
    /// </summary>
    public MainWindow(string profile)
    {
        // The window's own parts exist before anything below uses them; ShowWorkspace lays them
        // out and wires their handlers.
        lifetime=new();afterDarkCancel=new();operation=new();stationeryShelves=new();rows=new();digital=new();
        status=new();accountLabel=new();allCount=new();unreadCount=new();avatarName=new();accountPicker=new();folders=new();cardList=new();search=new();table=new();reader=new();body=new();moreMail=new();
        // Row 0 holds the menu and credit, row 1 the toolbar, row 2 the body, which takes the
        // remaining height, and row 3 the status bar; the children below are placed with
        // Grid.SetRow to match.
        root=new Grid{RowDefinitions=new("Auto,Auto,*,Auto")};
        // Only the 300 ms interval is set here; this constructor neither starts the timer nor
        // hooks its Tick.
        searchDelay=new(){Interval=TimeSpan.FromMilliseconds(300)};
        catalog=CreativeCatalog.Load(Path.Combine(AppContext.BaseDirectory,"assets/catalog.json"));
        creativeLibrary=CreativeLibrary.Load(Path.Combine(AppContext.BaseDirectory,"assets/creative-library.json"));
        notificationSounds=NotificationSounds.Load(AppContext.BaseDirectory);
        // The retro collection is kept paired with the base catalog, and its items are then merged
        // into catalog. This has to happen before NormalizeNotifierSelection, which checks the
        // saved choice against catalog.
        deliveryCollections=(catalog,RetroCollection.Load(Path.Combine(AppContext.BaseDirectory,"assets/notifiers/incredimail-retro/collection.json")));catalog=deliveryCollections.Retro.AddTo(catalog);
        // Order matters here: settings must come from the store before NormalizeNotifierSelection
        // reads and rewrites them.
        this.profile=profile; store=new(profile); vault=new(profile); accounts=vault.Load(); settings=store.Settings; NormalizeNotifierSelection();
        // The callback posts ApplyAppearance to the UI thread, so the Google client may invoke it
        // from any thread.
        google=new(Path.Combine(AppContext.BaseDirectory,"oauth-clients.json"),()=>Dispatcher.UIThread.Post(ApplyAppearance));
        // With --qa-sync on the command line, the engine gets a certificate read from
        // fixture-ca.pem in the profile folder; otherwise it gets null. If that file is missing,
        // File.ReadAllText throws and construction stops.
        engine=new(store,google,Program.Args.Contains("--qa-sync")?System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(profile,"fixture-ca.pem"))):null);
        engine.InboxDownloaded+=VerificationInboxDownloaded;privateCodeDesktop=()=>WindowsDesktop.CanShowPrivateNotification;
        // The lambda reads accounts each time it is called, so later changes to the list are seen.
        // Only accounts with Receive set are passed.
        engine.AccountsForSpamProtection=()=>accounts.Where(account=>account.Receive).ToArray();
        PrepareInstallationAccess();
        // GuardianAccess and MailboxAllowed receive delegates rather than values, so they are
        // evaluated whenever the store or engine calls them.
        store.GuardianAccess=HasSubscription;
        engine.MailboxAllowed=AllowMailboxNetwork;
        RefreshMailboxPlan();
        PrepareAfterDark();
        Title=Localization.T("TORTERIX — Email with a little personality");Width=1350;Height=900;MinWidth=760;MinHeight=560;Background=Ui.Canvas;Foreground=Ui.Ink;
        ApplyAppearance();
        Icon=new(Path.Combine(AppContext.BaseDirectory,"assets","app.ico"));
        var top=new Grid{ColumnDefinitions=new("*,Auto"),Background=Ui.Canvas};
        top.Children.Add(BuildMenu());
        // The credit switches to a local-test caption when --qa-packs-workspace is given. It sits
        // in column 1, the Auto column to the right of the menu.
        var credit=Ui.Text(Program.Args.Contains("--qa-packs-workspace")?Localization.T("LOCAL TEST · FICTIONAL MAIL / PAYMENTS"):Localization.T("TORTERIX  by  CYMEDEX"),8,Ui.Muted);credit.LetterSpacing=1;credit.VerticalAlignment=VerticalAlignment.Center;credit.Margin=new(0,0,18,0);Grid.SetColumn(credit,1);
        top.Children.Add(credit);root.Children.Add(top);
        // The right column is a fixed 248 pixels for the digital display, and the buttons share
        // the star column. Because the window can shrink to 760, the buttons sit in a horizontal
        // ScrollViewer.
        var tools=new Grid{ColumnDefinitions=new("*,248"),Background=Ui.Toolbar(settings.Theme)};
        var toolPanel=new StackPanel{Orientation=Orientation.Horizontal,Spacing=2,Margin=new(10,7)};
        toolPanel.Children.Add(Tool(Localization.T("Write"),"write",ComposeNewMail));
        // getMail is stored rather than added inline because this one button both starts and
        // cancels a sync; see CheckOrCancelSync.
        getMail=Tool(Localization.T("Get mail"),"mail",CheckOrCancelSync);
        toolPanel.Children.Add(getMail);
        toolPanel.Children.Add(new Border{Width=1,Height=44,Background=Ui.Line,Margin=new(8,0)});
        toolPanel.Children.Add(Tool(Localization.T("Reply"),"reply",ComposeWithModifier));
        toolPanel.Children.Add(Tool(Localization.T("Forward"),"forward",ComposeAlternate));
        toolPanel.Children.Add(Tool(Localization.T("Delete"),"delete",DeleteSelectedMail));
        toolPanel.Children.Add(new Border{Width=1,Height=44,Background=Ui.Line,Margin=new(8,0)});
        toolPanel.Children.Add(Tool(Localization.T("Contacts"),"contacts",OpenContacts));
        toolPanel.Children.Add(Tool(Localization.T("Notifier"),"paw",OpenNotifierPicker));
        toolPanel.Children.Add(Tool(Localization.T("Stationery"),"flower",CreativeGallery));
        toolPanel.Children.Add(Tool(Localization.T("Skins"),"sun",OpenAppearance));
        toolPanel.Children.Add(Tool(Localization.T("Gallery"),"heart",OpenCartoonGallery));
        var toolScroller=new ScrollViewer{Content=toolPanel,ClipToBounds=true,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
        tools.Children.Add(toolScroller);
        digital.Margin=new(0,9,12,9);Grid.SetColumn(digital,1);tools.Children.Add(digital);
        var toolBorder=Ui.LineBorder(tools,null);Grid.SetRow(toolBorder,1);root.Children.Add(toolBorder);
        Grid.SetRow(body,2);root.Children.Add(body);
        var statusBar=new Grid{ColumnDefinitions=new("*,Auto"),Background=Ui.Pale};
        status.Margin=new(10,5);status.TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis;statusBar.Children.Add(status);
        var link=Ui.Button(Localization.T("WeltaRel ↗   ·   CYMEDEX"),()=>WindowsDesktop.Open("https://www.weltarel.example/"),false);
        link.FontSize=10;link.MinHeight=22;link.Padding=new(8,2);link.Background=Brushes.Transparent;link.BorderThickness=new(0);Grid.SetColumn(link,1);statusBar.Children.Add(link);
        Grid.SetRow(statusBar,3);root.Children.Add(statusBar);

        Content=root;
        // The stored minutes are clamped, so a CheckMinutes of 0 becomes 1 minute and 500 becomes
        // 60. The interval is set once here from the setting.
        poll=new(){Interval=TimeSpan.FromMinutes(Math.Clamp(settings.CheckMinutes,1,60))};
        poll.Tick+=OnAutoCheckTimer;
        poll.Start();
        // The picker gets the all-accounts choice first, then every account, as an array snapshot
        // taken when the window opens.
        Opened+=(_,_)=>accountPicker.ItemsSource=new[]{allAccountsChoice}.Concat(accounts).ToArray();
        // Startup (the QA runs, services, workspace, mail check and launch arguments) runs once
        // the window is open.
        Opened+=OnWindowOpened;
        Closing+=OnWindowClosing;
        PropertyChanged+=OnWindowStateChanged;
        // On close, the lifetime and after-dark tokens are cancelled, polling stops and the owned
        // objects are disposed; afterDarkCancel is cancelled before it is disposed.
        Closed+=(_,_)=>{lifetime.Cancel();poll.Stop();afterDarkCancel.Cancel();afterDarkCancel.Dispose();google.Dispose();operation.Dispose();};
        Closed+=DisposeResponsiveness;
        // F5 checks mail and the command-key shortcuts write, reply, forward and search; Delete on
        // the message list is handled by the list itself.
        base.KeyDown+=OnKeyboardShortcut;
    }

    // The toolbar, auto-check timer, tray and keyboard handlers of this window.
    internal void SaveVault()
    {
        // Writes the current in-memory account list back through the vault opened for this
        // profile.
        this.vault.Save(this.accounts);
    }

    internal IReadOnlyList<MailAccount> GetAccounts()
    {
        return this.accounts;
    }

    internal bool HasSubscription()
    {
        return this.HasSubscriptionFeatures;
    }

    internal void ComposeNewMail()
    {
        this.Compose(false, false);
    }

    internal void CheckOrCancelSync()
    {
        // Three outcomes, checked in order. An installation problem shows its dialog instead of
        // syncing. A running sync (syncCancel not null) is cancelled. Otherwise CheckMail runs
        // with true, as F5 does, while the timer passes false.
        if (this.InstallationProblem is not null)
        {
            this.InstallationDialog();
        }
        else if (this.syncCancel is not null)
        {
            this.syncCancel.Cancel();
        }
        else
        {
            this.CheckMail(null, true);
        }
    }

    internal void ComposeWithModifier()
    {
        this.Compose(true, false);
    }

    internal void ComposeAlternate()
    {
        this.Compose(false, true);
    }

    internal void DeleteSelectedMail()
    {
        this.DeleteSelected();
    }

    internal void OpenContacts()
    {
        this.ContactsDialog();
    }

    internal void OpenNotifierPicker()
    {
        this.ChooseNotifier();
    }

    internal void OpenAppearance()
    {
        this.AppearanceDialog();
    }

    internal void OpenCartoonGallery()
    {
        this.CartoonGallery();
    }

    internal void OnAutoCheckTimer(object a, System.EventArgs b)
    {
        // A tick is skipped while a sync is still running, when auto-check is off or when the app
        // is offline. A skipped tick is not retried before the next interval.
        if (this.settings.AutoCheck && this.syncCancel is null && !this.settings.Offline)
        {
            this.CheckMail(null, false);
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so an exception from the QA entry goes to
    /// the dispatcher rather than to a caller.
    /// </summary>
    internal async void OnStartupAsync(object a, EventArgs b)
    {
        await CompositionQa.Entry(this, this.profile);
    }

    internal Task RunCompositionQa()
    {
        return CompositionQa.Entry(this, this.profile);
    }

    internal Task RunNativeQa()
    {
        return NativeQa.Run(this, this.profile);
    }

    internal void OnWindowClosing(object a, WindowClosingEventArgs e)
    {
        // Every close request is cancelled while closing is false. The window then either goes to
        // the tray or starts CloseSafely, whose task is discarded, so the window only actually
        // closes once closing is true.
        if (!this.closing)
        {
            e.Cancel = true;
            if (this.settings.CloseToTray)
            {
                this.MinimizeToTaskbar();
            }
            else
            {
                _ = this.CloseSafely();
            }
        }
    }

    internal void OnWindowStateChanged(object a, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty && this.WindowState == WindowState.Minimized)
        {
            // The check is posted rather than run inline, so it runs after this property change
            // has finished processing.
            Avalonia.Threading.Dispatcher.UIThread.Post(MinimizeToTrayIfNeeded);
        }
    }

    internal void MinimizeToTrayIfNeeded()
    {
        // The window is hidden only if it is still minimized, is not closing, the setting asks for
        // tray-only, and the tray exists with a NativeMenuExporter.
        if (!this.closing && this.WindowState == WindowState.Minimized && this.settings.TrayOnlyWhenMinimized && this.tray?.NativeMenuExporter is not null)
        {
            this.ShowInTaskbar = false;
            this.Hide();
            DiagnosticLog.Event("window.minimize.tray");
        }
    }

    internal void DisposeResponsiveness(object a, EventArgs b)
    {
        this.responsiveness?.Dispose();
    }

    internal void OnKeyboardShortcut(object a, Avalonia.Input.KeyEventArgs e)
    {
        // F5 works without modifiers. With the command modifier, N, R, F and K are handled, and
        // Shift+R passes true as Compose's second argument. Any other key returns before Handled
        // is set, so it keeps routing.
        if (e.Key == Avalonia.Input.Key.F5)
        {
            _ = this.CheckMail(null, true);
            e.Handled = true;
        }
        else if (Ui.Command(e.KeyModifiers))
        {
            switch (e.Key)
            {
                case Avalonia.Input.Key.N:
                    this.Compose();
                    break;
                case Avalonia.Input.Key.R:
                    this.Compose(true, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                    break;
                case Avalonia.Input.Key.F:
                    this.Compose(forward: true);
                    break;
                default:
                    if (e.Key is Avalonia.Input.Key.K)
                    {
                        this.search.Focus();
                    }
                    else
                    {
                        return;
                    }

                    break;
            }

            e.Handled = true;
        }
    }

    Button Tool(string text,string icon,Action action){var b=Ui.Flat("",action);b.Content=ToolContent(text,icon);b.Padding=new(9,3);b.MinWidth=60;Avalonia.Automation.AutomationProperties.SetName(b,text);return b;}
    StackPanel ToolContent(string text,string icon,bool letter=false)
    {
        // Each icon name picks a foreground here and a paler background below from the same
        // pairing. Any unlisted name, such as mail, forward or heart, gets the blue pair.
        var color=icon switch{"write" or "paw"=>"#D68159","reply" or "flower"=>"#8B9F69","sun" or "contacts"=>"#BDA55D","delete"=>"#A8A99E",_=>"#7FA2BB"};
        var foreground=Brush.Parse(color);
        color=icon switch{"write" or "paw"=>"#FBE6DC","reply" or "flower"=>"#E8EEDB","sun" or "contacts"=>"#F5ECD2","delete"=>"#ECECE8",_=>"#E2EDF5"};
        var background=Brush.Parse(color);
        var p=new StackPanel{Spacing=5,HorizontalAlignment=HorizontalAlignment.Center};
        p.Children.Add(new Border{Width=36,Height=36,Background=background,CornerRadius=new(8),Padding=new(7),Child=Ui.Icon(icon,24,foreground)});
        p.Children.Add(new TextBlock{Text=Localization.T(text),FontSize=11,Foreground=letter?Brush.Parse("#294D3E"):Ui.Ink,TextWrapping=Avalonia.Media.TextWrapping.Wrap,MaxWidth=85,TextAlignment=Avalonia.Media.TextAlignment.Center});
        return p;
    }

    RetroCollection retroCollection=>deliveryCollections.Retro;
    /// <summary>
    /// A saved notifier choice that names no character of the catalog (a retired or removed one)
    /// falls back to the original Butler Bob.
    /// </summary>
    void NormalizeNotifierSelection()
    {
        // The saved choice is valid only when one character matches both edition and id. For
        // example, the right id under a different edition still triggers the reset.
        if(catalog.Characters.Any(c=>c.Edition==settings.NotifierEdition&&c.Id==settings.Animal))return;
        // The reset is written back through store.Settings, so the corrected choice is saved as
        // well as used.
        settings.NotifierEdition=RetroCollection.Edition;settings.Animal=CreativeAccess.ButlerBobId;store.Settings=settings;
    }

    bool AllAccountsSelected=>(accountPicker.SelectedItem as MailAccount)?.Id==AllAccountsId;
    bool UnifiedInboxSelected=>AllAccountsSelected&&selectedFolder==AllInboxes;
    /// <summary>
    /// When the picker holds nothing or the all-accounts choice, the fallback order is the saved
    /// MailboxAccountId, then a default non-local account, then any non-local account, then the
    /// first account. The result is null only when accounts is empty.
    /// </summary>
    MailAccount Active=>(accountPicker.SelectedItem as MailAccount is {Id:not AllAccountsId} selected?selected:accounts.FirstOrDefault(a=>a.Id==settings.MailboxAccountId)??accounts.FirstOrDefault(a=>a.Default&&!a.LocalOnly)??accounts.FirstOrDefault(a=>!a.LocalOnly)??accounts.FirstOrDefault());
    string MailboxLabel(string accountId)=>accounts.FirstOrDefault(a=>a.Id==accountId)?.Email??accountId;
    void MailboxChanged()
    {
        // The handler does nothing while switching, or when the picked account is no longer in
        // accounts, so a stale picker item does not reset the view or overwrite the saved mailbox.
        if(switching||accountPicker.SelectedItem is not MailAccount choice||(choice.Id!=AllAccountsId&&!accounts.Any(a=>a.Id==choice.Id)))return;
        // Choosing all accounts opens the unified inbox, while a single account starts with no
        // folder. Page, checked rows, loaded rows and the filter reset, so nothing from the
        // previous mailbox stays shown.
        selectedFolder=AllAccountsSelected?AllInboxes:null;page=0;ClearCheckedSelection();rows.Clear();mailQuery=mailQuery with{Filter="all",AllFolders=false};
        // The choice is saved before the avatar, columns, filter styles and folder list refresh.
        settings.MailboxAccountId=choice.Id;store.Settings=settings;UpdateAvatar();ConfigureColumns();UpdateFilterStyles();RefreshFolders();
    }
}
