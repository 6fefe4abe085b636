/*
 * Builds the main window's per-account sync controls and the pause and resume logic behind them,
 * and declares the window-wide state for its other features. The Sync accounts button opens a
 * flyout of account cards. Each card's switch calls SetAccountSync, which saves the paused flag
 * through the vault and raises accountSyncChanged so every attached card redraws. Pausing then
 * cancels that account's running check and stops its listener; resuming starts listening and
 * checks mail. RunPausableAccountCheck publishes its linked cancellation source so only the
 * current account's check is cancelled, and accountListeners with watchTasks track each listener's
 * task.
 */
namespace Torterix.Desktop;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Torterix.Core;

public sealed partial class MainWindow : Window
{
    Torterix.Core.ActivationJournal activationJournal;
    Window activationWindow;
    ActivationNotice displayedActivation;
    bool displayedActivationPreview;
    readonly HashSet<string> activationConfirmed = new();
    AfterDarkClient afterDark, superheroes, hollywood;
    DispatcherTimer afterDarkTimer;
    Window afterDarkDialog, afterDarkNotice;
    double? addonQaSeconds;
    bool checkingAfterDark;
    CancellationTokenSource afterDarkCancel;
    bool aiLessonBusy;
    AiLearningNotice aiLearningNotice;
    Window aiSpamNoticeWindow;
    TextBlock aiSpamNoticeTitle;
    int aiSpamNoticeCount;
    Window aiSpamSettingsWindow;
    TabControl aiSpamTabs;
    string aiSpamOpenSection;
    Flyout accountSyncFlyout;
    /// <summary>
    /// Linked cancellation source of the account check now running, set by RunPausableAccountCheck;
    /// SetAccountSync cancels it only when activeSyncAccountId matches the account being paused.
    /// </summary>
    CancellationTokenSource activeAccountSync;
    string activeSyncAccountId;
    /// <summary>
    /// Holds at most one listener per account id, matched case-insensitively; StartAccountListener
    /// returns early when the id is already present.
    /// </summary>
    readonly Dictionary<string, AccountListener> accountListeners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose sync change is still in flight; it blocks a second toggle of the same account, and
    /// cards show "Waiting to finish the current sync" while an id is here.
    /// </summary>
    readonly HashSet<string> changingAccountSync = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> resumedAccountSync = new(StringComparer.OrdinalIgnoreCase);
    Window corporateDialog;
    Func<CorporateClient> corporateClientForQa;
    bool corporateSignedInForQa;
    readonly HashSet<CreativeShelf> stationeryShelves = new();
    readonly CreativeLibrary creativeLibrary;
    readonly Dictionary<Window, Action<CreativeItem>> creativeSessions = new();
    bool deliveryRunning;
    bool quiescing;
    DispatcherTimer deliveryTimer;
    TrayIcon tray;
    Task activation;
    bool desktopInitialized;
    Dictionary<string, int> draftCounts = new(StringComparer.OrdinalIgnoreCase);
    int draftCountVersion;
    MenuItem savedDraftsMenu;
    List<Contact> buddyPeople = [];
    InstallationAccess installationAccess;
    DispatcherTimer installationTimer;
    bool installationChecking;
    string installationConfigurationError;
    internal const string InviteLink = "https://mailapp.example/download/";
    bool deleteKeyHeld, deletingSelection; int interactiveMailActions;
    CancellationTokenSource activeMailDownload;
    Func<IReadOnlySet<string>, Task> immediateMailActionsQa;
    Border mailSurface;
    Control inboxSurface;
    DataGrid localMailTable;
    StackPanel localPreviewPanel;
    string localOutboxTab;
    int localLoadVersion;
    readonly Dictionary<string, Window> draftEditors = new();
    MailboxWorkWindow mailboxWork;
    readonly string profile;
    readonly MailStore store;
    readonly AccountVault vault;
    readonly GoogleSignIn google;
    readonly MailEngine engine;
    List<MailAccount> accounts;
    UserSettings settings;
    readonly DiagnosticGate operation;
    CancellationTokenSource syncCancel, watchCancel;
    List<Task> watchTasks;
    /// <summary>
    /// Account ids whose mail check was put off because another check was running; pausing an
    /// account drops it from here.
    /// </summary>
    readonly HashSet<string> pendingArrivals = new();
    bool watchPaused;
    readonly CancellationTokenSource lifetime;
    readonly DigitalDisplay digital;
    readonly TextBlock status, accountLabel;
    readonly ComboBox accountPicker;
    readonly ListBox folders;
    readonly TextBox search;
    readonly DataGrid table;
    readonly System.Collections.ObjectModel.ObservableCollection<MailRow> rows = new();
    readonly StackPanel reader;
    readonly Grid root;
    readonly Border body;
    readonly Button getMail;
    readonly DispatcherTimer poll;
    string selectedFolder = "INBOX";
    int page, readerVersion, profileGeneration;
    /// <summary>
    /// SetAccountSync treats a non-null syncCancel as "a check is running" and defers new checks
    /// instead of starting one.
    /// </summary>
    bool switching, closing, windowOpened;
    ResponsivenessMonitor responsiveness;
    bool workspaceHandlers;
    bool refreshingRows;
    readonly HashSet<string> pendingRead = new();
    readonly Dictionary<Window, Action> draftFlushers = new();
    /// <summary>
    /// Sentinel ids that cannot clash with real account ids; the picker template shows the
    /// allAccountsChoice entry as the localized "All accounts".
    /// </summary>
    const string AllInboxes = "__all_inboxes";
    const string AllAccountsId = "__all_accounts";
    readonly MailAccount allAccountsChoice = new() { Id = AllAccountsId, Email = "" };
    DateTime lastRefresh, lastProgressLog;
    string lastProgressStage;
    MembershipStatusButton membershipBadge;
    MembershipLook membershipDesignPreview;
    MembershipClient membership;
    Window membershipDialog;
    long membershipLastRefresh;
    Action<Uri> membershipBillingOpenedForQa;
    DispatcherTimer membershipTimer;
    bool membershipRefreshing;
    Action membershipChanged;
    readonly IReadOnlyList<NotificationSound> notificationSounds;
    readonly SemaphoreSlim notifierPackGate = new(1, 1);
    Window notifierPicker;
    Window notifier;
    double? notifierQaMilliseconds;
    IReadOnlyList<MailRow> notifierRows;
    readonly Dictionary<string, int> previousSound = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, int> packVoiceVersions = new(StringComparer.OrdinalIgnoreCase);
    Action replayPackPerformance;
    readonly List<object> packPerformanceProof = [];
    Window packPreviewWindow;
    double? packDemoQaSeconds;
    Window senderCleanupWindow;
    DispatcherTimer senderCleanupTimer;
    CancellationTokenSource senderCleanupCancel;
    Task senderCleanupWork;
    Func<MailAccount, MailRow, CancellationToken, Task> senderCleanupQaTrash;
    Func<MailAccount, MailRow, CancellationToken, Task> senderCleanupQaDelete;
    SendFeedbackSession sendFeedback;
    DateTime nextCopyRepair;
    internal Func<Task<string>> QaStationeryPicker;
    readonly Dictionary<Window, Action<StationeryTemplate>> customStationerySessions = new();
    Button emptyTrashFolderButton;
    Func<MailAccount, MailFolder, IProgress<MailboxWorkProgress>, CancellationToken, Task<FolderEmptyPlan>> emptyFolderPrepareQa;
    Func<MailAccount, FolderEmptyPlan, IProgress<MailboxWorkProgress>, CancellationToken, Func<bool>, Task<FolderEmptyJob>> emptyFolderRunQa;
    Window updateAnnouncement;
    readonly HashSet<string> announcedUpdates = new(StringComparer.OrdinalIgnoreCase);
    NativeUpdates updates;
    DispatcherTimer updateTimer;
    readonly Queue<CodeArrival> codeArrivals = new();
    readonly List<VerificationCodeNotice> waitingCodes = [];
    readonly HashSet<string> courierArrivalMessages = new(StringComparer.Ordinal);
    CancellationTokenSource codeCancellation;
    Task codeWorker;
    bool codeWorkerRunning;
    int codeEpoch;
    int ordinaryMailWaiting;
    readonly List<MailRow> ordinaryArrivalRows = [];
    Window codeCourierWindow, codeCourierSettings;
    VerificationCodeNotice visibleCode;
    double? codeCourierQaTime;
    Func<bool> privateCodeDesktop;
    Func<string, Task> codeClipboardWriter;
    MailQuery mailQuery;
    NativeHtmlView htmlView;
    readonly ListBox cardList;
    readonly Dictionary<string, Button> filterButtons = new();
    readonly TextBlock allCount, unreadCount, avatarName;
    readonly DispatcherTimer searchDelay;
    readonly Button moreMail;
    Dictionary<string, (int unread, int total)> folderCounts = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> checkedMessages = new(StringComparer.Ordinal);
    int queryVersion;
    CancellationTokenSource attachmentIndexCancel;
    Task attachmentIndexTask;

