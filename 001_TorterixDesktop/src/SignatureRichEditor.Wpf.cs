/*
 * Hosts a WPF RichTextBox inside an Avalonia NativeControlHost so that users can edit an email
 * signature, with images, links and text formatting. The editor's FlowDocument is built and read
 * through SignatureRichDocument. The loading flag stops whole-document swaps from raising Changed,
 * and the hooked set tracks which images already have a click handler and a resize thumb. Pasted
 * content and imported HTML go through Paste and ImportHtml. Those paths limit sizes, inline CSS
 * rules, and rewrite every image as a data URI before the document is built.
 */
using System.Net.Http;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using AngleSharp.Html.Parser;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Image = System.Windows.Controls.Image;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using DataFormats = System.Windows.DataFormats;

namespace Torterix.Desktop;

/// <summary>Native WPF WYSIWYG editor hosted inside an Avalonia window.</summary>
internal sealed class SignatureRichEditor : NativeControlHost, IDisposable
{
    private readonly RichTextBox editor;
    private readonly MailImageCache cache;
    /// <summary>
    /// Cancelled in Dispose, which stops image loads that ImportHtml is still awaiting.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds images that already have their click handler and resize thumb, so HookImages never
    /// wraps or subscribes an image twice; it is cleared whenever the document is replaced.
    /// </summary>
    private readonly HashSet<Image> hooked = [];
    private HwndSource? source;
    private Image? selectedImage;
    /// <summary>
    /// Set while a whole document is swapped in, so that Edited does not raise Changed for a load
    /// the caller started itself.
    /// </summary>
    private bool loading;
    private bool disposed;
    [DllImport("user32.dll")] private static extern nint SetFocus(nint hwnd);

