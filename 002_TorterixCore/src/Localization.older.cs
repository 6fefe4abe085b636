using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torterix.Core;

/// <summary>An application language. English is the complete source text and never reads a catalogue.</summary>
public sealed record AppLanguage(string Code, string NativeName, string CultureName)
{
    public override string ToString() => NativeName;
}

/// <summary>
/// Localisation is a thin shell around the existing English user interface: the English source string is
/// the translation key, every catalogue is read from the embedded locale resources (a missing or empty
/// catalogue falls back to English), and interpolation uses the target culture.
/// </summary>
public static class Localization
{
    public static readonly AppLanguage[] Languages =
    [
        new("en", "English", "en-GB"),
        new("de", "Deutsch", "de-DE"),
        new("nl", "Nederlands", "nl-NL"),
        new("fr", "Français", "fr-FR"),
        new("es", "Español", "es-ES"),
        new("it", "Italiano", "it-IT"),
        new("el", "Ελληνικά", "el-GR"),
        new("ru", "Русский", "ru-RU"),
        new("th", "ไทย", "th-TH")
    ];

    /// <summary>
    /// SetLanguage replaces this whole rather than mutating it, so readers see either the old or
    /// the new catalogue.
    /// </summary>
    private static IReadOnlyDictionary<string, string> translations = new Dictionary<string, string>();

    public static string Language { get; private set; } = "en";

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>The catalogue of one language; empty for unknown languages and missing resources.</summary>
    public static IReadOnlyDictionary<string, string> ReadCatalog(string code)
    {
        if (!Languages.Any(l => l.Code == code))
        {
            return new Dictionary<string, string>();
        }
        // The resource name is built from a code already checked against Languages.
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream("Torterix.Locales." + code + ".json");
        // A resource holding JSON null yields an empty catalogue; malformed JSON throws.
        return stream is null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }

    /// <summary>Selects a language (unknown codes fall back to English); call before constructing windows, or refresh open windows.</summary>
    public static void SetLanguage(string code)
    {
        var language = Languages.FirstOrDefault(l => l.Code == code) ?? Languages[0];
        var catalogue = ReadCatalog(language.Code);
        // A non-English language with an empty catalogue falls back wholly to English, culture
        // included, so formatting and text do not mix.
        if (language.Code != "en" && catalogue.Count == 0)
        {
            language = Languages[0];
        }
        Language = language.Code;
        Culture = CultureInfo.GetCultureInfo(language.CultureName);
        // English never consults a catalogue, so T returns its key unchanged.
        translations = language.Code == "en" ? new Dictionary<string, string>() : catalogue;
        CultureInfo.CurrentUICulture = Culture;
        // Also sets the default for threads created later.
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>The target language, falling back to the English source for an untranslated or empty entry.</summary>
    public static string T(string english) =>
        translations.TryGetValue(english, out var value) && !string.IsNullOrEmpty(value) ? value : english;

    public static string Stage(string stage)
    {
        // The only dynamic sentences ("37 new emails") are recomposed from their parts, so they translate
        // whole instead of being obtainable by joining a noun onto a separate count.
        var count = Regex.Match(stage, @"^(\d[\d, .]*) new emails?$", RegexOptions.CultureInvariant);
        // Separators are stripped before parsing, so "1,234 new emails" gives 1234. A count too
        // large for int falls through to T.
        if (count.Success && int.TryParse(new string(count.Groups[1].Value.Where(char.IsDigit).ToArray()), out var number))
        {
            // Singular and plural are separate keys so that each language can word them itself.
            return Format(number == 1 ? "{0} new email" : "{0} new emails", number);
        }
        return T(stage);
    }

    /// <summary>Target-language formatting with the target localised culture; a corrupt composed pattern falls back to English rather than crashing.</summary>
    public static string Format(string english, params object[] values)
    {
        try
        {
            // A translated pattern with bad placeholders throws FormatException and the English
            // pattern is used instead; a malformed English pattern still throws.
            return string.Format(Culture, T(english), values);
        }
        catch (FormatException)
        {
            return string.Format(Culture, english, values);
        }
    }

    /// <summary>
    /// The interpolated string's composite format, with its {0} placeholders, serves as the
    /// translation key.
    /// </summary>
    public static string F(FormattableString value) => Format(value.Format, value.GetArguments());
}
