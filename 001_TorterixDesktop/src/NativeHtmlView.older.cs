/*
 * Renders an email's HTML body as a tree of native Avalonia controls rather than in a browser. The
 * constructor parses the HTML with AngleSharp, finds a base URI, folds `<style>` rules into each
 * element's style attribute and removes scripts, media, forms and the head. It then walks the
 * body: Blocks gathers runs of inline content into SelectableTextBlocks and turns block elements
 * into boxes, tables into grids, links into buttons and images into pictures. Remote pictures are
 * only queued and are shown later by LoadImages through the MailImageCache. Node and text budgets
 * bound the work on huge messages, and Dispose cancels loads and frees every decoded bitmap and
 * animation.
 */
using Torterix;
using Torterix.Core;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using MimeKit;
using System.Text.RegularExpressions;

namespace Torterix.Desktop;

/// <summary>
/// Derives from Border so the whole message sits on one padded white card. It is disposable because
/// it owns decoded bitmaps, animated artwork and a cancellation source, and none of these are
/// released until Dispose runs.
/// </summary>
internal sealed class NativeHtmlView : Border, IDisposable
{
    /// <summary>
    /// Default text colour for new lines; CSS colour declarations and colour attributes replace it
    /// per element.
    /// </summary>
    private static readonly IBrush MailInk = Brushes.Black;
    /// <summary>
    /// Muted colour for status text, image placeholders and the large-message notice.
    /// </summary>
    private static readonly IBrush MailMuted = Brush.Parse("#667583");
    /// <summary>
    /// Tag names are uppercase because AngleSharp reports HTML TagName in uppercase. Children with
    /// these tags flow into the current text line, unless their own style sets display to block or
    /// table.
    /// </summary>
    private static readonly HashSet<string> InlineTags = ["BR", "SPAN", "B", "STRONG", "I", "EM", "U", "S", "STRIKE", "A", "CODE", "IMG", "SMALL", "BIG", "FONT", "SUB", "SUP", "LABEL"];
    /// <summary>
    /// Lazy, so the system font inventory is enumerated only once, on the first font-family lookup.
    /// It is case-insensitive, so a requested "arial" matches an installed "Arial".
    /// </summary>
    private static readonly Lazy<HashSet<string>> InstalledMailFonts = new(() => FontManager.Current.SystemFonts.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Factory for a control that Blocks inserts in place of any element carrying the
    /// data-torterix-writing-slot attribute; while it is null, that attribute has no effect.
    /// </summary>
    private readonly Func<Control> writingArea;
    private readonly MimeMessage message;
    private readonly MailImageCache cache;
    /// <summary>
    /// Queried at the start of each LoadImages call, not cached; when the caller passes nothing it
    /// always reports online.
    /// </summary>
    private readonly Func<bool> networkAllowed;
    /// <summary>
    /// Every Bitmap decoded by this view, kept so Dispose can free them after the controls drawing
    /// them have been detached.
    /// </summary>
    private readonly List<Bitmap> images = [];
    /// <summary>Background pictures are often tiled. Share one Bitmap instead of
    /// decoding and retaining one copy for each table cell.</summary>
    private readonly Dictionary<string, Bitmap> backgroundPictures = new(StringComparer.Ordinal);
    /// <summary>
    /// Node budget. Each block element, inline node and table cell takes one unit. Once it reaches
    /// zero, Blocks stops adding children and the constructor appends the large-message notice.
    /// </summary>
    private int budget = 600;
    private Button? showImages;
    private Border? imageNotice;
    /// <summary>
    /// Characters of text still allowed across all runs and link labels; each truncated string is
    /// charged in full, so the count never goes below zero.
    /// </summary>
    private int textBudget = 500_000;
    /// <summary>
    /// Set while LoadImages runs, so a second click or an attach event cannot start an overlapping
    /// load.
    /// </summary>
    private bool loading;
    private bool disposed;
    /// <summary>
    /// GIF controls created by Picture; they are disposed separately from the bitmaps in images.
    /// </summary>
    private readonly List<AnimatedArtwork> animations = [];
    /// <summary>
    /// Cancelled by Dispose so pending cache loads stop, and LoadImages can tell that cancellation
    /// apart from a real failure.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// One entry per image placement, including CSS backgrounds. The same URI may appear several
    /// times and is fetched once per group in LoadImages.
    /// </summary>
    private readonly List<RemoteImage> remote = [];
    /// <summary>
    /// Borders that already received a background picture. Adding a border a second time is
    /// refused, and Dispose clears each background listed here.
    /// </summary>
    private readonly HashSet<Border> backgrounds = [];
    private readonly TextBlock imageStatus = Ui.Text("", 12, MailMuted);
    /// <summary>
    /// Used only to resolve relative image sources in RemoteUri; it is either null or an absolute
    /// URI.
    /// </summary>
    private Uri? baseUri;
    /// <summary>
    /// Number of remote placements not yet shown. AddRemote raises it and LoadImages recounts it
    /// after each attempt.
    /// </summary>
    public int BlockedImages { get; private set; }
    internal MailTextSelection? Selection { get; private set; }

    public NativeHtmlView(MimeMessage message, MailImageCache? cache = null, Func<bool>? networkAllowed = null, bool automaticImages = false, Func<Control>? writingArea = null)
    {
        this.writingArea = writingArea;
        this.message = message;
        this.cache = cache;
        this.networkAllowed = networkAllowed ?? (() => true);
        Background = Brushes.White;
        Padding = new(8);
        CornerRadius = new(6);

        // An absent HTML body parses as an empty string. An HTML5 parser still produces a body
        // element for that, so the rest of the constructor runs on an empty page.
        using var document = new HtmlParser().ParseDocument(message.HtmlBody ?? "");
        // A `<base href>` in the document has first priority; when the attribute is missing or not
        // absolute, TryCreate fails and baseUri stays null.
        Uri.TryCreate(document.QuerySelector("base[href]")?.GetAttribute("href"), UriKind.Absolute, out baseUri);
        var text = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml);
        // Fallback order: Content-Base, then Content-Location of the first HTML text part, then
        // the same two headers on the top-level body.
        baseUri ??= text?.ContentBase ?? text?.ContentLocation ?? message.Body?.ContentBase ?? message.Body?.ContentLocation;
        // MIME headers may carry relative locations, which cannot resolve image paths, so only an
        // absolute URI is kept.
        if (baseUri?.IsAbsoluteUri != true) baseUri = null;
        // Must run before the removal below, because it reads the `<style>` elements that the
        // removal deletes.
        ApplyStylesheets(document);
        // ToArray snapshots the matches before any element is removed from the live tree. Removing
        // head also drops base and meta, which were already read above.
        foreach (IElement element in document.QuerySelectorAll("script,style,iframe,object,embed,form,input,button,video,audio,head,template").ToArray())
            element.Remove();
        var body = document.Body;
        var panel = new StackPanel { Spacing = 0 };
        if (body != null)
        {
            // The view itself is a Border, so the body's inline background, padding, border and
            // size declarations apply to the outer card.
            Apply(this, body);
            var bodyCss = MailCss(body);
            var firstTable = body.QuerySelector("table");
            // Thunderbird reads the deprecated bgcolor attribute. Paint the whole
            // reader only for the designed page shell; deliberately constrained
            // spacer/content tables must not paint a rectangle around replies.
            if (body.HasAttribute("bgcolor") && !bodyCss.ContainsKey("background")
                && !bodyCss.ContainsKey("background-color") && firstTable is not null
                && (MailCss(firstTable).GetValueOrDefault("width") ?? firstTable.GetAttribute("width")) is { } firstWidth
                && Pixels(firstWidth) > 0
                && CssBrush(body.GetAttribute("bgcolor")) is SolidColorBrush page && CssBrush(MailCss(firstTable).GetValueOrDefault("background-color") ?? MailCss(firstTable).GetValueOrDefault("background") ?? firstTable.GetAttribute("bgcolor")) is SolidColorBrush inner
                && page.Color == inner.Color) Background = Brushes.White;
            // Builds the whole control tree into the panel; budgets may stop it early, and the
            // check near the end of the constructor reports that.
            Blocks(panel, body);
        }
        Child = panel;
        // Created only after all content exists, so the selection helper sees the finished tree.
        Selection = new(this);
        // The SelectableTextBlocks only become visual descendants once the view is attached, so
        // the shared context menu is assigned on every attach rather than during construction.
        AttachedToVisualTree += delegate
        {
            foreach (var block in this.GetVisualDescendants().OfType<SelectableTextBlock>()) block.ContextMenu = Selection.Menu();
        };
        // The notice appears only when building the tree queued at least one remote picture
        // through AddRemote.
        if (BlockedImages > 0)
        {
            imageStatus.Text = Localization.T("External pictures have not been loaded.");
            imageStatus.TextWrapping = TextWrapping.Wrap;
            imageStatus.VerticalAlignment = VerticalAlignment.Center;
            var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
            row.Children.Add(imageStatus);
            // Without a cache LoadImages returns at once, so no button is offered; the notice then
            // only reports that pictures were blocked.
            if (cache != null)
            {
                showImages = Ui.Button(Localization.T("Show images"), () => _ = LoadImages(true));
                Grid.SetColumn(showImages, 1);
                row.Children.Add(showImages);
            }
            imageNotice = new()
            {
                Background = Brush.Parse("#EFF5FA"), Padding = new(12, 8),
                Margin = new(0, 0, 0, 8), CornerRadius = new(4), Child = row
            };
            // Inserted at index 0 so the notice sits above the message content, which has already
            // been added.
            panel.Children.Insert(0, imageNotice);
        }
        if (cache is not null && remote.Count > 0)
            AttachedToVisualTree += async delegate { await LoadImages(automaticImages); };
        // Either budget reaching zero means content was dropped, and this notice points the reader
        // to the other ways of viewing the full message.
        if (budget <= 0 || textBudget <= 0)
            panel.Children.Add(Ui.Text(Localization.T("Large message: the complete original remains available through Save message / Plain text."), 12, MailMuted));
    }

