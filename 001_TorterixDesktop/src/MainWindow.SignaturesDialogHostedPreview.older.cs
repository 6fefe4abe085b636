/*
 * Builds a modal signatures dialog with a list on the left and an editor on the right that
 * switches between rich text, HTML source and written text. State lives in locals captured by the
 * nested functions. selected is the signature being edited, loading mutes the control handlers
 * while LoadEditor fills the controls, busy blocks overlapping saves, and previousMode remembers
 * the mode before a switch. Edits restart a 350 ms debounce that redraws the preview. Save, Create
 * and Delete go through HostedEmailClient and rebind the list from settings.Signatures, and the
 * first signature is loaded before the dialog is shown and awaited.
 */
using Avalonia;
using MimeKit.Utils;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using AngleSharp;

namespace Torterix.Desktop;

// Another SignaturesDialog: a WebView2 preview, a HostedEmailClient signature service and a rich
// editor with GetHtml/SetContent/SetFont (the Windows editor of another version), none of which this
// program has. MainWindow.SignaturesDialog.cs builds the dialog on its compiled state class SignatureEditor
// (MainWindow.SignatureEditor.cs), which works with SignatureRichEditor.cs.
public sealed partial class MainWindow : Window
{
    async Task SignaturesDialogOlder(Window? owner = null, string? accountId = null, Action<EmailSignature>? insert = null)
    {
        // ids is the image-width box's starting value and its fallback when the box is empty.
        int ids=180;
        // Settings are migrated and stored before anything reads settings.Signatures.
        Signatures.Migrate(settings); store.Settings=settings;
        var dialog=Dialog(Localization.T("Your signatures"),1060,820,false); dialog.MinWidth=820; dialog.MinHeight=600; FitCreativeWindow(dialog,1060,820);
        dialog.RequestedThemeVariant=ThemeVariant.Light; var ink=Brush.Parse("#294D3E"); var muted=Brush.Parse("#748472");
        var root=new Grid{RowDefinitions=new RowDefinitions("86,*,58")}; root.Background=Brushes.White;
        var top=new Grid{ColumnDefinitions=new ColumnDefinitions("58,*"),Margin=new Thickness(24,18)}; top.Children.Add(new Border{Child=Ui.Icon("edit",26,ink),Width=46,Height=46,CornerRadius=new CornerRadius(13),Background=Brush.Parse("#FBE9DF")});
        var headerText=Ui.Column(Ui.Text(Localization.T("A sign-off that feels like you."),24,ink),Ui.Text(Localization.T("Your words, your colours, your little finishing touch."),12,muted)); headerText.Spacing=3; Grid.SetColumn(headerText,1); top.Children.Add(headerText); root.Children.Add(top);
        EmailSignature? selected=null; var loading=false; var busy=false; bool closed=false; var previousMode=0;
        var list=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent};
        var leftPanel=new Grid{RowDefinitions=new RowDefinitions("*,Auto"),Margin=new Thickness(0,0,16,0)}; leftPanel.Children.Add(list);
        // Mode indexes are used throughout: 0 is the rich editor, 1 is HTML source, and 2 is
        // written text.
        var name=Ui.Input(Localization.T("Signature name"),""); var mode=new ComboBox{Name="SignatureFormat",ItemsSource=new[]{Localization.T("Rich text"),Localization.T("HTML source"),Localization.T("Written text")},SelectedIndex=0,Width=160,HorizontalAlignment=HorizontalAlignment.Left};
        var text=Ui.Input(Localization.T("Write your signature here…"),"",false); text.AcceptsReturn=true; text.TextWrapping=TextWrapping.Wrap; text.MinHeight=210; text.MaxHeight=280; text.IsVisible=false; text.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var rich=new SignatureRichEditor(profile){Height=230,MinHeight=160}; var editorBorder=new Border{Child=rich,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Background=Brushes.White,ClipToBounds=true};
        var account=new ComboBox{ItemsSource=accounts.Where(a=>!a.LocalOnly).ToList(),HorizontalAlignment=HorizontalAlignment.Stretch};
        // Preselects the requested account, else the first account that is not local-only.
        account.SelectedItem=accounts.FirstOrDefault(a=>a.Id==accountId)??accounts.FirstOrDefault(a=>!a.LocalOnly);
        var autoNew=new CheckBox{Content=Localization.T("New messages"),Margin=new Thickness(0,0,16,0)}; var autoReplies=new CheckBox{Content=Localization.T("Replies & forwards")};
        var error=Ui.Text("",12,Ui.Coral); error.TextWrapping=TextWrapping.Wrap;
        var preview=new Border{Padding=new Thickness(12),MinHeight=56,MaxHeight=145,Background=Brushes.White,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7)};
        WebView2? previewView=null;
        var toolbar=new WrapPanel{Orientation=Orientation.Horizontal};
        var imageTools=new WrapPanel{Orientation=Orientation.Horizontal,IsVisible=false};
        // Image widths stay within 16–640 px, stepping by 10.
        var width=new NumericUpDown{Minimum=16,Maximum=640,Increment=10,Value=ids,Width=130,FormatString="0",MinHeight=30,Margin=new Thickness(8,0)};
        var imageHint=Ui.Text(Localization.T("Click an image to resize it, or drag its blue corner."),11,muted);
        var debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
        // Any value containing an img tag, in any case, gets the HTML preview on the
        // THEME_Background brush or white, with a taller minimum; anything else is shown as plain
        // text.
        void PreviewContent(string value){ if(value.Contains("<img",StringComparison.OrdinalIgnoreCase)){ var color=TryGetOption<IBrush>("THEME_Background",out var background)?background:Brushes.White; preview.Child=new SignatureHtmlPreview(value,color); preview.MinHeight=170; } else { preview.Child=new TextBlock{Text=value,TextWrapping=TextWrapping.Wrap}; preview.MinHeight=56; } }
        // While loading, the preview is left alone.
        void PreviewSignature(){ if(loading)return;
            if(selected==null){preview.Child=new TextBlock{Text=Localization.T("Changes appear here after you pause typing."),TextWrapping=TextWrapping.Wrap}; return;}
            // HTML source is used as typed, while written text is escaped with newlines turned
            // into br tags, so "Thanks\nRegards" becomes "Thanks<br>Regards". Both then get the
            // signature's images attached.
            if(mode.SelectedIndex!=0){var source=mode.SelectedIndex==1?text.Text??"":Ui.E(text.Text??"").Replace("\n","<br>"); PreviewContent(Signatures.AttachImages(source,selected.ImageFiles,selected.Id).Html); return;}
            // Rich mode previews the sanitized editor HTML; a failure shows its message in the
            // preview.
            try{PreviewContent(Signatures.SanitizeRichHtml(rich.GetHtml()));}catch(Exception exception){preview.Child=new TextBlock{Text=exception.Message,Foreground=Ui.Bad,TextWrapping=TextWrapping.Wrap};}
        }
        void Hook(string label,Action action)=>toolbar.Children.Add(Ui.Button(label,action,false));
        Hook("B",rich.Bold); Hook("I",rich.Italic); Hook("U",rich.Underline);
        ComboBox fonts=new(){ItemsSource=new List<string>{"Segoe UI","Arial","Georgia","Times New Roman","Verdana","Courier New"},SelectedIndex=0,Width=132,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        fonts.SelectionChanged+=(_,_)=>rich.SetFont(fonts.SelectedItem?.ToString());
        toolbar.Children.Add(fonts);
        ComboBox sizes=new(){ItemsSource=new List<int>{10,12,14,16,18,20,24,28,32,40},SelectedItem=14,Width=65,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        sizes.SelectionChanged+=(_,_)=>{ if(!loading&&sizes.SelectedItem is int v)rich.SetFontSize(v); }; toolbar.Children.Add(sizes);
        ComboBox colours=new(){ItemsSource=new List<string>{"Ink","Slate","Coral","Forest","Blue","Purple"},SelectedIndex=0,Width=88,MinHeight=30,Margin=new Thickness(0,0,4,4)};
        // Palette entries line up with the colour names by index, and Math.Max maps an empty
        // selection (-1) to the first colour.
        var palette=new[]{"#294D3E","#536675","#D4573C","#3E7050","#137CB8","#7F4C91"};
        colours.SelectionChanged+=(_,_)=>{ if(!loading)rich.SetColor(palette[Math.Max(0,colours.SelectedIndex)]); }; toolbar.Children.Add(colours);
        Hook(Localization.T("Paste"),()=> rich.Paste()); Hook(Localization.T("Undo"),rich.Undo); Hook(Localization.T("Redo"),rich.Redo); Hook(Localization.T("Link…"),()=>{ if(!loading)rich.Link(); }); Hook(Localization.T("Insert image…"),async()=>{ if(!loading)await rich.InsertImageAsync(); });
        imageTools.Children.Add(Ui.Text(Localization.T("IMAGE WIDTH"),10,muted)); imageTools.Children.Add(width); imageTools.Children.Add(Ui.Text(Localization.T(" px  ·  proportions stay locked"),11,muted)); imageTools.Children.Add(Ui.Button(Localization.T("Remove image"),()=>{ if(!loading)rich.RemoveSelectedImage(); },false));
        width.ValueChanged+=(_,_)=>{ if(!loading)rich.ResizeSelectedImage((int)(width.Value??ids)); };
        // A negative value means no image is selected and hides the image tools; otherwise the box
        // shows the image's width clamped to its range.
        rich.ImageSelected+=value=>{imageTools.IsVisible=value>=0; if(value>=0&&!loading)width.Value=Math.Clamp((decimal)value,16,640);};
        // Problem messages are posted to the UI thread before they touch the error text.
        rich.Problem+=message=>Dispatcher.UIThread.Post(()=>error.Text=message); rich.Changed+=schedulePreview;
        // Delete removes the selected signature through HostedEmailClient, then Reload picks
        // another.
        var leftButtons=new WrapPanel(); leftButtons.Children.Add(Ui.Button(Localization.T("New signature"),Create,true)); leftButtons.Children.Add(Ui.Button(Localization.T("Delete"),async()=>{ if(selected is null)return; await new HostedEmailClient(null).DeleteSignaturesAsync(settings,[selected.Id]); Reload(); },false));
        Grid.SetRow(leftButtons,1); leftPanel.Children.Add(leftButtons);
        // Each change restarts the timer, and the tick stops it, so the preview redraws once, 350
        // ms after the last change.
        void schedulePreview(){debounce.Stop();debounce.Start();} debounce.Tick+=(_,_)=>{debounce.Stop();PreviewSignature();};
        list.SelectionChanged+=(_,_)=>LoadEditor(list.SelectedItem as EmailSignature); account.SelectionChanged+=(_,_)=>schedulePreview(); text.TextChanged+=(_,_)=>schedulePreview();
        // Leaving rich mode copies the editor HTML into the text box. Returning to it wraps plain
        // text in an escaped div. HTML asks for confirmation only for a signature saved as an HTML
        // file when SignatureAsHtml is not true. A cancel or a failed load resets the index to
        // previousMode, and the re-raised event then takes neither branch and only refreshes
        // visibility.
        mode.SelectionChanged+=async(_,_)=>{ if(loading)return; if(previousMode==0&&mode.SelectedIndex!=0)text.Text=rich.GetHtml(); else if(previousMode!=0&&mode.SelectedIndex==0){
                if(!SignatureEditor.IsHtml(text.Text??"")){error.Text="";rich.SetContent("<div>"+Ui.E(text.Text??"")+"</div>");}
                else if(selected?.HtmlFile!=true||settings.SignatureAsHtml==true||await Ui.MessageAsync(this,Localization.T("Your HTML source can contain formatting the visual editor must remove. Continue?"),Localization.T("Change editor"),Ui.MessageButtons.OkCancel)){try{rich.SetContent(Signatures.StripImages(text.Text??""));}catch(Exception ex){error.Text=ex.Message+" "+Localization.T("Choose HTML source to keep it as source.");mode.SelectedIndex=previousMode;}}else mode.SelectedIndex=previousMode; }
            // The preview hides only in rich mode for a signature saved as an HTML file, and the
            // &= keeps image tools hidden outside rich mode.
            previousMode=mode.SelectedIndex; rich.IsVisible=mode.SelectedIndex==0; text.IsVisible=mode.SelectedIndex!=0; preview.IsVisible=mode.SelectedIndex!=0||!(selected?.HtmlFile==true); toolbar.IsVisible=mode.SelectedIndex==0; editorBorder.IsVisible=mode.SelectedIndex==0; imageTools.IsVisible&=mode.SelectedIndex==0;
            PreviewSignature(); };
        // Import is refused for HTML-file signatures; otherwise a single picked file's text
        // replaces the text box, which schedules a preview.
        var importButton=Ui.Button(Localization.T("Import HTML…"),async()=>{ if(selected?.HtmlFile==true){error.Text=Localization.T("This signature is saved as HTML. Write your own changes as typed).");return;} var picked=await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{FileTypeFilter=[new FilePickerFileType(Localization.T("Signature"))
        {Patterns=["*.html","*.htm","*.txt"]}]}); if(picked.Count==1) text.Text=await File.ReadAllTextAsync(picked[0].Path.LocalPath); },false);
        var fields=new StackPanel{Spacing=9}; fields.Children.Add(Ui.Text(Localization.T("SIGNATURE NAME"),10,muted));
        fields.Children.Add(name);
        var modeRow=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")}; modeRow.Children.Add(mode); Grid.SetColumn(importButton,1); modeRow.Children.Add(importButton);
        fields.Children.Add(modeRow); fields.Children.Add(toolbar); fields.Children.Add(editorBorder); fields.Children.Add(text); fields.Children.Add(imageHint); fields.Children.Add(imageTools); fields.Children.Add(Ui.Text(Localization.T("EMAIL PREVIEW"),10,muted)); fields.Children.Add(preview);
        fields.Children.Add(Ui.Text(Localization.T("AUTOMATICALLY USE THIS SIGNATURE FOR"),10,muted));
        fields.Children.Add(account);
        var modes=new WrapPanel{Orientation=Orientation.Horizontal}; modes.Children.Add(autoNew); modes.Children.Add(autoReplies); fields.Children.Add(modes);
        fields.Children.Add(Ui.Text(Localization.T("Leave both off to insert it yourself from the Signature button."),11,muted));
        fields.Children.Add(error);

        // A 210 px list column beside the scrolling editor column.
        var three=new Grid{ColumnDefinitions=new ColumnDefinitions("210,*"),Margin=new Thickness(24,6,24,0)};
        three.Children.Add(leftPanel);
        var rightScroll=new ScrollViewer{Content=fields,Padding=new Thickness(0,0,8,8)}; Grid.SetColumn(rightScroll,1);
        three.Children.Add(rightScroll); Grid.SetRow(three,1); root.Children.Add(three);
        var footer=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(24,10)};
        footer.Children.Add(Ui.Text(Localization.T("Saved on this PC, including your images.\nIncluded in your encrypted backup."),11,muted));
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8}; buttons.Children.Add(Ui.Button(Localization.T("Done"),()=>dialog.Close(),false));
        // Save & insert appears only when the caller passes insert, and it hands the saved
        // signature to it.
        buttons.Children.Add(Ui.Button(Localization.T("Save signature"),async()=>await Save(),true)); if(insert!=null)buttons.Children.Add(Ui.Button(Localization.T("Save & insert"),async()=>await Save(insert),true)); Grid.SetColumn(buttons,1); footer.Children.Add(buttons); Grid.SetRow(footer,2); root.Children.Add(footer);
        // Saving is refused while loading, and busy ignores a second save until the first
        // finishes. The finally resets busy even on the early returns inside try.
        async Task Save(Action<EmailSignature>? after=null){ if(loading){error.Text=Localization.T("Please wait until this signature has finished loading.");return;} if(busy)return;busy=true; try{
            if(selected==null){error.Text=Localization.T("Create a signature first.");return;} if(account.SelectedItem is not MailAccount acc){error.Text=Localization.T("Create a mailbox first.");return;}
            // Confirmation is needed only when reducing the HTML source to its body changes it,
            // compared trimmed and ignoring case.
            if(string.IsNullOrWhiteSpace(name.Text)){error.Text=Localization.T("Give this signature a name.");return;} if(mode.SelectedIndex!=0 && SignatureEditor.IsHtml(text.Text??"") && !Signatures.BodyOnlyHtml(text.Text??"").Equals((text.Text??"").Trim(),StringComparison.OrdinalIgnoreCase) && !await Ui.MessageAsync(this,Localization.T("This HTML will be reduced to a safe message body. Styling from <head> will not be kept."),Localization.T("Check signature"),Ui.MessageButtons.OkCancel)) return;
            // When a box is ticked, every account already using this signature for that purpose is
            // unset before the save call receives the chosen account and flags.
            if(autoNew.IsChecked==true) foreach(var other in settings.Accounts.Where(a=>a.AutoNewSignatureId==selected.Id)) other.AutoNewSignatureId=null;
            if(autoReplies.IsChecked==true) foreach(var other in settings.Accounts.Where(a=>a.AutoReplySignatureId==selected.Id)) other.AutoReplySignatureId=null;
            var source=mode.SelectedIndex==0?rich.GetHtml():text.Text??""; var attached=Signatures.AttachImages(source,selected.ImageFiles,selected.Id);
            var savedName=name.Text.Trim();
            // The HTML-file flag stays set only for a signature already saved that way and edited
            // outside rich mode; the returned signature replaces selected.
            selected=await new HostedEmailClient(null).SaveSignatureAsync(settings,selected.Id,savedName,acc.Id,mode.SelectedIndex!=0&&selected.HtmlFile,attached.Html,attached.ImageFiles,autoNew.IsChecked==true,autoReplies.IsChecked==true);
            // Setting SelectedItem raises SelectionChanged, which reloads the editor from the
            // saved signature.
            list.ItemsSource=settings.Signatures; list.SelectedItem=selected;
            if(after!=null) after(selected);
        } catch(Exception exception){ error.Text=exception.Message; } finally{busy=false; } }
        // Saving is skipped when nothing is selected, it is loading, or nothing changed: same
        // name, default account, rich mode, same HTML and both auto boxes clear. A ticked auto box
        // always counts as a change. After saving, true means the stored name now matches, so a
        // save refused for a blank name returns false.
        async Task<bool> PrepareSelection(){ if(selected==null||loading)return true; if(name.Text.Trim()==selected.Name&&(ReferenceEquals(account.SelectedItem,accounts.FirstOrDefault(a=>a.Id==selected.DefaultAccountId))||account.SelectedItem is MailAccount current&&current.Id==selected.DefaultAccountId)&&mode.SelectedIndex==0&&selected.Html==(rich.GetHtml()??"")&&autoNew.IsChecked!=true&&autoReplies.IsChecked!=true)return true; await Save(); return name.Text.Trim()==selected.Name; }
        // Pending edits are saved first, and a failed save aborts. With no non-local account,
        // First throws and the message lands in the error text.
        async void Create(){ try{ if(!await PrepareSelection())return; var acc=account.SelectedItem as MailAccount??accounts.First(a=>!a.LocalOnly); var s=await new HostedEmailClient(null).AddSignatureAsync(settings,Localization.T("New signature"),acc.Id,null); Reload(); var created=settings.Signatures.First(x=>x.Id==s.Id); LoadEditor(created); } catch(Exception exception){ error.Text=exception.Message; } }
        // Keeps the current signature selected by id when it still exists, else falls back to the
        // first.
        void Reload(){ list.ItemsSource=settings.Signatures; list.SelectedItem=settings.Signatures.FirstOrDefault(x=>x.Id==selected?.Id)??settings.Signatures.FirstOrDefault(); LoadEditor(list.SelectedItem as EmailSignature); }
        // loading stays true to the end so the mode, size and colour handlers ignore these
        // assignments. HTML-file signatures open in HTML source mode with images stripped; others
        // open in the rich editor.
        void LoadEditor(EmailSignature? s){ loading=true; selected=s; bool html=s?.HtmlFile==true; name.Text=s?.Name??""; text.Text=Signatures.StripImages(s==null?"":Signatures.DisplayHtml(s.Id,s.Html,s.ImageFiles)); mode.SelectedIndex=html?1:0; previousMode=mode.SelectedIndex; try{rich.SetContent(s==null?"":Signatures.StripImages(html?Signatures.DisplayHtml(s.Id,s.Html,s.ImageFiles):s.Html));error.Text="";}catch(Exception exception){error.Text=exception.Message;} rich.IsVisible=!html; text.IsVisible=html; PreviewSignature();
            // Each auto box is ticked when any account uses this signature for that purpose.
            imageTools.IsVisible=false; autoNew.IsChecked=settings.Accounts.Any(x=>s!=null&&x.AutoNewSignatureId==s.Id); autoReplies.IsChecked=settings.Accounts.Any(x=>s!=null&&x.AutoReplySignatureId==s.Id); loading=false; }
        dialog.Closed+=(_,_)=>closed=true;
        // The first signature is loaded, then Reload binds the list and selects it.
        LoadEditor(settings.Signatures.FirstOrDefault()); Reload();
        // Waits until the dialog closes; it is owned by the given window or, failing that, by this
        // one.
        dialog.Content=root; await dialog.ShowDialog(owner??this);
    }
}
