using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

public sealed partial class MainWindow:Window
{
    async Task OpenAttachmentExternally(MimeEntity part,Window owner)
    {
        string? path=null;
        try
        {
            path=await AttachmentExternalOpen.Prepare(part,lifetime.Token,null);
            AttachmentExternalOpen.Launch(path);
            var copy=path;
            owner.Closed+=(_,_)=>AttachmentExternalOpen.Remove(copy,null);
        }
        catch
        {
            if(path!=null)AttachmentExternalOpen.Remove(path,null);
            var dialog=Dialog(Localization.T("Open in another app"),540,320,false);
            var d=Ui.Text(Localization.T("This attachment could not be opened in another app. You can save the original instead."));d.TextWrapping=TextWrapping.Wrap;
            dialog.Content=Ui.Column(d,Ui.Button(Localization.T("Save attachment"),async()=>{dialog.Close();await SaveAttachment(part,ImageAttachmentPreview.AttachmentName(part),owner);}),Ui.Button(Localization.T("Close"),()=>dialog.Close()));
            await dialog.ShowDialog(owner);
        }
    }

    async Task RunAttachmentFilesQa()
    {var checks=new List<string>();try{
        settings=new()
        {
            Offline=true,Sound=false,AutoCheck=false,CheckOnStartup=false,LiveListening=false,
            AutomaticUpdates=false,AutoMarkRead=false,SetupComplete=true
        };
        store.Settings=settings;
        engine.NetworkAccessPolicy=()=>"External mail disabled in attachment QA.";
        accounts=new(){new MailAccount{Id="attachment-files",Email="reader@example.invalid",LocalOnly=true}};
        vault.Save(accounts);
        var fixture=Program.Args[Array.IndexOf(Program.Args,"--media-fixture")+1];
        using var pdfBytes=new MemoryStream();
        using(var document=SkiaSharp.SKDocument.CreatePdf(pdfBytes))
        {
            for(var i=1;i<=3;i++)
            {
                var canvas=document.BeginPage(612,792);
                canvas.Clear(SkiaSharp.SKColors.White);
                using var paint=new SkiaSharp.SKPaint{Color=SkiaSharp.SKColor.Parse("#137CB8"),IsAntialias=true};
                using var font=new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default,30,1,0);
                canvas.DrawText("TORTERIX attachment preview",42,88,font,paint);
                font.Size=18;paint.Color=SkiaSharp.SKColors.Black;
                canvas.DrawText("Page "+i+" — a synthetic PDF attachment",42,140,font,paint);
                paint.Color=SkiaSharp.SKColor.Parse(i==1?"#EA6549":i==2?"#287586":"#AD83C4");
                canvas.DrawRoundRect(new(42,190,570,500),18,18,paint);
                document.EndPage();
            }
            document.Close();
        }
        using var pdf=Part("Three-page document.pdf",pdfBytes.ToArray(),"application/pdf");
        PdfAttachmentPreview pdfView=new(pdf,(_,_,_)=>Task.CompletedTask);
        pdfView.Show(this);await Eventually(()=>!pdfView.Busy&&pdfView.Document!=null&&pdfView.PageCount==3&&pdfView.Page==0,"A real three-page PDF renders inside TORTERIX from memory");
        Check(pdfView.PageCount==3&&pdfView.Page==0,"PDF page count and initial page are correct");
        await NativeQa.Capture(pdfView,profile,"pdf-preview",1);
        Button(pdfView,"Next page");await Eventually(()=>pdfView.Page==1&&!pdfView.Busy,"Next page renders the second PDF page");
        Button(pdfView,"Previous page");await Eventually(()=>pdfView.Page==0,"Previous page returns to the first PDF page");
        var zoom=pdfView.Zoom;Button(pdfView,"Zoom in");await Eventually(()=>pdfView.Zoom>zoom,"PDF zoom rerenders the page");
        Button(pdfView,"Fit to window");await Eventually(()=>pdfView.Page==0&&!pdfView.Busy,"PDF fit-to-window rerenders cleanly");
        pdfView.Navigate(1);pdfView.Close();Check(!pdfView.IsVisible,"Closing while a PDF render is queued does not leave a window");
        using(var badPdf=Part("Broken.pdf","bad PDF"u8.ToArray(),"application/pdf"))
        {
            var invalid=new PdfAttachmentPreview(badPdf,(_,_,_)=>Task.CompletedTask);invalid.Show(this);
            await Eventually(()=>!invalid.Busy&&invalid.Problem.Length>0,"Invalid PDFs produce an inline error instead of crashing");
            invalid.Close();
        }

        const string textName="Notes.txt";
        byte[] textBytes="A readable attachment.\nSecond line: café ไทย."u8.ToArray();
        using var text=Part(textName,textBytes,"text/plain");
        Check(AttachmentPreviewData.Text(text,AttachmentPreviewData.Read(text,CancellationToken.None),CancellationToken.None).Contains("café ไทย"),
            "Unicode text attachments preview without losing characters");
        const string htmlName="Page.html"; string htmlBody="<script>fetch('https://example.invalid')</script><p>Document text</p>";
        using var html=Part(htmlName,Encoding.UTF8.GetBytes(htmlBody),"text/html");
        AttachmentPreviewWindow htmlView=new(html,(_,_,_)=>Task.CompletedTask);htmlView.Show(this);
        await Eventually(()=>!htmlView.Busy&&htmlView.PageText.Contains("<script>"),"HTML attachments open as inert source text");
        Check(htmlView.GetVisualDescendants().OfType<TextBox>().Single().Text.Contains("<script>"),
            "Attached HTML is never executed or allowed to fetch remote resources");
        htmlView.Close();
        byte[] docBytes=Zip(("word/document.xml","<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>Quarterly business notes</w:t></w:r></w:p><w:p><w:r><w:t>A useful document attachment.</w:t></w:r></w:p></w:body></w:document>"));
        using var doc=Part("Business notes.docx",docBytes,"application/octet-stream");
        Check(AttachmentPreviewData.Text(doc,docBytes,CancellationToken.None).Contains("Quarterly business notes"),
            "Word document text is readable without launching Office");
        var sheetBytes=Zip(("xl/sharedStrings.xml","<sst><si><t>Revenue</t></si></sst>"),("xl/worksheets/sheet1.xml","<worksheet><sheetData><row><c r='A1' t='s'><v>0</v></c><c r='B1'><v>249</v></c></row></sheetData></worksheet>"));
        using var sheet=Part("Accounts.xlsx",sheetBytes,"application/octet-stream");
        var preview=AttachmentPreviewData.Text(sheet,sheetBytes,CancellationToken.None);
        Check(preview.Contains("Revenue")&&preview.Contains("249"),"Spreadsheet preview resolves shared strings and cell values");
        var odtBytes=Zip(("content.xml","<office:document xmlns:office='urn:office' xmlns:text='urn:text'><text:p>Hello <text:span>customer</text:span>.</text:p></office:document>"));
        using var odt=Part("Letter.odt",odtBytes,"application/octet-stream");
        Check(AttachmentPreviewData.Text(odt,AttachmentPreviewData.Read(odt,CancellationToken.None),CancellationToken.None).Contains("Hello customer."),
            "OpenDocument text preserves ordinary and styled text together");
        var archiveBytes=Zip(("../not-extracted.txt","data"),("folder/hello.txt","hello"));
        using var archive=Part("Documents.zip",archiveBytes,"application/zip");
        var listing=AttachmentPreviewData.Text(archive,AttachmentPreviewData.Read(archive,CancellationToken.None),CancellationToken.None);
        Check(listing.Contains("../not-extracted.txt")&&listing.Contains("folder/hello.txt"),"ZIP entries can be inspected without extracting paths or files");
        var unsafeDocument=Zip(("word/document.xml","<!DOCTYPE x [<!ENTITY y SYSTEM 'https://example.invalid/secret'>]><document><p>&y;</p></document>"));
        using(var bad=Part("Bad.docx",unsafeDocument,"application/octet-stream"))
        {
            try{_=AttachmentPreviewData.Text(bad,AttachmentPreviewData.Read(bad,CancellationToken.None),CancellationToken.None);throw new Exception("DTD accepted");}
            catch(XmlException){checks.Add("Office XML rejects DTDs and external entities");}
        }
        foreach(var name in new[]{"program.exe","shortcut.lnk","website.url","script.ps1","help.chm","installer.msi"})
        using(var program=Part(name,"MZ"u8.ToArray(),"application/octet-stream"))
        {
            Check(AttachmentPreviewData.Blocked(program)&&!AttachmentExternalOpen.Allowed(program),
                "Program execution is unavailable for "+name);
        }
        using(var unknown=Part("Unknown.bin",new byte[]{0,1,2,3},"application/octet-stream"))
        {
            Check(AttachmentPreviewData.Text(unknown,AttachmentPreviewData.Read(unknown,CancellationToken.None),CancellationToken.None).Contains("00 01 02 03"),
                "Unrecognized binaries have a read-only file summary");
        }
        string? external=null;bool encryptedCopies=false;
        try
        {
            external=await AttachmentExternalOpen.Prepare(doc,CancellationToken.None,profile);
            encryptedCopies=File.GetAttributes(external).HasFlag(FileAttributes.Encrypted);
            Check(File.GetAttributes(external).HasFlag(FileAttributes.ReadOnly),
                "External-app working copies open read-only");
            var copied=await File.ReadAllBytesAsync(external);
            Check(copied.SequenceEqual(docBytes),"External compatibility copy preserves the original document");
            var zone=await File.ReadAllTextAsync(external+":Zone.Identifier");
            Check(zone.Contains("ZoneId=3"),
                "External copies retain Windows Internet-zone protection");
        }
        catch(Exception ex)
        {
            throw new Exception("A private external-open working copy must be available",ex);
        }
        finally
        {
            if(external!=null)
            {
                AttachmentExternalOpen.Remove(external,profile);
                Check(!File.Exists(external),"Private compatibility copies are removed after use");
            }
        }
        Check(!Directory.Exists(Path.Combine(profile,"external-preview-cache"))||
              !Directory.EnumerateFiles(Path.Combine(profile,"external-preview-cache"),"*",
                  SearchOption.AllDirectories).Any(),
            "External-preview testing leaves no attachment copies behind");
        var wav=SendEffects.Wave("envelope");
        using(var server=new AttachmentMediaStream(wav,".wav",true))
        using(var http=new System.Net.Http.HttpClient())
        {
            var served=await http.GetByteArrayAsync(server.Uri);Check(served.SequenceEqual(wav),
                "Loopback media stream serves the exact original attachment bytes");
            using(var range=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,server.Uri))
            {
                range.Headers.Range=new(10,29);
                using var response=await http.SendAsync(range);
                var partial=response.StatusCode==System.Net.HttpStatusCode.PartialContent;
                if(partial)partial=(await response.Content.ReadAsByteArrayAsync()).SequenceEqual(wav[10..30]);
                Check(partial,"Byte ranges support immediate seeking");
                using var wrong=await http.GetAsync(new Uri(server.Uri,"/wrong-token"));
                Check(wrong.StatusCode==System.Net.HttpStatusCode.NotFound,
                    "Media stream rejects requests without its random access token");
                using var invalid=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,server.Uri);
                invalid.Headers.TryAddWithoutValidation("Range","bytes=99999999-");
                using var invalidResponse=await http.SendAsync(invalid);
                Check(invalidResponse.StatusCode==System.Net.HttpStatusCode.RequestedRangeNotSatisfiable,
                    "Invalid media ranges are rejected");
                Check(response.Headers.CacheControl?.NoStore==true,"Media responses prohibit persistent HTTP caching");
            }
        }
        foreach(var media in new[]{("Audio.wav",wav,"audio/wav"),
            ("Audio.mp3",File.ReadAllBytes(Path.Combine(fixture,"sample.mp3")),"audio/mpeg"),
            ("Video.mp4",File.ReadAllBytes(Path.Combine(fixture,"sample.mp4")),"video/mp4")})
        {
            var (name,content,type)=media;
            using var part=Part(name,content,type);
            AttachmentPreviewWindow view=new(part,(_,_,_)=>Task.CompletedTask);view.Show(this);
            await Eventually(()=>view.Ready||view.Problem.Length>0,"Windows media decoder responds for "+name);
            Check(view.Ready&&!view.Media.Failed,
                "Actual native playback opens "+name+" ("+view.Problem+")");
            Check(!view.Media.Playing,"Opening "+name+" does not autoplay");
            Check(view.Media.Duration>1,"Media duration is available for "+name);
            if(name.EndsWith("mp4"))Check(view.Media.VideoWidth>0&&view.Media.VideoHeight>0,
                "Video decoder produces a real video surface");
            Button(view,"Play");await Task.Delay(450);
            Check(view.Media.Playing&&view.Media.Position>0,"Play advances actual media time for "+name);
            Button(view,"Pause");Check(!view.Media.Playing,"Pause works for "+name);
            view.Media.Seek(1);await Task.Delay(180);Check(view.Media.Position>=.8,"Seeking works for "+name);
            await NativeQa.Capture(view,profile,name.EndsWith("mp4")?"video-preview":"audio-preview",1);
            var stream=view.Stream;view.Close();Check(stream.Disposed&&!view.Media.Playing,
                "Closing stops playback and closes the private stream for "+name);
        }

        MimeMessage message=new()
        {
            Subject="Attachments you can open",Date=DateTimeOffset.Now,
            MessageId="file-previews@example.invalid"
        };
        Multipart mixed=new("mixed")
        {
            new TextPart("plain"){Text="PDFs, recordings and documents can be previewed directly from this message."},
            pdf,text,doc,sheet,archive,
            Part("Clip.mp4",File.ReadAllBytes(Path.Combine(fixture,"sample.mp4")),"video/mp4")
        };message.Body=mixed;
        using(message)
        {
            message.From.Add(new MailboxAddress("Jamie","jamie@example.invalid"));
            message.To.Add(MailboxAddress.Parse(accounts[0].Email));
            store.SaveFolders(accounts[0].Id,[new MailFolder(accounts[0].Id,"INBOX","Inbox","inbox")]);
            using var raw=new MemoryStream();message.WriteTo(raw);
            var id=store.SaveMessage(accounts[0],"INBOX",1,"1",message,raw.ToArray(),false,false);
            QaReload();Width=1350;Height=900;
            await Eventually(()=>rows.Any(r=>r.Id==id),"Fixture email appears in the inbox");
            table.SelectedItem=rows.Single(r=>r.Id==id);
            await Eventually(()=>reader.GetVisualDescendants().OfType<Button>().Any(b=>(b.Tag as string)?.StartsWith("Preview attachment: ")==true),
                "Every non-image attachment has a direct preview action");
            Button(reader,"Preview attachment: Three-page document.pdf");
            await Eventually(()=>OwnedWindows.OfType<PdfAttachmentPreview>().SingleOrDefault()?.Document!=null,"PDF opens from the real inbox attachment card");
            OwnedWindows.OfType<PdfAttachmentPreview>().Single().Close();
            Button(reader,"Open attachment: "+textName);
            await Eventually(()=>OwnedWindows.OfType<AttachmentPreviewWindow>().Any(w=>w.Text.Contains(textName)),
                "Clicking a document filename opens its preview");
            var textView=OwnedWindows.OfType<AttachmentPreviewWindow>().Single();
            await NativeQa.Capture(textView,profile,"text-preview",1);
            textView.Close();

            if(Program.Args.Contains("--qa-attachment-visual"))
            {
                using var visualVideo=Part("Video.mp4",File.ReadAllBytes(Path.Combine(fixture,"sample.mp4")),"video/mp4");
                AttachmentPreviewWindow visual=new(visualVideo,(_,_,_)=>Task.CompletedTask)
                {Title="TORTERIX video attachment — visual QA"};
                visual.Show(this);
                await Eventually(()=>visual.Ready,"Visual QA video is ready");
                visual.Media.Play();await Task.Delay(850);visual.Media.Pause();
                var closed=new TaskCompletionSource();visual.Closed+=(_,_)=>closed.TrySetResult();
                await closed.Task;
            }
        }
        File.WriteAllText(Path.Combine(profile,"attachment-files-report.json"),
            Json.Write(new{Successful=true,Checks=checks,Profile=profile,
                EncryptedCopies=encryptedCopies,AutoPlayback=false,
                AccessToken=false,Failed=0,MediaAccess="private token-bound loopback only",LeftoverCopies=0}));
        Environment.Exit(0);
    }catch(Exception ex)
    {
        File.WriteAllText(Path.Combine(profile,"attachment-files-report.json"),
            Json.Write(new{Successful=false,Checks=checks,Error=ex.ToString(),Profile=profile,AutoPlayback=false}));
        Environment.Exit(1);
    }}
}
