/*
 * Two dialogs. Rules lists the stored mail rules and blocked senders, and opens an editor in place
 * of the list inside the same dialog. Every change reads store.Rules or store.Blocked, changes
 * that copy, and assigns it back, and Refresh rebuilds the panel afterwards. AccountLink pairs two
 * mailboxes through a membership client: Start obtains a one-time ticket for the chosen account,
 * and Finish submits a code pasted from the other app. Closing the dialog cancels any link request
 * still in flight.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window {

    private void Rules() {
        var dialog=Dialog("Rules");
        var panel=Ui.Column();
        // The editor works on a clone, or on a new rule scoped to the active account (or
        // Everywhere when none is active), so Cancel leaves the store unchanged; Save replaces the
        // rule with the same Id or appends it, then returns to the list.
        async Task Add(MailRule? existing){var rule=existing?.Clone()??new MailRule{AccountId=Active?.Id??MailRule.Everywhere};
            dialog.Content=Ui.Column(Ui.Field(T("Rule name"),rule.Name,v=>rule.Name=v),Ui.Combo(T("When"),rule.Field,T("Sender exactly"),T("Sender domain"),T("Subject"),T("Recipients"),T("Attachment type"),T("Message size"),T("Time of day"),T("Day of week"),T("URL"),T("URL domain"),v=>rule.Field=v),
                Ui.Field(T("Value"),rule.Contains,v=>rule.Contains=v),Ui.Combo(T("Then"),rule.Action,T("Archive"),T("Move to folder"),T("Move to another account"),T("Show alert"),T("Notify a shared mailbox"),T("Assign to me"),T("Set label"),T("Set flag colour"),T("Prioritise"),T("Move to purged items"),T("Mark as pinned"),T("Mute thread"),T("Mark as read"),T("Delete"),v=>rule.Action=v),
                Ui.Field(T("Destination or label"),rule.Destination,v=>rule.Destination=v),
                Ui.Text(T("URL rules can't open links. They decide from what's written.")),
                Ui.Row(Ui.Button(T("Save"),()=>{var all=store.Rules;var index=all.FindIndex(r=>r.Id==rule.Id);if(index<0)all.Add(rule);else all[index]=rule;store.Rules=all;dialog.Content=panel;Refresh();},true),Ui.Button(T("Cancel"),()=>{dialog.Content=panel;Refresh();},false)));}
        // Refresh clears the panel and rebuilds every row from the current store, so removed rules
        // and unblocked senders disappear at once.
        void Refresh(){panel.Children.Clear();panel.Children.Add(Ui.Text(T("Rules for new mail"),23));
            // The label has three forms: sender-exact with move shows the folder name (or the raw
            // destination id) and the destination account's email (or "Removed account"); other
            // sender-exact rules show the sender; all other rules show the field. Toggling writes
            // Enabled back by Id, and a missing Id leaves the list as it was.
            foreach(var rule in store.Rules){var check=new CheckBox{Content=rule.Field=="sender-exact"&&rule.Action=="move"?Localization.Format("{0} · {1} → {2} ({3})",rule.Name,rule.Contains,store.Folders(rule.AccountId).FirstOrDefault(f=>f.Id==rule.Destination)?.Name??rule.Destination,accounts.FirstOrDefault(a=>a.Id==rule.DestinationAccountId)?.Email??T("Removed account")):rule.Field=="sender-exact"?Localization.Format("{0} · sender is “{1}” → {2}",rule.Name,rule.Contains,T(rule.Action)):Localization.Format("{0} · {1} contains “{2}” → {3}",rule.Name,T(rule.Field),rule.Contains,T(rule.Action)),IsChecked=rule.Enabled};check.IsCheckedChanged+=(_,_)=>{rule.Enabled=check.IsChecked==true;var all=store.Rules;var index=all.FindIndex(r=>r.Id==rule.Id);if(index>=0)all[index]=rule;store.Rules=all;};
                // Remove keeps every rule whose Id differs, then rebuilds.
                panel.Children.Add(check);var row=new WrapPanel();row.Children.Add(Ui.Button(T("Edit"),()=>Add(rule),false));row.Children.Add(Ui.Button(T("Remove"),()=>{store.Rules=store.Rules.Where(r=>r.Id!=rule.Id).ToList();Refresh();},false));panel.Children.Add(row);}
            panel.Children.Add(Ui.Button(T("Add rule"),()=>Add(null),true));
            // Unblocking drops every entry equal to that sender, duplicates included.
            panel.Children.Add(Ui.Text(T("Blocked senders"),19));foreach(var sender in store.Blocked)panel.Children.Add(Ui.Button(Localization.Format("Unblock: {0}",sender),()=>{store.Blocked=store.Blocked.Where(s=>s!=sender).ToList();Refresh();},false));
            panel.Children.Add(Ui.Button(T("Close"),()=>dialog.Close(),false));}
        // The list is built before it becomes the content, and the dialog opens modally over this
        // window.
        Refresh();dialog.Content=panel;dialog.ShowDialog(this);
    }
}

public sealed partial class MainWindow:Window {

    private void AccountLink() {
        var dialog=Dialog("Link services");var message=Ui.Text(T("Keep this private. The ticket works only once and expires in 10 minutes."),12)!;
        // The code box is read-only and stays hidden until a ticket arrives.
        var selector=new ComboBox {Width=500}; var output=new TextBox{Height=64,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,IsReadOnly=true,IsVisible=false};
        // Characters are masked so the pasted code is not shown.
        var incoming=new TextBox{Watermark=T("Paste the code from the other app"),Height=42,PasswordChar='●'};
        // Each item is a (DisplayEmail, Id) pair; StartLink sends Item1, the display email.
        var available=accounts.Select(a=>(a.DisplayEmail,a.Id)).ToList();
        selector.ItemsSource=available;if(available.Count>0)selector.SelectedIndex=0;
        // Closing the dialog cancels this token, which both link requests receive.
        var cancel=new CancellationTokenSource();dialog.Closed+=(_,_)=>cancel.Cancel();var token=cancel.Token;
        // Stops with a message if no saved client is configured, otherwise logs in and runs the
        // step; being async void, it catches every exception itself and shows its message.
        async void WithMember(Func<MembershipClient,Task> action){try{var member=MembershipClient.Saved();if(!member.Configured){message.Text=T("This installation has no ZALDEREN-owned identity service, so automatic account linking is unavailable.");return;}await member.Login();await action(member);}catch(Exception ex){message.Text=ex.Message;}}
        async Task StartLink(MembershipClient member){
            // Guards against an empty list or a stale index before the pair is read.
            if(selector.SelectedIndex<0||selector.SelectedIndex>=available.Count){message.Text=T("Choose an app first.");return;}
            var data=await member.PartnerAccountLink("link-start",available[selector.SelectedIndex].Item1,token);
            // Shows the code only when the reply has a "ticket" property; otherwise the box is
            // emptied and hidden.
            output.IsVisible=data.TryGetProperty("ticket",out var ticket);output.Text=output.IsVisible?ticket.GetString():"";message.Text=T(output.IsVisible?"Copy this code into your other app within ten minutes. Keep it private.":"Could not create a code for this app.");}
        // Sends the trimmed code, which is null when the box is empty.
        async Task FinishLink(MembershipClient member){var data=await member.PartnerAccountLink("link-complete",incoming.Text?.Trim(),token);
            // A reply without "status" yields an empty string, which shows the invalid-code
            // message.
            var status=data.TryGetProperty("status",out var value)?value.GetString():"";
            message.Text=T(status=="linked"?"Your verified accounts are linked.":status=="review"?"ZALDEREN needs to review these accounts before linking.":"The account link code is invalid, expired or unavailable.");
            // The code is cleared only when the accounts are linked, so a code sent for review
            // stays in the box.
            if(status=="linked")incoming.Text="";}
        dialog.Content=Ui.Column(Ui.Text(T("Authenticated account links"),25),Ui.Text(T("Link accounts only when you have verified ownership of both. Torterix will not merge accounts by name, postcode or guesswork."),13,ns:true),Ui.Text(T("From the Access ID app"),14),
            Ui.Field(T("Email Access ID"),Settings.AccessIdEmail??"",async value=>Settings.AccessIdEmail=value.Trim().ToLowerInvariant()),Ui.Field(T("SMS Access ID"),Settings.AccessIdSms??"",async value=>Settings.AccessIdSms=value.Trim().ToLowerInvariant()),
            Ui.Text(T("Between two Torterix mailboxes"),14),Ui.Button(T("Start in-app link"),()=>WithMember(StartLink),true),selector,output,
            incoming,Ui.Button(T("Finish link"),()=>WithMember(FinishLink),true),message);dialog.ShowDialog(this);
    }
}
