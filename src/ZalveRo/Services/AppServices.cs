using System.Globalization;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>
/// "Now", with a way to move it. The real clock is the default; a test or a
/// demo can set <c>Now</c>.
/// </summary>
public static class AppClock
{
    public static Func<DateTime> Now { get; set; } = () => DateTime.Now;
}

/// <summary>
/// How values are shown. Everything formats money and dates through here, so
/// the settings screen only has to change one place.
/// </summary>
public static class Fmt
{
    /// <summary>
    /// Read from the local settings the first time they are used, then cached. Anything
    /// that saves settings replaces this.
    /// </summary>
    static AppSettings? _settings;
    /// <summary>
    /// Loaded lazily once; assigning replaces the cache without saving anything.
    /// </summary>
    public static AppSettings Settings { get => _settings ??= AppSettings.Load(); set => _settings = value; }

    public static string Currency => Settings.Currency;

    /// <summary>
    /// The invariant culture keeps separators fixed: 1234.5 gives "1,234.50" after the currency.
    /// </summary>
    public static string Money(decimal value) => Currency + " " + value.ToString("#,0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Drops decimals by rounding: 1234.6 gives "1,235".
    /// </summary>
    public static string MoneyShort(decimal value) => Currency + " " + value.ToString("#,0", CultureInfo.InvariantCulture);
    public static string Amount(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    public static string Date(DateTime? value) => value?.ToString(Settings.DateFormat, L.Culture) ?? "";
    public static string DateTime(DateTime? value) => value?.ToString(Settings.DateFormat + " HH:mm", L.Culture) ?? "";
    public static string Time(DateTime value) => value.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>"Today 14:05" / "Tomorrow 09:20" / a full date — what a desk agent expects.</summary>
    public static string When(DateTime value)
    {
        var today = AppClock.Now().Date;
        if (value.Date == today) return L.F("Today {0}", Time(value));
        if (value.Date == today.AddDays(-1)) return L.F("Yesterday {0}", Time(value));
        if (value.Date == today.AddDays(1)) return L.F("Tomorrow {0}", Time(value));
        // Covers the rest of the week either side; exactly 7 days away falls through to the full
        // date.
        if (Math.Abs((value.Date - today).TotalDays) < 7) return value.ToString("ddd d MMM HH:mm", L.Culture);
        return DateTime(value);
    }

    public static string Duration(TimeSpan span)
    {
        // Negative spans show as "0m".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours are not wrapped at a day and seconds are dropped: 26h05m gives "26h 05m", 45
        // minutes gives "45m".
        return span.TotalHours >= 1 ? L.F("{0}h {1:00}m", (int)span.TotalHours, span.Minutes) : L.F("{0}m", span.Minutes);
    }

    /// <summary>Days left on a grace period, or how long it has been over.</summary>
    public static string DaysLeft(int days)
    {
        // Here 1 means it expires tomorrow.
        if (days >= 0) return days switch { 0 => L.T("Expires today"), 1 => L.T("Tomorrow"), _ => L.F("{0} days", days) };
        return -days == 1 ? L.T("Expired yesterday") : L.F("Expired {0} days ago", -days);
    }
}
