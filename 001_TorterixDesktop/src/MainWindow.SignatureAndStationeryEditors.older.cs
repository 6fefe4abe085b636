/*
 * Runs the signature and stationery editor dialogs of the main window. Signature saving checks the
 * form, upserts the result into the owner's settings, updates per-account defaults and hands the
 * settings back to the owner's store. The stationery editor takes a JSON snapshot of its form as a
 * baseline and compares it on each change to track unsaved edits. It restarts a debounce timer
 * whose tick renders a preview off the UI thread, and a revision counter drops stale preview
 * results. Async actions go through a busy flag so only one runs at a time, and a loading flag
 * silences change handlers while fields are filled from code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Torterix.Core;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Timers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Cryptography;
using Microsoft.Win32;
using SkiaSharp;
namespace Torterix.Desktop;
public sealed partial class MainWindow:Window
{
     sealed partial class SignatureEditor
     {
         /// <summary>
         /// Opens a modal prompt for the URL; if rich.Link throws, its message goes to the editor's
         /// error text and the prompt stays open for another try.
         /// </summary>
         async void AddLink()
         {
             Window prompt=owner.Dialog(Localization.T("Add a signature link"),470,200,false);
             TextBox url=Ui.Input("https://example.com");
             StackPanel content=Ui.Column(Ui.Text(Localization.T("Where should this link go?"),18),url,Ui.Button(Localization.T("Insert link"),()=>
             {
                 try{rich.Link(url.Text??"");prompt.Close();}catch(Exception exception){error.Text=exception.Message;}
             }));
             content.Margin=new(20);
             prompt.Content=content;
             await prompt.ShowDialog(dialog);
         }
         async Task<EmailSignature?> SaveAsync()
         {
             // Returns null without saving while another save runs or after the dialog has closed.
             if(busy|closed)return null;
             busy=true;
             try
             {
                 // With mode index 1 the text box markup is run through the rich editor's import
                 // and written back as rich.Html, so the saved content uses that normalized
                 // markup.
                 if(mode.SelectedIndex==1)
                 {
                     await rich.ImportHtml(text.Text??"",null,false);
                     text.Text=rich.Html;
                 }
                 // Keeps the Id when editing an existing signature; a new one gets a GUID in "N"
                 // format, 32 hex digits with no hyphens.
                 EmailSignature item=Current() with { Id=selected?.Id??Guid.NewGuid().ToString("N"),Name=(name.Text??"").Trim() };
                 // Content counts as empty when its HTML reduces to blank text and has no img tag,
                 // so a signature with only an image still passes.
                 if(item.Name.Length==0||(string.IsNullOrWhiteSpace(MailText.FromHtml(Signatures.Html(item,false)))&&!Signatures.Html(item,false).Contains("<img")))
                     {error.Text=Localization.T("Give your signature a name and add your words or an image.");return null;}
                 // Names must be unique ignoring case, comparing only against other signatures, so
                 // re-saving under the same name works.
                 if(owner.settings.Signatures.Any(s=>s.Id!=item.Id&&s.Name.Equals(item.Name,StringComparison.OrdinalIgnoreCase)))
                     {error.Text=Localization.T("Choose a different name for this signature.");return null;}
                 if(item.Format=="html")item=item with { Content=Signatures.Html(item,false) };
                 // Remove then add acts as an upsert, which also moves the saved signature to the
                 // end of the list.
                 owner.settings.Signatures.RemoveAll(s=>s.Id==item.Id);owner.settings.Signatures.Add(item);
                 // An account keeps at most one default entry; with either box ticked it is
                 // replaced, otherwise it is removed only if it pointed at this signature, so
                 // another signature's default survives.
                 if(account.SelectedItem is MailAccount mailbox)
                 {
                     SignatureDefault? current=owner.settings.SignatureDefaults.FirstOrDefault(d=>d.AccountId==mailbox.Id);
                     if(autoNew.IsChecked==true||autoReplies.IsChecked==true)
                     {
                         owner.settings.SignatureDefaults.RemoveAll(d=>d.AccountId==mailbox.Id);
                         owner.settings.SignatureDefaults.Add(new SignatureDefault(mailbox.Id,item.Id,autoNew.IsChecked==true,autoReplies.IsChecked==true));
                     }
                     else if(current?.SignatureId==item.Id)owner.settings.SignatureDefaults.RemoveAll(d=>d.AccountId==mailbox.Id);
                 }
                 // Setting selected before LoadList lets the rebuilt list reselect the saved row.
                 owner.store.Settings=owner.settings;selected=item;LoadList();error.Text=Localization.T("Signature saved. Ready for your next little hello.");return item;
             }
             catch(Exception exception){ShowError(exception);return null;}
             finally{busy=false;}
         }
     }
     sealed partial class StationeryEditor
     {
          ComboBox mode=null!;
          SignatureRichEditor rich=null!;
          StationerySource sourcePictures=null!;

          TextBox source=null!;

          StationeryTemplate? selected;
         TextBox name=null!;ComboBox font=null!;NumericUpDown size=null!;TextBox ink=null!;
         /// <summary>
         /// loading suppresses change tracking while fields are set from code; baseline is the
         /// Signature() snapshot taken when the design was loaded.
         /// </summary>
         bool loading,closed,dirty;string baseline="";
         /// <summary>
         /// previewRevision numbers each preview request; lifetime's token cancels preview and
         /// image-copy work.
         /// </summary>
         DispatcherTimer debounce=null!;int previewRevision;CancellationTokenSource? lifetime;
   Border preview=null!;NativeHtmlView? previewView;TextBlock statusText=null!;bool busy;
         readonly MainWindow owner;

         Window dialog=null!;
         ListBox list=null!;
         int previousMode;
         WrapPanel toolbar=null!;
         Border richBorder=null!;
         WrapPanel imageTools=null!;
         NumericUpDown imageWidth=null!;
         Action<StationeryTemplate>? use;
         bool allowClose;string? selectedId;
       public StationeryEditor(MainWindow owner)=>this.owner=owner;
       /// <summary>
       /// In source mode the text holds what sourcePictures.Compact produced in Edit, so Expand is
       /// applied before the HTML is used.
       /// </summary>
       string CurrentHtml()=>mode.SelectedIndex==1?rich.Html:sourcePictures.Expand(source.Text??"");
       /// <summary>
       /// Font index 1 maps to "serif", 2 to "mono", anything else to "sans"; a blank size becomes
       /// 16. Pack fields carry over from the selected design and are empty for a new one.
       /// </summary>
       StationeryTemplate Current()
       {
           return new StationeryTemplate(
               selected?.Id??Guid.NewGuid().ToString("N"),
               (name.Text??"").Trim(),
               CurrentHtml(),
               font.SelectedIndex==1?"serif":font.SelectedIndex==2?"mono":"sans",
               (int)(size.Value??16),
               ink.Text??"#294D3E")
           {
               PackId=selected?.PackId??"",
               PackVersion=selected?.PackVersion??"",
               PackPublisher=selected?.PackPublisher??""
           };
       }
       /// <summary>
       /// The snapshot uses raw source text rather than expanded HTML, which is enough to detect
       /// edits cheaply.
       /// </summary>
       string Signature()=>Json.Write(new{name=name.Text,content=mode.SelectedIndex==1?rich.Html:source.Text,font=font.SelectedIndex,size=size.Value,ink=ink.Text});
       void WatchChanges()
       {
           if(loading||closed)return;
           // Dirty is recomputed against the baseline each time, so undoing an edit by hand clears
           // it again.
           dirty=Signature()!=baseline;
           // Restarting the timer means the preview renders only after typing pauses.
           debounce.Stop();debounce.Start();
       }
       async void PreviewMail()
       {
            if(closed)return;
            using var timing=DiagnosticLog.Measure("stationery.preview");
            // If edits start revisions 3 and 4 and revision 3 finishes last, the check after the
            // await sees 3 != 4 and drops it.
            int revision=++previewRevision;
            try
            {
                var source=Current() with { Name=string.IsNullOrWhiteSpace(name.Text)?"Untitled design":name.Text.Trim()};
                // Maps the stored font key to a CSS font stack for the sample text.
                string font=source.Font=="serif"?"Georgia,serif":source.Font=="mono"?"Consolas,monospace":"Arial,sans-serif";
                string sample="<div style=\"font-family:"+font+";font-size:"+source.FontSize+"px;color:"+source.Ink+";line-height:1.6\"><p>Hello there,</p><p>Your own words will appear here. The design stays around them, ready for your next message.</p><p>Warm wishes,</p></div>";
                var message=await Task.Run(()=>StationeryTemplates.Preview(source,sample),lifetime!.Token);
                if(closed||revision!=previewRevision)return;
                // The old view is detached from the border before it is disposed.
                preview.Child=null;previewView?.Dispose();previewView=new NativeHtmlView(message){Padding=new(0)};
                preview.Child=new ScrollViewer { Content=previewView,MaxHeight=300};statusText.Text="";
            }
            catch(OperationCanceledException){}
            catch(Exception exception){if(!closed&&revision==previewRevision){statusText.Text=exception.Message;preview.Child=null;previewView?.Dispose();previewView=null;}}
        }
       /// <summary>
       /// Stopping the timer makes each pause fire once; no preview runs while a busy action is in
       /// progress.
       /// </summary>
       void Debounced(object? sender,EventArgs args){debounce.Stop();if(!busy)PreviewMail();}
       void LoadList()
       {
           loading=true;
           try
           {
            var rows=new List<ListBoxItem>();
            // Rows are sorted by name, ignoring case, under the current culture.
            foreach(StationeryTemplate item in owner.settings.CustomStationery.OrderBy(i=>i.Name,StringComparer.CurrentCultureIgnoreCase))
            {
                StackPanel content=Ui.Column(Ui.Text(item.Name,14),Ui.Text(Localization.T("Your reusable HTML design"),10,Ui.Muted));
                content.Spacing=4;
                rows.Add(new ListBoxItem{Tag=item,Content=content,Padding=new(12)});
            }
            // An empty list gets a single disabled hint row with no Tag.
            if(rows.Count==0)rows.Add(new ListBoxItem{IsEnabled=false,Content=Ui.Text(Localization.T("Your designs will live here.\nChoose a starter below."),12,Ui.Muted),Padding=new(12)});
            list.ItemsSource=rows;
            // Reselects by Id; with no match, or a new design, the selection becomes null.
            list.SelectedItem=rows.FirstOrDefault(row=>(row.Tag as StationeryTemplate)?.Id==selected?.Id);
           }
           finally{loading=false;}
       }
       void Edit(StationeryTemplate? item,string? starter=null)
       {
           using(DiagnosticLog.Measure("stationery.source.load"))
           {
               loading=true;
               try
               {
                selected=item;name.Text=item?.Name??"";
                sourcePictures.Clear();
                // A null item falls back to the starter markup, then to a built-in layout with a
                // {{message}} slot.
                source.Text=sourcePictures.Compact(item?.Html??starter??"<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>");
                // Loading always opens in source mode, with the rich editor hidden.
                mode.SelectedIndex=previousMode=0;
                source.IsVisible=true;
                richBorder.IsVisible=toolbar.IsVisible=imageTools.IsVisible=false;
                font.SelectedIndex=item?.Font=="serif"?1:item?.Font=="mono"?2:0;
                size.Value=(decimal)(item?.FontSize??16);ink.Text=item?.Ink??"#294D3E";
               }
               finally{loading=false;}
               // The baseline is taken after fields are filled, so a freshly loaded design starts
               // clean.
               baseline=Signature();dirty=false;
               LoadList();PreviewMail();
           }
       }
         async Task<bool> StationaryDialogConfirmed()
         {
             // Asks for confirmation only when there are unsaved edits.
             bool confirmed=!dirty;
             if(!confirmed)confirmed=await ConfirmDiscard("Unsaved design","Discard the changes to this design? Your saved designs will stay unchanged.","Discard changes");
             return confirmed;
         }
        async Task WithBusy(Func<Task> action)
        {
            // Ignores the request while another action runs; cancellation is silent and other
            // errors appear in the status line.
            if(busy||closed)return;busy=true;
            try{await action();}catch(OperationCanceledException){}catch(Exception exception){if(!closed)statusText.Text=exception.Message;}finally{busy=false;}
        }
         void ToolButton(string label,Action click)
         {
             Button button=Ui.Button(Localization.T(label),() =>
             {
                 try{click();}catch(Exception exception){statusText.Text=exception.Message;}
             });
             // Each button is appended to the shared toolbar in call order.
             button.Padding=new Thickness(8,4);button.Margin=new Thickness(0,0,4,4);toolbar.Children.Add(button);
         }
         /// <summary>
         /// The returned Task is not awaited; failures are reported inside WithBusy.
         /// </summary>
         void PasteRich() => WithBusy(rich.PasteClipboard);
         void Status(string message) => statusText.Text=message;
         void SelectImage(double width)
         {
             // Setting the width under loading keeps SelectedImageWidthChanged from resizing the
             // image again.
             loading=true;try{imageWidth.Value=(decimal)width;imageTools.IsVisible=true;}finally{loading=false;}
         }
         void SelectedImageWidthChanged(object? sender,NumericUpDownValueChangedEventArgs args)
         {if(!loading&&imageWidth.Value is decimal value)rich.ResizeImage((double)value);}
         void InsertSource(string value)
{
    // The selection can run backwards, so it is ordered first. With "abcd" and selection 3 to 1,
    // inserting "X" gives "aXd" with the caret at 2.
    int start=Math.Min(source.SelectionStart,source.SelectionEnd),end=Math.Max(source.SelectionStart,source.SelectionEnd);
    string text=source.Text??"";source.Text=text[..start]+value+text[end..];source.CaretIndex=start+value.Length;source.Focus();
}
void InsertMessagePlace()
{
     // Rich mode gets a bare placeholder on its own line; source mode wraps it in a padded div.
     if(mode.SelectedIndex==1)rich.InsertText("\n{{message}}\n");else InsertSource("<div style=\"padding:24px\">{{message}}</div>");
}
void InsertLogo()=>WithBusy(LogoAsync);
async Task LogoAsync()
{
    IStorageProvider storage=dialog.StorageProvider;
    var chosen=await storage.OpenFilePickerAsync(new(){Title=Localization.T("Insert an image"),AllowMultiple=false,FileTypeFilter=[new("Images"){Patterns=["*.png","*.jpg","*.jpeg","*.gif"]}]});
    IStorageFile? file=chosen.FirstOrDefault();if(file is null)return;
    // Files over 2,000,000 bytes are refused before reading; the exception's message reaches the
    // status line through WithBusy.
    await using Stream stream=await file.OpenReadAsync();if(stream.Length>2_000_000)throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
    using MemoryStream buffer=new();await stream.CopyToAsync(buffer,lifetime!.Token);byte[] data=buffer.ToArray();
     // Any exception from this call ends the insert before anything is added.
     SignatureRichDocument.Image(data);
     if(mode.SelectedIndex==1)rich.InsertImage(data);
     else
     {
         // Picks the MIME type from the first three bytes: ASCII "GIF" or the JPEG marker FF D8
         // FF, otherwise PNG.
         string media=data.AsSpan(0,3).SequenceEqual("GIF"u8)?"image/gif":data.AsSpan(0,3).SequenceEqual(new byte[]{255,216,255})?"image/jpeg":"image/png";
         // Embeds the image as a base64 data URI 180 pixels wide, with the HTML-encoded file name
         // as alt text.
         InsertSource("<img src=\"data:"+media+";base64,"+Convert.ToBase64String(data)+"\" width=\"180\" alt=\""+WebUtility.HtmlEncode(file.Name)+"\" style=\"max-width:100%;height:auto\">");
     }
}
/// <summary>
/// Runs the export under the busy guard, so it cannot overlap other editor actions.
/// </summary>
void ExportHtml()=>WithBusy(ExportHtmlAsync);
}}
