/*
 * Finds a single sign-in or verification code in a MIME message, and separately estimates how long
 * such a code stays valid, using local regular expressions and scoring. Detect rejects replies and
 * mail with more than one sender. It takes visible text from the first inline plain part, falling
 * back to HTML, and cuts off quoted history and links. Extract then scores each token by nearby
 * intent words, code labels and position, and a unique top score wins. A definite no from the
 * plain text, meaning an expired code, too many candidates or a tie, keeps the HTML part from
 * being tried. MaximumAge reads lifetime phrases and caps the result at ten minutes.
 */
using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using MimeKit;

namespace Torterix.Core;

/// <summary>A short-lived, evidence-backed sign-in or verification code.</summary>
public sealed record VerificationCodeNotice(
    string Code,
    string Sender,
    string AccountId,
    string MessageId,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Replaces the record's generated ToString, so formatting or logging a notice never prints the
    /// code, sender or ids.
    /// </summary>
    public override string ToString() => "Verification code notice (code redacted)";
}

/// <summary>Detects structured authentication codes with a small, fully local feature model.</summary>
public static class VerificationCodeDetector
{
    /// <summary>
    /// Upper bound in characters on extracted text; Read, HtmlText and ReadableText all truncate to
    /// it.
    /// </summary>
    public const int MaximumCharacters = 24_000;

