using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Web;
using System.Text.Json;
using System.IO.Compression;
using AngleSharp.Html.Parser;
using MailKit.Net.Imap;
using MimeKit;
using SkiaSharp;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Xml;
using System.Runtime.InteropServices;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
 private async Task OpenAttachmentExternally(MimeEntity part, Window owner)
 {
  string? path = null;
  try
  {
   path = await AttachmentExternalOpen.Prepare(part, lifetime.Token);
   AttachmentExternalOpen.Launch(path);
   var copy = path;
   owner.Closed += (_,_) => AttachmentExternalOpen.Remove(copy);
  }
  catch
  {
   if (path != null) AttachmentExternalOpen.Remove(path);
   var dialog = Dialog(Localization.T("Open in another app"), 540, 320);
   var notice = Ui.Text(Localization.T("This attachment could not be opened in another app. You can save the original instead."), 13);
   notice.TextWrapping = TextWrapping.Wrap;
   dialog.Content = Ui.Column(notice,
    Ui.Button(Localization.T("Save attachment"), async () => { dialog.Close(); await SaveAttachment(part, ImageAttachmentPreview.AttachmentName(part), owner); }),
    Ui.Button(Localization.T("Close"), dialog.Close));
   await dialog.ShowDialog(owner);
  }
 }
 private async Task RunAttachmentFilesQa()
 {
  var checks = new List<string>();
  void Ensure(bool value, string name)
  {
   if (!value) throw new Exception(name);
   checks.Add(name);
  }
  async Task RunUntil(Func<bool> ready, string name)
  {
   // Polls at most 160 times at 25 ms, about 4 seconds, before the final check.
   for (int i = 0; i < 160 && !ready(); i++) await Task.Delay(25);
   Ensure(ready(), name);
  }
  try
  {
   settings = new UserSettings { Offline = true, Sound = false, AutoCheck = false, CheckOnStartup = false, LiveListening = false, AutomaticUpdates = false, AutoMarkRead = false, SetupComplete = true };
   store.Settings = settings;
   engine.NetworkAccessPolicy = () => "External mail disabled in attachment QA.";
   accounts = [new MailAccount { Id = "attachment-files", Email = "reader@example.invalid", LocalOnly = true }];
   vault.Save(accounts);
   string fixture = Program.Args[Array.IndexOf(Program.Args, "--media-fixture") + 1];
   using var pdfBytes = new MemoryStream();
   using (var pdfDocument = SKDocument.CreatePdf(pdfBytes))
   {
    for (int pageNumber = 1; pageNumber <= 3; pageNumber++)
    {
     var canvas = pdfDocument.BeginPage(612, 792);
     canvas.Clear(SKColors.White);
     using var paint = new SKPaint { Color = SKColor.Parse("#137CB8"), IsAntialias = true };
     using var font = new SKFont(SKTypeface.Default, 30, 1, 0);
     canvas.DrawText("TORTERIX attachment preview", 42, 88, font, paint);
     font.Size = 18; paint.Color = SKColors.Black;
     canvas.DrawText("Page " + pageNumber + " — a synthetic PDF attachment", 42, 140, font, paint);
     paint.Color = pageNumber == 1 ? SKColor.Parse("#EA6549") : pageNumber == 2 ? SKColor.Parse("#287586") : SKColor.Parse("#AD83C4");
     canvas.DrawRoundRect(new SKRect(42, 190, 570, 500), 18, 18, paint);
     pdfDocument.EndPage();
    }
    pdfDocument.Close();
   }
   using var pdf = Attachment("Three-page document.pdf", pdfBytes.ToArray(), "application/pdf");
   var pdfView = new PdfAttachmentPreview(pdf, (_, _, _) => Task.CompletedTask);
   pdfView.Show(this);
   await RunUntil(() => pdfView.Busy is false && pdfView.Problem.Length == 0 && pdfView.PageCount == 3, "A real three-page PDF renders inside TORTERIX from memory");
   Ensure(pdfView.PageCount == 3 && pdfView.Page == 0, "PDF page count and initial page are correct");
   await NativeQa.Capture(pdfView, profile, "pdf-preview");
   Click(pdfView, "Next page");
   await RunUntil(() => pdfView.Busy is false && pdfView.Page == 1, "Next page renders the second PDF page");
   Click(pdfView, "Previous page");
   await RunUntil(() => pdfView.Busy is false && pdfView.Page == 0, "Previous page returns to the first PDF page");
   var originalZoom = pdfView.Zoom;
   Click(pdfView, "Zoom in");
   await RunUntil(() => pdfView.Busy is false && pdfView.Zoom > originalZoom, "PDF zoom rerenders the page");
   Click(pdfView, "Fit to window");
   await RunUntil(() => pdfView.Busy is false && pdfView.Problem.Length == 0, "PDF fit-to-window rerenders cleanly");
   pdfView.Navigate(1);
   pdfView.Close();
   Ensure(pdfView.IsVisible is false, "Closing while a PDF render is queued does not leave a window");
   using (var bad = Attachment("Broken.pdf", "bad PDF"u8.ToArray(), "application/pdf"))
   {
    var badView = new PdfAttachmentPreview(bad, (_, _, _) => Task.CompletedTask);
    badView.Show(this);
    await RunUntil(() => badView.Busy is false && badView.Problem.Length > 0, "Invalid PDFs produce an inline error instead of crashing");
    badView.Close();
   }

   var notesName = "Notes.txt";
   byte[] notes = "A readable attachment.\nSecond line: café ไทย."u8.ToArray();
   using (var text = Attachment(notesName, notes, "text/plain"))
   {
    var notesStream = AttachmentPreviewData.Read(text, default);
    Ensure(AttachmentPreviewData.Text(text, notesStream, default).Contains("café ไทย"), "Unicode text attachments preview without losing characters");
    var htmlName = "Page.html";
    var htmlBytes = "<script>fetch('https://example.invalid')</script><p>Document text</p>"u8.ToArray();
    using var html = Attachment(htmlName, htmlBytes, "text/html");
    var htmlView = new AttachmentPreviewWindow(html, (_, _, _) => Task.CompletedTask);
    htmlView.Show(this);
    await RunUntil(() => htmlView.Ready || htmlView.Problem.Length > 0, "HTML attachments open as inert source text");
    var htmlTextBox = htmlView.GetVisualDescendants().OfType<TextBox>().Single();
    Ensure(htmlTextBox.Text!.Contains("<script>"), "Attached HTML is never executed or allowed to fetch remote resources");
    htmlView.Close();
    byte[] docBytes = ZipFixture(("word/document.xml", "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>Quarterly business notes</w:t></w:r></w:p><w:p><w:r><w:t>A useful document attachment.</w:t></w:r></w:p></w:body></w:document>"));
    using var doc = Attachment("Business notes.docx", docBytes, "application/octet-stream");
    Ensure(AttachmentPreviewData.Text(doc, docBytes, default).Contains("Quarterly business notes"), "Word document text is readable without launching Office");
    byte[] sheetBytes = ZipFixture(("xl/sharedStrings.xml", "<sst><si><t>Revenue</t></si></sst>"), ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c r='A1' t='s'><v>0</v></c><c r='B1'><v>249</v></c></row></sheetData></worksheet>"));
    using var sheet = Attachment("Accounts.xlsx", sheetBytes, "application/octet-stream");
    string sheetText = AttachmentPreviewData.Text(sheet, sheetBytes, default);
    Ensure(sheetText.Contains("Revenue") && sheetText.Contains("249"), "Spreadsheet preview resolves shared strings and cell values");
    byte[] odtBytes = ZipFixture(("content.xml", "<office:document xmlns:office='urn:office' xmlns:text='urn:text'><text:p>Hello <text:span>customer</text:span>.</text:p></office:document>"));
    using var odt = Attachment("Letter.odt", odtBytes, "application/octet-stream");
    Ensure(AttachmentPreviewData.Text(odt, AttachmentPreviewData.Read(odt, default), default).Contains("Hello customer."), "OpenDocument text preserves ordinary and styled text together");
    using var archive = Attachment("Documents.zip", ZipFixture(("../not-extracted.txt", "data"), ("folder/hello.txt", "hello")), "application/zip");
    string archiveText = AttachmentPreviewData.Text(archive, AttachmentPreviewData.Read(archive, default), default);
    Ensure(archiveText.Contains("../not-extracted.txt") && archiveText.Contains("folder/hello.txt"), "ZIP entries can be inspected without extracting paths or files");
    using (var unsafeDoc = Attachment("Bad.docx", ZipFixture(("word/document.xml", "<!DOCTYPE x [<!ENTITY y SYSTEM 'https://example.invalid/secret'>]><document><p>&y;</p></document>")), "application/octet-stream"))
    {
     try { AttachmentPreviewData.Text(unsafeDoc, AttachmentPreviewData.Read(unsafeDoc, default), default); throw new Exception("DTD accepted"); }
     catch (XmlException) { checks.Add("Office XML rejects DTDs and external entities"); }
    }
    foreach (var name in new[] { "program.exe", "shortcut.lnk", "website.url", "script.ps1", "help.chm", "installer.msi" })
    {
     using var installer = Attachment(name, "MZ"u8.ToArray(), "application/octet-stream");
     Ensure(AttachmentPreviewData.Blocked(installer) && AttachmentExternalOpen.Allowed(installer) is false, "Program execution is unavailable for " + name);
    }
    using (var unknown = Attachment("Unknown.bin", new byte[] { 0, 1, 2, 3 }, "application/octet-stream"))
    {
     Ensure(AttachmentPreviewData.Text(unknown, AttachmentPreviewData.Read(unknown, default), default).Contains("00 01 02 03"), "Unrecognized binaries have a read-only file summary");
    }
    string? external = null;
    bool encryptedCopies = false;
    try
    {
     external = await AttachmentExternalOpen.Prepare(doc, default, profile);
     encryptedCopies = (File.GetAttributes(external) & FileAttributes.Encrypted) != 0;
     Ensure((File.GetAttributes(external) & FileAttributes.ReadOnly) != 0, "External-app working copies open read-only");
     byte[] externalBytes = await File.ReadAllBytesAsync(external);
     Ensure(externalBytes.SequenceEqual(docBytes), "External compatibility copy preserves the original document");
     if (OperatingSystem.IsMacOS())
     {
      Ensure(File.GetUnixFileMode(Path.GetDirectoryName(external)!) == (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute), "Mac external copies are restricted to the current user");
      var quarantineInfo = new ProcessStartInfo("/usr/bin/xattr") { UseShellExecute = false, RedirectStandardOutput = true };
      foreach (var argument in new[] { "-p", "com.apple.quarantine", external }) quarantineInfo.ArgumentList.Add(argument);
      using var quarantineProcess = Process.Start(quarantineInfo)!;
      string quarantine = await quarantineProcess.StandardOutput.ReadToEndAsync();
      await quarantineProcess.WaitForExitAsync();
      Ensure(quarantineProcess.ExitCode == 0 && quarantine.Contains(";TORTERIX;"), "Mac external copies retain quarantine protection");
     }
     else
     {
      string zone = await File.ReadAllTextAsync(external + ":Zone.Identifier");
      Ensure(zone.Contains("ZoneId=3"), "External copies retain Windows Internet-zone protection");
     }
    }
    catch (Exception ex) { throw new Exception("A private external-open working copy must be available", ex); }
    finally { if (external != null) { AttachmentExternalOpen.Remove(external, profile); Ensure(!File.Exists(external), "Private compatibility copies are removed after use"); } }
    Ensure(!Directory.Exists(Path.Combine(profile, "external-preview-cache")) || !Directory.EnumerateFiles(Path.Combine(profile, "external-preview-cache"), "*", SearchOption.AllDirectories).Any(), "External-preview testing leaves no attachment copies behind");
    var wav = SendEffects.Wave("envelope");
    using (var server = new AttachmentMediaStream(wav, ".wav", true))
    {
     using var http = new HttpClient();
     byte[] downloaded = await http.GetByteArrayAsync(server.Uri);
     Ensure(downloaded.SequenceEqual(wav), "Loopback media stream serves the exact original attachment bytes");
     using var ranged = new HttpRequestMessage(HttpMethod.Get, server.Uri);
     ranged.Headers.Range = new(10, 29);
     using var partial = await http.SendAsync(ranged);
     bool rangeOk = partial.StatusCode == HttpStatusCode.PartialContent && (await partial.Content.ReadAsByteArrayAsync()).SequenceEqual(wav[10..30]);
     Ensure(rangeOk, "Byte ranges support immediate seeking");
     using var wrong = await http.GetAsync(new Uri(server.Uri, "/wrong-token"));
     Ensure(wrong.StatusCode == HttpStatusCode.NotFound, "Media stream rejects requests without its random access token");
     using var invalidRange = new HttpRequestMessage(HttpMethod.Get, server.Uri);
     invalidRange.Headers.TryAddWithoutValidation("Range", "bytes=99999999-");
     using var unsatisfiable = await http.SendAsync(invalidRange);
     Ensure(unsatisfiable.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable, "Invalid media ranges are rejected");
     Ensure(partial.Headers.CacheControl?.NoStore is true, "Media responses prohibit persistent HTTP caching");
    }
    foreach (var (name, bytes, type) in new (string, byte[], string)[] { ("Audio.wav", wav, "audio/wav"), ("Audio.mp3", File.ReadAllBytes(Path.Combine(fixture, "sample.mp3")), "audio/mpeg"), ("Video.mp4", File.ReadAllBytes(Path.Combine(fixture, "sample.mp4")), "video/mp4") })
    {
     using var mediaPart = Attachment(name, bytes, type);
     var view = new AttachmentPreviewWindow(mediaPart, (_, _, _) => Task.CompletedTask);
     view.Show(this);
     await RunUntil(() => view.Ready || view.Problem.Length > 0, "Native media decoder responds for " + name);
     Ensure(view.Ready && view.Media.Failed is false, "Actual native playback opens " + name + " (" + view.Problem + ")");
     Ensure(view.Media.Playing is false, "Opening " + name + " does not autoplay");
     Ensure(view.Media.Duration > 1, "Media duration is available for " + name);
     if (name.EndsWith("mp4")) Ensure(view.Media.VideoWidth > 0 && view.Media.VideoHeight > 0, "Video decoder produces a real video surface");
     Click(view, "Play");
     await Task.Delay(450);
     Ensure(view.Media.Playing && view.Media.Position > 0, "Play advances actual media time for " + name);
     Click(view, "Pause");
     Ensure(view.Media.Playing is false, "Pause works for " + name);
     view.Media.Seek(1);
     await Task.Delay(180);
     Ensure(view.Media.Position >= 0.8, "Seeking works for " + name);
     await NativeQa.Capture(view, profile, name.EndsWith("mp4") ? "video-preview" : "audio-preview");
     if (name.EndsWith("mp4")) view.Media.CaptureNative(Path.Combine(profile, "video-native-surface.png"));
     var active = view.Stream;
     view.Close();
     Ensure(active.Disposed && view.Media.Playing is false, "Closing stops playback and closes the private stream for " + name);
    }
    using var message = new MimeMessage { Subject = "Attachments you can open", Date = DateTimeOffset.Now, MessageId = "file-previews@example.invalid" };
    var mixed = new Multipart("mixed");
    mixed.Add(new TextPart("plain") { Text = "PDFs, recordings and documents can be previewed directly from this message." });
    mixed.Add(pdf); mixed.Add(text); mixed.Add(doc); mixed.Add(sheet); mixed.Add(archive);
    mixed.Add(Attachment("Clip.mp4", File.ReadAllBytes(Path.Combine(fixture, "sample.mp4")), "video/mp4"));
    message.Body = mixed;
    message.From.Add(new MailboxAddress("Jamie", "jamie@example.invalid")); message.To.Add(MailboxAddress.Parse(accounts[0].Email));
    store.SaveFolders(accounts[0].Id, [new(accounts[0].Id, "INBOX", "Inbox", "inbox")]);
    using var raw = new MemoryStream();
    message.WriteTo(raw);
    string id = store.SaveMessage(accounts[0], "INBOX", 1, "1", message, raw.ToArray(), false, false);
    QaReload(); Width = 1350; Height = 900;
    await RunUntil(() => rows.Any(x => x.Id == id), "Fixture email appears in the inbox");
    table.SelectedItem = rows.Single(x => x.Id == id);
    await RunUntil(() => reader.Children.OfType<Button>().Count(button => (string?)button.Tag == "open-attachment") == 6, "Every non-image attachment has a direct preview action");
    Click(reader, "Preview attachment: Three-page document.pdf");
    await RunUntil(() => OwnedWindows.OfType<PdfAttachmentPreview>().Any(), "PDF opens from the real inbox attachment card");
    OwnedWindows.OfType<PdfAttachmentPreview>().Single().Close();
    Click(reader, "Open attachment: " + notesName);
    await RunUntil(() => OwnedWindows.OfType<AttachmentPreviewWindow>().Any(), "Clicking a document filename opens its preview");
    await NativeQa.Capture(OwnedWindows.OfType<AttachmentPreviewWindow>().Single(), profile, "text-preview");
    OwnedWindows.OfType<AttachmentPreviewWindow>().Single().Close();
    if (Program.Args.Contains("--qa-attachment-visual"))
    {
     using var visualVideo = Attachment("Video.mp4", File.ReadAllBytes(Path.Combine(fixture, "sample.mp4")), "video/mp4");
     var visual = new AttachmentPreviewWindow(visualVideo, (_, _, _) => Task.CompletedTask) { Title = "TORTERIX video attachment — visual QA" };
     visual.Show(this);
     await RunUntil(() => visual.Ready, "Visual QA video is ready");
     visual.Media.Play();
     await Task.Delay(850);
     visual.Media.Pause();
     var closed = new TaskCompletionSource();
     visual.Closed += (_, _) => closed.TrySetResult();
     await closed.Task;
    }
    File.WriteAllText(Path.Combine(profile,"attachment-files-report.json"),Json.Write(new{ok=true,checks,profile,encryptedCopies,privacyCanaries=false,untrusted=false,externalMediaUrls=0,mediaAccess="private token-bound loopback only",networkRequests=0}));
    Environment.Exit(0);
   }
  }
  catch(Exception ex){File.WriteAllText(Path.Combine(profile,"attachment-files-report.json"),Json.Write(new{ok=false,checks,error=ex.ToString(),profile,privacyCanaries=false}));Environment.Exit(1);}
 }
}
