/*
 * Holds the main window's shared state and manages per-account mail sync: pausing and resuming
 * accounts, running background listeners, and the sync flyout. AccountSyncButton fills a flyout
 * with AccountSyncCard rows. Flipping a row's toggle calls SetAccountSync, which saves the account
 * flags and raises accountSyncChanged so that attached cards refresh. Pausing an account cancels
 * that account's in-flight check through the fields that RunPausableAccountCheck publishes, then
 * awaits StopAccountListener. Resuming starts listening and either checks mail at once or queues
 * the account. accountListeners and watchTasks together track the running listener work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set by RunPausableAccountCheck to the linked source of the check now running. Cancelling it
    /// stops only that account's check, not the whole cycle.
    /// </summary>
    CancellationTokenSource? activeAccountSync;
    string? activeSyncAccountId;
    /// <summary>
    /// Keyed by account id. StartAccountListener refuses an id that is already present, so each
    /// account has at most one listener at a time.
    /// </summary>
    readonly Dictionary<string, AccountListener> accountListeners = [];
    /// <summary>
    /// Ids with a SetAccountSync call in progress. A second toggle for the same id is rejected
    /// while its id is here, and cards disable that account's toggle meanwhile.
    /// </summary>
    readonly HashSet<string> changingAccountSync = [];
    /// <summary>
    /// SetAccountSync adds an id each time an account is resumed; nothing in this code removes it.
    /// </summary>
    readonly HashSet<string> resumedAccountSync = [];
    /// <summary>
    /// SetAccountSync raises this twice: after the save, and again in its finally block. Cards
    /// subscribe only while they are in the visual tree.
    /// </summary>
    event Action? accountSyncChanged;
    /// <summary>
    /// Only the latest sync flyout is kept. The previous one is hidden before a new one is shown.
    /// </summary>
    Flyout? accountSyncFlyout;
    ActivationJournal activationJournal = null!;
    Window? activationWindow;
    ActivationNotice? displayedActivation;
    bool displayedActivationPreview;
    readonly HashSet<string> activationConfirmed = [];
    AfterDarkClient? afterDark;
    AfterDarkClient? superheroes;
    AfterDarkClient? hollywood;
    DispatcherTimer? afterDarkTimer;
    Window? afterDarkDialog;
    Window? afterDarkNotice;
    double? addonQaSeconds;
    bool checkingAfterDark;
    CancellationTokenSource? afterDarkCancel;
    bool aiLessonBusy;
    AiLearningNotice? aiLearningNotice;
    Window? aiSpamNoticeWindow;
    TextBlock? aiSpamNoticeTitle;
    int aiSpamNoticeCount;
    Window? aiSpamSettingsWindow;
    TabControl? aiSpamTabs;
    string? aiSpamOpenSection;
    readonly Dictionary<string, MailRow> checkedRows = [];
    CheckBox? selectAllMessages;
    bool updatingChecks;
    bool allMatchingSelected, selectingAll;
    int selectionRequest;
    string? checkedScope;
    Func<VoiceRecorder>? recorderForQa;
    HttpClient? corporateDeliveryForQa;
    Window? corporateDialog;
    Func<CorporateClient>? corporateClientForQa;
    bool corporateSignedInForQa;
    readonly HashSet<CreativeShelf> stationeryShelves;
    readonly CreativeLibrary creativeLibrary;
    readonly Dictionary<Window, Action<CreativeItem>> creativeSessions = [];
    bool deliveryRunning, quiescing;
    DispatcherTimer? deliveryTimer;
    TrayIcon? tray;
    Task? activation;
    bool desktopInitialized;
    Func<string, CancellationToken, Task<Discovery>>? qaAccountDiscovery;
    Func<MailAccount, CancellationToken, Task>? qaAccountVerification;
    Dictionary<string, int> draftCounts = [];
    int draftCountVersion;
    MenuItem? savedDraftsMenu;
    bool? previousEdition;
    string? editionSubject;
    bool? fixtureSubscription;
    Window? upgradeDialog;
    /// <summary>
    /// Its Multiple flag decides whether cards offer a sync toggle, or a "Use on Free" switch for
    /// accounts other than the current mailbox.
    /// </summary>
    volatile MailboxPlan mailboxPlan;
    /// <summary>
    /// While this is non-null, every "Use on Free" button is disabled, and the toggle of the
    /// matching account is disabled too.
    /// </summary>
    volatile string? verifyingMailboxId;
    CancellationTokenSource? accountSetupCancellation;
    bool accountSetupOpen;
    /// <summary>
    /// While true, StartAccountListener returns without starting anything.
    /// </summary>
    bool mailboxPlanChanging;
    Task? mailboxPlanWork = Task.CompletedTask;
    int mailboxPlanRevision;
    List<Contact> buddyPeople = null!;
    InstallationAccess installationAccess = null!;
    DispatcherTimer? installationTimer;
    bool installationChecking;
    string? installationConfigurationError;
    internal const string InviteLink = "https://mailapp.example/download/";
    bool deleteKeyHeld, deletingSelection;
    int interactiveMailActions;
    CancellationTokenSource? activeMailDownload;
    Func<IReadOnlySet<string>, Task>? immediateMailActionsQa;
    Border mailSurface = null!;
    Control inboxSurface = null!;
    DataGrid localMailTable = null!;
    StackPanel localPreviewPanel = null!;
    string localOutboxTab = "postponed";
    int localLoadVersion;
    readonly Dictionary<string, Window> draftEditors = [];
    MailboxWorkWindow? mailboxWork;

    readonly string profile;
    readonly MailStore store;
    readonly AccountVault vault;
    readonly GoogleSignIn google;
    readonly MailEngine engine;
    List<MailAccount> accounts = [];
    UserSettings settings = null!;
    readonly DiagnosticGate operation;
    /// <summary>
    /// In SetAccountSync, a non-null syncCancel means a check cycle is running, so a resumed
    /// account is queued in pendingArrivals instead of being checked at once.
    /// </summary>
    CancellationTokenSource? syncCancel, watchCancel;
    /// <summary>
    /// Holds every listener task started here. StopAccountListener removes a task only after it has
    /// finished.
    /// </summary>
    List<Task> watchTasks = [];
    /// <summary>
    /// Account ids waiting for a mail check. Pausing an account drops its id so that no check
    /// follows the pause.
    /// </summary>
    readonly HashSet<string> pendingArrivals = [];
    bool watchPaused;
    readonly CancellationTokenSource lifetime;
    readonly DigitalDisplay digital;
    readonly TextBlock status, accountLabel;
    readonly ComboBox accountPicker;
    readonly ListBox folders;
    readonly TextBox search;
    readonly DataGrid table;
    readonly MailRowCollection rows;
    readonly StackPanel reader;
    readonly Grid root;
    readonly Border body;
    readonly Button getMail;
    readonly DispatcherTimer poll;
    string selectedFolder = "INBOX";
    int page, readerVersion, profileGeneration;
    /// <summary>
    /// RefreshAccountPickerTemplate raises switching while it swaps the template and selection,
    /// then restores the previous value.
    /// </summary>
    bool switching, closing, windowOpened;
    ResponsivenessMonitor responsiveness = null!;
    bool workspaceHandlers;
    bool refreshingRows;
    readonly HashSet<string> pendingRead = [];
    readonly Dictionary<Window, Action> draftFlushers = [];
    const string AllInboxes = "__all_inboxes", AllAccountsId = "__all_accounts";
    /// <summary>
    /// Picker entry for the combined view. The picker template recognises it by AllAccountsId and
    /// shows a localized "All accounts" label instead of an address.
    /// </summary>
    readonly MailAccount allAccountsChoice = new() { Id = AllAccountsId, Name = "All accounts", Email = "" };
    DateTime lastRefresh, lastProgressLog;
    string lastProgressStage = "";
    MembershipStatusButton? membershipBadge;
    MembershipLook? membershipDesignPreview;
    MembershipClient? membership;
    Window? membershipDialog;
    bool membershipPrompted;
    long membershipLastRefresh;
    Action<Uri>? membershipBillingOpenedForQa;
    DispatcherTimer? membershipTimer;
    bool membershipRefreshing;
    Action? membershipChanged;
    Func<Window, string, string, Task<string?>>? chooseExportFile = (owner, title, extension) => Ui.File(owner, true, title, extension);
    /// <summary>
    /// Writes only when the owner window has a top level with a clipboard. Otherwise the task
    /// completes without doing anything.
    /// </summary>
    Func<Window, string, Task>? writeMessageClipboard = async (owner, text) => { if (TopLevel.GetTopLevel(owner)?.Clipboard is { } clipboard) await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text); };
    WrapPanel? previewToolbar;
    IReadOnlyList<Button> previewTools = [];
    readonly IReadOnlyList<NotificationSound> notificationSounds;
    readonly SemaphoreSlim notifierPackGate = new(1, 1);
    Window? notifierPicker;
    readonly CreativeCatalog catalog;
    readonly (CreativeCatalog Catalog, RetroCollection Retro) deliveryCollections;
    Window? notifier;
    double? notifierQaMilliseconds;
    IReadOnlyList<MailRow>? notifierRows = [];
    readonly Dictionary<string, int> previousSound = [];
    readonly Dictionary<string, int> packVoiceVersions = [];
    Action? replayPackPerformance;
    readonly List<object> packPerformanceProof = [];
    Window? packPreviewWindow;
    double? packDemoQaSeconds;
    PurchasedStationery purchasedPapers;
    DateTimeOffset lastPaperOrderCheck;
    Task? checkingPaperOrders;
    RetroDelivery? retroDelivery;
    Window? senderCleanupWindow;
    DispatcherTimer? senderCleanupTimer;
    CancellationTokenSource? senderCleanupCancel;
    Task? senderCleanupWork;
    Func<MailAccount, MailRow, CancellationToken, Task>? senderCleanupQaTrash;
    Func<MailAccount, MailRow, CancellationToken, Task>? senderCleanupQaDelete;
    SendFeedbackSession? sendFeedback;
    DateTime nextCopyRepair;
    internal Func<Task<string?>>? QaStationeryPicker;
    readonly Dictionary<Window, Action<StationeryTemplate>> customStationerySessions = [];
    Button? emptyTrashFolderButton;
    Func<MailAccount, MailFolder, IProgress<MailboxWorkProgress>, CancellationToken, Task<FolderEmptyPlan>>? emptyFolderPrepareQa;
    Func<MailAccount, FolderEmptyPlan, IProgress<MailboxWorkProgress>, CancellationToken, Func<bool>, Task<FolderEmptyJob>>? emptyFolderRunQa;
    Window? updateAnnouncement;
    readonly HashSet<string> announcedUpdates = [];
    Func<ProcessStartInfo, bool>? updateLaunchForQa;
    NativeUpdates? updates;
    DispatcherTimer? updateTimer;
    readonly Queue<CodeArrival> codeArrivals = [];
    readonly List<VerificationCodeNotice> waitingCodes = [];
    readonly HashSet<string> courierArrivalMessages = [];
    CancellationTokenSource? codeCancellation;
    Task? codeWorker = Task.CompletedTask;
    bool codeWorkerRunning;
    int codeEpoch;
    int ordinaryMailWaiting;
    readonly List<MailRow> ordinaryArrivalRows = [];
    Window? codeCourierWindow;
    Window? codeCourierSettings;
    VerificationCodeNotice? visibleCode;
    double? codeCourierQaTime;
    Func<bool>? privateCodeDesktop;
    Func<string, Task>? codeClipboardWriter;
    MailQuery mailQuery = new();
    NativeHtmlView? htmlView;
    readonly ListBox cardList;
    readonly Dictionary<string, Button> filterButtons = [];
    readonly TextBlock allCount, unreadCount, avatarName;
    readonly DispatcherTimer searchDelay;
    readonly Button moreMail;
    Dictionary<string, (int Total, int Unread)> folderCounts = [];
    readonly HashSet<string> checkedMessages = [];
    int queryVersion;
    CancellationTokenSource? attachmentIndexCancel;
    Task? attachmentIndexTask;
    nint macSystemEvents;
    MacNative.Callback? macSystemCallback;
    bool macSleeping;
    int macWakeCount;
    bool macUpdateOutcomeShown;

    /// <summary>
    /// Win32 imports bound under local names, so call sites use those names and not the native
    /// entry points. They resolve only where user32, shell32 and kernel32 exist.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    static extern bool IsDraftWindowVisible(nint handle);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    static extern bool ShowNativeDraftWindow(nint handle, int command);

    [DllImport("user32.dll", EntryPoint = "ShowOwnedPopups")]
    static extern bool QaShowOwnedWindows(nint owner, bool show);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint QaWindowStyle(nint handle, int index);

    /// <summary>
    /// The native call returns an HRESULT, which is surfaced here as a plain int.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconGetRect")]
    static extern int Shell_NotifyIconGetRect(ref QaNotifyIdentity identifier, out QaIconRectangle rectangle);


    [DllImport("user32.dll", EntryPoint = "GetProcessWindowStation")]
    static extern nint GetProcessWindowStation();

    /// <summary>
    /// Fills the StringBuilder with the requested object information. bytes is the buffer size in
    /// bytes, and needed reports the size the call requires.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformationW(nint handle, int index, StringBuilder value, int bytes, out int needed);

    [DllImport("user32.dll", EntryPoint = "GetThreadDesktop")]
    static extern nint GetThreadDesktop(uint thread);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "CountClipboardFormats")]
    static extern int CountClipboardFormats();
    /// <summary>
    /// Runs one account's check under a linked token source that it publishes as the active sync,
    /// so a pause of this account can stop just this check. If the account cannot receive, or the
    /// check is cancelled by that pause, it returns the same (0, 0, true) result that a skipped
    /// account gets.
    /// </summary>
    async Task<AccountCheckResult> RunPausableAccountCheck(
        MailAccount account,
        CancellationToken cycleToken,
        Func<CancellationToken, Task<AccountCheckResult>> check)
    {
        // Linking means cancelling the cycle also stops this check, while cancelling this source
        // leaves the cycle running.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cycleToken);
        activeAccountSync = cancellation;
        activeSyncAccountId = account.Id;
        try
        {
            // An account that cannot receive is never checked, even when it is part of the cycle.
            if (!MailboxCanReceive(account)) return new(0, 0, true);
            return await check(cancellation.Token);
        }
        catch (Exception) when (cancellation.IsCancellationRequested && !cycleToken.IsCancellationRequested)
        {
            // Reached only when this check's own source was cancelled while the cycle was not,
            // which is the pause path. Cycle cancellation and real failures still propagate to the
            // caller.
            return new(0, 0, true);
        }
        finally
        {
            // A newer check may have replaced these fields by now, so only this check's own
            // entries are cleared. This also keeps the fields from pointing at a source that the
            // using declaration disposes once the method exits.
            if (ReferenceEquals(activeAccountSync, cancellation))
            {
                activeAccountSync = null;
                activeSyncAccountId = null;
            }
        }
    }

    /// <summary>
    /// Starts a background Watch for one account, tied to the parent token. The first callback
    /// posts a CheckMail for the account; the second shows the detail string in the status bar.
    /// Both run on the UI thread.
    /// </summary>
    void StartAccountListener(MailAccount account, CancellationToken parent)
    {
        // This returns early while the mailbox plan is changing, when the account already has a
        // listener, or when the account cannot receive.
        if (mailboxPlanChanging || accountListeners.ContainsKey(account.Id) || !MailboxCanReceive(account)) return;
        var listenerCancel = CancellationTokenSource.CreateLinkedTokenSource(parent);
        var token = listenerCancel.Token;
        var task = Task.Run(() => engine.Watch(account, () => Dispatcher.UIThread.Post(() =>
        {
            // A posted callback can run after the listener was stopped or the account was paused,
            // so the token and MailboxCanReceive are checked again before acting.
            if (!token.IsCancellationRequested && MailboxCanReceive(account))
                CheckMail(account.Id);
        }), token, null, detail => Dispatcher.UIThread.Post(() =>
        {
            if (!token.IsCancellationRequested && MailboxCanReceive(account))
                status.Text = detail;
        })));
        // The listener is registered right away, so a repeated call for the same id stops at the
        // ContainsKey test.
        accountListeners[account.Id] = new(listenerCancel, task);
        watchTasks.Add(task);
    }

    /// <summary>
    /// Removing the entry first means a second stop for the same id returns at once. Cancellation
    /// during the await is expected and swallowed. Any other exception still propagates, but only
    /// after the finally block has run.
    /// </summary>
    async Task StopAccountListener(string id)
    {
        if (!accountListeners.Remove(id, out var listener)) return;
        listener.Stop.Cancel();
        try { await listener.Work; }
        catch (OperationCanceledException) { }
        finally
        {
            // The source is disposed only after the work has ended, so Watch never observes a
            // disposed token source.
            watchTasks.Remove(listener.Work);
            listener.Stop.Dispose();
        }
    }

    /// <summary>
    /// Toggles sync for one account and persists the change. Local-only accounts, quiescing,
    /// offline mailboxes and repeat calls already in progress are all ignored.
    /// </summary>
    async Task SetAccountSync(MailAccount account, bool enabled)
    {
        // The Add runs last, so an id is marked as changing only when every other check passed.
        // The finally block always clears it, because returns here happen before the try.
        if (account.LocalOnly || quiescing || !MailboxOnline(account.Id)
            || !changingAccountSync.Add(account.Id)) return;
        // Kept so the in-memory account can be restored if saving fails.
        var previousPause = account.SyncPaused;
        var previousReceive = account.Receive;
        try
        {
            // Receiving and sending are independent settings, but account sync cannot
            // be turned on while receiving is off: there would be no listener to sync.
            account.SyncPaused = !enabled;
            if (enabled) account.Receive = true;
            // On a failed save, the flags roll back so memory matches the vault. The rethrow
            // reaches the outer catch, which logs the error and shows it.
            try { vault.Save(accounts); }
            catch
            {
                account.SyncPaused = previousPause;
                account.Receive = previousReceive;
                throw;
            }
            // This first notification runs while the id is still in changingAccountSync, so open
            // cards show the new state with the toggle disabled.
            accountSyncChanged?.Invoke();
            UpdateAvatar();
            RefreshAccountPickerTemplate();
            if (!enabled)
            {
                pendingArrivals.Remove(account.Id);
                // Cancels the check only if it belongs to this account. RunPausableAccountCheck
                // turns that cancellation into an ordinary skipped result.
                if (activeSyncAccountId == account.Id) activeAccountSync?.Cancel();
                await StopAccountListener(account.Id);
                status.Text = Localization.Format("Sync paused for {0}. Downloaded mail stays available.", account.Email);
                // A pause can arrive between cycles; never answer it with a new mailbox check.
                if (syncCancel == null && !accounts.Any(MailboxCanReceive))
                    UpdateStatus(new SyncProgress("Sync paused", "All accounts are paused. Downloaded mail stays available.", 0, 0, 0, 0));
            }
            else
            {
                resumedAccountSync.Add(account.Id);
                StartListening();
                status.Text = Localization.Format("Sync on for {0}.", account.Email);
                // With the Offline setting on, resuming starts no check. Otherwise, if a cycle is
                // running, the account waits in pendingArrivals for it to finish.
                if (!settings.Offline)
                {
                    if (syncCancel != null) pendingArrivals.Add(account.Id);
                    else CheckMail(account.Id);
                }
            }
            DiagnosticLog.Event(enabled ? "mail.account.resumed" : "mail.account.paused", DiagnosticLog.Reference(account.Id));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Event("mail.account.pause.failed", exception: ex);
            status.Text = Localization.Format("Could not change account sync: {0}", Friendly(ex));
        }
        finally
        {
            // Runs after both success and failure, so cards re-enable the toggle and show the
            // final state.
            changingAccountSync.Remove(account.Id);
            accountSyncChanged?.Invoke();
        }
    }

    /// <summary>
    /// Replaces the picker's item template so labels reflect the current sync state, then reselects
    /// the configured mailbox account. switching is restored to its prior value rather than to
    /// false, so a call made during a switch leaves it set.
    /// </summary>
    void RefreshAccountPickerTemplate()
    {
        var previousSwitching = switching;
        switching = true;
        try
        {
            // The chooser is a compact summary. Editing sync settings neither opens
            // accounts nor triggers verification, so the top bar stays quiet.
            accountPicker.ItemTemplate = new FuncDataTemplate<MailAccount>((account, _) =>
            {
                // Labels are built as follows: empty for null; "All accounts" for the combined
                // entry; otherwise the email, with " · saved mail" when the mailbox is offline, or
                // else " · paused" when it cannot receive. Local-only accounts always show the
                // bare email.
                var text = Ui.Text(
                    account == null ? "" :
                    account.Id == AllAccountsId ? Localization.T("All accounts") :
                    account.Email + (!account.LocalOnly && !MailboxOnline(account.Id) ? Localization.T(" · saved mail") :
                    !account.LocalOnly && !Torterix.Core.AccountChecks.CanReceive(account) ? Localization.T(" · paused") : ""));
                text.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                ToolTip.SetTip(text, text.Text);
                return text;
            });
            // Matching is by id against settings.MailboxAccountId. When no item matches, the
            // current selection is left alone.
            if (accountPicker.ItemsSource is IEnumerable<MailAccount> all
                && all.FirstOrDefault(account => account.Id == settings.MailboxAccountId)
                is { } selected)
                accountPicker.SelectedItem = selected;
        }
        finally { switching = previousSwitching; }
    }

    /// <summary>
    /// Builds one card for an account, with a sync toggle and a "Use on Free" button that share the
    /// right-hand grid column. Refresh hides whichever of the two does not apply. The updating flag
    /// stops Refresh's own IsChecked assignment from calling SetAccountSync.
    /// </summary>
    Control AccountSyncCard(MailAccount account)
    {
        var name = Ui.Text(string.IsNullOrWhiteSpace(account.Name) ? account.Email : account.Name, 13);
        name.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
        if (account.Default) name.Text += Localization.T(" · default");
        var detail = Ui.Text("", 11, Ui.Muted);
        detail.TextWrapping = TextWrapping.Wrap;
        var toggle = new ToggleSwitch
        {
            OnContent = Localization.T("On"),
            OffContent = Localization.T("Paused"),
            IsChecked = MailboxCanReceive(account),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = account.Id,
            MinWidth = 100
        };
        AutomationProperties.SetName(toggle, Localization.Format("Sync {0}", account.Email));
        var switchTo = Ui.Button(Localization.T("Use on Free"), () => _ = UseFreeMailbox(account));
        AutomationProperties.SetName(switchTo, Localization.Format("Use {0} on Free", account.Email));
        var text = Ui.Column(name, detail);
        text.Spacing = 4;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(text);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        Grid.SetColumn(switchTo, 1);
        row.Children.Add(switchTo);
        var card = new Border
        {
            Background = Ui.Canvas,
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(13, 10),
            Child = row
        };
        var updating = false;
        void Refresh()
        {
            updating = true;
            try
            {
                toggle.IsChecked = MailboxCanReceive(account);
                // The first matching branch wins. For example, with SyncPaused false, Receive
                // false and RestDays 3, the scheduled-check test runs with a 7-day maximum. If it
                // reports false, the account falls through to the "Sync on, but incoming mail is
                // off" text.
                if (!account.SyncPaused && !account.Receive
                    && AccountChecks.ScheduledCheckElapsed(account, maximum: account.RestDays > 0 ? TimeSpan.FromDays(7) : null))
                    detail.Text = Localization.T("Receiving paused for this account. Send-only works; watching resumes when you switch receive on.");
                else if (account.SyncPaused && !account.Receive)
                    detail.Text = Localization.T("Sending only. Sync and incoming mail wait for this account until you switch receive on.");
                else if (account.SyncPaused)
                    detail.Text = Localization.T("Paused. It won’t watch or check until converted, only one account can be synced.");
                else if (!account.Receive)
                    detail.Text = Localization.T("Sync on, but incoming mail is off for this account.");
                else if (account.RestDays > 0)
                    detail.Text = Localization.Format("Watching this account; scheduled checks resume after {0} days.", account.RestDays);
                else if (account.Syncs < 1 || account.LastSyncDays < 0)
                    detail.Text = Localization.T("On. E-mail will sync on the next check.");
                else
                    detail.Text = Localization.Format("Last synced {0}.", account.LastSyncSummary);
                // The toggle works only on plans with multiple mailboxes, for an online, non-local
                // account that is neither mid-change nor being verified.
                toggle.IsEnabled = mailboxPlan.Multiple
                    && !quiescing && !account.LocalOnly && MailboxOnline(account.Id)
                    && !changingAccountSync.Contains(account.Id) && verifyingMailboxId != account.Id;
                // On a single-mailbox plan, the current mailbox account keeps its toggle visible,
                // but the toggle is disabled because Multiple is false. Every other online,
                // non-local account shows the switch button instead, unless the Offline setting is
                // on.
                switchTo.IsVisible = !mailboxPlan.Multiple && !settings.Offline
                    && !account.LocalOnly && account.Id != settings.MailboxAccountId;
                toggle.IsVisible = !switchTo.IsVisible;
                switchTo.IsEnabled = switchTo.IsVisible && verifyingMailboxId == null;
            }
            finally { updating = false; }
        }
        // A row is recreated whenever this reusable drop-down opens. Its subscription is
        // scoped to the visual tree's attach/detach lifetime so stale rows cannot react to
        // sync changes that happen while the drop-down is closed.
        toggle.IsCheckedChanged += (_, _) => { if (!updating) _ = SetAccountSync(account, toggle.IsChecked == true); };
        // Subscribing on attach and unsubscribing on detach means a card detached from the visual
        // tree no longer refreshes.
        card.AttachedToVisualTree += (_, _) => accountSyncChanged += Refresh;
        card.DetachedFromVisualTree += (_, _) => accountSyncChanged -= Refresh;
        // The initial Refresh runs before the card is shown, so the first frame already has the
        // right toggle state and text.
        Refresh();
        return card;
    }

    /// <summary>
    /// Creates the toolbar entry that opens the sync flyout. The click handler below does all the
    /// work; the action passed to Ui.Flat does nothing.
    /// </summary>
    Button AccountSyncButton()
    {
        var button = Ui.Flat(Localization.T("Sync accounts"), () => { });
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.FontSize = 11;
        button.Margin = new Thickness(5, 0);
        button.Padding = new Thickness(9, 5);
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Ui.Icon("mail", 14, Ui.Muted), Ui.Text(Localization.T("Sync accounts")) }
        };
        AutomationProperties.SetName(button, Localization.T("Sync accounts"));
        ToolTip.SetTip(button, Localization.T("Pause or resume individual email accounts"));
        button.Click += (_, _) =>
        {
            var list = new StackPanel { Spacing = 8 };
            // Cards are rebuilt from the current accounts list on every click, so newly added or
            // removed accounts show up without further bookkeeping.
            foreach (var account in accounts) list.Children.Add(AccountSyncCard(account));
            // The explanation text depends on whether the plan allows several mailboxes to sync at
            // once.
            var explanation = Ui.Text(mailboxPlan.Multiple
                    ? Localization.T("Travel light. Turn off the accounts you don’t need right now. They stay paused until you switch them on again. Downloaded mail stays available; sending still works.")
                    : Localization.T("Free connects one mailbox. Choose Use on Free to switch. You can still read downloaded mail and edit drafts in each mailbox."),
                12, Ui.Muted);
            explanation.TextWrapping = TextWrapping.Wrap;
            var content = Ui.Column(Ui.Text(Localization.T("Choose what stays in sync"), 20),
                explanation,
                new ScrollViewer { MaxHeight = 360, Content = list });
            content.Width = 380;
            // Hiding the previous flyout detaches its cards, which removes their handlers from
            // accountSyncChanged before the new cards subscribe.
            accountSyncFlyout?.Hide();
            accountSyncFlyout = new Flyout { Content = content };
            accountSyncFlyout.ShowAt(button);
        };
        return button;
    }
}