    /// <summary>
    /// Returns null unless href is an absolute http, https or mailto URI; Blocks and AppendInline
    /// then treat the A element like an ordinary container or span.
    /// </summary>
    private Control? Link(IElement e)
    {
        if (!Uri.TryCreate(e.GetAttribute("href"), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http" or "mailto")) return null;
        // Collapses whitespace, cuts the label to the remaining text budget and charges that
        // budget. For example, with 10 characters left, "Read   more online" becomes "Read more "
        // and the budget drops to 0. Math.Max keeps the slice length non-negative.
        var textLimit = (string? value) => {
            value = Whitespace(value, e);
            value = value[..Math.Min(value.Length, Math.Max(0, textBudget))];
            textBudget -= value.Length;
            return value;
        };
        var text = textLimit(e.TextContent);
        // The click handler opens the normalized absolute form of the parsed URI.
        var control = Ui.Button(text, () => WindowsDesktop.Open(uri.AbsoluteUri));
        var css = MailCss(e);
        // Without a CSS background the button is transparent, so a plain link reads as text; a
        // styled call-to-action keeps its declared colour.
        control.Background = CssBrush(css.GetValueOrDefault("background-color") ?? css.GetValueOrDefault("background")) ?? Brushes.Transparent;
        control.Foreground = Ui.Blue; control.BorderThickness = new(0);
        // Only the padding shorthand is read here, clamped to 0–160 by Sides; without it the
        // button has zero padding instead of the theme default.
        control.Padding = css.TryGetValue("padding", out var padding) ? Sides(padding, true) : new(0);
        control.MinHeight = 0;
        // A link wrapping an image is laid out through Blocks, so the picture becomes the button
        // content. Its text was already computed above and is still charged to the budget.
        if (e.QuerySelector("img") != null)
        {
            var panel = new StackPanel { Spacing = 0 }; Blocks(panel, e); control.Content = panel;
        }
        else
        {
            // Created blue, but ApplyInherited below may copy colours from ancestors.
            var content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = Ui.Blue };
            ApplyInherited(content, e);
            // Restores the link colour unless the A element itself declares a colour; an inherited
            // paragraph colour therefore does not hide the link.
            if (!css.ContainsKey("color")) content.Foreground = Ui.Blue;
            control.Content = content;
        }
        // The tooltip shows the real target, which may differ from the visible label.
        AlignMedia(control, e); ToolTip.SetTip(control, uri.AbsoluteUri);
        return control;
    }

    /// <summary>
    /// Returns null for hidden images and for images whose width and height attributes are both at
    /// most 2 (for example width="1" height="1"). Local or inline data is decoded at once. A
    /// resolvable remote source gets a placeholder whose content is swapped when LoadImages
    /// delivers bytes.
    /// </summary>
    private Control? Image(IElement e)
    {
        var src = e.GetAttribute("src") ?? "";
        if (Hidden(e) || (double.TryParse(e.GetAttribute("width"), out var hiddenWidth) && double.TryParse(e.GetAttribute("height"), out var hiddenHeight) && hiddenWidth <= 2 && hiddenHeight <= 2)) return null;
        try
        {
            var bytes = LocalBytes(src);
            if (bytes == null)
            {
                var uri = RemoteUri(src);
                if (uri != null)
                {
                    // The placeholder shows the alt text when present, otherwise a localized
                    // "Picture".
                    Border placeholder = new() { Child = Ui.Text(e.GetAttribute("alt") is { Length: > 0 } alt ? alt : Localization.T("Picture"), 11, MailMuted), Padding = new(4), HorizontalAlignment = HorizontalAlignment.Left };
                    // Runs later inside LoadImages. An exception from Picture there is caught by
                    // LoadImages and counted as a failed picture.
                    AddRemote(uri, data => { placeholder.Child = Picture(data, e); });
                    AlignMedia(placeholder, e);
                    return placeholder;
                }
            }
            if (bytes == null) return null;
            var control = Picture(bytes, e);
            AlignMedia(control, e);
            return control;
        }
        catch { return Ui.Text(Localization.T("[Image unavailable]"), 11, MailMuted); }
    }

    /// <summary>
    /// True when the element or any ancestor has the hidden attribute, display:none,
    /// visibility:hidden, or overflow:hidden together with a max-height of zero. An absent
    /// max-height makes Pixels return null, so that last test fails.
    /// </summary>
    private static bool Hidden(IElement e) => e.Ancestors().OfType<IElement>().Append(e).Any(n =>
    {
        var css = MailCss(n);
        return n.HasAttribute("hidden") || css.GetValueOrDefault("display")?.Equals("none", StringComparison.OrdinalIgnoreCase) == true || css.GetValueOrDefault("visibility")?.Equals("hidden", StringComparison.OrdinalIgnoreCase) == true || (css.GetValueOrDefault("overflow") == "hidden" && Pixels(css.GetValueOrDefault("max-height")) == 0);
    });

    /// <summary>
    /// A "cid:" source is matched against part Content-IDs after percent-unescaping and removing
    /// angle brackets, ignoring case. For example, "cid:img1" matches a Content-ID of
    /// "&lt;img1&gt;". Any other source must equal a part's Content-Location exactly. Inline data:
    /// URIs are decoded only if no part matched or the match was too large.
    /// </summary>
    private byte[]? LocalBytes(string source)
    {
        var cid = source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase);
        // Remote and CID resources share the message's MIME part list.
        var part = message.BodyParts.OfType<MimePart>().FirstOrDefault(p => cid ? string.Equals(Strip(p.ContentId ?? ""), Strip(source[4..]), StringComparison.OrdinalIgnoreCase) : p.ContentLocation != null && p.ContentLocation.ToString() == source);
        if (part?.Content != null)
        {
            using var memory = new MemoryStream();
            part.Content.DecodeTo(memory);
            // Decoded parts over 8 MiB return nothing from this branch, and the code falls through
            // to the data: check.
            if (memory.Length <= 8 * 1024 * 1024) return memory.ToArray();
        }
        if (source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && source.Length < 8 * 1024 * 1024 && source.Contains(";base64,"))
            return Convert.FromBase64String(source[(source.IndexOf(',') + 1)..]);
        return null;
    }

