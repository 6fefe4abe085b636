/*
 * Hosts a macOS native rich-text view inside an Avalonia control for editing a signature. While no
 * native view exists, the content lives in pendingHtml, and it is loaded into the view when one is
 * created. LoadNativeHtml walks parsed HTML and collects each distinct font face. It wraps every
 * text run in a marker span that carries that face's index, then sends the HTML and the face list
 * as JSON to the native side. Native callbacks reach NativeEvent, which starts a clipboard paste,
 * reports a selected image's width or raises Changed. Editing commands need an open view, checked
 * by Ready. Paste and import normalise HTML and embed images as PNG data URIs, and they report
 * failures through Problem rather than throwing.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using System.Runtime.CompilerServices;
using Torterix.Core;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;

namespace Torterix.Desktop;
sealed class SignatureRichEditor : NativeControlHost, IDisposable
{
    /// <summary>
    /// Cancelled by Dispose so that image loads still running inside ImportHtml stop.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    private readonly MailImageCache cache;
    /// <summary>
    /// Held in a field so the delegate handed to torterix_editor_create stays reachable for as long
    /// as native code may call it.
    /// </summary>
    private readonly MacNative.Callback callback;
    /// <summary>
    /// Zero means no native view is open. Html, PlainText and ImageCount then read pendingHtml
    /// instead.
    /// </summary>
    private nint native;
    private bool disposed;
    /// <summary>
    /// Set during programmatic loads so NativeEvent ignores the callbacks they trigger and does not
    /// raise Changed.
    /// </summary>
    private bool loading;
    public SignatureRichEditor(string profile)
    {
        cache=new(profile,null);
        callback=new(NativeEvent);
        Focusable=true;
    }
    internal bool NativeReady=>native!=0&&!disposed;
    internal string NativeFont=>MacNative.Text(MacNative.torterix_editor_font(native));
    /// <summary>
    /// Returns the native result, which callers treat as failure when it is 0. LoadHtml passes
    /// insert 0 and ImportHtml passes 1 when inserting.
    /// </summary>
    private static int LoadNativeHtml(nint editor,string html,int insert)
    {
        // The wrapping div gives Walk a single root, which is reached through
        // Body.FirstElementChild.
        var doc=new HtmlParser().ParseDocument("<div>"+html+"</div>");
        var faces=new List<(string Family,double Size,bool Bold,bool Italic)>();
        void Walk(IElement element,string inherited,double inheritedSize,bool inheritedBold,bool inheritedItalic)
        {
            var style=element.GetAttribute("style")??"";
            var font=System.Text.RegularExpressions.Regex.Matches(style,@"(?:^|;)\s*font-family\s*:\s*([^;]+)",System.Text.RegularExpressions.RegexOptions.IgnoreCase).LastOrDefault();
            // The last font-family declaration wins, and only its first listed family is used,
            // with quotes stripped. If Clean yields null, Native is applied to the inherited
            // family.
            var family=font==null?inherited:LetterFonts.Native(LetterFonts.Clean(font.Groups[1].Value.Split(',')[0].Trim(' ','\'','"'))??inherited);
            var size=inheritedSize;
            // Takes the leading number of the last font-size value, so "12pt" becomes 12*4/3=16,
            // "100px" clamps to 72 and "5px" clamps to 8. A value with no leading number keeps the
            // inherited size.
            var fontSize=System.Text.RegularExpressions.Regex.Matches(style,@"(?:^|;)\s*font-size\s*:\s*([^;]+)",System.Text.RegularExpressions.RegexOptions.IgnoreCase).LastOrDefault()?.Groups[1].Value.Trim();if(fontSize!=null&&double.TryParse(System.Text.RegularExpressions.Regex.Match(fontSize,@"^[\d.]+").Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var parsed))size=Math.Clamp(parsed*(fontSize.EndsWith("pt",StringComparison.OrdinalIgnoreCase)?4d/3:1),8,72);
            // A font-weight declaration replaces the tag-based bold, so "normal" or "400" on a b
            // element turns bold off. Any font-style other than "italic" turns italic off.
            var bold=inheritedBold;var italic=inheritedItalic;if(element.LocalName is "b" or "strong")bold=true;if(element.LocalName is "i" or "em")italic=true;var weight=System.Text.RegularExpressions.Regex.Matches(style,@"(?:^|;)\s*font-weight\s*:\s*([^;]+)",System.Text.RegularExpressions.RegexOptions.IgnoreCase).LastOrDefault()?.Groups[1].Value.Trim();if(weight!=null)bold=weight is "bold" or "bolder" or "700" or "800" or "900";var styleMatch=System.Text.RegularExpressions.Regex.Matches(style,@"(?:^|;)\s*font-style\s*:\s*([^;]+)",System.Text.RegularExpressions.RegexOptions.IgnoreCase).LastOrDefault()?.Groups[1].Value.Trim();if(styleMatch!=null)italic=styleMatch=="italic";
            // Headings override any style with size 24 for h1 or 20 for h2 and h3, plus bold. A
            // face is reused when family (ignoring case), size, bold and italic all match.
            if(element.LocalName is "h1" or "h2" or "h3"){size=element.LocalName=="h1"?24:20;bold=true;}int faceIndex=faces.FindIndex(f=>f.Family.Equals(family,StringComparison.OrdinalIgnoreCase)&&f.Size==size&&f.Bold==bold&&f.Italic==italic);if(faceIndex<0){faceIndex=faces.Count;faces.Add((family,size,bold,italic));}
            // The child list is copied because text nodes are replaced by their marker spans while
            // the loop runs.
            foreach(var child in element.ChildNodes.ToArray())
                if(child is IElement nested)Walk(nested,family,size,bold,italic);
                else if(child is IText text)
                {
                    // Whitespace-only text beside block children is skipped, so layout whitespace
                    // between blocks gets no marker. Face 2 gives style "text-shadow:10002px 0 0
                    // #000000".
                    if(string.IsNullOrWhiteSpace(text.Data)&&element.Children.Any(e=>e.LocalName is "p" or "div" or "table" or "ul" or "ol" or "h1" or "h2" or "h3"))continue;var marker=doc.CreateElement("span");marker.SetAttribute("style","text-shadow:"+(10000+faceIndex).ToString(System.Globalization.CultureInfo.InvariantCulture)+"px 0 0 #000000");text.Replace(marker);marker.AppendChild(text);
                }
        }
        // The root starts as Segoe UI 14, not bold, not italic. Faces are serialised in index
        // order, so each marker's number minus 10000 is its position in the JSON array.
        try{faces=new();Walk(doc.Body!.FirstElementChild!,"Segoe UI",14,false,false);return MacNative.torterix_editor_html(editor,doc.Body!.InnerHtml,insert,Json.Write(faces.Select(f=>new{f.Family,f.Size,f.Bold,f.Italic}).ToArray()));}
        finally{doc?.Dispose();}
    }
    public string Html
    {
        get
        {
            // With a view open, reads the native HTML, inlines its styles and wraps it through
            // Signatures.Html, which matches the shape LoadHtml stores.
            return native == 0
                ? pendingHtml
                : Torterix.Core.Signatures.Html(new(
                "editor",
                "Signature",
                "html",
                SignatureRichDocument.InlineStyles(
                    MacNative.Text(
                        MacNative.torterix_editor_get_html(native)))),
                false);
        }
    }

    public string PlainText => native == 0 ? Torterix.Core.MailText.FromHtml(pendingHtml): MacNative.Text(MacNative.torterix_editor_get_text(native)).TrimEnd('\r','\n');

    /// <summary>
    /// Without a view, counts "&lt;img" tags case-insensitively in pendingHtml. Otherwise the
    /// native count is used.
    /// </summary>
    public int ImageCount => native == 0 ? new System.Text.RegularExpressions.Regex(@"<img\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)
        .Matches(pendingHtml).Count : MacNative.torterix_editor_images(native);

    public event Action? Changed;
    public event Action<double>? ImageSelected;

    public event Action<string>? Problem;
    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (disposed) throw new ObjectDisposedException(nameof(SignatureRichEditor));
        // Off macOS the base host is used and native stays 0, so the editor works only on
        // pendingHtml.
        if (!OperatingSystem.IsMacOS()) return base.CreateNativeControlCore(parent);
        native = MacNative.torterix_editor_create(callback);
        if (native == 0) throw new InvalidOperationException("The native Mac text editor could not be created.");
        // Replays whatever was loaded before the view existed.
        LoadHtml(pendingHtml);
        return new Avalonia.Platform.PlatformHandle(native, "NSView");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        if (native != 0)
        {
            // Must run before native is zeroed, because Html reads the view only while native is
            // non-zero. This keeps the content if the view is created again.
            pendingHtml = Html;
            MacNative.torterix_release(native);
            native = 0;
        }
    }

    /// <summary>
    /// Kind 2 starts a clipboard paste without awaiting it, and its errors surface through Problem.
    /// Kind 3 reports a positive image width. Every other kind raises Changed.
    /// </summary>
    private void NativeEvent(int kind)
    {
        if (disposed || loading) return;
        if (kind== 2) {_=PasteClipboard();return;}
        if(kind==3){var width=MacNative.torterix_editor_selected_image_width(native);if(width>0)ImageSelected?.Invoke(width);return;}
        Changed?.Invoke();
    }
    public void LoadHtml(string html)
    {
        // Normalised and stored even without a view, trimmed to at most 4,000,000 through Fragment
        // and styles inlined, so CreateNativeControlCore can load it later.
        pendingHtml = Torterix.Core.Signatures.Html(new("editor",
            "Signature", "html",
            SignatureRichDocument.InlineStyles(
                SignatureRichDocument.Fragment(html, 4_000_000, "signature"))), false);
        if (native == 0) return;
        loading = true;
        try
        {
            if (LoadNativeHtml(native, pendingHtml,0)==0) throw new InvalidDataException("The formatted text could not be opened.");
        }
        finally { loading = false; }
    }

    public void LoadText(string text)
    {
        // pendingHtml gets the encoded text as one paragraph with line breaks. The view receives
        // the raw text with mode 0.
        pendingHtml = "<p>" + System.Net.WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</p>";
        if (native != 0)
        {
            loading = true;
            try { MacNative.torterix_editor_text(native, text,0); }
            finally { loading = false; }
        }
    }

    private string pendingHtml = "";
    private void Ready()
    {
        if (!NativeReady) throw new InvalidOperationException("Open the native editor before editing text.");
    }
    /// <summary>
    /// Passes the command number, a string and a number to the view after checking that it is open.
    /// The wrappers below choose the values, such as Arial when a family cleans to null and sizes
    /// clamped to 8–48.
    /// </summary>
    private void Action(int kind,string value="",double number=0){Ready();MacNative.torterix_editor_action(native, kind, value,number);}
    public void Bold(){Action(1);}
    public void Italic(){Action(2);}
    public void Underline(){Action(3);}
    public void Font(string family){Action(4,LetterFonts.Clean(family) ?? "Arial");}
    public void Size(double size){Action(5,"",Math.Clamp(size, 8, 48));}
    public void Colour(string value){Action(6,LetterFonts.Colour(value) ?? "#294D3E");}
    public void Undo(){Action(7);}
    public void Redo(){Action(8);}
    /// <summary>
    /// Throws the localised message when LetterFonts.Link rejects the address, so nothing reaches
    /// the view.
    /// </summary>
    public void Link(string address) { var normalized = LetterFonts.Link(address) ?? throw new InvalidDataException(Localization.T("Enter a website, email or phone link.")); Action(9, normalized); }
    public void SelectAll() { Action(10); }
    internal void CaptureNative(string file) { Ready(); if (MacNative.torterix_view_capture(native, file) == 0) throw new System.IO.IOException("Native editor screenshot failed."); }
    internal void SelectRange(int start, int length) { Ready(); MacNative.torterix_editor_select(native, start, length); }
    public void InsertText(string text)
    {
        // Uses mode 1, unlike LoadText's 0, then refocuses the view and raises Changed itself.
        Ready();MacNative.torterix_editor_text(native, text,1);MacNative.torterix_editor_focus(native);Changed?.Invoke();
    }

    public void InsertImage(byte[] bytes)
    {
        Ready();
        // The limit of eight is checked against the current count before the bytes are converted.
        if (ImageCount >= 8) throw new InvalidDataException(Localization.T("Use up to eight images in a signature."));
        // The bytes are converted to PNG by SignatureRichDocument.Image before insertion. The
        // width reported afterwards lets listeners show the new image's size.
        var png = SignatureRichDocument.Image(bytes);
        if (MacNative.torterix_editor_insert_image(native, png, png.Length) == 0)
            throw new InvalidDataException("The image could not be inserted.");
        ImageSelected?.Invoke(MacNative.torterix_editor_selected_image_width(native));
        Changed?.Invoke();
    }

    public void ResizeImage(double width) { Ready();MacNative.torterix_editor_resize_image(native,width);ImageSelected?.Invoke(MacNative.torterix_editor_selected_image_width(native)); Changed?.Invoke(); }
    public void RemoveImage() { Ready(); MacNative.torterix_editor_remove_image(native); Changed?.Invoke(); }

    internal void PasteRtf(byte[] data)
    {
        Ready();
        // The 4,000,000-byte limit is checked first, so oversized data never reaches native code.
        // Either failure gives the same error.
        if (data.Length > 4_000_000||MacNative.torterix_editor_rtf(native, data, data.Length,1)==0) throw new InvalidDataException("The rich text could not be pasted.");
        Changed?.Invoke();
    }

    /// <summary>
    /// Pasteboard types for HTML and rich text, so a given transfer pastes like the pasteboard.
    /// </summary>
    internal static readonly DataFormat<string> HtmlFormat = DataFormat.CreateStringPlatformFormat("public.html");
    internal static readonly DataFormat<byte[]> RtfFormat = DataFormat.CreateBytesPlatformFormat("public.rtf");

    /// <summary>
    /// Pastes a given transfer in PasteClipboard's order: RTF when it holds a picture or there is
    /// no HTML, then HTML, then plain text.
    /// </summary>
    public async Task Paste(IAsyncDataTransfer data)
    {
        var html = await data.TryGetValueAsync(HtmlFormat) ?? "";
        var rtf = await data.TryGetValueAsync(RtfFormat) ?? [];
        // Latin1 maps each byte to one character, so the raw RTF can be searched for "\pict". RTF
        // wins when it holds a picture or there is no HTML.
        if (rtf.Length > 0 && (html.Length == 0 || System.Text.Encoding.Latin1.GetString(rtf).Contains("\\pict"))) { PasteRtf(rtf); return; }
        if (html.Length > 0) { await ImportHtml(html, null, true); return; }
        if (await data.TryGetTextAsync() is { Length: > 0 } text) InsertText(text);
    }

    public async Task PasteClipboard()
    {
        try
        {
            // Read codes 1, 2, 3 and 0 give HTML, RTF, an image and text. They are tried in that
            // order of preference, after the RTF rule shared with Paste.
            var p=MacNative.torterix_clipboard_read(1,out var n);var html=MacNative.Bytes(p,n);
            p=MacNative.torterix_clipboard_read(2,out n);var rtf=MacNative.Bytes(p,n);
            if(rtf.Length>0&&(html.Length==0||System.Text.Encoding.Latin1.GetString(rtf).Contains("\\pict"))){PasteRtf(rtf);return;}
            if(html.Length>0)
            {
                await ImportHtml(System.Text.Encoding.UTF8.GetString(html), null, true);
                return;
            }
            p=MacNative.torterix_clipboard_read(3,out n);var image=MacNative.Bytes(p,n);
            if(image.Length>0){InsertImage(image);return;}
            p=MacNative.torterix_clipboard_read(0,out n);
            InsertText(System.Text.Encoding.UTF8.GetString(MacNative.Bytes(p,n)));
        }
        catch (Exception exception) { Problem?.Invoke(exception.Message); }
    }

    public async Task ImportHtml(string value, string? localDirectory = null, bool insert = false)
    {
        // A total cap on the converted PNG bytes across all images, not on the source bytes.
        const long maximumImages = 3_000_000;

        try
        {
            var fragment = SignatureRichDocument.Fragment(value, 4_000_000, "signature");
            if (fragment != value)
            {
                // Keep imported stylesheets when a whole HTML document must be trimmed.
                using var source = new HtmlParser().ParseDocument(value);
                fragment = string.Concat(source.QuerySelectorAll("style").Select(s => s.OuterHtml)) + fragment;
            }

            // Any stylesheets prepended above are inlined here before images are rewritten.
            using var document = new HtmlParser().ParseDocument(
                SignatureRichDocument.InlineStyles(fragment));
            long total = 0L;
            var images = document.QuerySelectorAll("img").ToArray();
            foreach (var image in images)
            {
                // Checked for each image so Dispose stops a long import between loads.
                lifetime.Token.ThrowIfCancellationRequested();
                var source = image.GetAttribute("src") ?? "";
                byte[]? bytes = null;
                // Sources are tried in order: a data URI, then an allowed absolute URL through the
                // cache, then a relative path under localDirectory.
                if (Signatures.TryImageData(source,out var raw,out _)) bytes=raw;
                else if (Uri.TryCreate(source, UriKind.Absolute, out var remote) && MailImageCache.Allowed(remote))
                    bytes = await cache.Load(remote, true, lifetime.Token);
                else if (localDirectory != null && !Uri.TryCreate(source, UriKind.Absolute, out _))
                {
                    // The trailing separator makes the prefix check reject sibling folders such as
                    // "imgs2" for "imgs". It also rejects any "../" path that resolves outside the
                    // folder. Files must be at most 2,000,000 bytes.
                    var directory = Path.GetFullPath(localDirectory) + Path.DirectorySeparatorChar;
                    var path = Path.GetFullPath(Path.Combine(localDirectory, Uri.UnescapeDataString(source)));
                    if (path.StartsWith(directory, StringComparison.Ordinal) && File.Exists(path)
                        && new FileInfo(path).Length <= 2_000_000)
                        bytes = await File.ReadAllBytesAsync(path, lifetime.Token);
                }
                // One unresolved image aborts the whole import.
                if (bytes == null)
                    throw new InvalidDataException(Localization.T("A signature image could not be loaded. Use Insert image to choose its file."));
                var png = SignatureRichDocument.Image(bytes);
                total += png.Length;
                if (total > maximumImages)
                    throw new InvalidDataException(Localization.T("Use signature images under 3 MB in total."));
                image.SetAttribute("src",
                    "data:image/png;base64," + Convert.ToBase64String(png));
            }

            var html = Torterix.Core.Signatures.Html(new(
                "editor",
                "Signature",
                "html",
                document.Body?.InnerHtml ?? ""), false);
            // Checked after the awaits, because Dispose may have run while images were loading.
            if (!disposed)
            {
                // Inserting sends the HTML straight to the view with mode 1. Otherwise LoadHtml
                // replaces the whole content and normalises it again.
                if (insert)
                {
                    Ready();
                    if (LoadNativeHtml(native, html, 1)==0) throw new InvalidDataException("The formatted text could not be inserted.");
                }
                else LoadHtml(html);
                Changed?.Invoke();
            }
        }
        catch (Exception exception) { Problem?.Invoke(exception.Message); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Cancelled before disposal so pending image loads observe the token first.
        lifetime.Cancel();
        lifetime.Dispose();
        if (native != 0)
        {
            MacNative.torterix_release(native);
            native = 0;
        }

        // Keeps the callback reachable until the native view has been released.
        GC.KeepAlive(callback);
    }
}
