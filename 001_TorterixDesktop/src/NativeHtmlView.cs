/*
 * Turns an email's HTML body into a tree of Avalonia controls. The constructor parses the document
 * with AngleSharp, folds `<style>` rules into inline styles and removes omitted elements. Blocks
 * then walks the body, flowing inline content into selectable text lines and turning block
 * elements, tables, pictures and links into nested panels. Apply maps each element's parsed inline
 * CSS (cached per element by MailCss) and cascaded font metrics (ElementType) onto those controls,
 * while remote pictures and backgrounds are only recorded during the walk and fetched later by
 * LoadImages. Two counters, budget and textBudget, are shared by every builder method and stop
 * construction of very large messages; static helpers reuse the same stylesheet and hidden-element
 * rules to produce plain text (ReadableText) and a self-contained quoted copy (PrepareQuote).
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Torterix.Core;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using MimeKit;
using SkiaSharp;

namespace Torterix.Desktop;

/// <summary>
/// Native rendering of a carefully selected subset of the DOM. Unsupported
/// functionality is omitted structurally: scripts and active content have no
/// representation in the Avalonia control tree.
/// </summary>
sealed class NativeHtmlView : Border, IDisposable
{
    static readonly IBrush MailInk = Brushes.Black;
    static readonly IBrush MailMuted = Brush.Parse("#667583");

    /// <summary>
    /// Tags that Blocks flows into the current text line instead of opening a new block, unless the
    /// element's own CSS display is block or table.
    /// </summary>
    static readonly HashSet<string> InlineTags = new()
    {
        "BR","SPAN","B","STRONG","I","EM","U","S","STRIKE","A","CODE","IMG","SMALL","BIG","FONT","SUB","SUP","LABEL"
    };

    /// <summary>
    /// Installed system font names, read once on first use and matched case-insensitively by
    /// MailFont.
    /// </summary>
    static readonly Lazy<HashSet<string>> InstalledMailFonts = new(() =>
        Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>Inline style declarations do not change after parsing.</summary>
    static readonly ConditionalWeakTable<IElement, Dictionary<string, string>> StyleCache = [];
    /// <summary>Cascaded font state between layout passes.</summary>
    static readonly ConditionalWeakTable<IElement, MailType> TypeCache = [];
    /// <summary>
    /// Root of the font cascade for elements without a parent: 16 px, with NaN leading meaning
    /// "normal", which MailType.LineHeight passes on as NaN so Avalonia picks the line height.
    /// </summary>
    static readonly MailType DefaultType = new(16, double.NaN, false);
    /// <summary>
    /// Removed from the parsed document before rendering and before ReadableText walks it. This
    /// runs after ApplyStylesheets, because `style` is in the list and its rules must be read
    /// first.
    /// </summary>
    const string OmittedElements = "script,style,iframe,object,embed,form,input,button,video,audio,head,template";
    /// <summary>
    /// Every decoded bitmap, whether from a picture or a background, is kept here so that Dispose
    /// can release it.
    /// </summary>
    readonly List<Bitmap> images = new();
    /// <summary>
    /// External calendars and HTML decoration images often reference the same
    /// resource repeatedly. Decode it once per message view instead of once
    /// for every repetition.
    /// </summary>
    readonly Dictionary<string, Bitmap> backgroundPictures = new(StringComparer.Ordinal);
    /// <summary>
    /// budget counts visited nodes: Blocks, AppendInline and Table each take one per element or
    /// cell. textBudget counts emitted characters. Once either reaches zero, the walk stops adding
    /// content and the constructor appends the large-message note.
    /// </summary>
    int budget = 600, textBudget = 500_000;
    readonly List<AnimatedArtwork> animations = new();
    /// <summary>
    /// Cancelled by Dispose; its token goes to every cache.Load call so pending downloads stop with
    /// the view.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// When supplied, Blocks replaces an element carrying data-torterix-writing-slot with the
    /// control this returns, and does not render that element's own children.
    /// </summary>
    readonly Func<Control>? writingArea;
    /// <summary>
    /// One placement of a remote picture: its URI, the callback that puts the downloaded bytes into
    /// its placeholder, and whether that has happened. Several placements may share one URI.
    /// </summary>
    sealed class RemoteImage(Uri uri, Action<byte[]> show)
    {
        public Uri Uri = uri;
        public Action<byte[]> Show = show;
        public bool Loaded;
    }
    /// <summary>
    /// A table cell placed on the grid, with its starting row and column and its spans after the
    /// clamping done in Table.
    /// </summary>
    readonly record struct MailCell(IElement Element, int Row, int Column, int RowSpan, int ColumnSpan);
    readonly List<RemoteImage> remote = new();
    /// <summary>
    /// Borders that already have a background picture. ApplyBackground uses Add so each border gets
    /// at most one, and Dispose clears their brushes.
    /// </summary>
    readonly HashSet<Border> backgrounds = new();
    readonly MimeMessage message;
    readonly MailImageCache? cache;
    /// <summary>
    /// Asked on every LoadImages call whether downloads may use the network; when the caller passes
    /// null it always answers true.
    /// </summary>
    readonly Func<bool> networkAllowed;
    readonly TextBlock imageStatus = Ui.Text("", 12, MailMuted);
    Button? showImages;
    Border? imageNotice;
    /// <summary>
    /// layoutClipped is set when Table drops rows or cells; disposed stops late image callbacks
    /// from touching the view after Dispose.
    /// </summary>
    bool loading, disposed, layoutClipped;
    /// <summary>
    /// Resolves relative picture sources in RemoteUri; it holds only absolute URIs and is otherwise
    /// null.
    /// </summary>
    Uri? baseUri;
    /// <summary>
    /// Remote placements not yet shown. AddRemote raises it during the walk, and LoadImages
    /// recounts it from the unloaded entries.
    /// </summary>
    public int BlockedImages { get; private set; }
    internal MailTextSelection Selection { get; private set; }
    /// <summary>
    /// Span has no line-height property, so Apply stores each span's computed line height here and
    /// Flush reads it back when sizing the line.
    /// </summary>
    readonly Dictionary<Span, double> spanLeading = new();

    /// <summary>
    /// The order of construction matters. The base URI is read before head content is removed,
    /// stylesheets are inlined before `style` elements are dropped, and the image notice and
    /// large-message note are added only after the walk, because both depend on counters the walk
    /// sets.
    /// </summary>
    public NativeHtmlView(MimeMessage message, MailImageCache? cache = null, Func<bool>? networkAllowed = null, bool automaticImages = false,
        Func<Control>? writingArea = null, string? htmlSource = null)
    {
        this.writingArea = writingArea;
        this.message = message;
        this.cache = cache;
        this.networkAllowed = networkAllowed ?? (() => true);
        Background = Brushes.White;
        Padding = new Thickness(8);
        CornerRadius = new CornerRadius(6);
        // An explicit htmlSource takes precedence over the message's HTML body; with neither, an
        // empty document is parsed and the card stays empty.
        using var document = new HtmlParser().ParseDocument(htmlSource ?? message.HtmlBody ?? "");
        // The base URI comes first from `<base href>`, then from Content-Base or Content-Location
        // of the first HTML part, then from the message body's headers. Relative values are
        // discarded on the next lines.
        Uri.TryCreate(document.QuerySelector("base[href]")?.GetAttribute("href"), UriKind.Absolute, out baseUri);
        var bodyPart = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml);
        baseUri ??= bodyPart?.ContentBase ?? bodyPart?.ContentLocation ?? message.Body?.ContentBase ?? message.Body?.ContentLocation;
        if (baseUri?.IsAbsoluteUri != true) baseUri = null;
        ApplyStylesheets(document);
        foreach (var element in document.QuerySelectorAll(OmittedElements)) element.Remove();
        var body = document.Body;
        var panel = new StackPanel { Spacing = 0 };
        if (body is not null)
        {
            // The view is itself a Border, so the body's background, padding, margins and borders
            // are applied to the card.
            Apply(this, body);
            var bodyCss = MailCss(body);
            // When the body background only repeats the background of the first
            // fixed-width table, the table draws it and the card stays white.
            var bodyTable = body.QuerySelector("table");
            if (body.HasAttribute("bgcolor") && !bodyCss.ContainsKey("background") &&
                !bodyCss.ContainsKey("background-color") && bodyTable is not null &&
                DeclaredWidth(bodyTable) is { } tableWidth && Pixels(tableWidth) > 0 &&
                CssBrush(body.GetAttribute("bgcolor")) is ISolidColorBrush bodyBrush &&
                MailBackground(bodyTable) is ISolidColorBrush tableBrush && bodyBrush.Color == tableBrush.Color)
                Background = Brushes.White;
            // Builds the whole control tree; this is the step that uses up budget, textBudget and
            // BlockedImages.
            Blocks(panel, body);
        }
        Child = panel;
        Selection = new(this);
        // Runs on each attach and gives every SelectableTextBlock then below the view the
        // selection context menu, including lines created inside link buttons and table cells.
        AttachedToVisualTree += (_, _) =>
        {
            foreach (var text in this.GetVisualDescendants().OfType<SelectableTextBlock>())
                text.ContextMenu = Selection.Menu();
        };
        // The notice appears only when AddRemote recorded at least one placement. The show button
        // is added only when a cache exists to load from.
        if (BlockedImages > 0)
        {
            imageStatus.Text = Localization.T("External pictures have not been loaded.");
            imageStatus.TextWrapping = TextWrapping.Wrap;
            imageStatus.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            var notice = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
            notice.Children.Add(imageStatus);
            if (this.cache is not null)
            {
                // The task is discarded on purpose; LoadImages reports its own progress and
                // failures through imageStatus and the button.
                showImages = Ui.Button(Localization.T("Show images"), () => _ = LoadImages(true));
                Grid.SetColumn(showImages, 1);
                notice.Children.Add(showImages);
            }
            imageNotice = new Border { Background = Brush.Parse("#EFF5FA"), Padding = new(12, 8), Margin = new(0,0,0,8),
                CornerRadius = new CornerRadius(4), Child = notice };
            panel.Children.Insert(0, imageNotice);
        }
        if (this.cache is not null && remote.Count > 0)
            AttachedToVisualTree += async (_, _) => await LoadImages(automaticImages);
        // Shown when a table was truncated or either budget ran out, so a cut-off rendering is
        // never mistaken for the complete message.
        if (layoutClipped || budget <= 0 || textBudget <= 0)
            panel.Children.Add(Ui.Text(Localization.T("Large message: the complete original remains available through Save message / Plain text."), 12, MailMuted));
    }

    Control? Link(IElement e)
    {
        // Only absolute http, https and mailto targets become buttons. Otherwise null is returned,
        // and callers render the anchor's content as an ordinary box or span.
        if (!Uri.TryCreate(e.GetAttribute("href"), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http" or "mailto")) return null;
        // The visible text is charged to textBudget even when the anchor's content is pictures;
        // Math.Max keeps the slice valid after the budget has gone negative.
        var text = Whitespace(e.TextContent, e);
        text = text[..Math.Min(text.Length, Math.Max(0, textBudget))];
        textBudget -= text.Length;
        var button = Ui.Button(text, () => WindowsDesktop.Open(uri.AbsoluteUri));
        var css = MailCss(e);
        button.Background = MailBackground(e) ?? Brushes.Transparent;
        button.Foreground = Ui.Blue;
        button.BorderThickness = new(0);
        // Only the padding shorthand is read here; links have no padding unless it is declared.
        button.Padding = css.TryGetValue("padding", out var padding) ? Sides(padding, true) : new(0);
        button.MinHeight = 0;
        // An anchor holding an image renders its children as blocks inside the button, so the
        // picture itself is clickable.
        if (e.QuerySelector("img") is not null)
        {
            var content = new StackPanel { Spacing = 0 };
            Blocks(content, e);
            button.Content = content;
        }
        else
        {
            var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = Ui.Blue };
            // ApplyInherited may set the foreground from an ancestor's color; the next line
            // restores link blue unless the anchor itself declares a color.
            ApplyInherited(label, e);
            if (!css.ContainsKey("color")) label.Foreground = Ui.Blue;
            button.Content = label;
        }
        AlignMedia(button, e);
        ToolTip.SetTip(button, uri.AbsoluteUri);
        return button;
    }

    Control? Image(IElement e)
    {
        var source = e.GetAttribute("src") ?? "";
        // Hidden images, and tracking-sized ones whose width and height attributes are both at
        // most 2 (for example width="1" height="1"), produce nothing.
        if (Hidden(e) || double.TryParse(e.GetAttribute("width"), out var w) && double.TryParse(e.GetAttribute("height"), out var h) && w <= 2 && h <= 2) return null;
        try
        {
            var data = LocalBytes(source);
            if (data is null && RemoteUri(source) is { } uri)
            {
                // The placeholder shows the alt text or a generic label; when the bytes arrive,
                // the callback replaces its Child with the real picture.
                var imageLocation = new Border { Child = Ui.Text(e.GetAttribute("alt") is { Length: > 0 } alt ? alt : Localization.T("Picture"), 11, MailMuted),
                    Padding = new(4), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                AddRemote(uri, bytes => imageLocation.Child = Picture(bytes, e));
                AlignMedia(imageLocation, e);
                return imageLocation;
            }
            if (data is null) return null;
            var control = Picture(data, e);
            AlignMedia(control, e);
            return control;
        }
        catch { return Ui.Text(Localization.T("[Image unavailable]"), 11, MailMuted); }
    }

    /// <summary>
    /// True when the element or any ancestor has a hidden attribute, display none, visibility
    /// hidden, or overflow exactly "hidden" together with a max-height of zero. For example,
    /// "overflow:hidden;max-height:0px" hides; a missing max-height gives null, which never equals
    /// 0.
    /// </summary>
    static bool Hidden(IElement e)
    {
        return e.Ancestors().OfType<IElement>().Append(e).Any(n =>
        {
            var css = MailCss(n);
            return n.HasAttribute("hidden") ||
                css.GetValueOrDefault("display")?.Equals("none", StringComparison.OrdinalIgnoreCase) == true ||
                css.GetValueOrDefault("visibility")?.Equals("hidden", StringComparison.OrdinalIgnoreCase) == true ||
                css.GetValueOrDefault("overflow") == "hidden" && Pixels(css.GetValueOrDefault("max-height"), 14) == 0;
        });
    }

    byte[]? LocalBytes(string source)
    {
        // cid: references match a part's Content-ID after both sides are unescaped and stripped of
        // angle brackets; any other source must equal a part's Content-Location string exactly.
        var cid = source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase);
        var part = message.BodyParts.OfType<MimeKit.MimePart>().FirstOrDefault(p => cid
            ? string.Equals(ContentIdValue(p.ContentId ?? ""), ContentIdValue(source[4..]), StringComparison.OrdinalIgnoreCase)
            : p.ContentLocation is not null && p.ContentLocation.ToString() == source);
        if (part?.Content is { } content)
        {
            using var mine = new MemoryStream();
            content.DecodeTo(mine);
            // A matching part larger than MailImageCache.MaxBytes is skipped, and the source is
            // then tried as a data URL.
            if (mine.Length <= MailImageCache.MaxBytes) return mine.ToArray();
        }
        // Only base64 image data URLs shorter than 8 MiB characters are decoded. Malformed base64
        // throws, which the callers catch.
        if (source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) &&
            source.Length < 8 * 1024 * 1024 && source.Contains(";base64,")) return Convert.FromBase64String(source[(source.IndexOf(',') + 1)..]);
        return null;
    }

    Uri? RemoteUri(string? source)
    {
        // A protocol-relative "//host/pic.png" is treated as https. Other relative sources resolve
        // only when a base URI is known, and every result must pass MailImageCache.Allowed.
        if (source?.StartsWith("//") == true) source = "https:" + source;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) && baseUri is not null) Uri.TryCreate(baseUri, source, out uri);
        return uri is null || !MailImageCache.Allowed(uri) ? null : uri;
    }

    static SKImageInfo ImageInfo(byte[] bytes)
    {
        // Only the header is read through SKCodec. An unrecognised format gives a null codec,
        // hence zero dimensions, and is rejected like an oversized one. For example, 5000 x 4000
        // is refused because 20,000,000 pixels exceed 16,000,000.
        using var stream = new SKMemoryStream(bytes); using var codec = SKCodec.Create(stream);
        var info = codec?.Info ?? default;
        if (info.Width <= 0 || info.Height <= 0 || info.Width > 8_000 || info.Height > 8_000 || (long)info.Width * info.Height > 16_000_000)
            throw new InvalidDataException(Localization.T("Unsupported or oversized picture."));
        return info;
    }

    Control Picture(byte[] bytes, IElement e)
    {
        var info = ImageInfo(bytes);
        // Display width is the width attribute clamped to 1..680, else the intrinsic width capped
        // at 680.
        var width = double.TryParse(e.GetAttribute("width"), out var declared) ? Math.Clamp(declared, 1, 680) : Math.Min(680, info.Width);
        // GIF data is recognised by its signature and handed to AnimatedArtwork with a height kept
        // in proportion and capped at 700. For example, a 400 x 300 GIF with width="200" is shown
        // at 200 x 150.
        if (bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8) || bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8))
        {
            var animated = new AnimatedArtwork(bytes, true) { Width = width, Height = Math.Min(700, width * info.Height / info.Width),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            animations.Add(animated); return animated;
        }
        using var stream = new MemoryStream(bytes);
        // The bitmap is decoded at no more than 1200 pixels wide, whatever the display width.
        var image = Bitmap.DecodeToWidth(stream, Math.Min(info.Width, 1200));
        images.Add(image);
        var control = new Image { Source = image, Stretch = Stretch.Uniform, MaxWidth = width,
            MaxHeight = double.TryParse(e.GetAttribute("height"), out var height) ? Math.Clamp(height, 1, 700) : 700,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        Control? container = null;
        EventHandler<SizeChangedEventArgs>? resized = null;
        // Keeps the picture no wider than its nearest text line or panel, so a wide image shrinks
        // with a narrow window; it is rechecked on every size change of that container.
        void Fit()
        {
            if (container is not null && container.Bounds.Width > 0) control.MaxWidth = Math.Min(width, container.Bounds.Width);
        }
        control.AttachedToVisualTree += (_, _) =>
        {
            container = (Control?)control.GetVisualAncestors().OfType<SelectableTextBlock>().FirstOrDefault() ??
                control.GetVisualAncestors().OfType<StackPanel>().FirstOrDefault();
            if (container is null) return;
            resized = (_, _) => Fit();
            container.SizeChanged += resized;
            Fit();
        };
        // Unhooks the size handler on detach, so a reattached picture finds its new container
        // instead of leaving a handler on the old one.
        control.DetachedFromVisualTree += (_, _) =>
        {
            if (container is not null && resized is not null) container.SizeChanged -= resized;
            container = null;
            resized = null;
        };
        return control;
    }

    void AddRemote(Uri uri, Action<byte[]> show)
    {
        // At most 80 placements and 40 distinct URLs are recorded. Repeats of an already known URL
        // are still accepted until 80, while a new URL beyond the 40th is dropped. A dropped
        // placement keeps its placeholder and is not counted in BlockedImages.
        if (remote.Count >= 80 || remote.Count(r => r.Uri == uri) == 0 && remote.Select(r => r.Uri.AbsoluteUri).Distinct().Count() >= 40) return;
        remote.Add(new(uri, show));
        BlockedImages++;
    }

    internal async Task LoadImages(bool requested)
    {
        // The loading flag prevents overlapping runs, such as an automatic load on attach and a
        // click on the button at the same time.
        if (disposed || loading || cache is null) return;
        loading = true; if (showImages is not null) showImages.IsEnabled = false;
        // The network flag is sampled once per run; the cache may use the network only when the
        // user asked and networkAllowed agrees.
        var online = networkAllowed(); long total = 0; int failed = 0;
        if (requested) imageStatus.Text = online ? Localization.T("Loading pictures…") : Localization.T("You’re offline. Showing saved pictures.");
        try
        {
        // A newsletter often shows the same remote image for every snippet.
        // Load each resource once, then show it at every location as soon as
        // its own picture is known instead of waiting for all images.
        await Task.WhenAll(remote.Where(r => !r.Loaded).GroupBy(r => r.Uri).Select(async group =>
        {
            try
            {
                var data = await cache.Load(group.Key, requested && online, stop.Token); if (data is null) return;
                // Bytes from all groups are summed atomically because the downloads run
                // concurrently. Once the total passes 32 MiB, the group that crossed the limit
                // fails and its placements stay blocked.
                if (Interlocked.Add(ref total, data.LongLength) > 32L * 1024 * 1024) throw new InvalidDataException(Localization.T("Picture limit reached."));
                foreach (var image in group)
                {
                    // A view disposed during the download must not receive pictures into controls
                    // that are being torn down.
                    if (disposed) return;
                    image.Show(data);
                    image.Loaded = true;
                }
            }
            catch (OperationCanceledException) { if (!stop.IsCancellationRequested) Interlocked.Increment(ref failed); }
            catch { Interlocked.Increment(ref failed); }
        }));
        if (disposed) return;
        // Recounted from the entries, so placements shown in an earlier run are not counted again.
        BlockedImages = remote.Count(r => !r.Loaded);
        // All shown gives the saved message. Otherwise a requested load reports the count when
        // online, or the offline hint when not, and an automatic load keeps the not-loaded
        // message.
        imageStatus.Text = BlockedImages == 0 ? Localization.T("Pictures are saved on this PC.") :
            requested ? online ? Localization.F($"{BlockedImages} picture(s) could not be loaded. You can try again.") :
            Localization.T("You’re offline. Unsaved pictures can be loaded when you reconnect.") : Localization.T("External pictures have not been loaded.");
        if (showImages is not null)
        {
            showImages.IsVisible = BlockedImages > 0;
            showImages.Content = requested && failed > 0 ? Localization.T("Try images again") : Localization.T("Show images");
        }
        if (imageNotice is not null) imageNotice.IsVisible = BlockedImages > 0;
        }
        finally
        {
            // The button is re-enabled on every path, including failures, except after Dispose.
            loading = false; if (showImages is not null && !disposed) showImages.IsEnabled = true;
        }
    }

    void ApplyBackground(Border illustratedBorder, IElement element)
    {
        // HTML backgrounds are a normal part of mail letters. Remote ones load
        // like other remote images, and background-size, position, and repeat
        // use the picture's real intrinsic ratio.
        if (Hidden(element)) return;
        // The source is the background attribute unless the style attribute has a url() in a
        // background or background-image declaration. After ApplyStylesheets, the style attribute
        // also holds declarations from `<style>` rules.
        var source = element.GetAttribute("background");
        var style = Regex.Match(element.GetAttribute("style") ?? "", @"background(?:-image)?\s*:[^;]*?url\(\s*['"" ]?(.*?)['"" ]?\s*\)", RegexOptions.IgnoreCase);
        if (style.Success) source = style.Groups[1].Value;
        // Apply may run several times on one border (a table cell receives its row's styles and
        // then its own); the first call that finds a picture keeps the border.
        if (string.IsNullOrWhiteSpace(source) || !backgrounds.Add(illustratedBorder)) return;
        try
        {
            // cid: backgrounds resolve against the actual MIME part before any HTTP fallback.
            if (LocalBytes(source) is { } data) Draw(data);
            else if (RemoteUri(source) is { } uri) AddRemote(uri, Draw);
        }
        catch { }

        // Decoded bitmaps are shared per source string, so a background repeated across many cells
        // is decoded once; each border still gets its own brush and positioning.
        void Draw(byte[] data)
        {
            var info = ImageInfo(data);
            if (!backgroundPictures.TryGetValue(source!, out var image))
            {
                using var stream = new MemoryStream(data);
                image = Bitmap.DecodeToWidth(stream, Math.Min(info.Width, 1200));
                images.Add(image);
                backgroundPictures[source!] = image;
            }
            var background = MailCss(element);
            var brush = new ImageBrush(image) { Stretch = Stretch.Fill,
                TileMode = background.GetValueOrDefault("background-repeat") == "no-repeat" ? TileMode.None : TileMode.Tile };
            illustratedBorder.Background = brush;
            // Computes the drawn rectangle from background-size and background-position. For a 600
            // x 300 box and a 1200 x 400 picture, the default "100% auto" gives 600 x 200; "left
            // top" places it at (0, 0), while a lone "center" puts x at 0 and y at (300 - 200) / 2
            // = 50.
            void Position()
            {
                var width = illustratedBorder.Bounds.Width; var height = illustratedBorder.Bounds.Height;
                // Before layout the border has no size, so nothing is set until SizeChanged
                // reports real bounds.
                if (width <= 0 || height <= 0) return;
                var size = (background.GetValueOrDefault("background-size") ?? "100% auto").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var drawWidth = width; var drawHeight = width * info.Height / info.Width;
                if (size.Length > 0)
                {
                    // A first size token such as "auto" that is neither a percentage nor a length
                    // falls back to the full box width.
                    drawWidth = CssLength(size[0], width, width);
                    drawHeight = size.Length > 1 && size[1] != "auto" ? CssLength(size[1], height, drawWidth * info.Height / info.Width) : drawWidth * info.Height / info.Width;
                }
                var position = (background.GetValueOrDefault("background-position") ?? "left top").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var x = CssOffset(position.ElementAtOrDefault(0) ?? "left", width - drawWidth);
                var y = CssOffset(position.ElementAtOrDefault(1) ?? "center", height - drawHeight);
                brush.DestinationRect = new RelativeRect(new Rect(x, y, Math.Max(1, drawWidth), Math.Max(1, drawHeight)), RelativeUnit.Absolute);
            }
            illustratedBorder.SizeChanged += (_, _) => Position();
            Position();
        }
    }

    public void Dispose()
    {
        // Dispose can run more than once; downloads are cancelled first so pending loads see
        // disposed, and sources and brushes are cleared before the bitmaps behind them are
        // disposed.
        if (disposed) return;
        disposed = true; stop.Cancel();
        foreach (var image in this.GetVisualDescendants().OfType<Image>().ToArray()) image.Source = null;
        foreach (var border in backgrounds) border.Background = null;
        backgrounds.Clear(); Child = null;
        foreach (var animated in animations) animated.Dispose(); animations.Clear();
        foreach (var image in images) image.Dispose(); images.Clear();
        backgroundPictures.Clear();
    }

    static void ApplyStylesheets(IDocument document)
    {
        // Email designs use normal HTML/CSS. Rules cascade by specificity and
        // source order into inline styles; no scripts or remote/active content
        // are involved.
        var rules = new List<(string Selector, string Declarations, int Specificity, int Order)>();
        var order = 0;
        // Input is bounded to 20 style elements, 100,000 characters each and 150 rules overall.
        // CSS comments and HTML comment markers are stripped before parsing.
        foreach (var style in document.QuerySelectorAll("style").Take(20))
        {
            var css = Regex.Replace(style.TextContent[..Math.Min(style.TextContent.Length, 100_000)],
                @"/\*[\s\S]*?\*/", "").Replace("<!--", "").Replace("-->", "");
            int start = 0;
            while (start < css.Length && rules.Count < 150)
            {
                var braceStart = css.IndexOf('{', start);
                if (braceStart < 0) break;
                int at = braceStart + 1, depth = 1;
                // Braces are matched by depth so that nested blocks such as media queries are
                // consumed whole; an unbalanced remainder ends the parse of that sheet.
                for (; at < css.Length && depth > 0; at++) { if (css[at] == '{') depth++; if (css[at] == '}') depth--; }
                if (depth != 0) break;
                var selectors = css[start..braceStart].Trim();
                var declarations = css[(braceStart + 1)..(at - 1)];
                start = at;
                // @-rules, including their nested rules, are skipped entirely.
                if (selectors.StartsWith('@')) continue;
                foreach (var selector in selectors.Split(',').Select(s => s.Trim()).Where(s => s.Length is > 0 and <= 250))
                {
                    // Specificity is estimated as ids x 100, classes, attributes and
                    // pseudo-classes x 10, and type names x 1. For example, "table.main td" scores
                    // 10 + 2 = 12.
                    var specificity = Regex.Matches(selector, "#[\\w-]+").Count * 100 + Regex.Matches(selector, @"\.[\w-]+|\[[^\]]+\]|:[\w-]+").Count * 10 +
                                      Regex.Matches(selector, @"(?:^|[\s>+~])[a-zA-Z][\w-]*").Count;
                    rules.Add((selector, declarations, specificity, order++));
                    if (rules.Count >= 150) break;
                }
            }
        }
        var injected = new Dictionary<IElement, string>();
        // Rules are applied from least to most specific, then in source order, so later text wins
        // in ParseMailCss, which keeps the last value of each property.
        foreach (var rule in rules.OrderBy(r => r.Specificity).ThenBy(r => r.Order))
        {
            // A selector AngleSharp rejects throws and the rule is skipped; each rule reaches at
            // most 600 elements.
            try { foreach (var target in document.QuerySelectorAll(rule.Selector).Take(600)) injected[target] = (injected.GetValueOrDefault(target) + ";" + rule.Declarations); }
            catch { }
        }
        foreach (var (target, declarations) in injected)
            target.SetAttribute("style", declarations + ";" + target.GetAttribute("style"));
    }


    static double? Pixels(string? value, double em = 14)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Accepts a plain number or one with an absolute or font-relative unit; percentages,
        // "auto" and keywords give null. For example, "12pt" gives 16, and "2em" with the default
        // em gives 28.
        var match = Regex.Match(value.Trim(), @"^(-?(?:\d+(?:\.\d+)?|\.\d+))(px|pt|em|rem|in|cm|mm|pc)?$", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var number = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var unit = match.Groups[2].Value.ToLowerInvariant();
        var pixels = number * unit switch { "pt" => 1.3333333333333333, "in" => 96, "cm" => 37.795275590551185, "mm" => 3.7795275590551185,
            "pc" => 16, "em" or "rem" => em, _ => 1 };
        // The result is clamped to +-1600 so hostile values cannot produce huge layouts.
        return Math.Clamp(pixels, -1600, 1600);
    }

    static Thickness Sides(string value, bool positive = false)
    {
        // CSS lists sides as top, right, bottom, left, while Thickness takes left, top, right,
        // bottom. For example, "10px 20px" becomes left and right 20, top and bottom 10.
        // Unparseable tokens count as 0, more than four tokens give zero thickness, and values are
        // clamped to 0..160 when positive is set, else +-160.
        var a = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => Pixels(v) ?? 0).Select(v => positive ? Math.Clamp(v, 0, 160) : Math.Clamp(v, -160, 160)).ToArray();
        return a.Length switch { 1 => new(a[0]), 2 => new(a[1], a[0]), 3 => new(a[1], a[0], a[1], a[2]), 4 => new(a[3], a[0], a[1], a[2]), _ => default };
    }

    static IBrush? CssBrush(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // Four- and eight-digit hex colours carry alpha last in CSS but first in Avalonia, so they
        // are rebuilt here. For example, "#0f08" expands to 00ff0088, giving alpha 0x88 over pure
        // green; other forms go to Color.TryParse.
        if (value[0] == '#' && value.Length is 5 or 9)
        {
            var hex = value[1..];
            if (hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgba)) return null;
            return new SolidColorBrush(Color.FromArgb((byte)rgba, (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8)));
        }
        if (Color.TryParse(value, out var named)) return new SolidColorBrush(named);
        // rgb() and rgba() components are capped at 255 and alpha is clamped to 0..1, so
        // rgba(0,0,255,.5) becomes blue at alpha 128.
        var match = Regex.Match(value, @"^rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})(?:\s*,\s*(\d+(?:\.\d*)?|\.\d+))?\s*\)$", RegexOptions.IgnoreCase);
        byte C(int i) => (byte)Math.Min(255, int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture));
        return match.Success ? new SolidColorBrush(Color.FromArgb((byte)Math.Round((match.Groups[4].Success ? Math.Clamp(double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), 0, 1) : 1) * 255),
            C(1), C(2), C(3))) : null;
    }

    /// <summary>
    /// Extracts the colour from a background shorthand. It splits on whitespace, commas and slashes
    /// outside quotes and parentheses, and returns the first token CssBrush accepts. For example,
    /// "url(x.png) rgb(0, 0, 255) no-repeat" yields "rgb(0, 0, 255)".
    /// </summary>
    static string? BackgroundColorToken(string value)
    {
        int start = 0, depth = 0; char quote = default;
        // The loop runs one step past the end so that the last token is tested as well.
        for (var i = 0; i <= value.Length; i++)
        {
            if (i < value.Length)
            {
                var c = value[i];
                if (c == '\\') { i++; continue; }
                if (quote != default) { if (c == quote) quote = default; continue; }
                if (c is '"' or '\'') { quote = c; continue; }
                if (c == '(') { depth++; continue; }
                if (c == ')' && depth > 0) { depth--; continue; }
                if (depth > 0 || !(char.IsWhiteSpace(c) || c is ',' or '/')) continue;
            }
            if (i > start && CssBrush(value[start..i]) is not null) return value[start..i];
            start = i + 1;
        }
        return null;
    }

    /// <summary>
    /// The CSS colour, including one derived from the background shorthand, takes precedence over
    /// the bgcolor attribute.
    /// </summary>
    static IBrush? MailBackground(IElement element) =>
        CssBrush(MailCss(element).GetValueOrDefault("background-color")) ?? CssBrush(element.GetAttribute("bgcolor"));

    static string Alignment(IElement e)
    {
        // CSS text-align is inherited, so each ancestor is applied in turn and
        // centered mail copy does not depend on Avalonia defaults.
        string align = "left";
        foreach (var node in e.Ancestors().OfType<IElement>().Reverse().Append(e))
        {
            // A table starts its own alignment context; its align attribute
            // positions the table rather than its text.
            if (node.TagName == "TABLE") align = "left";
            var value = MailCss(node).GetValueOrDefault("text-align") ?? (node.TagName == "TABLE" ? null : node.GetAttribute("align"));
            // "inherit" and "unset" keep the inherited value, and "start" and "initial" mean left.
            if (!string.IsNullOrWhiteSpace(value) && value is not ("inherit" or "unset")) align = value!.ToLowerInvariant() is "start" or "initial" ? "left" : value.ToLowerInvariant();
        }
        return align;
    }

    static void AlignMedia(Control control, IElement e)
    {
        var css = MailCss(e);
        // An auto margin centres the control. A table uses its own align attribute, else the
        // alignment around it; anything else follows its inherited text-align.
        var align = css.GetValueOrDefault("margin")?.Contains("auto") == true || css.GetValueOrDefault("margin-left") == "auto" && css.GetValueOrDefault("margin-right") == "auto" ? "center" :
            e.TagName == "TABLE" ? e.GetAttribute("align") ?? Alignment(e.ParentElement ?? e) : Alignment(e);
        control.HorizontalAlignment = align.ToLowerInvariant() switch { "center" => Avalonia.Layout.HorizontalAlignment.Center, "right" => Avalonia.Layout.HorizontalAlignment.Right, _ => Avalonia.Layout.HorizontalAlignment.Left };
    }

    static FontFamily MailFont(string value)
    {
        // The first family in the list that is generic or installed wins. The generic names map to
        // fixed families, and one named family is resolved through ComposerFonts.Family instead;
        // with no match, Times New Roman is used.
        foreach (var requested in value.Split(','))
        {
            var name = requested.Trim().Trim('\'', '"');
            if (name.Equals("ANIMAX FONT", StringComparison.OrdinalIgnoreCase)) return ComposerFonts.Family("ANIMAX FONT");
            if (name.Equals("serif", StringComparison.OrdinalIgnoreCase)) return new FontFamily("Times New Roman");
            if (name.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)) return new FontFamily("Arial");
            if (name.Equals("monospace", StringComparison.OrdinalIgnoreCase)) return new FontFamily("Consolas");
            if (InstalledMailFonts.Value.Contains(name)) return new FontFamily(name);
        }
        return new FontFamily("Times New Roman");
    }

    /// <summary>
    /// Whitespace is preserved inside PRE or under any white-space value of pre, pre-wrap or
    /// break-spaces on the element or an ancestor.
    /// </summary>
    static bool PreserveWhite(IElement e) => e.Ancestors().OfType<IElement>().Append(e).Any(n =>
        n.TagName == "PRE" || MailCss(n).GetValueOrDefault("white-space") is "pre" or "pre-wrap" or "break-spaces");

    string Whitespace(string value, IElement parent) =>
        // Outside preformatted text, HTML collapses whitespace. Do not trim the
        // string itself: mixed-format text is split into separate runs, and
        // trimming would make the boundaries between them disappear.
        PreserveWhite(parent) ? value : Regex.Replace(value, @"[\t\n\r\f ]+", " ");

    SelectableTextBlock NewLine(IElement parent)
    {
        // Each new line starts from browser-like defaults, and ApplyInherited then layers the
        // whole ancestor chain onto it, so the line carries the cascaded style of its block.
        var line = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 16, FontFamily = new FontFamily("Times New Roman"),
            Foreground = MailInk, LineHeight = double.NaN };
        ApplyInherited(line, parent);
        return line;
    }

    /// <summary>
    /// Walks the children of one node into panel. Runs of text and inline elements share one
    /// SelectableTextBlock, the current line, and any block child first closes that line through
    /// Flush. Block children become their own controls or nested boxes that recurse into Blocks.
    /// </summary>
    void Blocks(StackPanel panel, INode node)
    {
        if (writingArea is not null && node is IElement writingElement && writingElement.HasAttribute("data-torterix-writing-slot"))
        {
            panel.Children.Add(writingArea());
            return;
        }
        panel.Spacing = 0;
        SelectableTextBlock? line = null;
        var parent = node as IElement;
        // Before a line is added, its block-level font and line height are fitted to the runs it
        // holds, and lines with no visible content are dropped.
        void Flush()
        {
            if (line is null) return;
            var runs = new List<(double Size, FontFamily Family, double Leading, bool Visible)>();
            bool media = false;
            // Follows nested spans to find each run's effective size, family and leading; a span
            // without its own value inherits the enclosing one.
            void Collect(InlineCollection items, double size, FontFamily family, double leading)
            {
                foreach (var item in items)
                {
                    if (item is Span child)
                    {
                        Collect(child.Inlines, child.IsSet(TextElement.FontSizeProperty) ? child.FontSize : size,
                            child.IsSet(TextElement.FontFamilyProperty) ? child.FontFamily : family,
                            spanLeading.GetValueOrDefault(child, leading));
                        continue;
                    }
                    if (item is Run run)
                    {
                        var content = run.Text;
                        if (content is null) continue;
                        var visible = content.Any(character => !char.IsWhiteSpace(character));
                        // Whitespace-only runs are ignored unless they hold the non-breaking space
                        // that a BR placeholder inserts.
                        if (!visible && !content.Contains('\u00A0')) continue;
                        runs.Add((size, family, leading, visible));
                    }
                    else if (item is InlineUIContainer) media = true;
                }
            }
            Collect(line.Inlines, line.FontSize, line.FontFamily, line.LineHeight);
            if (runs.Count > 0 && !media)
            {
                var first = runs[0];
                if (runs.All(r => r.Size == first.Size)) line.FontSize = first.Size;
                if (runs.All(r => Equals(r.Family, first.Family))) line.FontFamily = first.Family;
                // The line height is the largest leading among the runs, where a missing leading,
                // or one smaller than the size of a visible run, counts as 1.2 x size. For
                // example, runs of 14 px with no leading and 20 px with leading 30 give max(16.8,
                // 30) = 30.
                if (runs.All(r => double.IsNaN(r.Leading))) line.LineHeight = double.NaN;
                else line.LineHeight = runs.Max(r => !double.IsNaN(r.Leading) && !(r.Visible && r.Leading < r.Size) ? r.Leading : r.Size * 1.2);
            }
            // Lines with inline pictures or links use automatic height so embedded controls are
            // not clipped.
            if (media) line.LineHeight = double.NaN;
            if (runs.Count > 0 || media) panel.Children.Add(line);
            line = null;
        }
        // Adds one inline part to the current line, wrapped in a Span for each element in styles
        // from outer to inner. This lets an inline element that is split at its BR children keep
        // its formatting on every segment.
        void Flow(INode part, IElement context, List<IElement> styles)
        {
            if (part is IElement hidden && Hidden(hidden)) return;
            if (part is IElement { TagName: "BR" })
            {
                // Visible spacing is different from no height; give an empty row
                // a layout descendant so its full line height is retained.
                line ??= NewLine(((IElement)part).ParentElement ?? parent!);
                // An empty row between two breaks gets a non-breaking space so it keeps a full
                // line of height instead of collapsing.
                if (line.Inlines.Count == 0) line.Inlines.Add(new Run("\u00A0"));
                Flush();
                return;
            }
            // Whitespace at the start of a line carries no content and is dropped.
            if (part is IText textPart && line is null && Regex.IsMatch(textPart.Data, @"^[\t\n\r\f ]*$")) return;
            // An inline element that contains line breaks is flowed child by
            // child, carrying its styles, so that each break ends a line.
            if (part is IElement layoutChild && layoutChild.TagName != "A" && layoutChild.QuerySelector("br") is not null)
            {
                var childStyles = new List<IElement>(styles) { layoutChild };
                foreach (var child in layoutChild.ChildNodes) Flow(child, layoutChild, childStyles);
                return;
            }
            line ??= NewLine(parent!);
            var output = line.Inlines;
            foreach (var ancestor in styles)
            {
                var span = new Span(); Apply(span, ancestor);
                output.Add(span); output = span.Inlines;
            }
            AppendInline(output, part, context);
            // A picture or link anywhere inside the part switches the line to automatic height.
            if (part is IElement styled && (styled.TagName is "IMG" or "A" || styled.QuerySelector("img,a") is not null))
                line.LineHeight = double.NaN;
        }
        foreach (var child in node.ChildNodes)
        {
            // Both budgets are checked before each child; once either is spent, the remaining
            // children are skipped and the large-message note explains the cut.
            if (budget <= 0) break;
            if (textBudget <= 0) break;
            if (child is IElement hiddenChild && Hidden(hiddenChild)) continue;
            // Inline flow requires an element parent, because NewLine and Flow take their
            // inherited styles from it.
            if ((child is IText || child is IElement inlineElement && InlineTags.Contains(inlineElement.TagName) &&
                 MailCss(inlineElement).GetValueOrDefault("display") is not ("block" or "table")) && parent is not null)
            {
                if (line is null && child is IText t && Regex.IsMatch(t.Data, @"^[\t\n\r\f ]*$")) continue;
                Flow(child, parent, new());
            }
            else
            {
                Flush();
                if (child is not IElement e) continue;
                // Each block child costs one budget unit; when it is spent, the method returns
                // without the final Flush.
                if (budget-- <= 0) return;
                if (e.TagName == "IMG") { if (Image(e) is { } i) panel.Children.Add(i); continue; }
                // When Link returns null, the anchor falls through to the general box path below
                // and its children render as ordinary blocks.
                if (e.TagName == "A" && Link(e) is { } l) { panel.Children.Add(l); continue; }
                if (e.TagName == "TABLE") panel.Children.Add(Table(e));
                else if (e.TagName == "HR") { var v = new Border { Height = 1, Background = Ui.Line, Margin = new(0,10) }; Apply(v, e); panel.Children.Add(v); }
                else
                {
                    var inner = new StackPanel { Spacing = 0 };
                    var box = new MailLayoutBox { Child = inner };
                    // Fixed spacing below paragraphs, lists and headings, applied before Apply so
                    // that declared margins and padding can override it.
                    if (e.TagName is "P" or "PRE" or "UL" or "OL" or "DL") box.Margin = new(0,0,0,12);
                    if (e.TagName is "OL" or "UL") box.Padding = new(40,0,0,0);
                    if (e.TagName is "H1" or "H2" or "H3" or "H4") box.Margin = new(0,0,0,16);
                    if (e.TagName == "BLOCKQUOTE") { box.BorderBrush = Ui.Line; box.BorderThickness = new(3,0,0,0); box.Padding = new(12,2); box.Margin = new(0,8); }
                    Apply(box, e); Blocks(inner, e);
                    // The list marker goes into the item's first text line. An item whose first
                    // child is a box or table gets no marker.
                    if (e.TagName == "LI" && inner.Children.FirstOrDefault() is SelectableTextBlock firstLine)
                    {
                        var parentList = e.ParentElement;
                        var marker = "• ";
                        if (parentList?.TagName == "OL")
                        {
                            // The number starts at the list's start attribute or 1, a value
                            // attribute on any item resets it, and each preceding item adds one.
                            // For example, the third item of `<ol start="5">` is 7, and with
                            // value="10" on the second item the third is 11.
                            var value = int.TryParse(parentList.GetAttribute("start"), out var start) ? start : 1;
                            foreach (var item in parentList.Children.Where(x => x.TagName == "LI"))
                            {
                                if (int.TryParse(item.GetAttribute("value"), out var itemValue)) value = itemValue;
                                if (item == e) break;
                                value++;
                            }
                            marker = value.ToString(CultureInfo.InvariantCulture) + ". ";
                        }
                        // list-style-type none on either the item or its list removes the marker.
                        if (MailCss(e).GetValueOrDefault("list-style-type") == "none" || parentList is not null && MailCss(parentList).GetValueOrDefault("list-style-type") == "none") marker = "";
                        firstLine.Inlines.Insert(0, new Run(marker));
                    }
                    panel.Children.Add(box);
                }
            }
        }
        Flush();
    }

    void Inline(InlineCollection inline, INode node)
    {
        if (node is not IElement element) return;
        // Only element children are expanded here; text and inline children are handled by
        // AppendInline.
        foreach (var child in node.ChildNodes) AppendInline(inline, child, element);
    }

    void AppendInline(InlineCollection inline, INode child, IElement parent)
    {
        // Every node, including text, costs one budget unit, and nothing more is added once the
        // text budget is spent.
        if (budget-- <= 0 || textBudget <= 0) return;
        if (child is IText t)
        {
            var text = Whitespace(t.Data, parent);
            // Text is whitespace-collapsed and cut to the remaining text budget, so the last run
            // may end mid-word.
            text = text[..Math.Min(text.Length, textBudget)];
            textBudget -= text.Length;
            if (text.Length > 0) inline.Add(new Run(text));
            return;
        }

        if (child is not IElement e || Hidden(e)) return;
        // Inside a span, a BR is a LineBreak in the same text block, unlike Flow, which starts a
        // new line for it.
        if (e.TagName == "BR") { inline.Add(new LineBreak()); return; }
        if (e.TagName == "IMG")
        {
            if (Image(e) is { } image) inline.Add(new InlineUIContainer { Child = image });
            return;
        }
        // When Link returns null, the anchor becomes an ordinary styled span holding its children.
        if (e.TagName == "A" && Link(e) is { } link)
        {
            inline.Add(new InlineUIContainer { Child = link });
            return;
        }
        var span = new Span();
        Apply(span, e);
        Inline(span.Inlines, e);
        inline.Add(span);
    }

    Control Table(IElement table)
    {
        // The remaining budget caps how many cells this table may add, and one extra row is taken
        // only to detect that the limit was passed.
        int cellLimit = Math.Max(1, budget), rowLimit = cellLimit + 1;
        var rows = table.QuerySelectorAll("tr")
            .Where(r => r.Ancestors().OfType<IElement>().FirstOrDefault(e => e.TagName == "TABLE") == table && !Hidden(r)).Take(rowLimit).ToList();
        if (rows.Count > cellLimit) { rows.RemoveAt(cellLimit); layoutClipped = true; }
        var cells = new List<MailCell>();
        var (rowCount, columnCount) = (0, 1);
        // Holds, for each of up to 64 columns, the first row index at which that column is free
        // again after a rowspan.
        var occupied = new int[64]; // end row per column
        for (int row = 0; row < rows.Count; row++)
        {
            // rowCount marks the end of the current section, meaning consecutive rows that share a
            // parent such as thead or tbody; rowspans cannot reach past it.
            if (row == rowCount)
            {
                // Rows of the same section bound the reach of rowspan values.
                rowCount = row + 1;
                while (rowCount < rows.Count && rows[rowCount].ParentElement == rows[row].ParentElement) rowCount++;
            }
            int column = 0;
            foreach (var e in rows[row].Children.Where(e => e.TagName is "TD" or "TH"))
            {
                if (Hidden(e)) continue;
                int.TryParse(e.GetAttribute("colspan"), out var rawCol); var cspan = Math.Min(64, Math.Max(1, rawCol));
                // Never place a table cell outside the declared table. A tiny
                // trap message must be truncated, not allowed to expand Avalonia.
                while (column <= 64 - cspan)
                {
                    int free = 0; while (free < cspan && occupied[column + free] <= row) free++;
                    if (free == cspan) break;
                    column += free + 1;
                }
                if (column > 64 - cspan || cells.Count >= cellLimit) { layoutClipped = true; break; }
                // A declared colspan above 64 is truncated to 64, and the table is marked as
                // clipped.
                if (rawCol > 64) layoutClipped = true;
                var requestedRows = int.TryParse(e.GetAttribute("rowspan"), out var rawRows) ? rawRows : 1;
                // rowspan="0" spans to the end of the section; other values are clamped to it. For
                // example, rowspan="5" at row 2 of a section ending at row 4 becomes 2.
                int rspan = requestedRows == 0 ? rowCount - row : Math.Clamp(requestedRows, 1, rowCount - row);
                cells.Add(new(e, row, column, rspan, cspan));
                for (int c = column; c < column + cspan; c++) occupied[c] = row + rspan;
                column += cspan; columnCount = Math.Max(columnCount, column);
            }
            if (cells.Count >= cellLimit) { layoutClipped = true; break; }
        }
        var width = MailCss(table).GetValueOrDefault("width") ?? table.GetAttribute("width");
        var grid = new MailTableGrid
        {
            ColumnSpacing = Math.Clamp(Pixels(table.GetAttribute("cellspacing")) ?? 0, 0, 16),
            RowSpacing = 0,
            HasDeclaredWidth = !string.IsNullOrWhiteSpace(width)
        };
        var columns = new string?[columnCount];
        // Only an actual column element may define a whole table column.
        var colElements = table.Children.SelectMany(e => e.TagName == "COLGROUP" && e.Children.Length > 0 ? e.Children.Where(c => c.TagName == "COL") :
            e.TagName is "COL" or "COLGROUP" ? new[] { e } : Array.Empty<IElement>()).ToList();
        int columnIndex = 0;
        foreach (var c in colElements)
        {
            var repeat = int.TryParse(c.GetAttribute("span"), out var r) ? Math.Clamp(r, 1, 64) : 1;
            // A `col` without its own width inherits its colgroup's width, and span repeats the
            // same width across up to 64 columns.
            var inherited = DeclaredWidth(c) ?? (c.ParentElement?.TagName == "COLGROUP" ? DeclaredWidth(c.ParentElement) : null);
            for (int k = 0; k < repeat && columnIndex < columnCount; k++) columns[columnIndex++] = inherited;
            if (columnIndex == columnCount) break;
        }
        // Single-span cells supply widths for columns no column element sized;
        // a cell holding only a small picture reserves its width plus some room.
        foreach (var cell in cells)
            if (cell.ColumnSpan == 1 && columns[cell.Column] is null)
            {
                var e = cell.Element;
                columns[cell.Column] = DeclaredWidth(e);
                // A cell holding only a picture of at most 96 px reserves that width plus 16. For
                // example, a 40 px icon gives its column 56 px.
                if (columns[cell.Column] is null && e.Children.Length == 1 && e.FirstElementChild?.TagName == "IMG" &&
                    Pixels(DeclaredWidth(e.FirstElementChild)) is { } imageWidth && imageWidth > 0 && imageWidth <= 96)
                    columns[cell.Column] = (imageWidth + 16).ToString(CultureInfo.InvariantCulture);
            }
        foreach (var width0 in columns)
        {
            var length = GridLength.Auto;
            // A single-column table always fills its width. Percentages become star weights, so
            // 30% and 70% share the space in that ratio, positive pixel widths are fixed, and
            // anything else is Auto.
            if (columnCount == 1) length = new(100, GridUnitType.Star);
            else if (width0?.EndsWith('%') == true && double.TryParse(width0[..^1], CultureInfo.InvariantCulture, out var percent) && double.IsFinite(percent)) length = new(Math.Clamp(percent, .01, 100), GridUnitType.Star);
            else if (Pixels(width0) is { } px && px > 0) length = new(px);
            grid.ColumnDefinitions.Add(new(length)); grid.ColumnWidths.Add(length);
        }
        foreach (var row in rows)
            grid.RowDefinitions.Add(new(GridLength.Auto) { MinHeight = Math.Clamp(Pixels(MailCss(row).GetValueOrDefault("height") ?? row.GetAttribute("height")) ?? 0, 0, 700) });
        var padding = Math.Clamp(Pixels(table.GetAttribute("cellpadding")) ?? 0, 0, 80);

        // Each cell costs one budget unit; cells left over when the budget ends are not rendered.
        foreach (var item in cells)
        {
            if (budget-- <= 0) break;
            var e = item.Element;
            var panel = new StackPanel { Spacing = 0 };
            Blocks(panel, e);
            var cell = new MailLayoutBox { Child = panel, Padding = new(padding) };
            // Row styles are applied before cell styles, so a cell's own declarations override
            // those of its row.
            Apply(cell, rows[item.Row]);
            Apply(cell, e);
            // Column widths are table properties, not necessarily per-cell ones.
            cell.WidthPercent = null; cell.PreferredWidth = null;
            cell.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            panel.VerticalAlignment = (MailCss(e).GetValueOrDefault("vertical-align") ?? e.GetAttribute("valign")) switch
            { "top" => Avalonia.Layout.VerticalAlignment.Top, "bottom" => Avalonia.Layout.VerticalAlignment.Bottom, _ => Avalonia.Layout.VerticalAlignment.Center };
            // Any positive border attribute gives every cell the same thin border, whatever its
            // value.
            if (int.TryParse(table.GetAttribute("border"), out var borderWidth) && borderWidth > 0) { cell.BorderBrush = Brush.Parse("#CCD5DB"); cell.BorderThickness = new(.5); }
            Grid.SetColumn(cell, item.Column); Grid.SetRow(cell, item.Row);
            Grid.SetColumnSpan(cell, item.ColumnSpan); Grid.SetRowSpan(cell, item.RowSpan);
            grid.Children.Add(cell);
        }
        var outer = new MailLayoutBox { Child = grid, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        Apply(outer, table);
        // Tables with a declared width are aligned inside Apply through the layout box; the rest
        // are aligned here.
        if (string.IsNullOrWhiteSpace(width)) AlignMedia(outer, table);
        return outer;
    }

    void ApplyInherited(AvaloniaObject target, IElement element)
    {
        // Applies ancestors from the root down to the element itself, so the nearest declaration
        // of each property wins.
        foreach (var ancestor in element.Ancestors().OfType<IElement>().Reverse().Append(element)) Apply(target, ancestor);
    }

    void Apply(AvaloniaObject target, IElement element)
    {
        var css = MailCss(element);
        if (target is TextBlock text)
        {
            // Heading tags get bold text here, while their size comes from ElementType below,
            // which also sets 27, 22 or 18 unless CSS overrides it.
            if (element.TagName is "H1" or "H2" or "H3" or "H4") { text.FontSize = element.TagName == "H1" ? 27 : element.TagName == "H2" ? 22 : 18; text.FontWeight = FontWeight.Bold; }
            text.TextAlignment = Alignment(element) switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, "justify" => TextAlignment.Justify, _ => TextAlignment.Left };
            if (CssBrush(css.GetValueOrDefault("color") ?? element.GetAttribute("color")) is { } c) text.Foreground = c;
            if (element.TagName is "B" or "STRONG" or "TH") text.FontWeight = FontWeight.Bold;
            if (element.TagName is "I" or "EM") text.FontStyle = FontStyle.Italic;
            if (element.TagName is "PRE" or "CODE") text.FontFamily = new FontFamily("Consolas");
        }
        if (target is Span span)
        {
            if (element.TagName is "STRONG" or "B") span.FontWeight = FontWeight.Bold;
            if (element.TagName is "I" or "EM") span.FontStyle = FontStyle.Italic;
            if (element.TagName == "U") span.TextDecorations = TextDecorations.Underline;
            if (element.TagName == "CODE") span.FontFamily = new FontFamily("Consolas");
        }
        if (target is TextBlock or Span)
        {
            // The cascaded size and line height are applied to every text target, overriding
            // values set just above.
            var size = ElementType(element);
            if (target is TextBlock block) { block.FontSize = size.Size; block.LineHeight = size.LineHeight; }
            else if (target is Span fragment) { fragment.FontSize = size.Size; spanLeading[fragment] = size.LineHeight; }
            // Legacy FONT face and color attributes are applied before the CSS loop, so a style
            // declaration on the same element wins.
            if (element.TagName == "FONT")
            {
                if (element.GetAttribute("face") is { } family)
                    if (target is TextBlock fontBlock) fontBlock.FontFamily = MailFont(family);
                    else if (target is Span fontSpan) fontSpan.FontFamily = MailFont(family);
                if (CssBrush(element.GetAttribute("color")) is { } brush)
                    if (target is TextBlock colorBlock) colorBlock.Foreground = brush;
                    else if (target is Span colorSpan) colorSpan.Foreground = brush;
            }
        }
        foreach (var (p, value) in css)
        {
            if (p == "color" && CssBrush(value) is { } color)
                if (target is TextBlock colorBlock) colorBlock.Foreground = color;
                else if (target is Span colorSpan) colorSpan.Foreground = color;
            if (p == "font-family")
            {
                var family = MailFont(value);
                if (target is TextBlock textBlock) textBlock.FontFamily = family;
                else if (target is Span textSpan) textSpan.FontFamily = family;
            }
            if (p == "font-weight")
            {
                // "bold" and "bolder" map to 700, numbers are clamped to 100..900, and anything
                // else, including "normal" and "lighter", is 400.
                var weight = (FontWeight)(value is "bold" or "bolder" ? 700 : int.TryParse(value, out var given) ? Math.Clamp(given, 100, 900) : 400);
                if (target is TextBlock textBlock) textBlock.FontWeight = weight;
                else if (target is Span textSpan) textSpan.FontWeight = weight;
            }
            if (p == "font-style")
            {
                var style = value is "italic" or "oblique" ? FontStyle.Italic : FontStyle.Normal;
                if (target is TextBlock textBlock) textBlock.FontStyle = style;
                else if (target is Span textSpan) textSpan.FontStyle = style;
            }
            if (p == "text-decoration")
            {
                // Underline wins when both decorations are listed; any other value clears the
                // decoration.
                var decoration = value.Contains("underline") ? TextDecorations.Underline :
                    value.Contains("line-through") ? TextDecorations.Strikethrough : null;
                if (target is TextBlock textBlock) textBlock.TextDecorations = decoration;
                else if (target is Span textSpan) textSpan.TextDecorations = decoration;
            }
        }
        // The rest applies only to boxes: backgrounds, spacing, borders, sizes and background
        // pictures.
        if (target is not Border border) return;
        if (MailBackground(element) is { } background) border.Background = background;
        if (css.TryGetValue("padding", out var padding)) border.Padding = Sides(padding, true);
        if (css.TryGetValue("margin", out var margin)) { border.Margin = Sides(margin); if (margin.Contains("auto")) border.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center; }
        (string Property, Thickness Value, Action<Thickness> Assign)[] edges = [("padding", border.Padding, v => border.Padding = v), ("margin", border.Margin, v => border.Margin = v)];
        // Reads one border declaration. The width is the first token Pixels accepts; without one
        // it is 1 unless the value mentions "none" without "thin". Widths are clamped to 0..16,
        // and the first token that parses as a colour sets the brush, with grey as the fallback.
        // For example, "2px solid red" gives 2 red, "solid" gives 1 and "none" gives 0.
        void SetEdge(string property, int edge = -1)
        {
            if (!css.TryGetValue(property, out var raw)) return;
            var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var declared = parts.Select(part => Pixels(part)).FirstOrDefault(part => part.HasValue);
            var value = declared ?? (raw.Contains("thin") || !raw.Contains("none") ? 1 : 0);
            value = Math.Clamp(value, 0, 16);
            if (parts.Select(part => CssBrush(part)).FirstOrDefault(b => b is not null) is { } brush) border.BorderBrush = brush;
            border.BorderBrush ??= Brush.Parse("#DADCE0");
            var t = border.BorderThickness;
            // Edge -1, the shorthand, sets all four sides; the per-side calls that follow then
            // override single sides.
            border.BorderThickness = edge switch { 0 => new(t.Left,value,t.Right,t.Bottom), 1 => new(t.Left,t.Top,value,t.Bottom),
                2 => new(t.Left,t.Top,t.Right,value), 3 => new(value,t.Top,t.Right,t.Bottom), _ => new(value) };
        }
        foreach (var (property, current, assign) in edges)
        {
            var values = current;
            foreach (var side in new[] { "top", "right", "bottom", "left" })
                if (css.TryGetValue(property + "-" + side, out var raw) && Pixels(raw) is { } px)
                {
                    px = property == "padding" ? Math.Clamp(px, 0, 160) : Math.Clamp(px, -160, 160);
                    values = side switch { "top" => new(values.Left,px,values.Right,values.Bottom), "right" => new(values.Left,values.Top,px,values.Bottom),
                        "bottom" => new(values.Left,values.Top,values.Right,px), _ => new(px,values.Top,values.Right,values.Bottom) };
                }
            assign(values);
        }
        SetEdge("border");
        SetEdge("border-top", 0);
        SetEdge("border-right", 1);
        SetEdge("border-bottom", 2);
        SetEdge("border-left", 3);
        // Explicit border-width, border-color and border-style none are applied last and override
        // the shorthands.
        if (css.TryGetValue("border-width", out var borderWidth)) border.BorderThickness = borderWidth == "thin" ? new(1) : Sides(borderWidth, true);
        if (CssBrush(css.GetValueOrDefault("border-color")) is { } borderBrush) border.BorderBrush = borderBrush;
        if (css.GetValueOrDefault("border-style") == "none") border.BorderThickness = new(0);
        if (Pixels(css.GetValueOrDefault("border-radius")) is { } radius) border.CornerRadius = new(Math.Clamp(radius, 0, 100));
        if (Pixels(css.GetValueOrDefault("min-height")) is { } minHeight) border.MinHeight = Math.Clamp(minHeight, 0, 1600);
        // A declared height, from CSS or the attribute, overrides min-height and is clamped to
        // 700.
        if (Pixels(css.GetValueOrDefault("height") ?? element.GetAttribute("height")) is { } height) border.MinHeight = Math.Clamp(height, 0, 700);
        if (Pixels(css.GetValueOrDefault("max-width")) is { } maximum && maximum > 0) border.MaxWidth = maximum;
        // MailLayoutBox receives the percentage top padding, a percentage width as a share, or a
        // pixel width as its preferred width, with max-width as the fallback; any such width also
        // aligns the box.
        if (border is MailLayoutBox layout)
        {
            // Percentage padding and widths are kept as shares for the layout
            // box; fixed widths become its preferred width.
            if (css.GetValueOrDefault("padding-top") is { } top && top.EndsWith('%') && double.TryParse(top[..^1], CultureInfo.InvariantCulture, out var topPercent))
                layout.PaddingTopPercent = Math.Clamp(topPercent, 0, 200);
            var declaredWidth = DeclaredWidth(element);
            if (declaredWidth?.EndsWith('%') == true &&
                double.TryParse(declaredWidth[..^1], CultureInfo.InvariantCulture, out var percent))
                layout.WidthPercent = Math.Clamp(percent, 1, 100);
            else if (Pixels(declaredWidth) is { } preferredWidth && preferredWidth > 0)
                layout.PreferredWidth = preferredWidth;
            if (Pixels(css.GetValueOrDefault("max-width")) is { } maximumWidth && maximumWidth > 0)
                layout.PreferredWidth ??= maximumWidth;
            if (layout.PreferredWidth is not null || layout.WidthPercent is not null) AlignMedia(layout, element);
        }
        // The background picture comes last, after the solid background, so it replaces the colour
        // brush when one is found.
        ApplyBackground(border, element);
    }

    /// <summary>
    /// Entries are keyed weakly by element, so parsed styles live no longer than the parsed
    /// document.
    /// </summary>
    static Dictionary<string, string> MailCss(IElement element) => StyleCache.GetValue(element, ParseMailCss);

    /// <summary>
    /// Parses an element's style attribute. A later declaration replaces an earlier one unless the
    /// earlier one was marked !important and the later one is not.
    /// </summary>
    static Dictionary<string, string> ParseMailCss(IElement element)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var important = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Set(string key, string value, bool priority)
        {
            if (important.Contains(key) && !priority) return;
            result[key] = value; if (priority) important.Add(key);
        }
        foreach (var declaration in Declarations(element.GetAttribute("style") ?? ""))
        {
            var index = declaration.IndexOf(':');
            if (index <= 0) continue;
            var key = declaration[..index].Trim().ToLowerInvariant();
            var value = declaration[(index + 1)..].Trim();
            var priority = Regex.IsMatch(value, @"!\s*important\s*$", RegexOptions.IgnoreCase);
            if (priority) value = Regex.Replace(value, @"\s*!\s*important\s*$", "", RegexOptions.IgnoreCase);
            // The background shorthand also records a background-color, from its first colour
            // token or "transparent", alongside the shorthand itself.
            if (key == "background") Set("background-color", BackgroundColorToken(value) ?? "transparent", priority);
            if (key != "font") Set(key, value, priority);
            else if (FontShorthand.Match(value) is { Success: true } font)
            {
                var words = font.Groups["prefix"].Value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Set("font-style", words.FirstOrDefault(m => m is "italic" or "oblique") ?? "normal", priority);
                Set("font-weight", words.FirstOrDefault(m => m is "bold" or "bolder" or "lighter" || char.IsDigit(m[0])) ?? "normal", priority);
                Set("font-size", font.Groups["size"].Value, priority);
                Set("line-height", font.Groups["leading"].Success ? font.Groups["leading"].Value : "normal", priority);
                Set("font-family", font.Groups["family"].Value, priority);
            }
        }
        return result;
    }

    // Inline font shorthand. Large generated newsletters contain a lot of it;
    // a linear match avoids regex backtracking and rejects declarations such
    // as "arial serif" that have no valid size.
    static readonly Regex FontShorthand = new(@"^(?<prefix>(?:(?:normal|italic|oblique|small-caps|bold|bolder|lighter|[1-9]00)\s+)*)(?<size>(?:\d+(?:\.\d*)?|\.\d+)(?:px|pt|em|rem|%|in|cm|mm|pc)|0|xx-small|x-small|small|medium|large|x-large|xx-large|smaller|larger)(?:\s*/\s*(?<leading>normal|(?:\d+(?:\.\d*)?|\.\d+)(?:px|pt|em|rem|%|in|cm|mm|pc)?))?\s+(?<family>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Splits a declaration list on semicolons outside quotes and parentheses, so a value like
    /// url("a;b.png") stays whole; a backslash skips the next character.
    /// </summary>
    static IEnumerable<string> Declarations(string css)
    {
        var start = 0; int depth = 0; char quote = default;
        for (int i = 0; i < css.Length; i++)
        {
            var c = css[i];
            if (c == '\\') { i++; continue; }
            if (quote != default) { if (c == quote) quote = default; continue; }
            if (c is '"' or '\'') { quote = c; continue; }
            if (c == '(') { depth++; continue; }
            if (c == ')' && depth > 0) { depth--; continue; }
            if (c != ';' || depth != 0) continue;
            yield return css[start..i]; start = i + 1;
        }
        if (start < css.Length) yield return css[start..];
    }

    /// <summary>
    /// Cached per element; ComputeType recurses through parents, so each ancestor's type is
    /// computed only once per document.
    /// </summary>
    static MailType ElementType(IElement element) => TypeCache.GetValue(element, ComputeType);

    static MailType ComputeType(IElement element)
    {
        var parent = element.ParentElement;
        var inherited = parent is not null ? ElementType(parent) : DefaultType;
        var css = MailCss(element);
        // Heading tags set a base size. rem values resolve against the root element's size, while
        // the root itself and parentless elements use 16.
        double specified = element.TagName switch { "H1" => 27, "H2" => 22, "H3" or "H4" => 18, _ => inherited.Size },
            reference = element.ParentElement is not null && element.Owner?.DocumentElement is { } root && root != element
                ? ElementType(root).Size : DefaultType.Size;
        if (element.TagName == "FONT" && element.GetAttribute("size")?.Trim() is { Length: > 0 } attribute &&
            int.TryParse(attribute, NumberStyles.Integer, CultureInfo.InvariantCulture, out var browserSize))
        {
            var level = Math.Clamp(browserSize, -7, 7);
            // Signed HTML3 `size` values are relative to the default level 3;
            // unsigned ones use the absolute 1-7 scale.
            level = Math.Clamp(level + (attribute[0] is '+' or '-' ? 3 : 0), 1, 7);
            specified = level switch { 1 => 10, 2 => 13, 3 => 16, 4 => 18, 5 => 24, 6 => 32, _ => 48 };
        }
        if (css.TryGetValue("font-size", out var raw))
        {
            // Keywords map to fixed sizes or scale the inherited size by 1.2; percentages and em
            // scale the inherited size, and unparseable values keep the size chosen so far.
            specified = raw.ToLowerInvariant() switch
            {
                "xx-small" => 9, "x-small" => 10, "small" => 13, "medium" or "initial" => 16,
                "large" => 18, "x-large" => 24, "xx-large" => 32, "smaller" => inherited.Size / 1.2,
                "larger" => inherited.Size * 1.2, "inherit" or "unset" => inherited.Size,
                _ => RelativeLength(raw, inherited.Size, reference) ?? specified
            };
        }
        specified = Math.Clamp(specified, 1, 72);
        // Line height is inherited unless declared. Unitless numbers are stored as multipliers so
        // that each descendant rescales them with its own size, while lengths and percentages
        // resolve to pixels now. For example, 1.5 under a 20 px child gives 30, but "150%" at 16
        // px becomes a fixed 24 for all descendants.
        var leading = inherited.Leading; var multiplier = inherited.Multiplier;
        if (css.TryGetValue("line-height", out raw))
        {
            if (raw.Equals("normal", StringComparison.OrdinalIgnoreCase) || raw.Equals("initial", StringComparison.OrdinalIgnoreCase))
                (leading, multiplier) = (double.NaN, false);
            else if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value >= 0)
                (leading, multiplier) = (value, true);
            else if (RelativeLength(raw, specified, reference) is { } absolute)
                (leading, multiplier) = (absolute, false);
        }
        return new(specified, leading, multiplier);
    }

    sealed record MailType(double Size, double Leading, bool Multiplier)
    {
        /// <summary>
        /// NaN means normal line height. Otherwise the result is clamped to 1..160, with
        /// multipliers scaled by the font size.
        /// </summary>
        public double LineHeight => double.IsNaN(Leading) ? double.NaN :
            Math.Clamp(Multiplier ? Leading * Size : Leading, 1, 160);
    }

    static double? RelativeLength(string value, double font, double rootFont)
    {
        // Percentages and em are relative to the given font size; rem, checked by suffix, uses the
        // root size instead.
        if (value.EndsWith('%') && double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) &&
            double.IsFinite(percent)) return font * percent / 100;
        // rem is defined by the root element, not by the element being resolved.
        return Pixels(value, value.EndsWith("rem", StringComparison.OrdinalIgnoreCase) ? rootFont : font);
    }

    /// <summary>
    /// Unescapes and strips angle brackets so that "cid:logo%40host" and the Content-ID
    /// "&lt;logo@host&gt;" compare equal.
    /// </summary>
    internal static string ContentIdValue(string value) => Uri.UnescapeDataString(value).Trim('<', '>');

    /// <summary>
    /// A percentage is taken of the basis, other values go through Pixels, and anything else gives
    /// the fallback. For example, "50%" of 600 is 300, and "auto" returns the fallback.
    /// </summary>
    internal static double CssLength(string value, double basis, double fallback) =>
        value.EndsWith('%') && double.TryParse(value[..^1], CultureInfo.InvariantCulture, out var percent)
            ? basis * percent / 100 : Pixels(value) ?? fallback;

    /// <summary>
    /// Keywords place the picture at the start, middle or end of the free space; other values are
    /// lengths or percentages of that free space. For example, "25%" with 100 px spare gives 25.
    /// </summary>
    internal static double CssOffset(string value, double space) => value switch
    {
        "center" => space / 2,
        "right" or "bottom" => space,
        "left" or "top" => 0,
        _ => CssLength(value, space, 0)
    };

    /// <summary>
    /// The CSS width, including one inlined from a stylesheet, takes precedence over the width
    /// attribute.
    /// </summary>
    internal static string? DeclaredWidth(IElement element) =>
        MailCss(element).GetValueOrDefault("width") ?? element.GetAttribute("width");

    /// <summary>
    /// Produces plain text using the same stylesheet, omission and hidden rules as the renderer.
    /// Pending line breaks and separators are written only before the next visible character, so
    /// the output never starts or ends with them. For example,
    /// "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" gives A, a blank line, then B.
    /// </summary>
    internal static string ReadableText(string html)
    {
        using var document = new HtmlParser().ParseDocument(html);
        ApplyStylesheets(document);
        foreach (var element in document.QuerySelectorAll(OmittedElements)) element.Remove();
        var result = new System.Text.StringBuilder(); int breaks = 0; char separator = default;
        void Flush()
        {
            if (result.Length > 0)
            {
                // Pending line breaks take priority over a pending space or tab.
                if (breaks > 0) for (int i = 0; i < breaks; i++) result.AppendLine();
                else if (separator != default) result.Append(separator);
            }
            breaks = 0; separator = default;
        }
        void Words(string value, bool verbatim)
        {
            // Preformatted text is copied unchanged; other text collapses any whitespace run into
            // one pending space.
            if (verbatim) { if (value.Length > 0) { Flush(); result.Append(value); } return; }
            foreach (var c in value)
                if (c is ' ' or '\t' or '\n' or '\r' or '\f')
                {
                    if (separator == default) separator = ' ';
                }
                else
                {
                    Flush();
                    result.Append(c);
                }
        }
        void Walk(IElement element, bool verbatim)
        {
            if (Hidden(element)) return;
            // Consecutive BR elements add at most two line breaks.
            if (element.TagName == "BR") { breaks = Math.Min(2, breaks + 1); return; }
            if (element.TagName == "IMG") { Words(element.GetAttribute("alt") ?? "", false); return; }
            // Paragraphs, headings and quotes request a blank line before and after; other block
            // tags request a single line break.
            var before = element.TagName switch { "P" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6" or "BLOCKQUOTE" => 2,
                "DIV" or "TR" or "HR" or "LI" or "PRE" or "SECTION" or "TABLE" => 1, _ => 0 };
            breaks = Math.Max(breaks, before);
            verbatim |= element.TagName == "PRE";
            foreach (var child in element.ChildNodes)
                if (child is IText t) Words(t.Data, verbatim);
                else if (child is IElement e) Walk(e, verbatim);
            // A cell ends with a pending tab, so neighbouring cells on one row are tab-separated.
            if (element.TagName is "TD" or "TH") separator = '\t';
            breaks = Math.Max(breaks, before);
        }
        if (document.Body is { } body) Walk(body, false);
        return result.ToString();
    }

    /// <summary>
    /// Builds a self-contained HTML copy of the letter for quoting, or null when it is too large or
    /// cannot be prepared. Hidden and active content is removed, referenced pictures are embedded
    /// as data URLs within size limits, and the result is passed through Signatures.Html.
    /// </summary>
    internal static QuotedLetter? PrepareQuote(MimeMessage message, string heading, string text, string? html)
    {
        // Input larger than 4,000,000 characters, or with more than 2000 elements in the body, is
        // not quoted.
        if (string.IsNullOrEmpty(html) || html.Length > 4_000_000) return null;
        using var document = new HtmlParser().ParseDocument(html);
        if (document.Body is not { } body || body.QuerySelectorAll("*").Length > 2000) return null;
        ApplyStylesheets(document);
        foreach (var element in document.QuerySelectorAll("script,style,iframe,object,embed,form,input,button,video,audio,head,template,svg,math,link,base,meta")) element.Remove();
        // Stylesheets are inlined first, so hidden elements can be dropped from
        // this copy with the same result the native renderer shows.
        foreach (var hidden in body.QuerySelectorAll("*").Where(Hidden).ToArray()) hidden.Remove();
        var parts = message.BodyParts.OfType<MimeKit.MimePart>().Where(p => p.Content is not null && !p.IsAttachment).ToArray();
        var cache = new Dictionary<string, string>(StringComparer.Ordinal);
        long promoted = 0;
        int documentedSize = 0;
        foreach (var image in body.QuerySelectorAll("img"))
        {
            var source = image.GetAttribute("src") ?? "";
            // The replacement is computed once per source string and reused for repeats of the
            // same picture.
            if (!cache.TryGetValue(source, out var replacement))
            {
                replacement = "";
                byte[] data = []; string type = "";
                if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    Signatures.TryImageData(source, out data, out type);
                else
                {
                    // Check only the MIME part matching this image reference rather
                    // than decoding every attachment for each image. Only the three
                    // normalized raster types are reconstructed below.
                    bool cid = source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase);
                    string id = cid ? Uri.UnescapeDataString(source[4..]).Trim('<', '>') : "";
                    var part = parts.FirstOrDefault(p => cid ? id.Length > 0 && string.Equals(p.ContentId, id, StringComparison.OrdinalIgnoreCase) :
                        source.Length > 0 && p.ContentLocation?.OriginalString == source);
                    // Only non-attachment PNG, JPEG or GIF parts whose seekable stream holds at
                    // most 2,800,000 bytes are decoded.
                    if (part?.Content is { Stream: { CanSeek: true } mimeStream } content && mimeStream.Length <= 2_800_000 &&
                        part.ContentType.MimeType.ToLowerInvariant() is "image/png" or "image/jpeg" or "image/gif")
                    {
                        using var stream = new MemoryStream();
                        content.DecodeTo(stream);
                        data = stream.ToArray(); type = part.ContentType.MimeType.ToLowerInvariant();
                    }
                }
                // Each picture may add at most 2,000,000 bytes, and all embedded pictures together
                // at most 2,800,000. The built data URL is kept only if Signatures.TryImageData
                // accepts it.
                if (data.Length > 0 && data.Length <= 2_000_000 && promoted + data.Length <= 2_800_000 && type.Length > 0)
                {
                    var candidate = "data:" + type + ";base64," + Convert.ToBase64String(data);
                    byte[] checkedData = []; string checkedType = "";
                    if (Signatures.TryImageData(candidate, out checkedData, out checkedType)) { replacement = candidate; promoted += data.Length; }
                }
                cache[source] = replacement;
            }
            // Repeats reuse the same string but still count toward the 3,740,000-character total.
            // For example, a 1,000,000-character data URL used four times becomes alt text on its
            // fourth use; a picture with no replacement always becomes its alt text.
            if (replacement.Length == 0 || replacement.Length + documentedSize > 3_740_000) image.Replace(document.CreateTextNode(image.GetAttribute("alt") ?? ""));
            else { image.SetAttribute("src", replacement); documentedSize += replacement.Length; }
        }
        // Body children move into a div that keeps the body's style and bgcolor, so the quoted
        // copy keeps its page background.
        var rebuilt = document.CreateElement("div");
        var bodyStyle = body.GetAttribute("style");
        if (bodyStyle is not null) rebuilt.SetAttribute("style", bodyStyle);
        var bodyBackground = body.GetAttribute("bgcolor");
        if (bodyBackground is not null) rebuilt.SetAttribute("bgcolor", bodyBackground);
        // ToArray takes a snapshot first, because appending each child removes it from body's live
        // child list.
        foreach (var child in body.ChildNodes.ToArray()) rebuilt.AppendChild(child);
        try
        {
            var quoted = Signatures.Html(new EmailSignature("quote", "", "html", rebuilt.OuterHtml), false, true);
            return string.IsNullOrWhiteSpace(quoted) ? null : new QuotedLetter(heading, text, quoted);
        }
        catch (InvalidDataException) { return null; }
    }
}