    /// <summary>
    /// Win32 GetWindowLongPtrW, bound under the name QaWindowStyle, reads one long value of a
    /// native window, such as its style for a style index.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint QaWindowStyle(nint handle, int index);

    /// <summary>
    /// Shell32 call that fills in the screen rectangle of a notification-area icon identified by
    /// the struct passed by reference.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconGetRect")]
    static extern int Shell_NotifyIconGetRect(ref QaNotifyIdentity identifier, out QaIconRectangle rectangle);

    /// <summary>
    /// Raised before and after each sync change; attached account cards subscribe to it so their
    /// switch and detail text follow the account object.
    /// </summary>
    event Action accountSyncChanged;

    async Task<AccountCheckResult> RunPausableAccountCheck(
        MailAccount account,
        CancellationToken cycleToken,
        Func<CancellationToken, Task<AccountCheckResult>> check)
    {
        // A linked source lets a pause cancel this one account while the cycle token can still
        // cancel the whole run; the using disposes it when the method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cycleToken);
        activeAccountSync = cancellation;
        activeSyncAccountId = account.Id;
        try
        {
            // An account that cannot receive gets the same neutral result a paused cancellation
            // returns, so callers treat both cases alike.
            if (!AccountChecks.CanReceive(account)) return new AccountCheckResult(0, 0, true);
            return await check(cancellation.Token);
        }
        catch (Exception) when (cancellation.IsCancellationRequested && !cycleToken.IsCancellationRequested)
        {
            return new AccountCheckResult(0, 0, true);
        }
        finally
        {
            // A later check may already have replaced the shared source, so it is cleared only
            // while it is still this call's own.
            if (activeAccountSync == cancellation)
            {
                activeAccountSync = null;
                activeSyncAccountId = null;
            }
        }
    }

