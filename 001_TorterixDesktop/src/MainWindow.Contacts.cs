/*
 * Builds and shows a modal address-book dialog with a filterable contact list on the left and an
 * edit form on the right, all backed by store.Contacts. The local functions share captured state
 * (selected, editing, buddyId). Picking a list item or pressing Add person calls ShowForm, which
 * fills the inputs and then rebuilds the buttons through SyncActions. Save, remove and CSV import
 * each write the whole list back to store.Contacts and then call Fill to rebuild the visible list.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window {

    private void Contacts() {
        var dialog=Dialog("Contacts");
        // The form stays hidden until ShowForm first runs, so the right side shows only the header
        // until a person is picked or added.
        var fields=new StackPanel{Spacing=6,IsVisible=false};
        var muted=Ui.MagpieMuted!;
        var ink=Ui.Ink!;
        // A null selected with editing true means a new contact is being created. buddyId holds
        // the chosen icon apart from the text boxes and is read by every badge preview and by
        // Save.
        Contact? selected=null;var editing=false;var buddyId="";
        var name=new TextBox{Watermark=T("Name"),Height=38};
        var email=new TextBox{Watermark=T("Email"),Height=38};
        var company=new TextBox{Watermark=T("Company"),Height=38};
        var phone=new TextBox{Watermark=T("Phone"),Height=38};
        var notes=new TextBox{Watermark=T("Notes"),Height=60,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap};
        var buddyPreview=new Border{Width=30,Height=30,CornerRadius=new(15),ClipToBounds=true};
        var avatar=Ui.Text("+",18,ink)!;var formTitle=Ui.Text("",20,ink)!;var detail=Ui.Text("",12,muted)!;var error=Ui.Text("",12,Ui.Coral)!;
        var actions=new WrapPanel();
        var formScroll=new ScrollViewer();
        void Field(string label,Control input) {fields.Children.Add(Ui.Text(T(label),11,muted));fields.Children.Add(input);}
        void ShowForm(Contact? person) {
            selected=person;
            editing=true;
            fields.IsVisible=true;
            name.Text=person?.Name??"";
            email.Text=person?.Email??"";
            company.Text=person?.Company??"";
            phone.Text=person?.Phone??"";
            notes.Text=person?.Notes??"";
            buddyId=person?.BuddyIconId??"";
            buddyPreview.Child=new BuddyBadge(BuddyIcons.Resolve(buddyId,person?.Email),person?.Name??"Your person",30);
            avatar.Text=person is null?"+":Initials(person.Name);
            formTitle.Text=person is null?T("Someone new. A new hello."):person.Name;
            detail.Text=person is null?T("Save their details. Keep the conversation close."):person.Email;
            error.Text="";
            SyncActions();
        }
        // The buttons are rebuilt on each call, so Write an email and Remove appear only while an
        // existing contact is selected.
        void SyncActions() {
            actions.Children.Clear();
            if(!editing) {actions.Children.Add(Ui.Button(T("Add person"),()=>ShowForm(null),true));return;}
            actions.Children.Add(Ui.Button(T("Save contact"),()=>{
                if(string.IsNullOrWhiteSpace(name.Text)||!MimeKit.MailboxAddress.TryParse(email.Text,out var address)||!address.Address.Contains('@')){error.Foreground=Ui.Coral;error.Text=T("Add a name and a valid email address.");return;}
                // The duplicate check skips the contact being edited, by Id, and ignores case, so
                // changing only the case of a person's own address still saves.
                var people=store.Contacts;if(people.Any(p=>p.Id!=selected?.Id&&p.Email.Equals(address.Address,StringComparison.OrdinalIgnoreCase))){error.Foreground=Ui.Coral;error.Text=T("That email address is already in your people.");return;}
                // An existing contact keeps its Id, while a new one gets a GUID in "N" format (32
                // hex digits without dashes).
                var person=new Contact(selected?.Id??Guid.NewGuid().ToString("N"),name.Text.Trim(),address.Address){Company=company.Text?.Trim()??"",Phone=phone.Text?.Trim()??"",Notes=notes.Text??"",BuddyIconId=BuddyIcons.Valid(buddyId)};
                // The old entry is replaced by Id before the list is stored. Fill(person.Id)
                // reselects the row, which can fire ShowForm and clear the message, so the success
                // text is set last.
                people.RemoveAll(p=>p.Id==person.Id);people.Add(person);store.Contacts=people;buddyPeople=people;ConfigureColumns();Fill(person.Id);ShowForm(person);error.Foreground=ink;error.Text=T("Contact saved on this PC.");
            },true));
            if(selected is not null) {
                actions.Children.Add(Ui.Button(T("Write an email"),()=>{
                    // The sender is the active account if it is not local-only, otherwise the
                    // default non-local account, otherwise any non-local account.
                    var account=Active is{LocalOnly:false}?Active:accounts.FirstOrDefault(a=>!a.LocalOnly&&a.Default)??accounts.FirstOrDefault(a=>!a.LocalOnly);
                    if(account is null){error.Text=T("Add an email account before writing.");return;}
                    // The contacts dialog closes before Compose opens a draft addressed to the
                    // selected email.
                    dialog.Close();Compose(false,false,new(Guid.NewGuid().ToString("N"),account.Id,selected.Email,"","",new()));
                },false));
                // The confirmation is modal over the contacts dialog. Confirming filters the
                // contact out by Id, resets the form to a new person and refills the list.
                actions.Children.Add(Ui.Button(T("Remove"),async()=>{var confirm=Dialog(T("Remove contact?"),430,260,true);confirm.Content=Ui.Column(Ui.Text(Localization.Format("Remove {0} from your address book?",selected.Name),16),Ui.Text(T("Your emails will stay safely in your mailbox."),12),
                    Ui.Button(T("Remove contact"),()=>{store.Contacts=store.Contacts.Where(c=>c.Id!=selected.Id).ToList();confirm.Close();ShowForm(null);Fill();},true),Ui.Button(T("Cancel"),()=>confirm.Close(),false));await confirm.ShowDialog(dialog);},false));
            }
        }
        // The badge preview follows the email as it is typed, keeping the current buddyId.
        email.TextChanged+=(_,_)=>buddyPreview.Child=new BuddyBadge(BuddyIcons.Resolve(buddyId,email.Text),name.Text??"Your person",30);
        Field("Name",name);Field("Email",email);Field("Buddy avatar",Ui.Row(buddyPreview,Ui.Button("Change",async()=>{
            // A null result from the picker leaves buddyId and the preview unchanged.
            var chosen=await BuddyPicker(dialog,buddyId,email.Text??"");
            if(chosen is not null){buddyId=chosen;buddyPreview.Child=
                new BuddyBadge(BuddyIcons.Resolve(buddyId,email.Text),name.Text??"Your person",30);}},false)));
        Field("Company",company);Field("Phone",phone);Field("Notes",notes);
        var filter=new TextBox{Watermark=T("Search your address book"),Height=38};
        var count=Ui.Text(T("0 contacts"),11,muted)!;
        var list=new ListBox{Width=300};
        // Rows match when the filter is a case-insensitive substring of name, email and company
        // joined by spaces, and they are sorted by name in the current culture. Passing an id
        // reselects that contact after the rebuild.
        void Fill(string?id=null) {
            var people=store.Contacts;
            var shown=people.Where(c=>(c.Name+" "+c.Email+" "+c.Company).Contains(filter.Text??"",StringComparison.OrdinalIgnoreCase)).OrderBy(c=>c.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
            // The count shows every stored contact, not just the rows that match the filter.
            count.Text=Localization.Format("{0} contacts",people.Count);
            list.Items.Clear();
            foreach(var person in shown) {
                var grid=new Grid{ColumnDefinitions=new("48,*"),Margin=new(4,9)};
                grid.Children.Add(new Border{Width=37,Height=37,CornerRadius=new(19),Background=Brush.Parse("#E7EEDE"),Child=new BuddyBadge(BuddyIcons.Resolve(person.BuddyIconId,person.Email),person.Name,34)});
                var text=Ui.Column(Ui.Text(person.Name,14,ink),Ui.Text(person.Email,11,muted));text.Spacing=3;
                foreach(var line in text.Children.OfType<TextBlock>()) line.TextTrimming=TextTrimming.CharacterEllipsis;
                Grid.SetColumn(text,1);grid.Children.Add(text);
                list.Items.Add(new ListBoxItem{Content=grid,Tag=person,HorizontalContentAlignment=HorizontalAlignment.Stretch});
            }
            // A disabled placeholder row appears when nothing is shown, with one message for an
            // empty book and another for no matches.
            if(shown.Count==0) list.Items.Add(new ListBoxItem{IsEnabled=false,Content=Ui.Text(people.Count==0?T("Your first hello starts here.\nAdd a person or import a CSV."):T("No matches. Try a name or email."),12,muted),Padding=new(16,22)});
            if(id is not null) {var item=list.Items.OfType<ListBoxItem>().FirstOrDefault(i=>(i.Tag as Contact)?.Id==id);if(item is not null) list.SelectedItem=item;}
        }
        // Only rows tagged with a Contact open the form, so clicking the placeholder does nothing.
        list.SelectionChanged+=(_,_)=>{if(list.SelectedItem is ListBoxItem {Tag:Contact person})ShowForm(person);};
        // Each keystroke in the search box rebuilds the whole list.
        filter.TextChanged+=(_,_)=>Fill();
        formScroll.Content=Ui.Column(avatar,formTitle,detail,fields,error,actions);
        list.Margin=new(-4,-9,-4,0);var page=Ui.Column(filter,count,list).Also(c=>{c.Width=300;c.Spacing=10;});
        formScroll.Margin=new(20,0,0,0);var content=new Grid{ColumnDefinitions=new("300,*")};
        Grid.SetColumn(page,0);Grid.SetColumn(formScroll,1);content.Children.Add(page);content.Children.Add(formScroll);
        // Import skips any person whose email is already present, ignoring case. Because existing
        // grows as rows are added, repeated addresses within the file are also added once. A
        // failure during read or parse is shown in the error text.
        dialog.Content=Ui.Column(Ui.Row(Ui.Text(T("Contacts"),24,null),Ui.Button(T("Add person"),()=>ShowForm(null),true),Ui.Button(T("Import CSV"),async()=>{var file=await Ui.File(dialog,false,T("Import contacts"),"csv");if(file is null)return;try{var imported=MailStore.ParseCsv(await File.ReadAllTextAsync(file));var existing=store.Contacts;var added=0;foreach(var person in imported){if(!existing.Any(p=>p.Email.Equals(person.Email,StringComparison.OrdinalIgnoreCase))){existing.Add(person);added++;}}store.Contacts=existing;Fill();detail.Text=Localization.Format("{0} people added. Your existing contacts are kept.",added);}catch(Exception ex){error.Text=ex.Message;}},false),Ui.Button(T("Export CSV"),async()=>{var file=await Ui.File(dialog,true,T("Export contacts"),"csv");if(file is not null){try{await File.WriteAllTextAsync(file,MailStore.ContactsCsv(store.Contacts));detail.Text=T("Your address book was exported.");}catch(Exception ex){error.Text=ex.Message;}}},false),Ui.Button(T("Close"),()=>dialog.Close(),false)),
            content);
        // Fill runs once so the list is populated before the dialog opens.
        Fill();dialog.ShowDialog(this);
    }
}
