/*
 * Shows the body of a received MIME message as rendered HTML when possible and as selectable plain
 * text otherwise. The constructor picks the HTML source and tries to build the HTML view. If there
 * is no source, or the view cannot be built, it shows plain text. ToggleFormatting switches
 * between the two views. Selection follows whichever view is shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class ReceivedMessageBody : Border
{
    private readonly MimeKit.MimeMessage message;
    private readonly string? htmlSource;
    private string? fullText;
    private Border? plain;
    private MailTextSelection? plainSelection;

    public NativeHtmlView? Formatted { get; }
    public bool ShowingHtml => Formatted != null && Child == Formatted;
    public MailTextSelection? Selection => ShowingHtml ? Formatted!.Selection : plainSelection;
    /// <summary>
    /// Computed on first use and cached for the control's lifetime.
    /// </summary>
    public string FullText => fullText ??= GetFullText();

    public ReceivedMessageBody(MimeKit.MimeMessage message, Torterix.Core.MailImageCache cache,
        Func<bool> online, bool automaticImages)
    {
        this.message = message;
        var source = htmlSource = FormattedSource(message);
        if (source != null)
        {
            // A rendering failure is only logged, and the constructor falls back to plain text.
            try { Formatted = new NativeHtmlView(message, cache, online, automaticImages, htmlSource: source); }
            catch (Exception e) { DiagnosticLog.Event("ui.formatted-body.failed", exception: e); }
        }
        if (Formatted != null) Child = Formatted;
        else ShowPlain();
    }

    private string GetFullText() => VisibleText(message, htmlSource);

    internal static string? FormattedSource(MimeKit.MimeMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.HtmlBody)) return message.HtmlBody;
        // A text body that is itself an HTML document is treated as the formatted source.
        return IsHtmlDocument(message.TextBody) ? message.TextBody : null;
    }

    // Some mail clients publish a readable text/plain alternative followed by an
    // invisible HTML preheader. Summaries and plain rendering must present the
    // visible message alternative, while the real HTML document remains rich.
    internal static string VisibleText(MimeKit.MimeMessage message, string? htmlSource)
    {
        if (htmlSource != null)
        {
            // Readable text from the HTML is preferred when it has any characters.
            var visible = NativeHtmlView.ReadableText(htmlSource);
            if (visible.Length != 0) return visible;
        }
        var text = message.TextBody ?? "";
        // If the text body was the HTML source and it had no readable text, an empty string is
        // returned rather than the raw markup.
        if (text == htmlSource) return "";
        return IsHtmlDocument(text) ? NativeHtmlView.ReadableText(text) : text;
    }

    private static bool IsHtmlDocument(string? value)
    {
        var text = value.AsSpan().TrimStart();
        // Skips a leading byte-order mark and the whitespace after it.
        if (!text.IsEmpty && text[0] == '\uFEFF') text = text[1..].TrimStart();
        return text.StartsWith("<!doctype html".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
               StartsTag(text, "<html") || StartsTag(text, "<body");
    }

    /// <summary>
    /// "&lt;html&gt;" and "&lt;body class=x" match. "&lt;htmlx" and a bare "&lt;html" at the end of
    /// the text do not.
    /// </summary>
    private static bool StartsTag(ReadOnlySpan<char> text, string tag) =>
        text.StartsWith(tag.AsSpan(), StringComparison.OrdinalIgnoreCase) &&
        text.Length > tag.Length && (text[tag.Length] == '>' || char.IsWhiteSpace(text[tag.Length]));

    private void ShowPlain()
    {
        // The plain view and its selection menu are built once and reused on later toggles.
        if (plain == null)
        {
            var text = new Avalonia.Controls.SelectableTextBlock
            {
                Text = FullText, FontSize = 14, Foreground = Ui.Ink,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 23, Margin = new(8)
            };
            Avalonia.Automation.AutomationProperties.SetName(text, Localization.T("Email text"));
            plain = new Border { Child = text };
            plainSelection = new MailTextSelection(plain);
            text.ContextMenu = plainSelection.Menu();
        }
        Child = plain;
    }

    public void ToggleFormatting()
    {
        // With no HTML view available, the plain view stays shown.
        if (ShowingHtml) ShowPlain();
        else if (Formatted != null) Child = Formatted;
    }
}
