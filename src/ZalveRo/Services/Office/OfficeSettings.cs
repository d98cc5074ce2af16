using System;
using System.Text.Json;

namespace ZalveRo.Services.Office;

/// <summary>
/// Delar inställningarna via kontorets delade lagring (settings.json).
/// Språk, senaste användarnamn och start med Windows hålls per dator.
/// De delade inställningarna hämtas en gång och hålls i minnet tills
/// <see cref="Forget"/> anropas.
/// </summary>
public static class OfficeSettings
{
    private static readonly object Gate = new();

    /// <summary>
    /// Texten som senast hämtades från eller sparades till den delade
    /// lagringen (tom om dokumentet saknades).
    /// </summary>
    private static string? _sharedText;

    /// <summary>
    /// De delade inställningarna som har hämtats. En <c>null</c> betyder
    /// att de inte har hämtats än.
    /// </summary>
    private static AppSettings? _cached;

    /// <summary>
    /// Tömmer de minnade inställningarna, så att nästa hämtning läser
    /// dokumentet från den delade lagringen på nytt.
    /// </summary>
    public static void Forget()
    {
        lock (Gate)
        {
            _sharedText = null;
            _cached = null;
        }
    }

    /// <summary>
    /// Kopierar över de inställningar som hör till <i>denna dator</i>.
    /// </summary>
    private static void CopyLocal(AppSettings from, AppSettings to)
    {
        to.Language = from.Language;
        to.LastUsername = from.LastUsername;
        to.StartWithWindows = from.StartWithWindows;
    }

    /// <summary>
    /// Without an office token this returns the local settings untouched. Otherwise the shared
    /// document is fetched once and kept. A document that is missing or fails to parse gives
    /// default settings rather than an error.
    /// </summary>
    public static AppSettings Load(Func<AppSettings> local)
    {
        var office = OfficeClient.Current;
        if (office.Token.Length == 0)
        {
            return local();
        }

        lock (Gate)
        {
            if (_cached is null)
            {
                AppSettings shared;
                string? text = office.GetDoc("settings.json", out _);
                _sharedText = text ?? "";
                try
                {
                    shared = text is not null
                        ? JsonSerializer.Deserialize<AppSettings>(text, JsonFile.Options) ?? new AppSettings()
                        : new AppSettings();
                }
                catch (JsonException)
                {
                    shared = new AppSettings();
                }

                _cached = shared;
            }

            // The cached settings are cloned through JSON, so a caller editing the result never
            // changes the cache. Fields kept per computer are then taken from the local copy.
            var copy = JsonSerializer.Deserialize<AppSettings>(
                JsonSerializer.Serialize(_cached, JsonFile.Options), JsonFile.Options)!;
            CopyLocal(local(), copy);
            copy.Normalize();
            return copy;
        }
    }

    public static void Save(AppSettings s, Action<AppSettings> saveLocal)
    {
        var office = OfficeClient.Current;
        // Local save comes first and runs even without an office token.
        saveLocal(s);
        if (office.Token.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            s.Normalize();
            var copy = JsonSerializer.Deserialize<AppSettings>(
                JsonSerializer.Serialize(s, JsonFile.Options), JsonFile.Options)!;
            if (_cached is not null)
            {
                // Fields kept per computer are taken from the cache, so they never reach the
                // shared document and never count as a change.
                CopyLocal(_cached, copy);
            }

            string next = JsonSerializer.Serialize(copy, JsonFile.Options);
            string prev = _cached is not null
                ? JsonSerializer.Serialize(_cached, JsonFile.Options)
                : _sharedText ?? "";
            // An unchanged text skips the upload. With nothing cached yet, the comparison is
            // against the last fetched text.
            if (next == prev)
            {
                return;
            }

            office.PutDoc("settings.json", next);
            _sharedText = next;
            _cached = copy;
        }
    }
}
