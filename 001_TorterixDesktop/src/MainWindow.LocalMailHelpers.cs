/*
 * Builds MainWindow's local mailbox preview and holds small forwarding helpers and two nested
 * fixtures for automated checks. PreviewLocalMail clears the preview panel, then branches on the
 * selected row's Kind: drafts, folder-empty cleanup jobs, queued server actions, or outgoing
 * messages. For outgoing rows it loads the job and parses its MIME on the thread pool. After each
 * await it drops the result if the selection or folder has changed. NativeQaRun records passed
 * check labels and screenshot names, and LocalizationFixture holds the language codes and backup
 * path that localization checks compare against.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using MimeKit;
using Torterix.Core;
using Avalonia;
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
    /// <summary>
    /// Checks are recorded in order, and a failing check throws with its label, so a run stops at
    /// the first failure.
    /// </summary>
    sealed class NativeQaRun
    {
        public readonly List<string> checks=new();
        public readonly List<string> images=new();
        public readonly MainWindow window;
        public Draft? draft;
        public MailAccount? jamie;
        public NativeQaRun(MainWindow window){this.window=window;}
        public void passCheck(bool ok,string label){if(!ok)throw new InvalidOperationException(label);checks.Add(label);}
        /// <summary>
        /// Polls every 40 ms for up to about 6000 ms, then evaluates the condition once more; if it
        /// is still false, passCheck throws with the label.
        /// </summary>
        public async Task waitUntil(Func<bool> ok,string label){var watch=Stopwatch.StartNew();while(!ok()&&watch.ElapsedMilliseconds<6000)await Task.Delay(40);passCheck(ok(),label);}
        /// <summary>
        /// Records the name with ".png" appended, so shot("drafts") adds "drafts.png" after the
        /// capture finishes.
        /// </summary>
        public async Task shot(string name){await Task.Delay(150);await NativeQa.Capture(window,window.profile,name,1);images.Add(name+".png");}
        /// <summary>
        /// Yields an empty list when the table or its ItemsSource is null.
        /// </summary>
        public List<LocalMailEntry> localMailRows()=>window.localMailTable?.ItemsSource?.Cast<LocalMailEntry>().ToList()??new List<LocalMailEntry>();
    }
    /// <summary>
    /// styleTabs starts as null! and must be assigned before FitsStyleTabs is called.
    /// </summary>
    sealed class LocalizationFixture
    {
        public readonly MainWindow window;
        public string alternate="";
        public string language="";
        public TabControl styleTabs=null!;
        public string backup="";
        public LocalizationFixture(MainWindow window){this.window=window;}
        public bool IsAlternate(AppLanguage l)=>l.Code==alternate;
        public bool IsActiveLanguage(AppLanguage l)=>l.Code==language;
        public bool ShowsActiveLanguage(ComboBox c)=>c.SelectedItem is AppLanguage l&&l.Code==language;
        /// <summary>
        /// The tab's origin in styleTabs coordinates must be non-negative, and its right edge may
        /// exceed the container by 1 px at most. For example, X 300 plus width 120 against a
        /// 420-wide container gives 420 &lt;= 421, which passes. A null TranslatePoint result gives
        /// false.
        /// </summary>
        public bool FitsStyleTabs(TabItem t)=>t.TranslatePoint(default,styleTabs) is {} origin&&origin.X>=0&&origin.X+t.Bounds.Width<=styleTabs.Bounds.Width+1;
        /// <summary>
        /// Create and Inspect use the same fixed password, so InspectBackup can open what
        /// CreateBackup wrote.
        /// </summary>
        public void CreateBackup()=>BackupService.Create(window.store,window.accounts,backup,"localization-fixture-password",CancellationToken.None);
        public PreparedRestore InspectBackup()=>BackupService.Inspect(backup,"localization-fixture-password",window.profile,CancellationToken.None);
        /// <summary>
        /// First throws if no language has the active code; null button content gives false.
        /// </summary>
        public bool NamesActiveLanguage(Button b)=>b.Content?.ToString()?.Contains(Localization.Languages.First(IsActiveLanguage).NativeName)??false;
        /// <summary>
        /// Compares against the localized tab name, so it matches whatever language is active.
        /// </summary>
        public static bool IsTab(TabItem t,string tabName)=>object.Equals(t.Header,Localization.T(tabName));
    }
    /// <summary>
    /// Runs LoadLocalMail on the thread pool so the UI thread is not blocked while entries load.
    /// </summary>
    private async Task<List<LocalMailEntry>> LoadLocalMailAsync(bool drafts,string? account,string text)=>await Task.Run(()=>LoadLocalMail(drafts,account,text));
    void StartMessage(){Compose();}
    /// <summary>
    /// A null account matches every pair.
    /// </summary>
    static bool MatchesAccount(KeyValuePair<string,int> p,string? account)=>account==null||p.Key==account;
    void ReturnToLocalMailbox()=>ShowLocalMailbox();
    bool IsOnline()=>!settings.Offline;
    void ConfirmDeleteAllDrafts(Border confirmation,string? account)=>ConfirmAllDraftsDelete(confirmation,account);
    static bool IsSelectedRow(LocalMailEntry r,string? selected)=>r.Id==selected;
    void ShowOutboxTab(string key){localOutboxTab=key;ShowLocalMailbox();}
    /// <summary>
    /// Failures in the awaited preview are caught here and shown in the status text instead of
    /// escaping the async void method.
    /// </summary>
    async void PreviewSelection(DataGrid list,StackPanel preview,List<LocalMailEntry> entries,bool drafts,string folder){try{await PreviewLocalMail(list,preview,entries,drafts,folder);}catch(Exception error){status.Text=Localization.Format("Message preview: {0}",Friendly(error));}}
    void OpenSelectedDraft(DataGrid list){if(list.SelectedItem is LocalMailEntry{Draft:{} draft,Kind:"draft"})ResumeDraft(draft);}
/// <summary>
/// Marks Enter as handled only when a draft actually opens.
/// </summary>
void OpenSelectedDraftOnEnter(DataGrid list,KeyEventArgs e){if(e.Key==Key.Enter && list.SelectedItem is LocalMailEntry{Draft:{} draft,Kind:"draft"}){e.Handled=true;ResumeDraft(draft);}}
    async Task PreviewLocalMail(DataGrid list,StackPanel preview,List<LocalMailEntry> entries,bool drafts,string folder)
    {
        // The old HTML view is disposed before anything is added, so each call starts from an
        // empty panel.
        var row=list.SelectedItem as LocalMailEntry;preview.Children.Clear();htmlView?.Dispose();htmlView=null;
        // With no selection, the headline depends first on whether the list has entries, then on
        // drafts versus outbox.
        if(row==null){preview.Children.Add(Ui.Icon(drafts?"edit":"send",30,Ui.Muted));preview.Children.Add(Ui.Text(entries.Count>0?Localization.T("Select a message to see it here."):drafts?Localization.T("No drafts here yet."):Localization.T("Nothing waiting to send."),22));preview.Children.Add(Ui.Text(drafts?Localization.T("Your saved work appears here. Start a message whenever you’re ready."):Localization.T("Sent messages are in Sent & history. New messages wait here before delivery."),13,Ui.Muted));return;}
        var subject=Ui.Text(row.Subject,21);subject.TextWrapping=TextWrapping.Wrap;preview.Children.Add(subject);
        var metadata=Ui.Text(Localization.Format("To: {0}\nFrom: {1}  ·  {2}  ·  {3}",row.To,row.Account,row.Saved,row.State),12,Ui.Muted);metadata.TextWrapping=TextWrapping.Wrap;preview.Children.Add(Ui.LineBorder(new Border{Padding=new Thickness(0,0,0,12),Child=metadata}));
        var actions=new WrapPanel{Orientation=Orientation.Horizontal};preview.Children.Add(actions);
        if(row.Kind=="draft")
        {
            actions.Children.Add(Ui.Button(Localization.T("Continue writing"),()=>ResumeDraft(row.Draft),true));
            actions.Children.Add(Ui.Button(Localization.T("Delete draft"),()=>ConfirmDraftDelete(row.Draft,preview),false));
            var plain=Signatures.PlainBody(row.Draft).Trim();
            var text=Ui.Text(plain.Length>0?plain:Localization.T("No message text yet."),14);text.TextWrapping=TextWrapping.Wrap;text.LineHeight=23;preview.Children.Add(text);
            if(row.Draft.Letter!=null)preview.Children.Add(Ui.Text(Localization.Format("Stationery: {0}",row.Draft.Letter.Name),12,Ui.Muted));
            if(row.Draft.Card!=null)preview.Children.Add(Ui.Text(Localization.Format("Greeting card: {0}",row.Draft.Card.Name),12,Ui.Muted));
            foreach(var attachment in row.Draft.Attachments)preview.Children.Add(Ui.Text("📎 "+Path.GetFileName(attachment),12));
            return;
        }
if(row.Kind=="folder-empty")
        {
            // Folder-empty rows use the job plan id; if the job is gone, only the subject and
            // metadata stay visible.
            var job=store.FolderEmptyJobs().FirstOrDefault(j=>j.Plan.Id==row.Id);
            if(job==null)return;
            var warning=Ui.Text(Localization.T("Check this folder on the server before starting a fresh cleanup. Interrupted deletions never retry automatically."),13,Ui.Muted);warning.TextWrapping=TextWrapping.Wrap;preview.Children.Add(warning);
            preview.Children.Add(Ui.Text(job.Error,12,Ui.Coral));
            var reviewed=new CheckBox{Content=Localization.T("I checked this folder on the server.")};
            // The handler re-checks the box even though the button is disabled until it is ticked.
            var release=Ui.Button(Localization.T("Acknowledge reviewed cleanup"),()=>{if(reviewed.IsChecked!=true)return;store.AcknowledgeFolderEmpty(job.Plan.Id);ShowLocalMailbox();},true);
            release.IsEnabled=false;preview.Children.Add(reviewed);
            reviewed.IsCheckedChanged+=(_,_)=>release.IsEnabled=reviewed.IsChecked==true;actions.Children.Add(release);
            return;
        }
        if(row.Kind=="action")
        {
            var action=store.Actions.FirstOrDefault(candidate=>candidate.Id==row.Id);
            if(action==null)return;
            // Actions with ids starting "sender-rule-" are automatic moves; a held one gets only
            // Cancel, never Apply.
            var snooze=action.Id.StartsWith("sender-rule-",StringComparison.Ordinal);
            if(action.Status is "queued" or "held")
            {
                actions.Children.Add(Ui.Button(Localization.T("Cancel change"),()=>{store.CancelAction(action.Id);ShowLocalMailbox();},false));
                // Queued actions flush directly; any other status is requeued first and flushed
                // only if RequeueAction succeeds.
                if(!snooze || action.Status!="held")actions.Children.Add(Ui.Button(Localization.T("Apply when online"),()=>{if(action.Status=="queued"||store.RequeueAction(action.Id)){FlushActions(null);ShowLocalMailbox();}},true));
            }
            // Message priority is held automatic move, then uncertain automatic move, then
            // uncertain change; otherwise the stored error is shown.
            var detail=Ui.Text(snooze && action.Status=="held"?Localization.T("This automatic move needs review. Check the server folder first, cancel this held change, and move the message manually if needed."):snooze && action.Status=="uncertain"?Localization.T("This automatic move may already have happened. Check the server folder before moving the message manually."):action.Status=="uncertain"?Localization.T("This change may already have happened on the server. Check the folder before trying again."):action.Error,13,Ui.Muted);detail.TextWrapping=TextWrapping.Wrap;preview.Children.Add(detail);
            return;
        }
        // After the background fetch, a row that is no longer selected, a changed folder or a
        // missing job abandons this preview, so stale content never lands in a panel that now
        // belongs to a newer selection.
        var outgoingJob=await Task.Run(()=>store.GetOutgoing(row.Id));if(!ReferenceEquals(list.SelectedItem,row)||selectedFolder!=folder||outgoingJob==null)return;
        // Read-receipt jobs offer cancellation; every other pending job can return to Drafts.
        if(outgoingJob.Status is "queued" or "failed" or "held" or "prepared"){if(outgoingJob.Id.StartsWith("read-receipt:",StringComparison.Ordinal))actions.Children.Add(Ui.Button(Localization.T("Cancel receipt"),()=>{store.CancelReadReceipt(row.Id);ShowLocalMailbox();},true));else actions.Children.Add(Ui.Button(Localization.T("Return to Drafts"),()=>ReturnOutgoingToDrafts(row.Id),true));}
        // Status is re-read at click time. If it is no longer failed or held, nothing happens. An
        // offline mailbox triggers the upgrade offer. Otherwise the delivery time is stored, the
        // job is marked queued and delivery processing starts.
        if(outgoingJob.Status is "failed" or "held")actions.Children.Add(Ui.Button(Localization.T("Send when online"),()=>{var status=store.GetOutgoing(row.Id)?.Status;if(status is not ("failed" or "held"))return;if(!MailboxOnline(row.AccountId)){OfferUpgrade("Additional mailboxes");return;}store.SetState("delivery:"+row.Id,new DeliveryInfo(DateTimeOffset.UtcNow,row.Draft));store.DeliveryStatus(row.Id,"queued","");ShowLocalMailbox();ProcessDeliveries();},false));
        // Queued jobs for an unavailable mailbox and uncertain deliveries get fixed guidance;
        // other statuses show the job's own detail. Failed and uncertain deliveries use coral
        // text.
        var deliveryText=outgoingJob.Status=="queued" && !MailboxOnline(outgoingJob.AccountId)?Localization.T("Waiting for this mailbox. Choose it in Sync accounts or upgrade to connect more mailboxes."):outgoingJob.Status=="uncertain"?Localization.T("Delivery could not be confirmed. Check the account’s Sent folder before sending another copy. TORTERIX will not retry this message automatically."):outgoingJob.Detail;var detailsText=Ui.Text(deliveryText,12,outgoingJob.Status is "failed" or "uncertain"?Ui.Coral:Ui.Muted);detailsText.TextWrapping=TextWrapping.Wrap;preview.Children.Add(detailsText);
        // MIME parsing is also awaited, so the selection and folder are checked again before
        // anything is rendered.
        var message=await Task.Run(()=>MimeMessage.Load(new MemoryStream(outgoingJob.Mime)));if(!ReferenceEquals(list.SelectedItem,row)||selectedFolder!=folder)return;
        // The HTML view reads settings.Offline through a callback, so it sees the current online
        // state each time it asks.
        if(message.HtmlBody!=null){htmlView=new NativeHtmlView(message,new MailImageCache(profile),()=>!settings.Offline,settings.AutomaticImages);preview.Children.Add(htmlView);}
        else{var text=Ui.Text(message.TextBody??"",14);text.TextWrapping=TextWrapping.Wrap;preview.Children.Add(text);}
        // Attachment names fall back from the disposition filename to the content-type name, then
        // to "attachment".
        foreach(var attachment in message.Attachments)preview.Children.Add(AttachmentCard(attachment,attachment.ContentDisposition?.FileName??attachment.ContentType.Name??"attachment",this,ImageAttachmentPreview.Pictures(message)));
    }
}
