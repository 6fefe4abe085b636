using MimeKit;

namespace Torterix.Core;

/// <summary>Saved or previously used address, with an optional display name.</summary>
public sealed record RecipientSuggestion(string Name, string Email, bool SavedContact = false)
{
	public string Address => string.IsNullOrWhiteSpace(Name) ? Email : new MailboxAddress(Name, Email).ToString();
}

/// <summary>Address currently being typed in an addressee field.</summary>
public readonly record struct RecipientToken(int Start, int End, string Query)
{
	/// <summary>
	/// Comma and semicolon positions that separate addresses, skipping those inside quoted names,
	/// after backslash escapes or within angle brackets.
	/// </summary>
	static List<int> Separators(string text)
	{
		var positions = new List<int>();
		var quoted = false;
		var escaped = false;
		var angle = 0;
		for (var i = 0; i < text.Length; i++)
		{
			var c = text[i];
			if (escaped) { escaped = false; continue; }
			if (c == '\\' && quoted) { escaped = true; continue; }
			if (c == '"') { quoted = !quoted; continue; }
			if (quoted) continue;
			if (c == '<') angle++;
			else if (c == '>') angle = Math.Max(0, angle - 1);
			else if (angle == 0 && (c == ',' || c == ';')) positions.Add(i);
		}
		return positions;
	}

	/// <summary>Finds the current comma/semicolon-separated value without splitting quoted names.</summary>
	public static RecipientToken At(string text, int caret)
	{
		caret = Math.Clamp(caret, 0, text.Length);
		var separators = Separators(text);
		// Token spans from just after the last separator before the caret to the next separator at
		// or after it, e.g. "a, b|, c" gives start 2, end 4.
		var start = separators.LastOrDefault(p => p < caret, -1) + 1;
		var end = separators.FirstOrDefault(p => p >= caret, text.Length);
		while (start < end && char.IsWhiteSpace(text[start])) start++;
		// The query covers only text before the caret, and an angle-bracketed address is reduced
		// to what follows the last "<".
		var value = text[start..Math.Max(start, caret)].Trim();
		var open = value.LastIndexOf('<');
		if (open >= 0) value = value[(open + 1)..].TrimEnd('>');
		return new RecipientToken(start, end, value.Trim('"'));
	}

	/// <summary>Replaces the active recipient and leaves the cursor ready for the next one.</summary>
	public (string Text, int Caret) Replace(string text, string address)
	{
		var prefix = text[..Start];
		var suffix = text[End..];
		// A following semicolon becomes a comma so the list uses one separator style.
		if (suffix.StartsWith(';')) suffix = "," + suffix[1..];
		if (suffix.Length == 0) suffix = ", ";
		// Caret lands after the address and at most two separator characters, e.g. past ", " when
		// the field ended with this token.
		return (prefix + address + suffix, prefix.Length + address.Length + Math.Min(2, suffix.Length));
	}
}
