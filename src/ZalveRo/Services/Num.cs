using System.Globalization;

namespace ZalveRo.Services;

/// <summary>Amounts typed into a box: a blank box is 0, and 0 shows as a blank box.</summary>
public static class Num
{
    public static bool TryDecimal(string? text, out decimal value)
    {
        var s = (text ?? "").Trim().Replace(",", "");
        if (s.Length == 0) { value = 0; return true; }
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    public static string Show(decimal value) => value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);
}