    /// <summary>
    /// Each detector regex is compiled, culture-invariant and limited to 100 ms per match; an
    /// overrun throws RegexMatchTimeoutException, which Detect, Extract and MaximumAge catch.
    /// </summary>
    private static Regex Pattern(string value, RegexOptions options = RegexOptions.None) =>
        new(value, options | RegexOptions.CultureInvariant | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    // Cross-language intent without per-sender rules or learned user overrides.
    private static readonly Regex Intent = Pattern(
        @"\b(?:(?:verification|security|authentication|confirmation|login|log[ -]?in|sign[ -]?in|one[ -]?time|access|two[ -]?factor|2fa|otp)\s+(?:verification\s+)?(?:code|pin|password)|(?:verify|confirm)\s+(?:your\s+)?(?:email|e-mail|identity|account)|(?:your|the)\s+(?:verification\s+)?code\s+(?:is|for)|verificatiecode|beveiligingscode|inlogcode|aanmeldcode|bestätigungscode|sicherheitscode|anmeldecode|code\s+(?:de\s+)?(?:vérification|sécurité|connexion|confirmation)|c[oó]digo\s+(?:de\s+)?(?:verificaci[oó]n|seguridad|acceso|verifica[çc][aã]o)|codice\s+(?:di\s+)?(?:verifica|sicurezza|accesso))\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Extract looks for these in the 65 characters before a token (directLabel) and uses the last
    /// one in the 110-character window to test whether the token directly follows a label.
    /// </summary>
    private static readonly Regex CodeLabel = Pattern(
        @"\b(?:code|pin|otp|verificatiecode|beveiligingscode|inlogcode|aanmeldcode|bestätigungscode|sicherheitscode|anmeldecode|c[oó]digo|codice)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Phrases like "6-digit code" or "six character pin"; they count as intent only together with
    /// a sign-in action and no other code purpose (see hasIntent).
    /// </summary>
    private static readonly Regex LengthLabel = Pattern(
        @"\b(?:[4-8]|four|five|six|seven|eight)[\s\-‑–]?(?:digit|character)[\s\-‑–]+(?:code|pin)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Tested once over the first 1800 characters of subject plus text; gates LengthLabel.
    /// </summary>
    private static readonly Regex SignInAction = Pattern(
        @"\b(?:log[\s\-‑–]?in|sign[\s\-‑–]?in|verification|verify\s+(?:your\s+)?(?:email|account|identity)|authentication|authenticate|security|one[\s\-‑–]?time|two[\s\-‑–]?factor|2fa)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A candidate whose surroundings contain one of these is dropped unless Intent matches the
    /// subject or those surroundings.
    /// </summary>
    private static readonly Regex OtherCodePurpose = Pattern(
        @"\b(?:coupon|discount|promo(?:tional)?|tracking|shipment|postal|zip|invoice|order\s+(?:number|reference|id))\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Shapes tried in order: 3+3 digits split by space or hyphen, two four-character
    /// uppercase/digit blocks joined by a hyphen, 4–8 digits, or 4–10 alphanumerics. The
    /// lookarounds reject tokens glued to letters, digits or URL punctuation, so "id=123456" or
    /// "#4821" yield nothing.
    /// </summary>
    private static readonly Regex Candidates = Pattern(
        @"(?<![\p{L}\p{Nd}@/#?=&])(?:[0-9]{3}[ -][0-9]{3}|[A-Z0-9]{4}-[A-Z0-9]{4}|[0-9]{4,8}|[A-Za-z0-9]{4,10})(?![\p{L}\p{Nd}@/=&])");
    /// <summary>
    /// URLs and email addresses; Clean blanks them so their digits never become candidates.
    /// </summary>
    private static readonly Regex Links = Pattern(@"(?:https?://|www\.)[^\s<>]+|[\w.+-]+@[\w.-]+\.[\p{L}]{2,}", RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored at the end of the text before a token, so it fires only when a label like "Order
    /// number:" or "Ticket #" sits right before it.
    /// </summary>
    private static readonly Regex Negative = Pattern(
        @"\b(?:order|invoice|tracking|shipment|discount|promo|coupon|postal|zip|phone|telephone|reference|ticket|support\s+case|booking|reservation|receipt|serial|product|vat|tax)\s*(?:number|no\.?|id|code|#)?\s*[:#=]?\s*$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Reply or forward prefixes in several languages.
    /// </summary>
    private static readonly Regex ReplySubject = Pattern(@"^\s*(?:re|fw|fwd|aw|wg|sv|tr)\s*:", RegexOptions.IgnoreCase);
    /// <summary>
    /// The whole gap between the last label and the token may hold only an optional linking verb,
    /// one separator and an opening quote or parenthesis, e.g. " is: " or " lautet '".
    /// </summary>
    private static readonly Regex CodeBridge = Pattern(
        @"^\s*(?:(?:is|est|es|ist|lautet|è|é)\s*)?[:=：–-]?\s*['""(]?\s*$",
        RegexOptions.IgnoreCase);
    private static readonly Regex Lifetime = Pattern(
        @"\b(?:expires?\s+in|valid\s+for)\s+([0-9]{1,2})\s*(seconds?|secs?|minutes?|mins?)\b",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// A match anywhere in subject plus text ends Extract with stop set, which also blocks the HTML
    /// fallback.
    /// </summary>
    private static readonly Regex Expired = Pattern(@"\b(?:code|otp|pin)\s+(?:has\s+expired|is\s+expired|is\s+no\s+longer\s+valid)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Common uppercase words that would otherwise pass the letters-only filter; compared
    /// ordinally, matching the rule that letters-only codes must be uppercase.
    /// </summary>
    private static readonly HashSet<string> NotCodes = new(
        "THIS THAT HERE YOUR CODE VERIFY ENTER PLEASE GOOGLE EXPIRES SECURITY MICROSOFT ACCOUNT SIGNIN LOGIN EMAIL BELOW ABOVE".Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Returns null for replies, messages without exactly one From mailbox, no intent, ambiguity or
    /// a timeout. HTML text is tried only when the plain pass found nothing without stop and the
    /// HTML text is non-empty and different; ReadableText already falls back to HTML when plain is
    /// blank, so both can be identical.
    /// </summary>
    public static string? Detect(MimeMessage message)
    {
        try
        {
            if (ReplySubject.IsMatch(Bound(message.Subject ?? "", 600))
                || message.InReplyTo is not null || message.From.Mailboxes.Count() != 1)
                return null;
            // Clean keeps the length, so links in the subject become spaces rather than shifting
            // text.
            var subject = Clean(Bound(message.Subject ?? "", 600));
            var plain = ReadableText(message);
            var plainResult = Extract(subject, plain, out var plainStop);
            if (plainResult is not null || plainStop) return plainResult;
            var html = ReadableText(message, htmlOnly: true);
            return html.Length > 0 && html != plain ? Extract(subject, html, out _) : null;
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// Scores each candidate token in subject plus text and returns the unique best. stop marks a
    /// definite no that the HTML pass must not override: expiry notice, more than 12 distinct
    /// candidates, or a top-score tie.
    /// </summary>
    private static string? Extract(string subject, string text, out bool stop)
    {
        stop = false;
        try
        {
            // The subject comes first, so offsets below subject.Length lie in the subject and the
            // body starts right after the newline.
            var combined = subject + "\n" + text;
            var signIn = SignInAction.IsMatch(Bound(combined, 1800));
            Func<string, bool> hasIntent = value => Intent.IsMatch(value)
                || signIn && LengthLabel.IsMatch(value) && !OtherCodePurpose.IsMatch(value);
            var subjectIntent = hasIntent(subject);
            if (!subjectIntent && !hasIntent(text)) return null;
            if (Expired.IsMatch(combined))
            {
                stop = true;
                return null;
            }

            var candidates = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Match match in Candidates.Matches(combined))
            {
                var code = match.Value.Replace(" ", "").Replace("-", "");
                var letters = code.All(char.IsLetter);
                // Rejects: length outside 4–10 after stripping separators; letters-only tokens not
                // fully uppercase or in NotCodes; digit runs over 8 (reachable through the
                // alphanumeric branch); a non-code label right before; a leading '+' as in phone
                // numbers; a trailing '%'.
                if (code.Length is < 4 or > 10
                    || letters && (!code.All(char.IsUpper) || NotCodes.Contains(code))
                    || code.All(char.IsDigit) && code.Length > 8
                    || Negative.IsMatch(combined[Math.Max(0, match.Index - 110)..match.Index])
                    || combined[Math.Max(0, match.Index - 110)..match.Index].EndsWith('+')
                    || combined[(match.Index + match.Length)..Math.Min(combined.Length, match.Index + match.Length + 100)].StartsWith('%'))
                    continue;
                // Context of 110 characters before and 100 after, joined by a space, for the
                // intent and other-purpose tests.
                var around = combined[Math.Max(0, match.Index - 110)..match.Index] + " "
                    + combined[(match.Index + match.Length)..Math.Min(combined.Length, match.Index + match.Length + 100)];
                var intent = hasIntent(around);
                var directLabel = CodeLabel.IsMatch(combined[Math.Max(0, match.Index - 65)..match.Index]);
                if (!Intent.IsMatch(subject) && !Intent.IsMatch(around) && OtherCodePurpose.IsMatch(around))
                    continue;
                // True when the token is bounded by whitespace, the text edges or the listed
                // punctuation, as with a code alone on its line.
                var standaloneToken = (match.Index == 0 || char.IsWhiteSpace(combined[match.Index - 1])
                        || combined[match.Index - 1] is '\'' or ':' or '>')
                    && (match.Index + match.Length == combined.Length
                        || char.IsWhiteSpace(combined[match.Index + match.Length])
                        || combined[match.Index + match.Length] is '.' or ',' or '\'' or '<');
                var before = combined[Math.Max(0, match.Index - 110)..match.Index];
                var preceding = CodeLabel.Matches(before);
                var definition = preceding.Count > 0 ? before[(preceding[^1].Index + preceding[^1].Length)..] : "";
                // Example: before ends "Your code is: " → last label "code", definition " is: " (5
                // chars) matches CodeBridge, so labelFollowsCode is true.
                var labelFollowsCode = preceding.Count > 0 && definition.Length < 28
                    && CodeBridge.IsMatch(definition);
                if (letters && !labelFollowsCode) continue;
                // Example: "Your code is: 482913" in the body scores intent 4 + directLabel 3 +
                // labelFollowsCode 8 = 15, plus 2 if the subject also has intent and the token is
                // standalone.
                var score = (intent ? 4 : 0) + (directLabel ? 3 : 0) + (subjectIntent && standaloneToken ? 2 : 0)
                    + (labelFollowsCode ? 8 : 0);
                // A lone token needs intent, label adjacency, or standalone separation.
                if (score < 5 && (!(subjectIntent && standaloneToken) || match.Index - subject.Length >= 160)) continue;
                if (score < 5 && !code.All(char.IsDigit)) continue;
                // Any token containing a letter, mixed or not, needs a label within 65 characters.
                if (code.Any(char.IsLetter) && !directLabel) continue;
                // A code seen several times keeps its highest score.
                candidates[code] = Math.Max(candidates.GetValueOrDefault(code), score);
                if (candidates.Count > 12)
                {
                    stop = true;
                    return null;
                }
            }
            if (candidates.Count == 0) return null;
            var best = candidates.Values.Max();
            var winners = candidates.Where(x => x.Value == best).ToArray();
            // A tie sets stop, so the HTML part cannot break it.
            stop = winners.Length > 1;
            return winners.Length == 1 ? winners[0].Key : null;
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// Example: "expires in 5 minutes" and "valid for 90 seconds" give min(600, 300, 90) = 90
    /// seconds; "valid for 15 minutes" (900) leaves 600. A timeout keeps the minimum found so far.
    /// </summary>
    public static TimeSpan MaximumAge(MimeMessage message)
    {
        var seconds = 600;
        try
        {
            foreach (var source in new[] { ReadableText(message), ReadableText(message, htmlOnly: true) })
            {
                foreach (Match match in Lifetime.Matches(source))
                {
                    if (!int.TryParse(match.Groups[1].Value, out var value) || value <= 0) continue;
                    // Units starting with "s" count 1 second, minute forms 60.
                    var unit = match.Groups[2].Value.StartsWith("s", StringComparison.OrdinalIgnoreCase) ? 1 : 60;
                    seconds = Math.Min(seconds, value * unit);
                }
            }
        }
        catch (RegexMatchTimeoutException) { }
        return TimeSpan.FromSeconds(seconds);
    }

    private static string Bound(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Each URL or address becomes as many spaces, keeping positions unchanged.
    /// </summary>
    private static string Clean(string value) => Links.Replace(value, match => new string(' ', match.Length));

    /// <summary>
    /// Reads the first inline plain part (skipped when htmlOnly), falling back to the first HTML
    /// part through HtmlText when plain is missing or blank. The result is cut at quoted history,
    /// bounded and cleaned of links.
    /// </summary>
    private static string ReadableText(MimeMessage message, bool htmlOnly = false)
    {
        var visited = 0;
        var text = htmlOnly ? null : Find(message.Body, false, 0, ref visited);
        var value = text is null ? "" : Read(text);
        if (string.IsNullOrWhiteSpace(value))
        {
            visited = 0;
            var html = Find(message.Body, true, 0, ref visited);
            value = html is null ? "" : HtmlText(Read(html));
        }
        // The code belongs to the newest visible message. Quoted history may contain
        // codes for already-used older sessions and must not outrank a fresh current part.
        var builder = new StringBuilder();
        foreach (var line in value.Replace("\r", "").Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith('>')) continue;
            // A forwarded or original-message header, or an "On … wrote:" line, ends the current
            // message; everything after it is ignored.
            if (trimmed.StartsWith("-----Original Message", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("---------- Forwarded", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("On ", StringComparison.Ordinal) && trimmed.EndsWith("wrote:", StringComparison.Ordinal))
                break;
            builder.AppendLine(line);
        }
        return Clean(Bound(builder.ToString(), MaximumCharacters));
    }

    /// <summary>
    /// Depth-first search for the first non-attachment, unnamed text part of the requested subtype.
    /// visited is shared by reference across the recursion, capping the walk at 96 entities and
    /// depth 16; non-multipart, non-text entities end their branch.
    /// </summary>
    private static TextPart? Find(MimeEntity? entity, bool html, int depth, ref int visited)
    {
        if (entity is null || entity.IsAttachment || depth > 16 || ++visited > 96) return null;
        if (entity is TextPart text)
            return string.IsNullOrEmpty(text.FileName) && (html ? text.IsHtml : text.IsPlain) ? text : null;
        if (entity is not Multipart multipart) return null;
        foreach (var child in multipart)
            if (Find(child, html, depth + 1, ref visited) is { } found) return found;
        return null;
    }

    /// <summary>
    /// PrefixStream throws PrefixComplete once 96,000 bytes are passed; the catch keeps the prefix
    /// already written.
    /// </summary>
    private static string Read(TextPart part)
    {
        if (part.Content is null) return "";
        using var stream = new PrefixStream(96_000);
        try { part.Content.DecodeTo(stream); } catch (PrefixComplete) { }
        // An unknown charset name makes GetEncoding throw ArgumentException, leaving UTF-8.
        var encoding = Encoding.UTF8;
        try
        {
            var charset = part.ContentType.Charset;
            if (charset is not null)
                encoding = CodePagesEncodingProvider.Instance.GetEncoding(charset) ?? Encoding.GetEncoding(charset);
        }
        catch (ArgumentException) { }
        return Bound(encoding.GetString(stream.Bytes), MaximumCharacters);
    }

    /// <summary>
    /// Walks the DOM with an explicit stack, stopping after 8,000 nodes or MaximumCharacters
    /// characters.
    /// </summary>
    private static string HtmlText(string html)
    {
        using var document = new HtmlParser().ParseDocument(html);
        if (document.Body is null) return "";
        var builder = new StringBuilder();
        var stack = new Stack<AngleSharp.Dom.INode>();
        stack.Push(document.Body);
        var visited = 0;
        while (stack.TryPop(out var node) && ++visited < 8_000 && builder.Length < MaximumCharacters)
        {
            if (node is AngleSharp.Dom.IText text)
                builder.Append(Bound(text.Data, MaximumCharacters - builder.Length));
            else if (node is AngleSharp.Dom.IElement element)
            {
                // Spaces removed and lowercased so "display: none" or "DISPLAY:NONE" still match.
                var style = element.GetAttribute("style")?.Replace(" ", "").ToLowerInvariant() ?? "";
                // Skipped elements, including blockquotes of quoted history, drop their whole
                // subtree because their children are never pushed.
                if (element.TagName is "SCRIPT" or "IFRAME" or "OBJECT" or "STYLE" or "HEAD" or "TEMPLATE" or "BLOCKQUOTE"
                    || element.HasAttribute("hidden") || element.GetAttribute("aria-hidden") == "true"
                    || style.Contains("display:none", StringComparison.Ordinal)
                    || style.Contains("visibility:hidden", StringComparison.Ordinal)
                    || Regex.IsMatch(style, @"font-size:0+(?:\.0+)?(?![.\d])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                    continue;
                // A newline before block content keeps adjacent cells or paragraphs from fusing
                // into one token.
                if (element.TagName is "P" or "DIV" or "BR" or "TR" or "TD" or "LI" or "H1" or "H2" or "H3")
                    builder.Append('\n');
            }
            // Children are pushed in reverse so they pop in document order.
            for (var i = node.ChildNodes.Length - 1; i >= 0; i--) stack.Push(node.ChildNodes[i]);
        }
        return builder.ToString();
    }

    private sealed class PrefixComplete : Exception;

    /// <summary>
    /// Write-only sink keeping the first limit bytes; remaining stays the fixed total, and the
    /// allowance is recomputed from what memory holds.
    /// </summary>
    private sealed class PrefixStream : Stream
    {
        private int remaining;
        private readonly MemoryStream memory;
        public PrefixStream(int limit) { remaining = limit; memory = new MemoryStream(); }
        public byte[] Bytes => memory.ToArray();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => memory.Length;
        public override long Position { get => memory.Length; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // With limit 96,000, after 95,000 bytes a 4,096-byte write stores 1,000 and throws; a
            // write exactly filling the limit does not throw, the next non-empty one does.
            var allowed = remaining - (int)memory.Length;
            if (allowed > 0)
                memory.Write(buffer[..Math.Min(allowed, buffer.Length)]);
            if (buffer.Length > allowed) throw new PrefixComplete();
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) memory.Dispose(); base.Dispose(disposing); }
    }
}
