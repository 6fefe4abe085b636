/*
 * Finds the recipient being typed at the caret in an address field and swaps in a chosen
 * suggestion. At locates the token between the separators that Separators finds, and Replace
 * splices the address in over that token's Start..End span.
 */
namespace Torterix.Core;

public sealed record RecipientSuggestion(string Name, string Email, bool SavedContact = false)
{
    public string Address => string.IsNullOrWhiteSpace(Name)
        ? Email
        : new MimeKit.MailboxAddress(Name, Email).ToString();
}

public readonly record struct RecipientToken(int Start, int End, string Query)
{
    /// <summary>
    /// Returns the indexes of ',' and ';' outside double quotes and angle brackets; inside quotes,
    /// a backslash escapes the next character.
    /// </summary>
    static IReadOnlyList<int> Separators(string text)
    {
        var found = new List<int>();
        bool quoted = false, escaped = false;
        int angles = 0;
        for (int i = 0; i < text.Length; i++) {
            char ch = text[i];
            if (escaped) { escaped = false; continue; }
            if (quoted && ch == '\\') { escaped = true; continue; }
            if (ch == '"') { quoted = !quoted; continue; }
            if (quoted) continue;
            if (ch == '<') angles++;
            else if (ch == '>') angles = Math.Max(0, angles - 1);
            else if (angles == 0 && ch is ',' or ';') found.Add(i);
        }
        return found;
    }

    public static RecipientToken At(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        var separators = Separators(text);
        // Example: in "Ann <a@x>, bo" with the caret at 13, the comma at index 9 gives start 11
        // once the space is skipped, end 13 and query "bo".
        int start = separators.LastOrDefault(p => p < caret, -1) + 1;
        int end = separators.FirstOrDefault(p => p >= caret, text.Length);
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        string raw = text[start..Math.Max(start, caret)].Trim();
        int open = raw.LastIndexOf('<');
        if (open >= 0) raw = raw[(open + 1)..].TrimEnd('>');
        return new(start, end, raw.Trim('"'));
    }

    public (string Text, int Caret) Replace(string text, string address)
    {
        string before = text[..Start], after = text[End..];
        if (after.StartsWith(';')) after = "," + after[1..];
        // At the end of the text, ", " is appended and the caret lands after it, ready for the
        // next recipient.
        if (after.Length == 0) after = ", ";
        return (before + address + after, before.Length + address.Length + Math.Min(2, after.Length));
    }
}
