/*
 * Builds and opens a modal signature editor whose state lives in local variables that nested
 * functions and event handlers share. A signature is edited either in a rich editor (mode 0) or in
 * a text box (modes 1 and 2), and CurrentContent reads whichever one is active. Each edit restarts
 * a 350 ms debounce timer, which then rebuilds an HTML preview. The loading flag mutes handlers
 * while fields are filled in code, and busy and closed stop overlapping actions and any work after
 * the dialog closes. Saving writes the signature and any per-account default into settings on a
 * background thread, and Done passes the saved signature to the insert callback.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MimeKit;
using System.IO;
using System.Net;
using TextPart=MimeKit.TextPart;
namespace Torterix.Desktop;
public sealed partial class MainWindow
{
    private void OnSignatures(string? accountId, Action<EmailSignature> insert)
    {
        // Shared flags: closed is set by the Closed handler, busy guards Act and pick, loading
        // mutes change handlers, and previousMode is the mode to return to when a mode change is
        // refused. This busy is local and shadows the window's busy field.
        bool closed=false,busy=false,loading=false;var previousMode=0;EmailSignature? selected=null;NativeHtmlView? previewView=null;
        var ink=Brush(InkColor);var muted=Brush(MutedInk);
        // The pattern is true only when an active account exists and its LocalOnly is false.
        var rich=new SignatureRichEditor(accounts.FirstOrDefault(a => a.Id == settings.ActiveAccountId) is {LocalOnly:false} active){BorderBrush=Brush(HairColor),BorderThickness=new(1),MinHeight=205};
        // Entries line up with the colours combo box, whose selected index is mapped back into
        // this array.
        string[] palette=["#202113","#1d56e8","#d23f31","#1b7a34","#b7791f","#6448c8","#0f766e"];
        var dialog=Ui.Dialog(null,Localization.T("Signatures"),780,660);
        var error=new TextBlock{Foreground=Brush("Salmon",.85)};
        var mode=new ComboBox{ItemsSource=new object[]{Localization.T("Rich HTML"),Localization.T("Editable HTML"),Localization.T("Plain text")},SelectedIndex=0,Width=180};
        // Each edit restarts this timer, so the preview is rebuilt once, after typing pauses for
        // 350 ms; the Tick handler stops the timer so it fires only once.
        var debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
        var text=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=180,Watermark=Localization.T(@"Best regards,
Alex Sample"),IsVisible=false};
        var name=new TextBox{Watermark=Localization.T("Sign-off name")};
        var preview=new Border{Background=Brush(PlumColor,.08), BorderBrush=Brush(PlumColor,.22),BorderThickness=new(1),CornerRadius=new(9),Padding=new(12)};
        var editorBorder=new Border{MinHeight=205,Child=rich};
        var toolbar=new WrapPanel();
        var fonts=new ComboBox{ItemsSource=new[]{"Segoe UI","Calibri","Arial","Verdana","Georgia","Times New Roman","Consolas","Comic Sans MS"},SelectedIndex=0,Width=150};
        // SelectedIndex 2 starts the size at 16.
        var sizes=new ComboBox{ItemsSource=new object[]{12,14,16,18,24,32},SelectedIndex=2,Width=86};
        var colours=new ComboBox{ItemsSource=palette,SelectedIndex=0,Width=92};
        var imageHint=new TextBlock{Text=Localization.T("Select a picture to resize it."),Foreground=Brush(MutedInk),VerticalAlignment=VerticalAlignment.Center,IsVisible=false};
        var width=new NumericUpDown{Minimum=32,Maximum=800,Increment=10,Value=260,Width=110};
        var imageTools=new WrapPanel{IsVisible=false,Margin=new Thickness(0,4),Children={new TextBlock{Text="Size",Foreground=Brush(MutedInk),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,6,0)},width}};
        // The account given by accountId is preselected, or else the active one; local-only
        // accounts are never preselected, and if nothing matches the selection is null.
        var account=new ComboBox{ItemsSource=accounts,Width=250,SelectedItem=accounts.FirstOrDefault(a=>a.Id==(accountId??Active?.Id)&&!a.LocalOnly)};
        var autoNew=new CheckBox{Content=Localization.T("Use for new messages")};var autoReplies=new CheckBox{Content=Localization.T("Use for replies")};
        var list=new ListBox{Height=260,Background=Brush(PlumColor, .08),BorderBrush=Brush(PlumColor, .22),BorderThickness=new(1),CornerRadius=new(8)};

        void ShowError(Exception e){if(!closed)error.Text=e.Message;}
        // Runs one async action at a time. It returns at once if busy or closed, and it shows
        // exceptions in the error text instead of letting them escape to the event handler.
        async Task Act(Func<Task> action)
        {
            if(busy|closed)return;
            busy=true;
            try{await action();}
            catch(Exception e){ShowError(e);}
            finally{busy=false;}
        }
        // Modes 1 and 2 both read the text box; only mode 0 reads rich.Html.
        string CurrentContent()=>mode.SelectedIndex!=0?text.Text??"":rich.Html;
        // An unsaved signature gets the Id "preview". Format is "text" only in mode 2, so Editable
        // HTML counts as html.
        EmailSignature CurrentSignature()=>new(selected?.Id??"preview",name.Text??"",mode.SelectedIndex==2?"text":"html",CurrentContent());
        void LoadPreview()
        {
            if(closed) return;
            try
            {
                // An empty result is replaced by a localized placeholder paragraph, HTML-encoded
                // before it is put into the markup.
                var html=Signatures.Html(CurrentSignature(),false);
                preview.Child=null;
                // The old view is detached and disposed before a new one is created, so each
                // rebuild leaves only one live view.
                previewView?.Dispose();
                previewView=new NativeHtmlView(new MimeMessage{Body=new TextPart("html"){Text=html.Length>0?html:"<p>"+WebUtility.HtmlEncode(Localization.T("Your sign-off will appear here."))+"</p>"}}){Padding=new Thickness(0),Background=Brushes.Transparent};
                preview.Child=new ScrollViewer{Content=previewView,MaxHeight=120};
            }
            catch(Exception e)
            {
                ShowError(e);
            }
        }
        // Skipped while loading, so filling fields in code does not schedule extra previews; Stop
        // then Start restarts the full interval.
        void SchedulePreview(){if(loading|closed)return;debounce.Stop();debounce.Start();}
        // Mode 0 shows the rich editor, toolbar and image hint, and the other modes show the text
        // box, using Consolas for Editable HTML. The image tools stay hidden until a picture is
        // selected again.
        void ApplyMode(){text.IsVisible=mode.SelectedIndex!=0;editorBorder.IsVisible=toolbar.IsVisible=mode.SelectedIndex==0;imageTools.IsVisible=false;imageHint.IsVisible=mode.SelectedIndex==0;text.FontFamily=new(mode.SelectedIndex==1?"Consolas":"Segoe UI");}
        void addTool(string caption,Action action){var button=Ui.Button(caption,()=>action(),false);button.Margin=new Thickness(0,0,4,4);button.Padding=new Thickness(9,4);toolbar.Children.Add(button);}

        debounce.Tick+=(_,_)=>{debounce.Stop();LoadPreview();};
        rich.HtmlChanged+=SchedulePreview;
        text.TextChanged+=(_,_)=>SchedulePreview();
        fonts.SelectionChanged+=(_,_)=>{if(!loading&&fonts.SelectedItem is string font)rich.Font(font);};
        sizes.SelectionChanged+=(_,_)=>{if(!loading&&sizes.SelectedItem is int size)rich.Size(size);};
        colours.SelectionChanged+=(_,_)=>{if(!loading&&colours.SelectedIndex>=0)rich.Colour(palette[colours.SelectedIndex]);};
        toolbar.Children.Add(fonts);toolbar.Children.Add(sizes);toolbar.Children.Add(colours);
        addTool("Paste",()=>Act(rich.PasteClipboard));
        addTool("Insert picture",()=>Act(async()=>
        {
            var file=(await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{Title=Localization.T("Insert a signature image"),AllowMultiple=false,FileTypeFilter=[new FilePickerFileType("Images"){Patterns=["*.png","*.jpg","*.jpeg","*.gif"]}]})).FirstOrDefault();
            if(file==null)return;
            await using var stream=await file.OpenReadAsync();
            // Images over 2,000,000 bytes are refused before copying; because this runs inside
            // Act, the message appears in the error text.
            if(stream.Length>2_000_000)throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
            using var buffer=new MemoryStream();
            await stream.CopyToAsync(buffer);
            rich.InsertImage(buffer.ToArray());
        }));
        addTool("Remove picture",()=>{rich.RemoveImage();imageTools.IsVisible=false;});
        // The loading check keeps showImageSize's programmatic width change from resizing the
        // picture again.
        width.ValueChanged+=(_,_)=>{if(!loading&&width.Value is {} value)rich.ResizeImage((double)value);};
        // When a picture is selected, its size is shown in the width box, and the image tools
        // appear only in rich mode.
        void showImageSize(double value){loading=true;try{width.Value=(decimal)value;imageTools.IsVisible=mode.SelectedIndex==0;}finally{loading=false;}}rich.ImageSelected+=showImageSize;
        // Leaving rich mode with HTML that is not plain asks for confirmation, and declining
        // restores the old index. That nested SelectionChanged finds Act busy and returns.
        // Otherwise SignatureConversion.ChangeMode decides: if allowed, previousMode advances and
        // the converted content is loaded under loading; if refused, the old index returns and a
        // message shows. For example, going from 0 to 2 passes "text".
        mode.SelectionChanged+=async(_,_)=>{if(loading)return;var next=mode.SelectedIndex;var previous=previousMode;await Act(async()=>{if(next!=0&&previous==0&&!IsPlainSignatureHtml(rich.Html)&&!Confirm(Localization.T("Text editing uses simpler plain text. Use Rich HTML for fonts, colours, beautiful spacing, images, and structural markers.")))mode.SelectedIndex=previous;else{var r=SignatureConversion.ChangeMode(next==0?"html":next==2?"text":"editable",rich.Html,text.Text);if(r.Allowed){previousMode=next;if(r.Content!=null){loading=true;try{if(next==0)rich.LoadHtml(r.Content);else text.Text=r.Content;}finally{loading=false;}}LoadPreview();}else{mode.SelectedIndex=previous;error.Text=Localization.T(r.Message??"Formatting would be unsafe or would lose information.");}}ApplyMode();});};
        // The toggles show the stored default for the chosen account and signature; with no match,
        // both are unchecked.
        Action setDefaultToggles=()=>{var d=settings.SignatureDefaults.FirstOrDefault(d=>d.AccountId==(account.SelectedItem as MailAccount)?.Id&&d.SignatureId==selected?.Id);autoNew.IsChecked=d?.NewMessages??false;autoReplies.IsChecked=d?.Replies??false;};
        account.SelectionChanged+=(_,_)=>setDefaultToggles();
        // Uses the same busy/closed guard as Act, but returns the saved signature, or null on
        // refusal or error.
        async Task<EmailSignature?> pick()
        {
            if(busy|closed)return null;
            busy=true;
            try
            {
                string formatKind=mode.SelectedIndex==2?"text":"html",content=CurrentContent();
                if(!IsFormattingSafe(formatKind,content)) throw new InvalidDataException(Localization.T("Only the editable signature content is saved."));
                var signatureName=name.Text?.Trim()??"";var target=account.SelectedItem as MailAccount;bool forNew=autoNew.IsChecked??false,forReplies=autoReplies.IsChecked??false;
                // Default toggles need a target account, because defaults are stored per account.
                if((forNew||forReplies)&&target==null) throw new InvalidDataException(Localization.T("Choose an account to set a default signature."));
                // store.VerifyLocked runs on the background thread before settings change. A new
                // signature gets a fresh GUID in "N" format.
                var result=await Task.Run(()=>{store.VerifyLocked();var item=new EmailSignature(selected?.Id??Guid.NewGuid().ToString("N"),signatureName,formatKind,content);
                    // The list is rebuilt without the old entry and with the new one, so a saved
                    // signature moves to the end.
                    settings.Signatures=[..settings.Signatures.Where(s=>s.Id!=item.Id),item];if(forNew||forReplies)
                    {
                        // Each account keeps one default entry: setting a default removes all of
                        // that account's defaults, even those for other signatures. With both
                        // boxes unchecked, existing defaults are left alone.
                        settings.SignatureDefaults.RemoveAll(d=>d.AccountId==target!.Id);
                        settings.SignatureDefaults.Add(new SignatureDefault(target!.Id,item.Id,forNew,forReplies));
                    }
                    store.Settings=settings;return item;});
                // If the dialog closed during the save, selected is left unchanged and null is
                // returned, so Done will not insert.
                if(closed) return null;selected=result;return result;
            }
            catch(Exception e){ShowError(e);return null;}
            finally{busy=false;}
        }
        Panel editor=Ui.Column(
            new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={new TextBlock{Text=Localization.T("Style"),Foreground=Brush(PlumColor),FontWeight=Avalonia.Media.FontWeight.SemiBold,VerticalAlignment=VerticalAlignment.Center},mode,new TextBlock{Text=Localization.T("HTML keeps formatting and images. Text editing is simpler and can also be edited with the advanced Editable HTML mode."),Foreground=Brush(MutedInk),VerticalAlignment=VerticalAlignment.Center}}},
            Ui.Text(Localization.T("Name"),10,Brush(MutedInk),FontWeight.SemiBold),name,
            Ui.Text(Localization.T("Signature"),10,Brush(MutedInk),FontWeight.SemiBold),editorBorder,toolbar,imageTools,imageHint,text,
            Ui.Text(Localization.T("Preview"),10,Brush(MutedInk),FontWeight.SemiBold),preview,
            error);
        ((Panel)editor).Children.Add(new Border{Background=Brush(HairColor,.45),Height=1,Margin=new Thickness(0,8)});
        ((Panel)editor).Children.Add(Ui.Text(Localization.T("Defaults"),10,Brush(MutedInk),FontWeight.SemiBold));
        ((Panel)editor).Children.Add(new WrapPanel{Children={new TextBlock{Text=Localization.T("Default for"),Foreground=Brush(MutedInk),VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,8,0)},account,autoNew,autoReplies}});
        // Starts on the first saved signature, or null when there are none.
        selected=settings.Signatures.FirstOrDefault();
        // Rebuilds the list from settings, reselects the item whose Tag Id matches selected, and
        // adds a disabled placeholder when no signatures exist.
        Action refreshList=()=>{list.Items.Clear();foreach(var item in settings.Signatures){var column=Ui.Column(Ui.Text(item.Name,14,ink),Ui.Text(item.Format=="html"?Localization.T("Formatted signature"):Localization.T("Written signature"),11,muted));column.Spacing=4;list.Items.Add(new ListBoxItem{Content=column,Tag=item,Padding=new(12)});}if(selected!=null)list.SelectedItem=list.Items.OfType<ListBoxItem>().FirstOrDefault(i=>(i.Tag as EmailSignature)?.Id==selected.Id);if(settings.Signatures.Count==0){var empty=Ui.Text(Localization.T("Every letter deserves\na lovely ending.\n\nCreate your first signature."),13,muted);empty.TextWrapping=TextWrapping.Wrap;list.Items.Add(new ListBoxItem{IsEnabled=false,Content=empty,Padding=new(12,20)});}};
        // Fills every field under loading, so the mode and preview handlers do not fire. A text
        // signature goes to the rich editor through LoadText and anything else through LoadHtml.
        // Afterwards the toggles and preview are refreshed and the error is cleared; null resets
        // the editor for a new signature.
        Action<EmailSignature?> load=item=>{loading=true;try{selected=item;if(item is null)list.SelectedItem=null;name.Text=item?.Name??"";mode.SelectedIndex=item?.Format=="text"?2:0;previousMode=mode.SelectedIndex;text.Text=item?.Content??"";if(item?.Format=="text")rich.LoadText(item.Content);else rich.LoadHtml(item?.Content??"");ApplyMode();}finally{loading=false;}setDefaultToggles();LoadPreview();error.Text="";};
        // Selections are ignored while busy, or when they point at the signature already loaded,
        // such as refreshList reselecting it.
        list.SelectionChanged+=(_,_)=>{if(!busy&&list.SelectedItem is ListBoxItem{Tag:EmailSignature item}&&item.Id!=selected?.Id)load(item);};
        // refreshList runs first, so the list items exist before load sets the fields.
        refreshList();load(selected);
        Grid.SetColumn(editor,1);Grid.SetColumn(list,0);
        var newButton = Ui.Button(Localization.T("New"), () => load(null));
        var deleteButton = Ui.Button(Localization.T("Delete"), () =>
        {
            if (selected == null || busy) return;
            var id = selected.Id;
            // Deleting removes the signature and every default that points to it, then saves
            // settings directly on the UI thread.
            settings.Signatures.RemoveAll(s => s.Id == id);
            settings.SignatureDefaults.RemoveAll(s => s.SignatureId == id);
            store.Settings = settings; load(null); refreshList();
        });
        var importButton = Ui.Button(Localization.T("Import HTML"), () => Act(async () =>
        {
            var path=await Ui.File(dialog,false,Localization.T("Import HTML signature"),"html");if(path==null)return;
            // Files over 4,000,000 bytes are refused before they are read.
            if(new FileInfo(path).Length>4_000_000)throw new InvalidDataException(Localization.T("Choose a signature file under 4 MB."));
            await rich.ImportHtml(await File.ReadAllTextAsync(path),Path.GetDirectoryName(path));
            // After import the dialog switches to rich mode under loading, so the mode handler
            // does not try to convert.
            loading=true;try{mode.SelectedIndex=previousMode=0;ApplyMode();}finally{loading=false;}
            if(string.IsNullOrWhiteSpace(name.Text))name.Text=Path.GetFileNameWithoutExtension(path);
            LoadPreview();
        }));
        var closeButton = Ui.Button(Localization.T("Close"), () => dialog.Close());
        // The list is refreshed only when the save succeeds.
        var saveButton = Ui.Button(Localization.T("Save and use"), async () => { if (await pick() != null) refreshList(); }, true);
        saveButton.IsDefault = true;
        // The signature is inserted and the dialog closed only if the save succeeded and the
        // dialog is still open.
        var doneButton = Ui.Button("Done", async () => { var item = await pick(); if (item != null && !closed) { insert(item); dialog.Close(); } }, true);
        ((Panel)editor).Children.Add(new WrapPanel{Children={newButton,deleteButton,importButton,closeButton,saveButton,doneButton}});
        dialog.Content=new Grid{ColumnDefinitions=Ui.Columns("250,*"),Margin=new(18),Children={list,editor}};
        // Setting closed stops pending Act, pick and preview work from touching the UI; the timer
        // is stopped, and the preview view and rich editor are detached and disposed.
        dialog.Closed+=(_,_)=>{closed=true;debounce.Stop();preview.Child=null;previewView?.Dispose();editorBorder.Child=null;rich.Dispose();};
        // The returned task is not awaited, so this method returns while the dialog stays open.
        dialog.ShowDialog(this);
    }
}