    void StartAccountListener(MailAccount account, CancellationToken parent)
    {
        // Repeat calls do nothing, which lets StartListening run again without creating duplicate
        // IMAP watchers.
        if (accountListeners.ContainsKey(account.Id) || !AccountChecks.CanReceive(account)) return;
        // Linking to the parent token means cancelling the whole watch also stops this listener,
        // and StopAccountListener can still stop just this one.
        var tokens = CancellationTokenSource.CreateLinkedTokenSource(parent);
        var token = tokens.Token;
        // Watch runs on the thread pool, but its callbacks post to the UI thread and re-check the
        // token, so a pause that wins the race starts no new check and sets no status text.
        var work = Task.Run(() => engine.Watch(account, () => Dispatcher.UIThread.Post(() =>
        {
            // A pause can be requested from the popover while IMAP IDLE is already returning.
            // Never restart a checking loop after that request wins the UI race.
            if (!token.IsCancellationRequested && AccountChecks.CanReceive(account))
                CheckMail(account.Id, false);
        }), token, progress: detail => Dispatcher.UIThread.Post(() =>
        { if (!token.IsCancellationRequested && AccountChecks.CanReceive(account)) status.Text = detail; })));
        // The record pairs the source with its task so StopAccountListener can cancel it, await it
        // and then dispose the source.
        accountListeners[account.Id] = new(tokens, work);
        watchTasks.Add(work);
    }

    async Task StopAccountListener(string id)
    {
        // The entry is removed before awaiting, so a StartAccountListener call during the await
        // can register a fresh listener.
        if (!accountListeners.Remove(id, out var listener)) return;
        listener.Stop.Cancel();
        // Only cancellation is swallowed; any other fault from the watch reaches the caller, and
        // the finally still drops the task and disposes the source.
        try { await listener.Work; }
        catch (OperationCanceledException) { }
        finally { watchTasks.Remove(listener.Work); listener.Stop.Dispose(); }
    }