    /// <summary>
    /// Protocol-relative sources ("//host/x.png") get an https scheme; other relative sources
    /// resolve against baseUri when one exists. The result is returned only if
    /// MailImageCache.Allowed accepts it, otherwise null.
    /// </summary>
    private Uri? RemoteUri(string source)
    {
        if (source.StartsWith("//", StringComparison.Ordinal)) source = "https:" + source;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) && baseUri != null) Uri.TryCreate(baseUri, source, out uri);
        return uri != null && MailImageCache.Allowed(uri) ? uri : null;
    }

    /// <summary>
    /// Reads only the header through an SKCodec, without decoding pixels. It throws for unknown
    /// formats, non-positive sizes, either side over 8000, or more than 16 million pixels. For
    /// example, 4000×4000 passes, but 4001×4000 is rejected.
    /// </summary>
    private static SkiaSharp.SKImageInfo ImageInfo(byte[] bytes)
    {
        using var stream = new SkiaSharp.SKMemoryStream(bytes);
        using var codec = SkiaSharp.SKCodec.Create(stream) ?? throw new InvalidDataException(Localization.T("Unsupported or oversized picture."));
        var info = codec.Info;
        if (info.Width <= 0 || info.Height <= 0 || info.Width > 8000 || info.Height > 8000 || (long)info.Width * info.Height > 16_000_000) throw new InvalidDataException(Localization.T("Unsupported or oversized picture."));
        return info;
    }

    /// <summary>
    /// Display width is the width attribute clamped to 1–680, or else the natural width capped at
    /// 680. ImageInfo runs first, so oversized data throws before anything is decoded.
    /// </summary>
    private Control Picture(byte[] bytes, IElement e)
    {
        var info = ImageInfo(bytes);
        var width = double.TryParse(e.GetAttribute("width"), out var iw) ? Math.Clamp(iw, 1, 680) : Math.Min(680, info.Width);
        // The GIF signature chooses AnimatedArtwork. Its height follows the aspect ratio, capped
        // at 700; for example, a 400×200 GIF without a width attribute becomes 400×200.
        if (bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8) || bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8))
        {
            var animated = new AnimatedArtwork(bytes, true) { Width = width, Height = Math.Min(700, width * info.Height / info.Width), HorizontalAlignment = HorizontalAlignment.Left };
            animations.Add(animated);
            return animated;
        }
        using var source = new MemoryStream(bytes);
        // Decodes to at most 1200 pixels wide, which bounds memory for large photographs whatever
        // their display width.
        var bitmap = Bitmap.DecodeToWidth(source, Math.Min(info.Width, 1200), BitmapInterpolationMode.HighQuality);
        images.Add(bitmap);
        Image control = new()
        {
            Source = bitmap, Stretch = Stretch.Uniform, MaxWidth = width,
            MaxHeight = double.TryParse(e.GetAttribute("height"), out var ih) ? Math.Clamp(ih, 1, 700) : 700,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Constrain keeps the image no wider than its nearest SelectableTextBlock ancestor (when
        // embedded inline) or otherwise its nearest StackPanel, and follows that container as it
        // resizes.
        Control? container = null;
        EventHandler<SizeChangedEventArgs>? resized = null;
        void Constrain()
        {
            if (container!.Bounds.Width > 0) control.MaxWidth = Math.Min(width, container.Bounds.Width);
        }
        control.AttachedToVisualTree += delegate
        {
            container = control.GetVisualAncestors().OfType<SelectableTextBlock>().FirstOrDefault() as Control
                ?? control.GetVisualAncestors().OfType<StackPanel>().FirstOrDefault();
            if (container == null) return;
            resized = (_, _) => Constrain();
            container.SizeChanged += resized;
            Constrain();
        };
        // Removing the SizeChanged handler on detach stops a container that outlives the image
        // from calling Constrain on it, and allows a fresh container to be chosen on the next
        // attach.
        control.DetachedFromVisualTree += delegate
        {
            if (container != null && resized != null) container.SizeChanged -= resized;
            container = null; resized = null;
        };
        return control;
    }

    /// <summary>
    /// Queues a remote placement and counts it as blocked. Placements stop at 80 in total. Once 40
    /// distinct URIs are queued, new URIs are refused, but further placements of an already queued
    /// URI are still accepted until the total of 80.
    /// </summary>
    private void AddRemote(Uri uri, Action<byte[]> show)
    {
        if (remote.Count >= 80 || remote.Select(r => r.Uri.AbsoluteUri).Distinct().Count() >= 40 && !remote.Any(r => r.Uri == uri)) return;
        remote.Add(new(uri, show)); BlockedImages++;
    }

    /// <summary>
    /// Groups unloaded placements by URI, so each distinct picture is requested once and then shown
    /// in every placement. The cache may use the network only when the load was requested and
    /// networkAllowed reports online. Afterwards the status text, the button and the notice reflect
    /// what is still missing.
    /// </summary>
    internal async Task LoadImages(bool requested)
    {
        if (disposed || loading || cache is null) return;
        loading = true; if (showImages != null) showImages.IsEnabled = false;
        var online = networkAllowed();
        long total = 0; var failed = 0;
        if (requested) imageStatus.Text = online ? Localization.T("Loading pictures…") : Localization.T("You’re offline. Showing saved pictures.");
        try
        {
            // The groups run concurrently, which is why the byte total and the failure count use
            // Interlocked.
            await Task.WhenAll(remote.Where(r => !r.Loaded).GroupBy(r => r.Uri).Select(async group =>
            {
                try
                {
                    var bytes = await cache.Load(group.Key, requested && online, stop.Token);
                    if (bytes is null) return;
                    // Caps the sum of all picture bytes accepted by one call at 32 MiB. The group
                    // that crosses the limit throws, is counted as failed, and shows nothing.
                    if (Interlocked.Add(ref total, bytes.LongLength) > 32 * 1024 * 1024) throw new InvalidDataException(Localization.T("Picture limit reached."));
                    foreach (var duplicate in group)
                    {
                        // Stops delivering to controls once Dispose has run, because their bitmaps
                        // may already be freed.
                        if (disposed) return;
                        duplicate.Show(bytes);
                        duplicate.Loaded = true;
                    }
                }
                catch (OperationCanceledException) { if (!stop.IsCancellationRequested) Interlocked.Increment(ref failed); }
                catch { Interlocked.Increment(ref failed); }
            }));
            if (disposed) return;
            // Recounted from the Loaded flags rather than from failed, so placements skipped for
            // other reasons still count as blocked.
            BlockedImages = remote.Count(r => !r.Loaded);
            // Four outcomes: everything shown; requested while online with some pictures missing
            // (offers a retry); requested while offline; or an automatic attempt that left
            // pictures blocked.
            imageStatus.Text = BlockedImages == 0 ? Localization.T("Pictures are saved on this PC.") : requested ? online ? Localization.F($"{BlockedImages} picture(s) could not be loaded. You can try again.") : Localization.T("You’re offline. Unsaved pictures can be loaded when you reconnect.") : Localization.T("External pictures have not been loaded.");
            if (showImages != null)
            {
                showImages.IsVisible = BlockedImages > 0;
                showImages.Content = requested && failed > 0 ? Localization.T("Try images again") : Localization.T("Show images");
            }
            if (imageNotice != null) imageNotice.IsVisible = BlockedImages > 0;
        }
        finally
        {
            // Always clears loading, even after an exception, so the button can start another
            // attempt; the button is left alone once the view is disposed.
            loading = false; if (showImages != null && !disposed) showImages.IsEnabled = true;
        }
    }

    /// <summary>
    /// The picture source comes from the legacy background attribute, replaced by the first url()
    /// in a background or background-image inline declaration. The style attribute already contains
    /// any rules folded in by ApplyStylesheets. Local data is painted at once and remote data is
    /// queued with ShowBackground as the callback. Any exception is swallowed, leaving the border
    /// without a picture.
    /// </summary>
    private void ApplyBackground(Border illustratedBorder, IElement element)
    {
        if (Hidden(element)) return;
        var source = element.GetAttribute("background");
        var css = Regex.Match(element.GetAttribute("style") ?? "",
            "background(?:-image)?\\s*:[^;]*?url\\(\\s*['\" ]?(.*?)['\" ]?\\s*\\)",
            RegexOptions.IgnoreCase);
        if (css.Success) source = css.Groups[1].Value;
        // backgrounds.Add returns false for a border already handled, so each border gets at most
        // one background picture.
        if (string.IsNullOrWhiteSpace(source) || !backgrounds.Add(illustratedBorder)) return;
        try
        {
            var bytes = LocalBytes(source);
            if (bytes != null) ShowBackground(bytes);
            else if (RemoteUri(source) is { } uri) AddRemote(uri, ShowBackground);
        }
        catch { }

        void ShowBackground(byte[] data)
        {
            // The critical bytes are the decoded pixels, not the few remaining
            // compressed bytes retained by the message object.
            var info = ImageInfo(data);
            // Keyed by the source string, so every cell using the same image shares a single
            // decoded bitmap.
            if (!backgroundPictures.TryGetValue(source, out var bitmap))
            {
                using var stream = new MemoryStream(data);
                bitmap = Bitmap.DecodeToWidth(stream, Math.Min(info.Width, 1200), BitmapInterpolationMode.HighQuality);
                images.Add(bitmap);
                backgroundPictures[source] = bitmap;
            }
            var css = MailCss(element);
            var brush = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                TileMode = css.GetValueOrDefault("background-repeat") == "no-repeat" ? TileMode.None : TileMode.Tile,
            };
            // Recomputes the destination rectangle from the border's current size, running again
            // on each SizeChanged. The default size "100% auto" fits the image to the border
            // width. For example, a 600×300 border with a 1200×400 image gives a 600×200 tile.
            // With the default "left top" both offsets are 0. With "right" alone, x is 0 and y
            // uses center, giving (300−200)/2 = 50.
            void Position()
            {
                var width = illustratedBorder.Bounds.Width;
                var height = illustratedBorder.Bounds.Height;
                if (width <= 0 || height <= 0) return;
                var parts = (css.GetValueOrDefault("background-size") ?? "100% auto").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var designWidth = width;
                var designHeight = width * info.Height / info.Width;
                if (parts.Length > 0)
                {
                    // Keywords such as cover or contain are not lengths, so Length falls back to
                    // the full border width.
                    designWidth = Length(parts[0], width, width);
                    designHeight = parts.Length > 1 && parts[1] != "auto" ? Length(parts[1], height, designWidth * info.Height / info.Width) : designWidth * info.Height / info.Width;
                }
                var position = (css.GetValueOrDefault("background-position") ?? "left top").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var x = Anchor(position.ElementAtOrDefault(0) ?? "left", width - designWidth);
                // A one-word position leaves the vertical anchor at center, as CSS does.
                var y = Anchor(position.ElementAtOrDefault(1) ?? "center", height - designHeight);
                brush.DestinationRect = new(new(x, y, Math.Max(1, designWidth), Math.Max(1, designHeight)), RelativeUnit.Absolute);
            }
            illustratedBorder.Background = brush;
            illustratedBorder.SizeChanged += (_, _) => Position();
            Position();
        }
    }

    /// <summary>
    /// Repeated calls do nothing. The order matters: cancel pending loads, detach image sources and
    /// background brushes, drop the child tree, and only then dispose the animations and bitmaps
    /// those controls referenced.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stop.Cancel();
        // Clear image sources first so Avalonia releases decoder references.
        foreach (var image in this.GetVisualDescendants().OfType<Image>().ToArray()) image.Source = null;
        foreach (var border in backgrounds) border.Background = null;
        backgrounds.Clear(); Child = null;
        foreach (var artwork in animations) artwork.Dispose();
        animations.Clear();
        foreach (var image in images) image.Dispose();
        images.Clear(); backgroundPictures.Clear();
    }

    // Mail clients and older newsletter templates often write presentation in
    // <style> blocks and legacy width attributes instead of inline style
    // properties. Model only the mail-safe subset that can protect the reader:
    // ordinary CSS selectors from these small templates, never scripts or @-rules.
    private static void ApplyStylesheets(IDocument document)
    {
        // Collects (selector, declarations, specificity, order) tuples from at most 20 style
        // elements, each cut to 100,000 characters. CSS comments and HTML comment markers are
        // removed first. The number of collected selectors is capped at 150 across all sheets.
        List<(string Selector, string Body, int Specificity, int Order)> rules = [];
        var order = 0;
        foreach (var sheet in document.QuerySelectorAll("style").Take(20))
        {
            var cleaned = Regex.Replace(sheet.TextContent[..Math.Min(sheet.TextContent.Length, 100_000)], @"/\*[\s\S]*?\*/", "").Replace("<!--", "").Replace("-->", "");
            // Scans block by block: the text before each '{' is the selector list, and the body
            // ends at the matching '}', with nested braces counted.
            for (var i = 0; i < cleaned.Length && rules.Count < 150;)
            {
                var open = cleaned.IndexOf('{', i);
                if (open < 0) break;
                var bodyStart = open + 1;
                var depth = 1;
                for (; bodyStart < cleaned.Length && depth > 0; bodyStart++)
                { if (cleaned[bodyStart] == '{') depth++; if (cleaned[bodyStart] == '}') depth--; }
                // Unbalanced braces end the parsing of this sheet; rules collected so far are
                // kept.
                if (depth != 0) break;
                var selectors = cleaned[i..open].Trim();
                var body = cleaned[(open + 1)..(bodyStart - 1)];
                i = bodyStart;
                // The index has already moved past the whole block, so an @media or @font-face
                // block is skipped together with any rules nested inside it.
                if (selectors.StartsWith('@')) continue;
                foreach (var selector in selectors.Split(',').Select(s => s.Trim()).Where(s => s.Length is > 0 and <= 250))
                {
                    // An approximate specificity: ids score 100, classes, attribute selectors and
                    // pseudo-classes score 10, and type names score 1. For example, "table.main
                    // td" scores 12: one class and two type names.
                    var score = Regex.Matches(selector, "#[\\w-]+").Count * 100 + Regex.Matches(selector, @"\.[\w-]+|\[[^\]]+\]|:[\w-]+").Count * 10 + Regex.Matches(selector, @"(?:^|[\s>+~])[a-zA-Z][\w-]*").Count;
                    rules.Add((selector, body, score, order++));
                    if (rules.Count >= 150) break;
                }
            }
        }
        var values = new Dictionary<IElement, string>();
        // Rules are applied in ascending specificity, then source order. Declarations are
        // concatenated in that order, so when MailCss reads the attribute left to right, later and
        // more specific values overwrite earlier ones.
        foreach (var rule in rules.OrderBy(r => r.Specificity).ThenBy(r => r.Order))
        {
            // At most 600 matching elements per rule. Selectors AngleSharp cannot parse throw and
            // are skipped.
            try { foreach (var element in document.QuerySelectorAll(rule.Selector).Take(600)) values[element] = values.GetValueOrDefault(element) + ";" + rule.Body; }
            catch { }
        }
        // The element's original inline style is appended last, so it overrides every stylesheet
        // rule unless a rule used !important.
        foreach (var (element, css) in values) element.SetAttribute("style", css + ";" + element.GetAttribute("style"));
    }

    /// <summary>
    /// Splits the style attribute on ';' and each declaration at its first ':'. A later declaration
    /// replaces an earlier one unless the earlier one was !important and the later one is not; for
    /// example, "color:red !important; color:blue" yields red. Names are case-insensitive, and
    /// values are trimmed with the !important marker removed.
    /// </summary>
    private static Dictionary<string, string> MailCss(IElement e)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var important = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var declaration in (e.GetAttribute("style") ?? "").Split(';'))
        {
            var parts = declaration.Split(':', 2);
            if (parts.Length != 2) continue;
            var name = parts[0].Trim();
            var priority = Regex.IsMatch(parts[1], "!important\\s*$", RegexOptions.IgnoreCase);
            if (important.Contains(name) && !priority) continue;
            values[name] = Regex.Replace(parts[1].Trim(), "\\s*!important\\s*$", "", RegexOptions.IgnoreCase);
            if (priority) important.Add(name);
        }
        return values;
    }

    /// <summary>
    /// Percent-unescapes first, then removes the angle brackets that often surround Content-IDs.
    /// </summary>
    internal static string Strip(string value) => Uri.UnescapeDataString(value).Trim('<', '>');

    /// <summary>
    /// "50%" with a basis of 600 gives 300; other values go through Pixels, and an unparseable
    /// value returns the fallback.
    /// </summary>
    internal static double Length(string value, double basis, double fallback)
    {
        if (value.EndsWith('%') && double.TryParse(value[..^1], System.Globalization.CultureInfo.InvariantCulture, out var percent)) return basis * percent / 100;
        return Pixels(value) ?? fallback;
    }

    /// <summary>
    /// Keywords map to 0, half or all of the free space. Anything else is a length, where
    /// percentages are taken of the free space as in CSS background-position; for example, "25%" of
    /// 200 free pixels gives 50.
    /// </summary>
    internal static double Anchor(string value, double space) =>
        value == "center" ? space / 2 : value is "right" or "bottom" ? space :
        value is "left" or "top" ? 0 : Length(value, space, 0);

    /// <summary>
    /// Accepts a number with an optional absolute or em unit. A bare number counts as pixels. em
    /// and rem use the given em size, 14 by default. For example, "12pt" gives 16 and "1.5em" gives
    /// 21. Percentages, keywords and calc() return null. Results are clamped to ±1600.
    /// </summary>
    private static double? Pixels(string? value, double em = 14)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = Regex.Match(value.Trim(), @"^(-?(?:\d+(?:\.\d+)?|\.\d+))(px|pt|em|rem|in|cm|mm|pc)?$", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var number = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var unit = match.Groups[2].Value.ToLowerInvariant();
        // Browser-compatible CSS units.
        double factor = unit switch
        { "pt" => 96.0 / 72, "in" => 96, "cm" => 96 / 2.54, "mm" => 96 / 25.4, "pc" => 16, "em" or "rem" => em, _ => 1 };
        return Math.Clamp(number * factor, -1600, 1600);
    }

    /// <summary>
    /// Missing or non-numeric values give 1; anything else is clamped to 1–12, matching the table's
    /// 12-column ceiling.
    /// </summary>
    internal static int Span(IElement cell, string name) =>
        int.TryParse(cell.GetAttribute(name), out var value) ? Math.Clamp(value, 1, 12) : 1;

    /// <summary>
    /// Maps the CSS 1–4 value shorthand (top, right, bottom, left) onto Avalonia's Thickness(left,
    /// top, right, bottom). For example, "10px 20px" gives left and right 20, top and bottom 10.
    /// Non-length values such as auto become 0, and any other count of values gives zero thickness.
    /// </summary>
    private static Thickness Sides(string value, bool positive = false)
    {
        var values = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => Pixels(v) ?? 0).Select(v => positive ? Math.Clamp(v, 0, 160) : Math.Clamp(v, -160, 160)).ToArray();
        return values.Length switch { 1 => new(values[0]), 2 => new(values[1], values[0]), 3 => new(values[1], values[0], values[1], values[2]), 4 => new(values[3], values[0], values[1], values[2]), _ => default };
    }

    /// <summary>
    /// Named and hex colours go through Color.TryParse. Otherwise only comma-separated rgb()/rgba()
    /// with integer channels is understood, each channel clamped to 0–255. Alpha is clamped to 0–1
    /// and scaled, so "rgba(0,0,0,0.5)" gets alpha 127. Anything else returns null.
    /// </summary>
    private static IBrush? CssBrush(string? value)
    {
        if (value == null) return null;
        if (Color.TryParse(value, out var color)) return new SolidColorBrush(color);
        var function = Regex.Match(value, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)(?:\s*,\s*([\d.]+))?\s*\)$", RegexOptions.IgnoreCase);
        byte Part(int i) => (byte)Math.Clamp(int.Parse(function.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture), 0, 255);
        return !function.Success ? null : new SolidColorBrush(Color.FromArgb(function.Groups[4].Success ? (byte)(Math.Clamp(double.Parse(function.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture), 0, 1) * 255) : byte.MaxValue, Part(1), Part(2), Part(3)));
    }

    /// <summary>
    /// Walks from the outermost ancestor down to the element, keeping the last text-align or align
    /// value. Each TABLE on the path resets the value to left, and a table's own align attribute is
    /// ignored here. "start" and "initial" mean left, and "inherit" and "unset" keep the outer
    /// value.
    /// </summary>
    private static string Alignment(IElement e)
    {
        // Mail layouts align a "wrapper" table. Table attributes must therefore
        // not leak to its descendants; only their nearest ordinary block applies.
        var value = "left";
        foreach (var node in e.Ancestors().OfType<IElement>().Reverse().Append(e))
        {
            if (node.TagName == "TABLE") value = "left";
            var name = MailCss(node).GetValueOrDefault("text-align") ?? (node.TagName == "TABLE" ? null : node.GetAttribute("align"));
            if (!string.IsNullOrWhiteSpace(name) && name is not ("inherit" or "unset"))
                value = name.ToLowerInvariant() is "start" or "initial" ? "left" : name.ToLowerInvariant();
        }
        return value;
    }

    /// <summary>Thunderbird centers equal left/right auto margins. Avalonia
    /// otherwise stretches images, title cells and ordinary containers.</summary>
    private static void AlignMedia(Control control, IElement e)
    {
        var css = MailCss(e);
        // Any "auto" in the margin shorthand counts as centring, so "0 auto" centres, as does auto
        // on both margin-left and margin-right.
        var centered = css.GetValueOrDefault("margin")?.Contains("auto") == true || (css.GetValueOrDefault("margin-left") == "auto" && css.GetValueOrDefault("margin-right") == "auto");
        // A table uses its own align attribute, falling back to its parent's alignment; other
        // elements use their inherited alignment.
        var alignment = centered ? "center" : e.TagName == "TABLE" ? e.GetAttribute("align") ?? Alignment(e.ParentElement ?? e) : Alignment(e);
        control.HorizontalAlignment = alignment.ToLowerInvariant() switch
        { "center" => HorizontalAlignment.Center, "right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Left };
    }

    /// <summary>
    /// Tries each family in the comma list in order. The special name maps to the composer's
    /// bundled family. serif, sans-serif and monospace map to fixed families. Any other name is
    /// used only if installed. For example, "'Brand Sans', Helvetica, sans-serif" with neither
    /// brand font installed gives Arial. When nothing matches, the result is Times New Roman.
    /// </summary>
    private static FontFamily MailFont(string value)
    {
        foreach (var raw in value.Split(','))
        {
            var name = raw.Trim().Trim('\'', '"');
            if (name.Equals("RALTATO FONT", StringComparison.OrdinalIgnoreCase))
                return ComposerFonts.Family("RALTATO FONT");
            if (name.Equals("serif", StringComparison.OrdinalIgnoreCase)) return new("Times New Roman");
            if (name.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)) return new("Arial");
            if (name.Equals("monospace", StringComparison.OrdinalIgnoreCase)) return new("Consolas");
            // Never invoke Avalonia's font fallback manager for a missing name:
            // newsletters often request private typefaces and Windows reports
            // "Unhandled font fallback exception" asynchronously on some installs.
            // Probe the known inventory first and stop at Thunderbird's generic serif.
            if (InstalledMailFonts.Value.Contains(name)) return new(name);
        }
        return new("Times New Roman");
    }

    /// <summary>
    /// True when the element or any ancestor is PRE or sets white-space to pre, pre-wrap or
    /// break-spaces.
    /// </summary>
    private static bool PreserveWhite(IElement e) => e.Ancestors().OfType<IElement>().Append(e).Any(n => n.TagName == "PRE" || MailCss(n).GetValueOrDefault("white-space") is "pre" or "pre-wrap" or "break-spaces");
    /// <summary>HTML markup newlines are just spacing; spaces and tabs still collapse.
    /// Otherwise generated blank lines appear inside paragraphs after media.</summary>
    private string Whitespace(string value, IElement parent) => PreserveWhite(parent) ? value : Regex.Replace(value, @"[\t\n\r\f ]+", " ");
    /// <summary>
    /// Starts from 16px Times New Roman in black with automatic line height (NaN). ApplyInherited
    /// then layers the styles of every ancestor and the parent itself on top.
    /// </summary>
    private SelectableTextBlock NewLine(IElement parent)
    {
        SelectableTextBlock line = new() { TextWrapping = TextWrapping.Wrap, FontSize = 16, FontFamily = new("Times New Roman"), Foreground = MailInk, LineHeight = double.NaN };
        ApplyInherited(line, parent);
        return line;
    }

    /// <summary>
    /// Turns the node's children into controls in the panel. Consecutive inline children and text
    /// collect in one open line, which is flushed when a block child arrives and at the end. Block
    /// children become images, link buttons, tables, rules or padded MailLayoutBoxes filled by a
    /// recursive call. Both budgets are checked before each child.
    /// </summary>
    private void Blocks(StackPanel panel, INode node)
    {
        if (writingArea != null && node is IElement slot && slot.HasAttribute("data-torterix-writing-slot"))
        {
            panel.Children.Add(writingArea());
            return;
        }
        panel.Spacing = 0;
        SelectableTextBlock? line = null;
        var parent = node as IElement;
        // Adds the open line only if it holds visible text or media. Its inline tree is walked to
        // collect the effective size and family of each non-blank run; NBSP counts as content even
        // though char.IsWhiteSpace reports it as whitespace. With automatic line height and no
        // media, the line's base size is raised to the largest run size, and its family is unified
        // when all runs share one.
        void Flush()
        {
            if (line is not null)
            {
                List<(double Size, FontFamily Family)> fonts = [];
                var media = false;
                void walk(InlineCollection items, double size, FontFamily family)
                {
                    foreach (var item in items)
                    {
                        if (item is Span span) walk(span.Inlines, span.IsSet(TextElement.FontSizeProperty) ? span.FontSize : size, span.IsSet(TextElement.FontFamilyProperty) ? span.FontFamily : family);
                        else if (item is Run run && run.Text?.Any(c => !char.IsWhiteSpace(c) || c == 160) == true) fonts.Add((size, family));
                        else if (item is InlineUIContainer) media = true;
                    }
                }
                walk(line.Inlines, line.FontSize, line.FontFamily);
                if (fonts.Count > 0 && double.IsNaN(line.LineHeight) && !media)
                {
                    line.FontSize = fonts.Max(f => f.Size);
                    if (fonts.All(f => f.Family.Equals(fonts[0].Family))) line.FontFamily = fonts[0].Family;
                }
                if (fonts.Count > 0 || media) panel.Children.Add(line);
                line = null;
            }
        }
        // Places one inline child into the open line, wrapping it in Spans built from the styles
        // frames of any flattened ancestors.
        void Flow(INode part, IElement context, List<IElement> styles)
        {
            if (part is IElement hidden && Hidden(hidden)) return;
            // A BR ends the line. An empty line first gets an NBSP so the break still produces a
            // visible blank line after Flush.
            if (part is IElement br && br.TagName == "BR")
            {
                line ??= NewLine(br.ParentElement ?? parent!);
                if (line.Inlines.Count == 0) line.Inlines.Add(new Run("\u00A0"));
                Flush(); return;
            }
            // Whitespace-only text at the start of a line is dropped, so markup indentation does
            // not create leading spaces.
            if (part is IText text && line == null && Regex.IsMatch(text.Data, @"^[\t\n\r\f ]*$")) return;
            // Nested block-like layouts inside labels/links cannot be represented
            // by a TextBlock. Split at real line breaks.
            if (part is IElement element && element.TagName != "A" && element.QuerySelector("br") != null)
            {
                // The element joins the style frames and its children flow one by one. Its inner
                // BRs can then close lines while its formatting still applies to each piece
                // through the nested Spans.
                var frames = new List<IElement>(styles) { element };
                foreach (var child in element.ChildNodes) Flow(child, element, frames);
                return;
            }
            line ??= NewLine(parent!);
            var inline = line.Inlines;
            foreach (var style in styles)
            {
                Span span = new();
                Apply(span, style);
                inline.Add(span);
                inline = span.Inlines;
            }
            AppendInline(inline, part, context);
            // A line that received an image or link returns to automatic line height, overriding
            // any CSS line-height set by ApplyInherited.
            if (part is IElement media && (media.TagName is "IMG" or "A" || media.QuerySelector("img,a") != null)) line.LineHeight = double.NaN;
        }
        foreach (var child in node.ChildNodes)
        {
            if (budget <= 0) break;
            if (textBudget <= 0) break;
            if (child is IElement e && Hidden(e)) continue;
            // Text nodes, and inline-tag elements not styled as block or table, go to Flow. The
            // parent check excludes the document node, which is not an element.
            if ((child is IText || (child is IElement inlineElement && InlineTags.Contains(inlineElement.TagName)
                && MailCss(inlineElement).GetValueOrDefault("display") is not ("block" or "table"))) && parent != null)
            {
                // Whitespace between blocks, while no line is open, is ignored here before
                // reaching Flow.
                if (line == null && child is IText text && Regex.IsMatch(text.Data, @"^[\t\n\r\f ]*$")) continue;
                Flow(child, parent, []);
                continue;
            }
            Flush();
            if (child is IElement element)
            {
                // Every block element takes one unit of the node budget; at zero the method
                // returns without the final Flush.
                if (budget-- <= 0) return;
                if (element.TagName == "IMG")
                {
                    // An image that produces no control (hidden, tiny or unresolvable) is simply
                    // skipped.
                    if (Image(element) is Control mediaControl) panel.Children.Add(mediaControl); continue;
                }
                // Falls through to the generic container when Link rejects the href, so the link's
                // content is still shown as text.
                if (element.TagName == "A" && Link(element) is Control linkControl) { panel.Children.Add(linkControl); continue; }
                if (element.TagName == "TABLE") panel.Children.Add(Table(element));
                else if (element.TagName == "HR")
                {
                    var rule = new Border { Height = 1, Background = Ui.Line, Margin = new(0, 10) };
                    Apply(rule, element); panel.Children.Add(rule);
                }
                else
                {
                    StackPanel body = new() { Spacing = 0 };
                    MailLayoutBox container = new() { Child = body };
                    // Fixed approximations of browser default spacing: bottom margins for
                    // paragraphs, lists and headings, a 40px list indent, and a left rule with
                    // padding for blockquotes. Apply then lets the element's own CSS override
                    // them.
                    if (element.TagName is "P" or "PRE" or "UL" or "OL" or "DL") container.Margin = new(0, 0, 0, 12);
                    if (element.TagName is "OL" or "UL") container.Padding = new(40, 0, 0, 0);
                    if (element.TagName is "H1" or "H2" or "H3" or "H4") container.Margin = new(0, 0, 0, 16);
                    if (element.TagName == "BLOCKQUOTE") { container.BorderBrush = Ui.Line; container.BorderThickness = new(3, 0, 0, 0); container.Padding = new(12, 2); container.Margin = new(0, 8); }
                    Apply(container, element); Blocks(body, element);
                    // A marker is added only when the item's first child is a text line; an item
                    // starting with a table or image gets none.
                    if (element.TagName == "LI" && body.Children.FirstOrDefault() is SelectableTextBlock content)
                    {
                        var li = element.ParentElement as IElement; var marker = "• ";
                        if (li?.TagName == "OL")
                        {
                            // WHATWG starts an ordered list at its start value;
                            // each following list item without a value is
                            // incremented from the preceding item.
                            var next = int.TryParse(li.GetAttribute("start"), out var s) ? s : 1;
                            // For example, `<ol start="3">` with three items, the second having
                            // value="10", numbers them 3, 10 and 11.
                            foreach (var item in li.Children.Where(x => x.TagName == "LI"))
                            { if (int.TryParse(item.GetAttribute("value"), out var value)) next = value; if (item == element) break; next++; }
                            marker = next.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". ";
                        }
                        // list-style-type:none on either the item or its list removes the marker;
                        // an empty Run is still inserted.
                        if (MailCss(element).GetValueOrDefault("list-style-type") == "none" || li != null && MailCss(li).GetValueOrDefault("list-style-type") == "none") marker = "";
                        content.Inlines.Insert(0, new Run(marker));
                    }
                    panel.Children.Add(container);
                }
            }
        }
        Flush();
    }

    /// <summary>
    /// Fills a Span with the element's children through AppendInline, which recurses back here for
    /// nested elements.
    /// </summary>
    private void Inline(InlineCollection inline, INode node)
    {
        if (node is not IElement element) return;
        foreach (var child in node.ChildNodes) AppendInline(inline, child, element);
    }

    /// <summary>
    /// Takes one unit of the node budget per node and stops when either budget is spent. Text is
    /// whitespace-collapsed unless preserved, cut to the remaining text budget and charged. BR
    /// becomes a LineBreak, images and valid links are embedded through InlineUIContainer, and any
    /// other element becomes a Span styled by Apply and filled recursively.
    /// </summary>
    private void AppendInline(InlineCollection inline, INode child, IElement parent)
    {
        if (budget-- <= 0 || textBudget <= 0) return;
        if (child is IText text)
        {
            var data = Whitespace(text.Data, parent); data = data[..Math.Min(data.Length, textBudget)]; textBudget -= data.Length;
            if (data.Length > 0) inline.Add(new Run(data));
            return;
        }
        if (child is not IElement element || Hidden(element)) return;
        if (element.TagName == "BR") { inline.Add(new LineBreak()); return; }
        if (element.TagName == "IMG")
        {
            if (Image(element) is Control media) inline.Add(new InlineUIContainer { Child = media }); return;
        }
        if (element.TagName == "A" && Link(element) is Control control) { inline.Add(new InlineUIContainer { Child = control }); return; }
        Span span = new(); Apply(span, element); Inline(span.Inlines, element); inline.Add(span);
    }

    private Control Table(IElement table)
    {
        // Thunderbird's HTML layout is cell/flow based. Many legacy newsletters
        // use tables only for spacing and wrappers; nested tables must stay
        // controls inside the cell, not become duplicate rows.
        List<IElement> rows = [.. table.QuerySelectorAll("tr").Where(r => !Hidden(r) && r.Ancestors().OfType<IElement>().FirstOrDefault(e => e.TagName == "TABLE") == table).Take(100)];
        // Only rows whose nearest TABLE ancestor is this table count, at most 100. The column
        // count is the largest sum of colspans in a row, clamped to 1–12; an empty table still
        // gets one column.
        var columns = Math.Clamp(rows.Select(r => r.Children.Where(e => e.TagName is "TD" or "TH").Sum(e => Span(e, "colspan"))).DefaultIfEmpty(1).Max(), 1, 12);
        // cellspacing becomes column spacing of 0–16 pixels; rows get no spacing.
        MailTableGrid grid = new() { ColumnSpacing = Math.Clamp(Pixels(table.GetAttribute("cellspacing")) ?? 0, 0, 16), RowSpacing = 0 };
        var css = MailCss(table);
        var tableWidth = css.GetValueOrDefault("width") ?? table.GetAttribute("width");
        string?[] widths = new string?[columns];
        var declaredColumns = table.Children
            .SelectMany(e => e.TagName == "COLGROUP" ? e.Children.Cast<IElement>() : e.TagName == "COL" ? new[] { e } : Array.Empty<IElement>())
            .Take(columns).ToArray();
        // COL and COLGROUP widths fill the first columns; later, a single-span cell only fills a
        // column that is still null.
        for (var i = 0; i < declaredColumns.Length; i++) widths[i] = MailCss(declaredColumns[i]).GetValueOrDefault("width") ?? declaredColumns[i].GetAttribute("width");
        foreach (var row in rows)
        {
            var column = 0;
            foreach (var cell in row.Children.Where(e => e.TagName is "TD" or "TH"))
            {
                if (column >= columns) break;
                if (Span(cell, "colspan") == 1)
                {
                    widths[column] ??= MailCss(cell).GetValueOrDefault("width") ?? cell.GetAttribute("width");
                    // Keep explicit CSS/attributes authoritative and only map
                    // the conventional image-spacer idiom to a small column.
                    if (widths[column] == null && cell.Children.Length == 1 && cell.FirstElementChild?.TagName == "IMG" && Pixels(cell.FirstElementChild.GetAttribute("width")) is { } spacer && spacer <= 96)
                        widths[column] = (spacer + 16).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                column += Span(cell, "colspan");
            }
        }
        for (var i = 0; i < columns; i++)
        {
            var width = widths[i];
            GridLength tableColumnWidth;
            // A single column always stretches. Percentages become star weights, so 30% and 70%
            // share space 30:70. Pixel widths are fixed. Unsized columns are Auto when the table
            // has no width and share the remainder as stars when it does.
            if (columns == 1) tableColumnWidth = new(1, GridUnitType.Star);
            else if (width?.EndsWith('%') == true && double.TryParse(width[..^1], System.Globalization.CultureInfo.InvariantCulture, out var percent))
                tableColumnWidth = new(Math.Clamp(percent, 1, 100), GridUnitType.Star);
            else if (Pixels(width) is > 0 and var pixels) tableColumnWidth = new(pixels);
            else tableColumnWidth = string.IsNullOrWhiteSpace(tableWidth) ? GridLength.Auto : new(1, GridUnitType.Star);
            grid.ColumnDefinitions.Add(new(tableColumnWidth));
            grid.OriginalColumns.Add(tableColumnWidth);
        }
        // Each row gets a fixed height from CSS or the height attribute, clamped to 0–700, or
        // Auto.
        foreach (var row in rows) grid.RowDefinitions.Add(new(Pixels(MailCss(row).GetValueOrDefault("height") ?? row.GetAttribute("height")) is { } h ? new GridLength(Math.Clamp(h, 0, 700)) : GridLength.Auto));
        // Grid slots covered by earlier rowspans or colspans; the placement loop skips them so
        // spanning cells do not overlap.
        HashSet<(int Row, int Column)> occupied = [];
        var rowIndex = 0;
        foreach (var tr in rows)
        {
            var column = 0;
            foreach (var td in tr.Children.Where(e => e.TagName is "TD" or "TH"))
            {
                // Very unusual markup can claim many columns in many rows. The
                // reader remains usable even with an unlimited-looking document.
                if (budget-- <= 0) break;
                while (occupied.Contains((rowIndex, column)) && column < columns) column++;
                // Cells beyond the last free column in a row are dropped.
                if (column >= columns) break;
                var colspan = Math.Min(Span(td, "colspan"), columns - column);
                // Spans are clipped so a cell never reaches past the last column or row.
                var rowspan = Math.Min(Span(td, "rowspan"), rows.Count - rowIndex);
                StackPanel panel = new() { Spacing = 0 };
                if (!Hidden(td)) Blocks(panel, td);
                // The table's cellpadding becomes uniform padding of 0–80; row styles are applied
                // before the cell's own so the cell wins.
                MailLayoutBox cell = new() { Child = panel, Padding = new(Math.Clamp(Pixels(table.GetAttribute("cellpadding")) ?? 0, 0, 80)) };
                Apply(cell, tr); Apply(cell, td);
                // Legacy table-cell widths are constraints, not mandatory
                // paint rectangles.
                cell.WidthPercent = null; cell.PreferredWidth = null;
                cell.HorizontalAlignment = HorizontalAlignment.Stretch;
                // vertical-align or valign chooses top or bottom; anything else, including the
                // default, centres the content.
                panel.VerticalAlignment = (MailCss(td).GetValueOrDefault("vertical-align") ?? td.GetAttribute("valign") ?? "middle") switch
                { "top" => VerticalAlignment.Top, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Center };
                // Any positive border attribute gives each cell the same thin grey border,
                // whatever the attribute's value.
                if (int.TryParse(table.GetAttribute("border"), out var border) && border > 0) { cell.BorderBrush = Brush.Parse("#CCD5DB"); cell.BorderThickness = new(.5); }
                Grid.SetColumn(cell, column); Grid.SetRow(cell, rowIndex);
                Grid.SetColumnSpan(cell, colspan); Grid.SetRowSpan(cell, rowspan);
                grid.Children.Add(cell);
                // Marks every slot this cell covers as taken for the rows below.
                for (var r = rowIndex; r < rowIndex + rowspan; r++)
                    for (var c = column; c < column + colspan; c++) occupied.Add((r, c));
                column += colspan;
            }
            rowIndex++;
        }
        // Left by default. A table with a declared width is already aligned inside Apply, so
        // AlignMedia is called here only for tables without one.
        var tableHost = new MailLayoutBox { Child = grid, HorizontalAlignment = HorizontalAlignment.Left };
        Apply(tableHost, table);
        if (string.IsNullOrWhiteSpace(tableWidth)) AlignMedia(tableHost, table);
        return tableHost;
    }


    // Apply ancestors from the body inward so nested styles override them.
    private void ApplyInherited(AvaloniaObject target, IElement element)
    {
        var chain = element.Ancestors().OfType<IElement>().Reverse().Append(element).ToArray();
        foreach (var node in chain) Apply(target, node);
        if (target is TextBlock text)
        {
            // CSS line-height is inherited exactly like font-size and color in
            // HTML mail. Process the combined chain once.
            var height = chain.Select(n => MailCss(n).GetValueOrDefault("line-height")).LastOrDefault(v => v != null);
            if (height != null)
            {
                if (double.TryParse(height, System.Globalization.CultureInfo.InvariantCulture, out var linkedLine)) text.LineHeight = Math.Clamp(linkedLine * text.FontSize, 1, 160);
                else if (height.EndsWith('%') && double.TryParse(height.AsSpan(0, height.Length - 1), System.Globalization.CultureInfo.InvariantCulture, out var linkedPercent)) text.LineHeight = Math.Clamp(linkedPercent * text.FontSize / 100, 1, 160);
            }
        }
    }
    /// <summary>
    /// Copies an element's presentation onto a TextBlock, Span or Border: tag defaults, alignment
    /// and colour, then each inline CSS declaration. For Borders it continues with background,
    /// spacing, strokes, heights and widths, and finally any background picture. Declarations run
    /// in attribute order, so a later one replaces an earlier one.
    /// </summary>
    private void Apply(AvaloniaObject target, IElement element)
    {
        var css = MailCss(element);
        if (target is TextBlock text)
        {
            if (element.TagName is "H1" or "H2" or "H3" or "H4")
            { text.FontSize = element.TagName == "H1" ? 27 : element.TagName == "H2" ? 22 : 18; text.FontWeight = FontWeight.Bold; }
            // TextBlocks take the element's inherited alignment; justify is supported, and unknown
            // values fall back to left.
            text.TextAlignment = Alignment(element) switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify, _ => TextAlignment.Left };
            if (CssBrush(css.GetValueOrDefault("color") ?? element.GetAttribute("color")) is { } color) text.Foreground = color;
            if (element.TagName is "B" or "STRONG" or "TH") text.FontWeight = FontWeight.Bold;
            if (element.TagName is "I" or "EM") text.FontStyle = FontStyle.Italic;
            if (element.TagName is "PRE" or "CODE") text.FontFamily = new("Consolas");
        }
        if (target is Span inlineSpan)
        {
            if (element.TagName is "STRONG" or "B") inlineSpan.FontWeight = FontWeight.Bold;
            if (element.TagName is "I" or "EM") inlineSpan.FontStyle = FontStyle.Italic;
            if (element.TagName == "U") inlineSpan.TextDecorations = TextDecorations.Underline;
            if (element.TagName == "CODE") inlineSpan.FontFamily = new("Consolas");
        }
        // Honor the common inline typography attributes used by mail templates.
        foreach (var (property, rawValue) in css)
        {
            var value = rawValue;
            if (property == "color" && CssBrush(value) is { } foreground)
                if (target is TextBlock t) t.Foreground = foreground; else if (target is Span span) span.Foreground = foreground;
            if (property == "font-size" && Pixels(value) is { } fontSize)
            {
                if (target is TextBlock t) t.FontSize = Math.Clamp(fontSize, 1, 72);
                else if (target is Span span) span.FontSize = Math.Clamp(fontSize, 1, 72);
            }
            if (property == "line-height" && target is TextBlock props)
            {
                var displayLine = Pixels(value, props.FontSize);
                // "normal" restores automatic height. A unitless number multiplies the current
                // font size. Lengths use Pixels with the current font size as the em basis.
                // Anything unparseable becomes 1.4 times the font size. Results are clamped to
                // 1–160.
                props.LineHeight = value == "normal" ? double.NaN :
                    !double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var multiplier) ?
                        Math.Clamp(displayLine ?? props.FontSize * 1.4, 1, 160) :
                        Math.Clamp(multiplier * props.FontSize, 1, 160);
            }
            if (property == "font-family")
            {
                var family = MailFont(value);
                if (target is TextBlock t) t.FontFamily = family;
                else if (target is Span span) span.FontFamily = family;
            }
            if (property == "font-weight" && (target is TextBlock || target is Span))
            {
                var bold = value is "bold" or "bolder";
                // bold and bolder give 700, numbers are clamped to 100–900, and any other keyword
                // (normal, lighter) gives 400.
                var weight = (FontWeight)(bold ? 700 : int.TryParse(value, out var numeric) ? Math.Clamp(numeric, 100, 900) : 400);
                if (target is TextBlock t) t.FontWeight = weight; else if (target is Span span) span.FontWeight = weight;
            }
            if (property == "font-style")
            {
                var style = value == "italic" ? FontStyle.Italic : FontStyle.Normal;
                if (target is TextBlock t) t.FontStyle = style; else if (target is Span span) span.FontStyle = style;
            }
            if (property == "text-decoration")
            {
                // Underline takes precedence over line-through when both appear; any other value
                // clears decorations.
                var decoration = value.Contains("underline") ? TextDecorations.Underline : value.Contains("line-through") ? TextDecorations.Strikethrough : null;
                if (target is TextBlock t) t.TextDecorations = decoration; else if (target is Span span) span.TextDecorations = decoration;
            }
        }
        if (target is not Border border) return;
        // Common table-cell, table color and decorative controls.
        if (CssBrush(css.GetValueOrDefault("background-color") ?? css.GetValueOrDefault("background") ?? element.GetAttribute("bgcolor")) is { } background)
            border.Background = background;
        if (css.TryGetValue("padding", out var padding)) border.Padding = Sides(padding, true);
        // Any "auto" in the margin shorthand also centres the border horizontally.
        if (css.TryGetValue("margin", out var margin)) { border.Margin = Sides(margin); if (margin.Contains("auto")) border.HorizontalAlignment = HorizontalAlignment.Center; }
        (string Property, Thickness Value, Action<Thickness> Set)[] spacing =
            [("padding", border.Padding, v => border.Padding = v), ("margin", border.Margin, v => border.Margin = v)];
        // Per-side longhands then replace single sides of the shorthand result, with padding
        // clamped to 0–160 and margin to ±160.
        foreach (var (property, initial, set) in spacing)
        {
            var value = initial;
            foreach (var side in new[] { "top", "right", "bottom", "left" })
            {
                if (!css.TryGetValue(property + "-" + side, out var raw) || Pixels(raw) is not { } number) continue;
                number = property == "padding" ? Math.Clamp(number, 0, 160) : Math.Clamp(number, -160, 160);
                value = side == "top" ? new(value.Left, number, value.Right, value.Bottom) :
                    side == "right" ? new(value.Left, value.Top, number, value.Bottom) :
                    side == "bottom" ? new(value.Left, value.Top, value.Right, number) :
                    new(number, value.Top, value.Right, value.Bottom);
            }
            set(value);
        }
        // The border width is the first length in the value. Without one it is 1, unless the value
        // contains "none", which gives 0. The colour is the first token that parses as a colour,
        // with a light grey default when no brush has been set yet. Edge -1 sets all four sides.
        void Stroke(string property, int edge = -1)
        {
            if (!css.TryGetValue(property, out var value)) return;
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var width = parts.Select(p => Pixels(p)).FirstOrDefault(p => p != null) ?? (value.Contains("thin") || !value.Contains("none") ? 1 : 0);
            width = Math.Clamp(width, 0, 16);
            if (parts.Select(CssBrush).FirstOrDefault(b => b != null) is { } brush) border.BorderBrush = brush;
            border.BorderBrush ??= Brush.Parse("#DADCE0");
            var current = border.BorderThickness;
            border.BorderThickness = edge switch
            {
                0 => new(current.Left, width, current.Right, current.Bottom),
                1 => new(current.Left, current.Top, width, current.Bottom),
                2 => new(current.Left, current.Top, current.Right, width),
                3 => new(width, current.Top, current.Right, current.Bottom),
                _ => new(width)
            };
        }
        // The shorthand runs first so the per-side declarations can override individual edges.
        Stroke("border"); Stroke("border-top", 0); Stroke("border-right", 1); Stroke("border-bottom", 2); Stroke("border-left", 3);
        // border-width, border-color and border-style:none are applied last and override what the
        // border shorthands set.
        if (css.TryGetValue("border-width", out var borderWidth)) border.BorderThickness = borderWidth == "thin" ? new(1) : Sides(borderWidth, true);
        if (CssBrush(css.GetValueOrDefault("border-color")) is { } borderColor) border.BorderBrush = borderColor;
        if (css.GetValueOrDefault("border-style") == "none") border.BorderThickness = new(0);
        if (Pixels(css.GetValueOrDefault("border-radius")) is { } radius) border.CornerRadius = new(Math.Clamp(radius, 0, 100));
        if (Pixels(css.GetValueOrDefault("min-height")) is { } minHeight) border.MinHeight = Math.Clamp(minHeight, 0, 1600);
        // A declared height becomes a minimum height, clamped to 0–700, so taller content can
        // still grow the box.
        if (Pixels(css.GetValueOrDefault("height") ?? element.GetAttribute("height")) is { } cssHeight) border.MinHeight = Math.Clamp(cssHeight, 0, 700);
        if (Pixels(css.GetValueOrDefault("max-width")) is { } maxWidth && maxWidth > 0) border.MaxWidth = maxWidth;
        if (border is MailLayoutBox box)
        {
            // Percentage padding-top, percentage width and pixel width are stored on the
            // MailLayoutBox for its own layout instead of being applied directly. max-width is
            // used as the preferred width only when no width was given. A box with any preferred
            // width is then aligned through AlignMedia.
            if (css.GetValueOrDefault("padding-top") is {} topValue && topValue.EndsWith('%') && double.TryParse(topValue[..^1], System.Globalization.CultureInfo.InvariantCulture, out var percent)) box.PaddingTopPercent = Math.Clamp(percent, 0, 200);
            if ((css.GetValueOrDefault("width") ?? element.GetAttribute("width")) is {} width && width.EndsWith('%') && double.TryParse(width[..^1], System.Globalization.CultureInfo.InvariantCulture, out var widthPercent)) box.WidthPercent = Math.Clamp(widthPercent, 1, 100);
            else if (Pixels(css.GetValueOrDefault("width") ?? element.GetAttribute("width")) is { } preferred && preferred > 0) box.PreferredWidth = preferred;
            if (Pixels(css.GetValueOrDefault("max-width")) is { } maxPreferred && maxPreferred > 0) box.PreferredWidth ??= maxPreferred;
            if (box.PreferredWidth != null || box.WidthPercent != null) AlignMedia(box, element);
        }
        // Runs last, so a background picture replaces any solid colour set above; only local data
        // is painted at once.
        ApplyBackground(border, element);
    }

    /// <summary>
    /// One queued placement: Show replaces the placeholder or paints the background, and Loaded is
    /// set once Show has completed without throwing.
    /// </summary>
    private sealed class RemoteImage(Uri uri, Action<byte[]> show) { public Uri Uri = uri; public Action<byte[]> Show = show; public bool Loaded; }
}