    public event Action? Changed;
    public event Action<double>? ImageSelected;
    public event Action<string>? Problem;
    public SignatureRichEditor(string profile)
    {
        editor = new() { AcceptsTab = true,IsDocumentEnabled = true,FontFamily = new FontFamily("Segoe UI"),FontSize = 14,BorderThickness = new(0),Padding = new(12),VerticalScrollBarVisibility = ScrollBarVisibility.Auto,Background = Brushes.White};
        cache = new(profile);
        // Starts from an empty imported document so that Html and PlainText work before anything
        // is loaded.
        editor.Document = SignatureRichDocument.Import("");
        editor.TextChanged += Edited;
        // Every paste, from the keyboard or a menu, goes through Pasting, which cancels the
        // built-in paste and runs Paste instead.
        DataObject.AddPastingHandler(editor, Pasting);
        Focusable = true;
        GotFocus += (_, _) => FocusDocument();
        editor.PreviewMouseLeftButtonDown += (_, _) => { Focus();FocusDocument(); };
    }
    public string Html => SignatureRichDocument.Export(editor.Document);
    /// <summary>
    /// TextRange text ends with a paragraph break, so trailing CR and LF characters are trimmed.
    /// </summary>
    public string PlainText => new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.TrimEnd('\r', '\n');
    public int ImageCount => SignatureRichDocument.Images(editor.Document).Count();
    internal bool NativeReady => source?.Handle is { } handle && handle != nint.Zero && source is not null;
    public void LoadHtml(string html)
    {
        loading=true; try {
            // The new document has fresh Image objects, so the old hooked set and selection are
            // dropped before the new images are hooked.
            editor.Document=SignatureRichDocument.Import(html);hooked.Clear();selectedImage=null;HookImages(); } finally {loading=false;}
    }
    public void LoadText(string text)
    {
        loading=true; try {
            editor.Document=new FlowDocument(new Paragraph(new Run(text))) { PagePadding=new(0), FontFamily = new FontFamily("Segoe UI"),FontSize = 14 };
            // Plain text holds no images, so nothing is hooked here.
            hooked.Clear();selectedImage=null; } finally {loading=false;}
    }
    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Width and height are at least 1 even when the Avalonia bounds are still zero before
        // layout.
        source = new(new("TORTERIX signature editor") { ParentWindow = parent.Handle,WindowStyle = 0x50010000,Width = Math.Max(1,(int)Bounds.Width),Height = Math.Max(1,(int)Bounds.Height) })
        { RootVisual = editor };
        source.AddHook(InputHook);
        return new PlatformHandle(source.Handle,"HWND");
    }
    private nint InputHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // WPF handles shortcuts only when its own HwndSource has focus, not Avalonia's parent HWND.
        if (message is 0x0007)
        {
            editor.Focus();Keyboard.Focus(editor);
        }
        // Messages in this range are handed to ComponentDispatcher so WPF's own input processing,
        // including editing shortcuts, sees them; handled reports whether WPF consumed the
        // message.
        if (message is >= 0x0100 and <= 0x0109)
        {
            var native = new System.Windows.Interop.MSG { hwnd = hwnd ,message = message ,wParam = wParam ,lParam = lParam };
            handled = ComponentDispatcher.RaiseThreadMessage(ref native);
        }
        return 0;
    }
    private void FocusDocument()
    {
        if (source is not null)
        {
            // Moves Win32 focus to the hosted window first, since WPF keyboard focus alone does
            // not bring keystrokes from the Avalonia parent window.
            SetFocus(source.Handle);
        }
        editor.Focus();Keyboard.Focus(editor);
    }
    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        if (source is not null) { source.RootVisual=null;source.Dispose();source=null; }
    }
    private void Edited(object sender, TextChangedEventArgs e)
    { if(loading||disposed) return; HookImages(); Changed?.Invoke(); }
    private void HookImages()
    {
        // ToArray copies the image list first because wrapping an image in a Grid changes the
        // document while it is being walked.
        foreach (var image in SignatureRichDocument.Images(editor.Document).ToArray()) if(hooked.Add(image))
        {
            image.MouseLeftButtonDown += (_, e) => { selectedImage=image; ImageSelected?.Invoke(image.Width); e.Handled=true; };
            if (image.Parent is InlineUIContainer container)
            {
                // The image must be detached from the container before it can become a child of
                // the new Grid.
                container.Child = null;
                Grid grid = new() { HorizontalAlignment = HorizontalAlignment.Left };
                grid.Children.Add(image);
                Thumb thumb = new() { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.SteelBlue, Opacity = 0.65, Cursor = Cursors.SizeNWSE, ToolTip ="Drag to resize this image" };
                thumb.DragStarted += (_, _) => { selectedImage=image; ImageSelected?.Invoke(image.Width); };
                // DragDelta adds the horizontal movement to the current width. ResizeImage acts on
                // selectedImage, which DragStarted has just set to this image.
                thumb.DragDelta += (_, e) => ResizeImage(image.Width + e.HorizontalChange);
                grid.Children.Add(thumb);
                container.Child = grid;
            }
        }
    }
    public void Bold() { FocusDocument(); EditingCommands.ToggleBold.Execute(null,editor); }
    public void Italic() { FocusDocument(); EditingCommands.ToggleItalic.Execute(null,editor); }
    public void Underline() { FocusDocument(); EditingCommands.ToggleUnderline.Execute(null,editor); }
    /// <summary>
    /// These setters apply to the current selection; with an empty selection WPF applies the value
    /// to text typed next at the caret.
    /// </summary>
    public void Font(string family) { editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty,new FontFamily(family));FocusDocument(); }
    /// <summary>
    /// Sizes are kept between 8 and 48, so a request for 60 becomes 48.
    /// </summary>
    public void Size(double size) { editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty,Math.Clamp(size,8,48));FocusDocument(); }
    public void Colour(string value) { editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty,(Brush)new BrushConverter().ConvertFromInvariantString(value)!);FocusDocument(); }
    public void Undo() { if(editor.CanUndo)editor.Undo();
        FocusDocument(); }
    public void Redo() { if(editor.CanRedo)editor.Redo();
        FocusDocument(); }
    public void Link(string address)
    { if(!Uri.TryCreate(address,UriKind.Absolute,out var uri) || uri.Scheme is not ("https" or "http" or "mailto" or "tel"))throw new InvalidDataException(Localization.T("Enter a website, email or phone link."));
        // An empty selection would give an empty link, so the address itself is inserted as the
        // link text.
        if(editor.Selection.IsEmpty)editor.Selection.Text=address;
        new Hyperlink(editor.Selection.Start,editor.Selection.End) { NavigateUri=uri };editor.Focus();Changed?.Invoke(); }
    public void InsertImage(byte[] bytes)
    {
        // The image limit counts images already in the document, so a ninth image is refused.
        if(ImageCount>=8)throw new InvalidDataException(Localization.T("Use up to eight images in a signature."));
        var image = SignatureRichDocument.Image(bytes);
        editor.Selection.Text="";var pointer = editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
        // If the caret is not inside a paragraph, for example in an empty document, a new
        // paragraph is added and the image goes at its start.
        if(pointer.Paragraph==null){Paragraph paragraph = new();editor.Document.Blocks.Add(paragraph); pointer=paragraph.ContentStart; }
        // The caret moves after the new image so that typing continues behind it.
        var container = new InlineUIContainer(image,pointer);editor.CaretPosition=container.ElementEnd;
        HookImages();selectedImage=image;ImageSelected?.Invoke(image.Width);Changed?.Invoke();editor.Focus();
    }
    public void ResizeImage(double width)
    {
        if(selectedImage?.Source is not BitmapSource source)return;
        // Keeps the aspect ratio and caps width at 640 and height at 1200. For a 400×200 bitmap
        // the ratio is 0.5 and the cap is min(640, 2400) = 640. For a 100×600 bitmap the ratio is
        // 6, so the cap is 1200/6 = 200; a request for 300 gives 200 wide and 1200 high.
        double ratio = (double)source.PixelHeight/source.PixelWidth;
        selectedImage.Width = Math.Clamp(width,16,Math.Max(16,Math.Min(640,1200/ratio)));
        selectedImage.Height = selectedImage.Width*ratio;ImageSelected?.Invoke(selectedImage.Width);Changed?.Invoke();
    }
    public void RemoveImage()
    {
        // An image hooked by HookImages sits in a Grid inside the InlineUIContainer, so that
        // container is removed; an unwrapped image's own container is removed instead.
        if(selectedImage?.Parent is Panel {Parent:InlineUIContainer grid})grid.SiblingInlines.Remove(grid);
        else if(selectedImage?.Parent is InlineUIContainer container)container.SiblingInlines.Remove(container);
        selectedImage=null;Changed?.Invoke();
    }
    private async void Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The default paste is cancelled and replaced by the asynchronous Paste. Failures become
        // Problem events because an async void handler cannot pass exceptions to its caller.
        e.CancelCommand();
        try { await Paste(e.SourceDataObject); } catch(Exception error) { Problem?.Invoke(error.Message); }
    }
    public Task PasteClipboard() => Paste(Clipboard.GetDataObject() ?? new DataObject());
    public async Task Paste(IDataObject data)
    {
        // Formats are tried in order: RTF when it holds a picture or no HTML is offered, then
        // HTML, then a bitmap, then Unicode text. Any other data is ignored.
        if(data.GetDataPresent(DataFormats.Rtf) && data.GetData(DataFormats.Rtf) is string rich && (rich.Contains(@"\pict") || !data.GetDataPresent(DataFormats.Html)))
        {
            if(rich.Length>4000000)throw new InvalidDataException(Localization.T("Keep pasted content under 4 MB."));
            using MemoryStream stream = new(System.Text.Encoding.Latin1.GetBytes(rich));editor.Selection.Load(stream,DataFormats.Rtf);
            // The selection collapses to the end of the pasted content, leaving the caret after
            // it.
            editor.Selection.Select(editor.Selection.End,editor.Selection.End);HookImages();Changed?.Invoke();return;
        }
        if(data.GetDataPresent(DataFormats.Html) && data.GetData(DataFormats.Html) is string html) { await ImportHtml(html,null,true);return; }
        if(data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource pasted)
        { var encoder = new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(pasted));using MemoryStream png = new();encoder.Save(png);InsertImage(png.ToArray());return; }
        if(data.GetDataPresent(DataFormats.UnicodeText))
        {
            editor.Selection.Text = data.GetData(DataFormats.UnicodeText) as string??"";Changed?.Invoke();
        }
    }
    public async Task ImportHtml(string value, string? localDirectory = null, bool insert = false)
    {
        if(value.Length>4000000)throw new InvalidDataException(Localization.T("Keep a signature under 4 MB."));
        string fragment = SignatureRichDocument.Fragment(value,4000000,"signature");
        // When Fragment returns only part of the input, style elements from the full document are
        // put back in front so their rules can still be inlined.
        if(fragment!=value)
        {
            using var rawDocument = new HtmlParser().ParseDocument(value);
            fragment=string.Concat(rawDocument.QuerySelectorAll("style").Select(style=>style.OuterHtml))+fragment;
        }
        using var document = new HtmlParser().ParseDocument(fragment);
        // Each CSS rule, up to 100, is split into selectors. Its declarations go before an
        // element's existing style attribute, so inline declarations that come later take
        // precedence. Selectors that are longer than 200 characters, contain '@', or make
        // QuerySelectorAll throw a DomException are skipped.
        foreach(var style in document.QuerySelectorAll("style")) foreach(Match rule in Regex.Matches(style.TextContent,@"([^{}]+)\{([^{}]+)\}").Cast<Match>().Take(100))
                foreach(string selector in rule.Groups[1].Value.Split(',')) try {
                        if(selector.Length>200||selector.Contains('@')) continue;
                        foreach(var element in document.QuerySelectorAll(selector.Trim()).Take(2000)) element.SetAttribute("style",rule.Groups[2].Value+";"+element.GetAttribute("style")); } catch(AngleSharp.Dom.DomException){}
        long total=0;
        foreach(var image in document.QuerySelectorAll("img").ToArray())
        {
            // Cancellation is checked before each image so that a disposed editor stops between
            // loads.
            lifetime.Token.ThrowIfCancellationRequested();string source = image.GetAttribute("src")??"";byte[]? bytes=null;
            if(Signatures.TryImageData(source,out byte[] embedded,out _)) bytes=embedded;
            else if(Uri.TryCreate(source,UriKind.Absolute,out var uri) && MailImageCache.Allowed(uri)) bytes=await cache.Load(uri,true,lifetime.Token);
            else if(localDirectory is not null && !Uri.TryCreate(source,UriKind.Absolute,out _))
            {
                // The root ends with a separator, so with a root of C:\sig\ a path such as
                // C:\sig2\a.png fails the prefix test. Only existing files of up to 2,000,000
                // bytes are read.
                string root=Path.GetFullPath(localDirectory)+Path.DirectorySeparatorChar,path=Path.GetFullPath(Path.Combine(localDirectory,Uri.UnescapeDataString(source)));
                if(path.StartsWith(root,StringComparison.OrdinalIgnoreCase) && File.Exists(path) && new FileInfo(path).Length<=2_000_000) bytes=await File.ReadAllBytesAsync(path,lifetime.Token);
            }
            // Any image that cannot be read from data, a permitted URL or the local folder stops
            // the whole import.
            if(bytes==null)throw new InvalidDataException(Localization.T("A signature image could not be loaded. Use Insert image to choose its file."));
            // Each image is normalised through SignatureRichDocument.Image, whose Tag carries the
            // bytes. The running total across all images may not pass 3,000,000 bytes.
            var normalized=(byte[])SignatureRichDocument.Image(bytes).Tag!;total+=normalized.Length;if(total>3000000)throw new InvalidDataException(Localization.T("Use signature images under 3 MB in total."));
            image.SetAttribute("src","data:image/png;base64,"+Convert.ToBase64String(normalized));
        }
        var imported=SignatureRichDocument.Import(document.Body!.InnerHtml);
        // The awaits above may finish after Dispose, so nothing is written to the editor then.
        if(disposed)return;
        // To insert, the imported content is saved as a XamlPackage and loaded into the current
        // selection, which keeps the images; the caret then moves after it.
        if(insert){using MemoryStream stream=new();new TextRange(imported.ContentStart,imported.ContentEnd).Save(stream,DataFormats.XamlPackage);stream.Position=0;editor.Selection.Load(stream,DataFormats.XamlPackage);editor.Selection.Select(editor.Selection.End,editor.Selection.End);HookImages();Changed?.Invoke();return;}
        // A full import replaces the document with loading set, and afterwards raises Changed only
        // once.
        loading=true;try { editor.Document=imported;hooked.Clear();selectedImage=null; HookImages(); } finally {loading=false;}Changed?.Invoke();
    }
    public void InsertText(string value) { editor.Selection.Text=value;Changed?.Invoke();FocusDocument(); }
    public void SelectAll() => editor.SelectAll();
    public void Dispose()
    {
        // Repeated calls return early, so the token source is cancelled and disposed only once.
        if(disposed)return;disposed=true;lifetime.Cancel();lifetime.Dispose();
        editor.TextChanged-=Edited;DataObject.RemovePastingHandler(editor,Pasting);
        if(source is not null) { source.RootVisual=null;source.Dispose();source=null; }hooked.Clear();
    }
}
