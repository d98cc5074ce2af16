using ZalveRo.Services.Office;
using Microsoft.Win32;

namespace ZalveRo.Services;

/// <summary>The database's own settings — the printed documents, the ticket wording, currency, passport warning, backups, language.</summary>
public sealed class AppSettings
{
    // === Document wording ==============================================================

    public static string DefaultCurrency()
    {
        try
        {
            var iso = System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol;
            // Anything that is not a three-letter code falls back to USD.
            return iso is { Length: 3 } ? iso : "USD";
        }
        catch (ArgumentException)
        {
            return "USD";
        }
    }

    public string CompanyName { get; set; } = "";
    public string CompanyAddress { get; set; } = "";
    public string CompanyCity { get; set; } = "";
    public string CompanyPhone { get; set; } = "";
    public string CompanyEmail { get; set; } = "";
    public string CompanyWebsite { get; set; } = "";
    public string CommercialRegistration { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public string AgencyCode { get; set; } = "";
    public string LogoFile { get; set; } = "";

    public string DocumentLanguage { get; set; } = "en";
    public bool ShowFareOnTicket { get; set; } = true;
    public string TicketNotes { get; set; } = DefaultTicketNotes;
    public string InvoiceNotes { get; set; } = "";

    /// <summary>The ticket wording in Arabic, printed when the ticket is issued in Arabic.</summary>
    public string TicketNotesAr { get; set; } = DefaultTicketNotesAr;

    public const string DefaultTicketNotes
        = "Please arrive at the airport at least 3 hours before an international flight and 2 hours before a domestic flight.\n"
          + "Carry a passport valid for at least 6 months, and any visa needed for your destination and transit points.\n"
          + "Baggage allowance and fare rules are those of the airline. Changes and refunds may carry airline penalties and agency fees.";

    public const string DefaultTicketNotesAr
        = "يرجى الحضور إلى المطار قبل 3 ساعات على الأقل من الرحلة الدولية وقبل ساعتين من الرحلة الداخلية.\n"
          + "يجب أن يكون جواز السفر صالحاً لمدة 6 أشهر على الأقل، مع أي تأشيرة مطلوبة للوجهة ونقاط العبور.\n"
          + "وزن الأمتعة وشروط الأجرة حسب شركة الطيران. قد يترتب على التغيير أو الاسترداد غرامات من شركة الطيران ورسوم من الوكالة.";

    /// <summary>The invoice wording printed in Arabic when the invoice is issued in Arabic.</summary>
    public string InvoiceNotesAr { get; set; } = "";

    /// <summary>Warn at this many months before a passport expires. 0 turns the warning off.</summary>
    public int PassportWarnMonths { get; set; } = 6;

    /// <summary>The key for the flight status service.</summary>
    public string FlightStatusKey { get; set; } = "";

    /// <summary>A flight is watched while it departs within this many hours.</summary>
    public int FlightCheckHours { get; set; } = 48;

    /// <summary>API units the office may use a month.</summary>
    public int FlightUnitsPerMonth { get; set; } = 5000;

    /// <summary>The country code a phone without one is assumed to belong to, for WhatsApp. Digits without the +. "" leaves such a number as it is.</summary>
    public string PhoneCountryCode { get; set; } = "";
    public string EmailSignature { get; set; } = "";

    /// <summary>Addresses a copy of every email the office sends goes to. Comma-separated.</summary>
    public string EmailCc { get; set; } = "";

    // === Preferences ==============================================================

    public string Currency { get; set; } = DefaultCurrency();
    public string DateFormat { get; set; } = "dd MMM yyyy";
    public string Language { get; set; } = "en";
    public string VatOn { get; set; } = VatModes.Fee;
    public bool ShowRulesOnTicket { get; set; }
    public bool FlightChecks { get; set; }

    /// <summary>VAT at this rate (0–100); what it is charged on is <see cref="VatOn"/>.</summary>
    public decimal VatPercent { get; set; }

    public bool StartWithWindows { get; set; }

    public int AutoLockMinutes { get; set; } = 15;
    public string LastUsername { get; set; } = "";
    public bool AutoBackup { get; set; } = true;
    public string BackupFolder { get; set; } = "";
    public string ExtraBackupFolder { get; set; } = "";
    public int BackupsToKeep { get; set; } = 14;
    public DateTime? LastBackupUtc { get; set; }
    public string LastBackupResult { get; set; } = "";

    /// <summary>
    /// A blank or spaces-only name shows a translated placeholder.
    /// </summary>
    public string CompanyDisplay => CompanyName.Trim().Length > 0 ? CompanyName.Trim() : L.T("Your company");
    public string EffectiveBackupFolder => BackupFolder.Trim().Length > 0
        ? BackupFolder.Trim() : AppPaths.DefaultBackupFolder;
    /// <summary>
    /// This follows DataFolder, so on a server thread the path points into the server folder.
    /// </summary>
    public static string FilePath => Path.Combine(AppPaths.DataFolder, "settings.json");

    public static AppSettings Load()
    {
        if (OfficeClient.Remote)
        {
            // The database's settings are one server file; each computer keeps its own language.
            return OfficeSettings.Load(LoadLocal);
        }

        return LoadLocal();
    }

    private static AppSettings LoadLocal()
    {
        try
        {
            var settings = JsonFile.Read<AppSettings>(FilePath);
            if (settings is not null)
            {
                settings.Normalize();
                return settings;
            }
        }
        catch (InvalidOperationException)
        { }

        // When the read gives null or throws InvalidOperationException, every default is used
        // instead.
        return new AppSettings();
    }

    public void Save()
    {
        if (OfficeClient.Remote)
        {
            // The database's settings are one server file — each computer keeps its own
            // language. The front end follows at once.
            OfficeSettings.Save(this, s => s.SaveLocal());
            Fmt.Settings = this;
            return;
        }

        SaveLocal();
    }

    private void SaveLocal()
    {
        // Normalize runs before writing, so the file only ever holds clamped values.
        Normalize();
        JsonFile.Write(FilePath, this);
    }

    /// <summary>
    /// This is a shallow copy, but every member is a string, number, bool or nullable date, so the
    /// copy shares nothing mutable.
    /// </summary>
    public AppSettings Copy() => (AppSettings)MemberwiseClone();
    internal void Normalize()
    {
        // Ranges are lock 0–240 minutes, 3–365 backups, VAT 0–100 and passport warning 0–24
        // months. A file holding 500 backups loads as 365.
        AutoLockMinutes = Math.Clamp(AutoLockMinutes, 0, 240);
        BackupsToKeep = Math.Clamp(BackupsToKeep, 3, 365);
        VatPercent = Math.Clamp(VatPercent, 0, 100);
        PassportWarnMonths = Math.Clamp(PassportWarnMonths, 0, 24);
        if (string.IsNullOrWhiteSpace(Currency))
            Currency = DefaultCurrency();
        if (!VatModes.IsValid(VatOn))
            VatOn = VatModes.Fee;
        if (DocumentLanguage is not ("en" or "ar" or "both"))
            DocumentLanguage = "en";
        // JSON can set these strings to null despite the initializers; this makes them empty
        // again.
        TicketNotes ??= "";
        InvoiceNotes ??= "";
        TicketNotesAr ??= "";
        FlightStatusKey ??= "";
        PhoneCountryCode ??= "";
        // The check window is 6–168 hours, so a stored 2 becomes 6.
        FlightCheckHours = Math.Clamp(FlightCheckHours, 6, 168);
        FlightUnitsPerMonth = Math.Clamp(FlightUnitsPerMonth, 0, 10_000_000);
        InvoiceNotesAr ??= "";
        Language = L.Normalize(Language);
    }

    // === Start with Windows ===========================================================

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Lordanex-IT Travel";

    public static bool IsRegisteredForStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as registered, and a key that cannot be read also counts
            // as not registered.
            return key?.GetValue(RunValue) is string;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        { return false; }
    }

    public static void ApplyStartup(bool enabled)
    {
        // CreateSubKey opens the key when it exists, so other startup entries stay in place.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            var exe = Environment.ProcessPath;
            // With no known process path, enabling falls through and removes any existing entry
            // instead.
            if (exe is not null)
            {
                // The path is quoted so a folder with spaces still launches as one command.
                key.SetValue(RunValue, "\"" + exe + "\"");
                return;
            }
        }

        if (key.GetValue(RunValue) is not null)
        {
            key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }
}

/// <summary>The agency VAT mode.</summary>
public static class VatModes
{
    public const string Fee = "fee";
    public const string Total = "total";
    public const string None = "none";
    public static readonly string[] All = { Fee, Total, None };
    /// <summary>
    /// The comparison is exact and case-sensitive, so "Fee" or null is invalid and Normalize then
    /// resets it to fee.
    /// </summary>
    public static bool IsValid(string v) => Array.IndexOf(All, v) >= 0;
    /// <summary>
    /// Any unknown mode is described as the fee mode, matching the value Normalize resets it to.
    /// </summary>
    public static string Describe(string v) => v switch
    {
        Total => "On the whole selling price",
        None => "No VAT",
        _ => "On the agency's service fee only"
    };
}
