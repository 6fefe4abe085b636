/*
 * Turns a MIME message into text and scores it with a naive-Bayes model. The text is the subject
 * plus the first plain-text body part, or the visible text of the first HTML part if there is no
 * plain text. That text becomes unigram and bigram features. The starter model is built once from
 * an embedded JSON resource and shared by every instance. Optional corrections are layered onto a
 * private copy of it with six-fold weight, and that copy is cached per instance under a lock. A
 * message is marked spam only when the probability reaches the threshold and enough strong word
 * cues agree.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Html.Parser;
using MimeKit;

namespace Torterix.Core;

/// <summary>A local Bernoulli naive-Bayes classifier. It never calls a service; it uses authored starter examples and corrections stored locally.</summary>
public sealed class AiSpamClassifier
{
    /// <summary>
    /// Must equal the "modelVersion" property of the embedded starter JSON, or ReadStarter throws.
    /// </summary>
    public const string ModelVersion = "torterix-local-bayes-1";
    /// <summary>
    /// A percentage; the constructor clamps any value into 99.0 to 99.99.
    /// </summary>
    public const double DefaultThreshold = 99.7;
    public const string ModelLimitations = "Local machine learning trained on authored starter examples and your corrections. Starter examples are not a real-world accuracy benchmark. Uncertain mail stays in the inbox; false positives and missed spam remain possible.";
    /// <summary>
    /// Caps the combined subject-and-body string, each decoded part, the HTML extraction and the
    /// feature input.
    /// </summary>
    public const int MaximumTextCharacters = 48_000;
    public const int MaximumCorrectionExamples = 1_200;

    private readonly double threshold;
    /// <summary>
    /// The three cache fields are read and written only under modelGate; cachedSource is the
    /// caller's corrections object, compared by reference.
    /// </summary>
    private object? cachedSource;
    private AiSpamTrainingExample[]? cachedExamples;
    private BayesModel? cachedModel;
    private readonly object modelGate = new();
    /// <summary>
    /// ExecutionAndPublication runs ReadStarter at most once per process; if it throws, Lazy caches
    /// the exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<Starter> Initial = new(ReadStarter, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// A letter or digit followed by 1 to 39 letters, digits, marks, apostrophes or hyphens, so raw
    /// tokens are 2 to 40 characters; the 150 ms timeout is caught in Features.
    /// </summary>
    private static readonly Regex Words = new(@"[\p{L}\p{Nd}][\p{L}\p{Nd}\p{M}'’-]{1,39}", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150));
    /// <summary>
    /// Every address is collapsed to the single token mail_address, so individual addresses never
    /// become features.
    /// </summary>
    private static readonly Regex Addresses = new(@"\b[^\s<>@]+@[^\s<>@]+\b", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150));
    private static readonly Regex Links = new(@"\b(?:https?://|www\.)[^\s<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150));
    /// <summary>
    /// Compared ordinally against tokens that Features has already lowercased.
    /// </summary>
    private static readonly HashSet<string> StopWords = new("the a an and or but to of in on at for from by with as is are was were be been it its this that these those your you our we their they i me my us he she them his her not no yes please hello hi dear regards thanks thank will would can could have has had do does did just there here how what when where whom whomsoever".Split(' '), StringComparer.Ordinal);

    public AiSpamClassifier(double threshold = DefaultThreshold)
    {
        // For example, 95 becomes 99.0 and 100 becomes 99.99.
        this.threshold = Math.Clamp(threshold, 99.0, 99.99);
    }

    /// <summary>
    /// Reading either count forces the starter resource to load and train.
    /// </summary>
    public int StarterSpamExamples => Initial.Value.Spam.Count;

    public int StarterHamExamples => Initial.Value.Ham.Count;

    public static string TrainingText(MimeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The subject is capped at 600 characters, and the body gets the rest of the budget:
        // 48,000 − 600 − 1 = 47,399 characters.
        var subject = Bound(message.Subject ?? "", 600);
        var count = 0;
        var text = FindText(message.Body, false, 0, ref count);
        var body = text is null ? "" : ReadText(text);
        if (string.IsNullOrWhiteSpace(body))
        {
            // Gives the HTML search its own 128-entity budget instead of what the plain-text
            // search used up.
            count = 0;
            var html = FindText(message.Body, true, 0, ref count);
            if (html is not null) body = HtmlText(ReadText(html));
        }
        return subject + "\n" + Bound(body, MaximumTextCharacters - subject.Length - 1);
    }

    public AiSpamVerdict Predict(MimeMessage message, IEnumerable<AiSpamTrainingExample>? corrections = null)
    {
        var features = Features(TrainingText(message));
        // Fewer than four distinct features returns the neutral 50% verdict without building a
        // model.
        if (features.Count < 4)
        {
            return Unsure("Not enough readable text for the local AI to make a reliable decision.");
        }

        var model = Model(corrections);
        var cues = new List<Cue>();
        foreach (var feature in features)
        {
            // Counts are weighted, so one correction (weight 6) already passes this two-document
            // minimum.
            if (!model.Tokens.TryGetValue(feature, out var counts) || counts.Spam + counts.Ham < 2) continue;
            // Each class gets a 0.7 pseudo-count. Take a token in 10 of 200 spam and 1 of 300 ham
            // documents: (10.7/201.4)/(1.7/301.4) ≈ 9.42, and ln ≈ 2.24.
            var spam = (counts.Spam + 0.7) / (model.SpamDocuments + 1.4);
            var ham = (counts.Ham + 0.7) / (model.HamDocuments + 1.4);
            // Bigram cues count at 65% of their log ratio.
            var weight = Math.Log(spam / ham) * (feature.StartsWith("b:", StringComparison.Ordinal) ? 0.65 : 1.0);
            // Drops cues whose likelihood ratio lies between about 1/1.46 and 1.46.
            if (Math.Abs(weight) >= 0.38) cues.Add(new Cue(feature, weight));
        }
        if (cues.Count == 0)
        {
            return Unsure("The local AI has not learned enough about this message. It stays available for review.");
        }

        // Keeps the 28 strongest cues of either sign and sums their logs, with no class-prior
        // term.
        var strongest = cues.OrderByDescending(static c => Math.Abs(c.Weight)).Take(28).ToList();
        var log = strongest.Sum(static c => c.Weight);
        // The clamp bounds the logistic input at ±35 before Exp is called.
        var probability = 1.0 / (1.0 + Math.Exp(-Math.Clamp(log, -35, 35)));
        var wordEvidence = strongest.Count(static c => c.Feature.StartsWith("u:", StringComparison.Ordinal) && c.Weight >= 0.65);
        var hamEvidence = strongest.Count(static c => c.Feature.StartsWith("u:", StringComparison.Ordinal) && c.Weight <= -0.65);
        // Needs at least three unigram cues of weight ≥ 0.65, at least five cues in all, and
        // positive weights summing to ≥ 6.5. For example, five cues each weighted 1.2 sum to 6.0,
        // which fails.
        var triggerEvidence = wordEvidence >= 3 && strongest.Count >= 5 && strongest.Where(static c => c.Weight > 0).Sum(static c => c.Weight) >= 6.5;
        var isSpam = probability * 100.0 >= threshold && triggerEvidence;
        // Keeps up to six cues on the verdict's side and strips the "u:" or "b:" prefix.
        // Underscores become spaces, so "b:free_money" shows as "free money". Distinct runs after
        // Take, so fewer than six may remain.
        var distinctive = strongest.Where(c => isSpam ? c.Weight > 0 : c.Weight < 0).OrderByDescending(static c => Math.Abs(c.Weight)).Take(6).Select(static c => c.Feature[2..].Replace('_', ' ')).Distinct(StringComparer.Ordinal).ToList();
        var reason = isSpam
            ? "AI detected spam: several learned patterns strongly resemble unwanted mail."
            : probability < 0.15 && hamEvidence >= 3 ? "Local AI found stronger patterns of ordinary mail." : "Local AI is uncertain. There is not enough independent evidence for automatic spam action.";
        return new AiSpamVerdict(isSpam, probability * 100.0, reason, distinctive);
    }

    private static AiSpamVerdict Unsure(string reason) => new(false, 50.0, reason, new List<string>());

    private static string Bound(string value, int max) => value.Length <= max ? value : value[..max];

    private BayesModel Model(IEnumerable<AiSpamTrainingExample>? corrections)
    {
        var starter = Initial.Value;
        // Without corrections, the shared starter model is returned as is, so callers and this
        // class must never call Learn on it.
        if (corrections is null) return starter.Model;
        lock (modelGate)
        {
            // The cache hit needs the same list object, the same length and the same element
            // reference at each index. Lazy sequences are not IReadOnlyList, so they are rebuilt
            // on every call.
            if (ReferenceEquals(corrections, cachedSource)
                && corrections is IReadOnlyList<AiSpamTrainingExample> cachedSequence
                && cachedExamples is not null
                && cachedSequence.Count == cachedExamples.Length)
            {
                var identical = true;
                for (var i = 0; i < cachedSequence.Count; i++)
                {
                    if (!ReferenceEquals(cachedSequence[i], cachedExamples[i]))
                    {
                        identical = false;
                        break;
                    }
                }
                if (identical) return cachedModel!;
            }

            var examples = corrections.Take(MaximumCorrectionExamples).ToArray();
            // Drops null entries and those with a blank Id or Text; when an Id repeats, the last
            // occurrence wins.
            var newest = examples.Where(static x => x is not null && !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.Text))
                .GroupBy(static x => x.Id, StringComparer.Ordinal).Select(static g => g.Last()).ToList();
            // Valid corrections go into a deep copy, so learning never touches the shared starter
            // counts.
            var model = newest.Count == 0 ? starter.Model : starter.Model.Copy();
            foreach (var example in newest)
            {
                // Each correction counts as six documents; one whose text yields no features is
                // skipped inside Learn.
                model.Learn(Features(example.Text), example.IsSpam, 6);
            }
            cachedSource = corrections;
            cachedExamples = examples;
            cachedModel = model;
            return model;
        }
    }

    /// <summary>
    /// Depth-first search in document order for the first inline text part of the wanted kind.
    /// Attachments and parts with a file name are skipped. `visited` is shared by ref, so the
    /// 128-entity budget covers the whole tree, and nesting is limited to 16 levels.
    /// </summary>
    private static MimeKit.TextPart? FindText(MimeEntity? entity, bool html, int depth, ref int visited)
    {
        if (entity is null || entity.IsAttachment || depth > 16 || ++visited > 128) return null;
        if (entity is MimeKit.TextPart text)
        {
            return string.IsNullOrEmpty(text.FileName) && (html ? text.IsHtml : text.IsPlain) ? text : null;
        }
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
            {
                var found = FindText(child, html, depth + 1, ref visited);
                if (found is not null) return found;
            }
        }
        return null;
    }

    private static string ReadText(MimeKit.TextPart part)
    {
        if (part.Content is null) return "";
        // Only the first 192,000 decoded bytes are kept. The stream throws its sentinel exception
        // once the limit is crossed, which stops DecodeTo early; the exception is caught here.
        using var prefix = new TextPrefixStream(192_000);
        try { part.Content.DecodeTo(prefix); }
        catch (TextPrefixCompleteException) { }
        var charset = part.ContentType.Charset;
        var encoding = Encoding.UTF8;
        // The charset is looked up in Encoding first, then in the code-page provider, and UTF-8 is
        // kept if neither knows it.
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try { encoding = Encoding.GetEncoding(charset); }
            catch (ArgumentException)
            {
                try { encoding = CodePagesEncodingProvider.Instance.GetEncoding(charset) ?? Encoding.UTF8; }
                catch (ArgumentException) { }
            }
        }
        return Bound(encoding.GetString(prefix.Bytes), MaximumTextCharacters);
    }

    private static string HtmlText(string html)
    {
        // Walks the DOM iteratively with its own stack, so deep nesting cannot overflow the call
        // stack. Children are pushed in reverse so they pop in document order. Limits are 8,192
        // nodes and MaximumTextCharacters of output.
        using var document = new HtmlParser().ParseDocument(html);
        if (document.Body is null) return "";
        var stack = new Stack<AngleSharp.Dom.INode>();
        stack.Push(document.Body);
        var builder = new StringBuilder();
        var visited = 0;
        while (stack.Count > 0 && ++visited <= 8_192 && builder.Length < MaximumTextCharacters)
        {
            var node = stack.Pop();
            if (node is AngleSharp.Dom.IText text)
            {
                builder.Append(Bound(text.Data, MaximumTextCharacters - builder.Length));
                continue;
            }
            if (node is AngleSharp.Dom.IElement element)
            {
                var tag = element.TagName;
                // AngleSharp reports HTML tag names in upper case; skipped elements never push
                // their children, so their whole subtree is ignored.
                if (tag is "SCRIPT" or "IFRAME" or "OBJECT" or "STYLE" or "EMBED" or "HEAD" or "TEMPLATE") continue;
                // Block-level tags add a space so words from adjacent blocks do not merge into one
                // token.
                if (tag is "P" or "DIV" or "BR" or "TR" or "LI" or "H1" or "H2" or "H3") builder.Append(' ');
            }
            for (var i = node.ChildNodes.Length - 1; i >= 0; i--)
            {
                stack.Push(node.ChildNodes[i]);
            }
        }
        return Bound(builder.ToString().Trim(), MaximumTextCharacters);
    }

    private static HashSet<string> Features(string input)
    {
        var text = Bound(input ?? "", MaximumTextCharacters);
        // NFKC folds compatibility forms such as full-width letters; on an ArgumentException the
        // text is kept unnormalized.
        try { text = text.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { }
        text = text.ToLowerInvariant();
        try
        {
            // Links are replaced before addresses, so an address inside a URL is consumed by the
            // link pass.
            text = Links.Replace(text, " web_link ");
            text = Addresses.Replace(text, " mail_address ");
        }
        catch (RegexMatchTimeoutException)
        {
            // A regex timeout yields an empty set, which Predict treats as unsure and Learn
            // ignores.
            return new HashSet<string>();
        }
        var tokens = new List<string>();
        try
        {
            foreach (Match match in Words.Matches(text))
        {
            var word = match.Value.Trim('\'', '’', '-');
            // After trimming, tokens under two characters, stop words and all-digit tokens are
            // dropped; collection stops at 1,800 tokens.
            if (word.Length < 2 || StopWords.Contains(word) || word.All(char.IsDigit)) continue;
            tokens.Add(word);
            if (tokens.Count >= 1_800) break;
        }
        }
        catch (RegexMatchTimeoutException)
        {
            return new HashSet<string>();
        }
        var features = new HashSet<string>(StringComparer.Ordinal);
        string? previous = null;
        // Emits "u:" unigrams and "b:" bigrams of consecutive kept tokens, up to 2,400 features.
        // For example, "Claim your prize now" gives u:claim, u:prize, u:now, b:claim_prize and
        // b:prize_now, because the stop word "your" is bridged.
        foreach (var token in tokens)
        {
            features.Add("u:" + token);
            if (previous is not null) features.Add("b:" + previous + "_" + token);
            previous = token;
            if (features.Count >= 2_400) break;
        }
        return features;
    }

    private static Starter ReadStarter()
    {
        using var stream = typeof(AiSpamClassifier).Assembly.GetManifestResourceStream("Torterix.Core.ai-spam-starter.json")
            ?? throw new InvalidDataException(Localization.T("The local AI spam training model is missing."));
        using var json = JsonDocument.Parse(stream);
        var root = json.RootElement;
        // Each list keeps at most its first 1,000 non-empty strings; the check below then requires
        // at least 100 in each.
        List<string> Read(string property) => root.GetProperty(property).EnumerateArray().Select(static x => x.GetString() ?? "").Where(static x => x.Length > 0).Take(1000).ToList();
        if (root.GetProperty("modelVersion").GetString() != ModelVersion) throw new InvalidDataException(Localization.T("Unsupported local AI spam model version."));
        var spam = Read("spam");
        var ham = Read("ham");
        if (spam.Count < 100 || ham.Count < 100) throw new InvalidDataException(Localization.T("The starter model needs both spam and ordinary-mail training examples."));
        var model = new BayesModel();
        // Starter examples train with weight 1, so one correction outweighs six of them.
        foreach (var text in spam) model.Learn(Features(text), true);
        foreach (var text in ham) model.Learn(Features(text), false);
        return new Starter(spam, ham, model);
    }

    private sealed record Starter(List<string> Spam, List<string> Ham, BayesModel Model);
    private sealed record Cue(string Feature, double Weight);

    /// <summary>
    /// A private sentinel, so ReadText can tell a reached limit from a real decode failure.
    /// </summary>
    private sealed class TextPrefixCompleteException : Exception;

    /// <summary>
    /// A write-only sink that keeps the first `limit` bytes and rejects reading and seeking.
    /// </summary>
    private sealed class TextPrefixStream(int limit) : Stream
    {
        private readonly MemoryStream bytes = new();
        public byte[] Bytes => bytes.ToArray();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => bytes.Length;
        public override long Position { get => bytes.Length; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(new ReadOnlySpan<byte>(buffer, offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // With limit 192,000, 191,990 bytes stored and a 100-byte write, 10 bytes are stored
            // and then it throws. A write that exactly fits does not throw, but any non-empty
            // write after that does.
            var remaining = limit - (int)bytes.Length;
            if (remaining > 0) bytes.Write(buffer[..Math.Min(remaining, buffer.Length)]);
            if (buffer.Length > remaining) throw new TextPrefixCompleteException();
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) bytes.Dispose();
            base.Dispose(disposing);
        }
    }

    private sealed class Counts
    {
        public int Spam;
        public int Ham;
        public Counts Copy() => new() { Spam = Spam, Ham = Ham };
    }

    private sealed class BayesModel
    {
        /// <summary>
        /// Holds at most 60,000 distinct tokens. Unseen tokens past that cap are ignored, while the
        /// document totals still grow.
        /// </summary>
        public Dictionary<string, Counts> Tokens = new(StringComparer.Ordinal);
        public int SpamDocuments;
        public int HamDocuments;

        public void Learn(HashSet<string> tokens, bool spam, int weight = 1)
        {
            if (tokens.Count == 0) return;
            // Both document totals are weighted sums, matching the per-token counts used in
            // Predict's smoothing.
            if (spam) SpamDocuments += weight; else HamDocuments += weight;
            foreach (var token in tokens)
            {
                if (!Tokens.TryGetValue(token, out var counts))
                {
                    if (Tokens.Count >= 60_000) continue;
                    Tokens[token] = counts = new Counts();
                }
                if (spam) counts.Spam += weight; else counts.Ham += weight;
            }
        }

        /// <summary>
        /// Copies every Counts object, so learning on the copy leaves the original model unchanged.
        /// </summary>
        public BayesModel Copy() => new()
        {
            SpamDocuments = SpamDocuments,
            HamDocuments = HamDocuments,
            Tokens = Tokens.ToDictionary(static x => x.Key, static x => x.Value.Copy(), StringComparer.Ordinal)
        };
    }
}