    async Task SetAccountSync(MailAccount account, bool enabled)
    {
        // Local-only accounts and shutdown are ignored. HashSet.Add returning false means a change
        // for this id is already running, so the call returns silently and the card restores its
        // switch.
        if (account.LocalOnly || quiescing || !changingAccountSync.Add(account.Id)) return;
        // The old values are kept so the in-memory account can be rolled back if saving fails.
        var oldPause = account.SyncPaused;
        var oldReceive = account.Receive;
        try
        {
            account.SyncPaused = !enabled;
            // Turning sync back on counts as explicitly allowing this mailbox to receive mail.
            if (enabled) account.Receive = true;
            // On a failed save the flags are restored and the error is rethrown to the outer
            // catch, which reports it in the status bar.
            try { vault.Save(accounts); }
            catch { account.SyncPaused = oldPause; account.Receive = oldReceive; throw; }
            // Raised after saving, while the id is still in changingAccountSync, so cards show the
            // waiting state during the slow stop below.
            accountSyncChanged?.Invoke();
            UpdateAvatar();
            RefreshAccountPickerTemplate();
            if (!enabled)
            {
                pendingArrivals.Remove(account.Id);
                // Only the running check of this same account is cancelled;
                // RunPausableAccountCheck turns that cancel into a neutral result instead of an
                // error.
                if (activeSyncAccountId == account.Id) activeAccountSync?.Cancel();
                await StopAccountListener(account.Id);
                status.Text = Localization.Format("Sync paused for {0}. Downloaded mail stays available.", account.Email);
                // When no check is running and no account is left receiving, the status bar
                // switches to the all-paused summary.
                if (syncCancel == null && !AccountChecks.Receiving(accounts).Any())
                    UpdateStatus(new SyncProgress("Sync paused", "All accounts are paused. Downloaded mail stays available.", 0, 0, 0, 0));
            }
            else
            {
                resumedAccountSync.Add(account.Id);
                // The list watcher may already cover the new account; this idempotent call only
                // fills a gap. It deliberately does not suspend a manual checking operation.
                StartListening();
                status.Text = Localization.Format("Sync on for {0}.", account.Email);
                // In offline mode resuming only restarts the listener setup and does not check
                // mail.
                if (!settings.Offline)
                {
                    // Do not start a check on top of a running one; remember the account for later.
                    if (syncCancel != null) pendingArrivals.Add(account.Id);
                    else CheckMail(account.Id, false);
                }
            }
            DiagnosticLog.Event(enabled ? "mail.account.resumed" : "mail.account.paused", DiagnosticLog.Reference(account.Id));
        }
        catch (Exception error)
        {
            DiagnosticLog.Event("mail.account.pause.failed", error: error);
            status.Text = Localization.Format("Could not change account sync: {0}", Friendly(error));
        }
        finally
        {
            // The id is released and the event raised even after a failure, so every card leaves
            // its waiting state.
            changingAccountSync.Remove(account.Id);
            accountSyncChanged?.Invoke();
        }
    }

    void RefreshAccountPickerTemplate()
    {
        // Replace only the item template; never recreate ComboBox.ItemsSource.
        var saved = switching;
        // The previous value is saved and restored rather than reset to false, so a call made
        // during an outer switch keeps that switch's flag.
        switching = true;
        try
        {
            accountPicker.ItemTemplate = new FuncDataTemplate<MailAccount>((account, _) =>
            {
                var text = Ui.Text(account == null ? "" : account.Id == AllAccountsId ? Localization.T("All accounts")
                    : account.Email + (!account.LocalOnly && !AccountChecks.CanReceive(account) ? " · paused" : ""), 11);
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                ToolTip.SetTip(text, text.Text);
                return text;
            });
            // The picker's selection is set again to the account in settings.MailboxAccountId; if
            // no item matches, the current selection is left alone.
            if (accountPicker.ItemsSource is IEnumerable<MailAccount> available)
            {
                var selected = available.FirstOrDefault(a => a.Id == settings.MailboxAccountId);
                if (selected != null) accountPicker.SelectedItem = selected;
            }
        }
        finally { switching = saved; }
    }

