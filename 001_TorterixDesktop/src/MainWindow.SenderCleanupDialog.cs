/*
 * Builds the two sender cleanup dialogs: one to preview and queue removal of a sender's downloaded
 * mail, and one to review moves that were interrupted. SenderCleanupDialog creates a
 * SenderCleanupDialogState, stores each control on it and wires the state's handlers, so
 * previewing, queuing, history and closing all run through that object. The open window is kept in
 * senderCleanupWindow, so a second call only brings it to the front. ReviewSenderCleanup lists a
 * job's uncertain items from the store and releases them only after the user ticks a confirmation.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// When no source is passed, it falls back to the table's selected row and then to the card
    /// list's selected row, so it may still be null. ShowDialog uses owner, or this window if owner
    /// is null.
    /// </summary>
    async Task SenderCleanupDialog(MailRow? source = null,Window? owner = null)
    {
        // Only one cleanup window is opened at a time. A repeat call activates the existing one
        // and returns at once.
        if(senderCleanupWindow is not null){senderCleanupWindow.Activate();return;}
        // The dialog's state lives in SenderCleanupDialogState; its handlers do the preview, the
        // queuing and the history.
        var state=new SenderCleanupDialogState{owner=this,source=source??table.SelectedItem as MailRow??cardList.SelectedItem as MailRow};
        var dialog=state.dialog=Dialog(Localization.T("A little less clutter — sender cleanup"),860,780,true);
        dialog.MinWidth=660;dialog.MinHeight=600;
        senderCleanupWindow=dialog;
        state.generation=profileGeneration;
        // The field is prefilled from the source message's From address via SenderCleanup.Address.
        // If there is no source or no address, it starts empty.
        var sender=state.sender=Ui.Input("sender@example.com",SenderCleanup.Address(state.source?.From)??"",false);
        AutomationProperties.SetName(sender,Localization.T("Cleanup sender address"));
        // The mailbox defaults to the selected message's account, falling back to the first account.
        var account=state.account=new ComboBox{ItemsSource=accounts.ToList(),
            SelectedItem=accounts.FirstOrDefault(state.IsSourceAccount)??accounts.FirstOrDefault(),HorizontalAlignment=HorizontalAlignment.Left};
        AutomationProperties.SetName(account,Localization.T("Cleanup mailbox"));
        var all=state.all=new CheckBox{Content=Localization.T("All accounts"),IsChecked=false};AutomationProperties.SetName(all,Localization.T("Cleanup all accounts"));
        var inbox=state.inbox=new CheckBox{Content=Localization.T("Inbox only"),IsChecked=false};AutomationProperties.SetName(inbox,Localization.T("Cleanup Inbox only"));
        // By default, the preview covers only the selected account, all of its folders, and spares
        // starred mail.
        var starred=state.starred=new CheckBox{Content=Localization.T("Keep starred emails"),IsChecked=true};AutomationProperties.SetName(starred,Localization.T("Cleanup keep starred"));
        var scope=new WrapPanel{Orientation=Orientation.Horizontal};
        foreach(var c in new Control[]{all,inbox,starred}) {c.Margin=new Thickness(0,0,18,0);scope.Children.Add(c);}
        // Index 0, Move to Trash, is the default, so permanent deletion always needs an explicit
        // choice.
        var cleanupAction=state.cleanupAction=new ComboBox{ItemsSource=new[]{Localization.T("Move to Trash"),Localization.T("Delete permanently")},
            SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Left};
        AutomationProperties.SetName(cleanupAction,"Cleanup action");
        var emptyAfter=state.emptyAfter=new CheckBox{Content=Localization.T("Review emptying Trash after cleanup"),IsChecked=false};
        AutomationProperties.SetName(emptyAfter,"Review empty Trash after cleanup");
        var trashNote=Ui.Text(Localization.T("Trash keeps messages on your PC and can be restored. Permanent deletion removes them from this PC and the server after confirmation."),12,Ui.Muted);
        trashNote.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
        var result=state.result=new StackPanel{Spacing=10};state.history=new StackPanel{Spacing=12};
        var hint=state.hint=Ui.Text(Localization.T("Preview first. Nothing changes until you confirm the cleanup."),12,Ui.Muted);hint.TextWrapping=TextWrapping.Wrap;
        // Both buttons get no-op actions here, because their real handlers are attached through
        // Click further down. The move button starts disabled so nothing can run before a preview.
        var move=state.move=Ui.Button(Localization.T("Move emails to Trash"),()=>{},true);
        move.IsEnabled=false;AutomationProperties.SetName(move,Localization.T("Move sender emails to Trash"));
        var previewButton=state.previewButton=Ui.Button(Localization.T("Preview cleanup"),()=>{},true);
        AutomationProperties.SetName(previewButton,Localization.T("Preview sender cleanup"));
        // Editing the sender, account, scope or action discards the preview and disables the
        // action. The button can only run on a preview made with the current inputs.
        cleanupAction.SelectionChanged+=state.CleanupActionChanged;
        sender.TextChanged+=state.SenderChanged;
        account.SelectionChanged+=state.AccountChanged;
        all.IsCheckedChanged+=state.AllChanged;
        // emptyAfter shares ScopeChanged with the scope boxes, so toggling it also counts as an
        // input change.
        foreach(var c in new[]{inbox,starred,emptyAfter})c.IsCheckedChanged+=state.ScopeChanged;
        var tabs=state.tabs=new TabControl();
        var content=Ui.Column(new Control[]{
            Ui.Text(Localization.T("Make room for the good stuff."),25),
            Ui.Text(Localization.T("Remove a sender’s downloaded emails in one go."),13,Ui.Muted),
            Ui.Text(Localization.T("EXACT SENDER ADDRESS"),10,Ui.Muted),sender,
            Ui.Text(Localization.T("MAILBOX"),10,Ui.Muted),account,scope});
        var scopeNote=Ui.Text(Localization.T("Includes received mail in Inbox, Archive, Junk and custom folders. Sent mail, drafts, Outbox, Trash and AI SPAM stay protected. Gmail label copies count as one email."),12,Ui.Muted);
        scopeNote.TextWrapping=TextWrapping.Wrap;content.Children.Add(scopeNote);
        content.Children.Add(Ui.Text(Localization.T("HOW SHOULD THESE EMAILS BE REMOVED?"),10,Ui.Muted));
        content.Children.Add(cleanupAction);content.Children.Add(trashNote);
        content.Children.Add(emptyAfter);content.Children.Add(previewButton);content.Children.Add(result);
        // Horizontal scrolling is disabled in both tabs, so wrapped text fits the dialog width
        // instead of running off to the side.
        tabs.ItemsSource=new[]{new TabItem{Header=Localization.T("Clean up a sender"),Content=new ScrollViewer{Content=content,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled}},new TabItem{Header=Localization.T("Cleanup history"),Content=new ScrollViewer{Content=state.history,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled}}};
        tabs.SelectionChanged+=state.TabChanged;
        previewButton.Click+=state.OnPreviewClick;
        move.Click+=state.OnMoveClick;
        var footer=Ui.Column(new Control[]{hint,new WrapPanel{Children={move,Ui.Button(Localization.T("Close"),state.CloseDialog,false)}}});
        // The star row gives the tabs all spare height, and the Auto row keeps the footer with the
        // hint and buttons visible at the bottom.
        var layout=new Grid{RowDefinitions=new RowDefinitions("*,Auto"),RowSpacing=12};
        layout.Children.Add(tabs);
        Grid.SetRow(footer,1);
        layout.Children.Add(footer);
        dialog.Content=layout;
        // History is filled once before the timer starts, so the history tab is not empty for the
        // first 600 ms.
        state.RefreshHistory();
        // History is refreshed every 600 ms. The timer stops when the dialog closes.
        state.refresh=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(600)};
        state.refresh.Tick+=state.OnRefreshTick;
        state.refresh.Start();
        dialog.Closed+=state.OnDialogClosed;
        // The call completes only when the dialog closes.
        await dialog.ShowDialog(owner??this);
    }
    async Task ReviewSenderCleanup(SenderCleanupJob job,Window owner,Action refresh)
    {
        var dialog=Dialog(Localization.T("Review interrupted cleanup"),640,560,true);
        // Only items the store has marked "uncertain" for this job are listed.
        var uncertain=store.SenderCleanupItems(job.Id,"uncertain");
        var list=new StackPanel{Spacing=12};
        foreach(var item in uncertain)
        {
            // An account id with no matching account is shown as the raw id.
            var accountName=accounts.FirstOrDefault(a=>a.Id==item.Row.AccountId)?.Email??item.Row.AccountId;
            var text=Ui.Text(item.Row.Subject+"\n"+accountName+" / "+item.Row.Folder,12);
            text.TextWrapping=TextWrapping.Wrap;list.Children.Add(text);
        }
        // The job's count can exceed the listed items. For example, with job.Uncertain of 25 and
        // 20 items listed, this adds "Plus 5 other interrupted moves". N0 adds thousands
        // separators.
        if(job.Uncertain>uncertain.Count)list.Children.Add(Ui.Text(Localization.F($"Plus {job.Uncertain-uncertain.Count:N0} other interrupted moves in this cleanup."),12));
        // The advice text depends on job.Scope.Permanent: deletions are described as possibly done
        // on the server, and moves as possibly landed in Trash.
        var advice=Ui.Text(Localization.T(job.Scope.Permanent
            ?"The server may have deleted the email before the connection dropped. Check mail and review the mailbox before taking any further action. TORTERIX never retries these uncertain deletions automatically."
            :"A server may have moved the email before the connection dropped. Check mail, then look in the original folder and Trash. TORTERIX will never retry these uncertain moves automatically."),12,Ui.Muted);
        advice.TextWrapping=TextWrapping.Wrap;
        var confirm=new CheckBox{Content=Localization.T("I checked these messages in their original folders and Trash.")};
        AutomationProperties.SetName(confirm,Localization.T("Confirm interrupted cleanup review"));
        var release=Ui.Button(Localization.T("Release reviewed items"),()=>
        {
            // This is a second guard on top of the disabled button, so the store is never
            // acknowledged without the confirmation ticked.
            if(confirm.IsChecked!=true)return;
            // The items are acknowledged before refresh runs, so the caller's refreshed view no
            // longer counts them, and only then does the dialog close.
            store.AcknowledgeSenderCleanupUncertain(job.Id);
            refresh();dialog.Close();
        },true);
        AutomationProperties.SetName(release,Localization.T("Release reviewed cleanup items"));release.IsEnabled=false;
        // The release button follows the checkbox, so unticking it disables release again.
        confirm.IsCheckedChanged+=(_,_)=>release.IsEnabled=confirm.IsChecked==true;
        var note=Ui.Text(Localization.T("Releasing stops tracking these interrupted moves. It does not move any email. A fresh cleanup preview can include messages still in their original folders."),11,Ui.Muted);
        note.TextWrapping=TextWrapping.Wrap;
        dialog.Content=Ui.Column(new Control[]{Ui.Text(Localization.T("Let’s check where they landed."),23),
            advice,list,confirm,note,release,Ui.Button(Localization.T("Keep held"),()=>dialog.Close(),false)});
        await dialog.ShowDialog(owner);
    }
}
