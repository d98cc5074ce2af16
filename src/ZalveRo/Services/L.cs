using System.Globalization;

namespace ZalveRo.Services;

/// <summary>
/// The language of the screens, chosen per PC: "en" or "ar". Every text on screen goes
/// through <see cref="T"/> or <see cref="F"/>; a text with no translation stays English.
/// </summary>
public static class L
{
    private static Dictionary<string, string>? _table;

    public static string Code { get; private set; } = "en";

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");

    public static bool Rtl => Code == "ar";

    /// <summary>"en" or "ar"; anything else is English.</summary>
    public static string Normalize(string? code)
        => (code ?? "").Trim().ToLowerInvariant() is "ar" or "ar-sa" ? "ar" : "en";

    public static void Use(string code)
    {
        Code = Normalize(code);
        if (Code == "ar")
        {
            // The documents print Gregorian dates: ar-SA alone would give Um Al-Qura dates.
            var ar = (CultureInfo)CultureInfo.GetCultureInfo("ar-SA").Clone();
            ar.DateTimeFormat.Calendar = new GregorianCalendar();
            Culture = ar;
            _table = Translations.Arabic();
        }
        else
        {
            Culture = CultureInfo.GetCultureInfo("en-GB");
            _table = null;
        }
    }

    public static string T(string english)
    {
        if (_table == null || string.IsNullOrEmpty(english)) return english;
        if (_table.TryGetValue(english, out var text)) return text;
        // Keys carry the spaces and line breaks of their callers; the table holds the trimmed text.
        var trimmed = english.Trim();
        return trimmed.Length != english.Length && _table.TryGetValue(trimmed, out text)
            ? english.Replace(trimmed, text) : english;
    }

    public static string F(string format, params object?[] args) => string.Format(Culture, T(format), args);
}

/// <summary>The translation tables shipped inside the library.</summary>
internal static class Translations
{
    public static Dictionary<string, string>? Arabic()
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("ZalveRo.ar.json");
        return stream == null ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