    Control AccountSyncCard(MailAccount account)
    {
        var name = Ui.Text(string.IsNullOrWhiteSpace(account.Name) ? account.Email : account.Name, 13);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        if (account.Default) name.Text += Localization.T(" · default");
        var detail = Ui.Text("", 11, Ui.Muted);
        detail.TextWrapping = TextWrapping.Wrap;
        var toggle = new ToggleSwitch { OnContent = Localization.T("On"), OffContent = Localization.T("Paused"),
            IsChecked = AccountChecks.CanReceive(account), VerticalAlignment = VerticalAlignment.Center, Tag = account.Id,
            MinWidth = 100 };
        AutomationProperties.SetName(toggle, Localization.Format("Sync {0}", account.Email));
        var text = Ui.Column(name, detail); text.Spacing = 4;
        var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(text); Grid.SetColumn(toggle, 1); row.Children.Add(toggle);
        var card = new Border { Background = Ui.Canvas, BorderBrush = Ui.Line, BorderThickness = new(1),
            CornerRadius = new(7), Padding = new(13, 10), Child = row };
        // Set while the code itself changes IsChecked, so the on handler ignores those changes
        // instead of starting another sync change.
        var updating = false;
        toggle.IsCheckedChanged += on;
        // Subscribing only while the card is on screen stops cards from a closed flyout from
        // staying subscribed to accountSyncChanged.
        card.AttachedToVisualTree += attached;
        card.DetachedFromVisualTree += detached;
        refresh();
        return card;

        async void on(object sender, RoutedEventArgs e) {
            if (updating) return;
            var wished = toggle.IsChecked == true;
            // Read before awaiting so the result can be compared afterward. For example, if the
            // user turns sync on while a change is already in flight, SetAccountSync returns
            // early, CanReceive is unchanged and the switch snaps back to original.
            var original = AccountChecks.CanReceive(account);
            detail.Text = wished ? Localization.T("Turning sync on") : Localization.T("Waiting to finish the current sync");
            // The switch stays disabled until SetAccountSync finishes, which can take as long as
            // stopping the listener.
            toggle.IsEnabled = false;
            await SetAccountSync(account, wished);
            toggle.IsEnabled = true;
            refresh();
            if (AccountChecks.CanReceive(account) != original) return;
            updating = true;
            toggle.IsChecked = original;
            updating = false;
        }
        void attached(object _, VisualTreeAttachmentEventArgs e) { accountSyncChanged += refresh; refresh(); }
        void detached(object _, VisualTreeAttachmentEventArgs e) => accountSyncChanged -= refresh;
        void refresh() {
            // The paused flag is read again from the account object on every refresh. The state
            // the card shows comes from that object, which SetAccountSync keeps up to date.
            bool receiving = AccountChecks.CanReceive(account), transition = changingAccountSync.Contains(account.Id);
            updating = true;
            // During a transition the switch keeps whatever the user set, so it does not flicker
            // back before the change finishes.
            toggle.IsChecked = transition ? toggle.IsChecked : receiving;
            // Offline accounts are counted under DirectSync.Name and the others under their
            // mailbox key; a missing entry leaves (0, 0), so the card shows 0 unread.
            folderCounts.TryGetValue(account.Offline ? DirectSync.Name : DirectSync.MailboxKey(account), out var inbox);
            // The state text is chosen in this order: waiting on a change, then paused, then a
            // watch error shown as waiting to reconnect, then plain "Sync on".
            detail.Text = Localization.T(transition ? "Waiting to finish the current sync" : !receiving ? "Paused by you" : account.WatchError == null ? "Sync on" : "Sync on — waiting to reconnect") +
                " · " + (account.Offline ? Localization.T("Local mail, not sent anywhere") : account.Email) + " · " + inbox.unread + " " + Localization.T("unread");
            updating = false;
        }
    }

    Button AccountSyncButton()
    {
        // The constructor's action is empty; the click handler added below opens the flyout.
        var button = Ui.Flat(Localization.T("Sync accounts"), () => { });
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.FontSize = 11;
        button.Margin = new(5, 0);
        button.Padding = new(9, 5);
        button.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Ui.Icon("mail", 14, Ui.Muted), Ui.Text(Localization.T("Sync accounts"), 11) } };
        AutomationProperties.SetName(button, Localization.T("Sync accounts"));
        ToolTip.SetTip(button, Localization.T("Pause or resume individual email accounts"));
        button.Click += (_, _) => ShowAccountSync();
        return button;

        void ShowAccountSync()
        {
            // Cards are built fresh on every open from the current accounts list, so added or
            // removed accounts appear without extra bookkeeping.
            var list = new StackPanel { Spacing = 8 };
            foreach (var account in accounts)
                list.Children.Add(AccountSyncCard(account));
            var description = Ui.Text(Localization.T("Travel light. Turn off the accounts you don’t need right now. They stay paused until you switch them on again. Downloaded mail stays available; sending still works."), 12, Ui.Muted);
            description.TextWrapping = TextWrapping.Wrap;
            var content = Ui.Column(Ui.Text(Localization.T("Choose what stays in sync"), 20),
                description,
                new ScrollViewer { MaxHeight = 360, Content = list });
            content.Width = 380;
            // Any flyout still open is hidden before it is replaced, so only one account sync
            // popover is shown at a time.
            accountSyncFlyout?.Hide();
            accountSyncFlyout = new Flyout { Content = content };
            accountSyncFlyout.ShowAt(button);
        }
    }
}
