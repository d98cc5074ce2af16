using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalveRo.Services;

/// <summary>The public pages that show a flight's status, for a look by hand.</summary>
public static partial class GoogleFlight
{
    private static string Code(Segment s) => s.Airline + s.FlightNumber.TrimStart('0');

    /// <summary>Google, searched as a person would: the flight and its day.</summary>
    public static string SearchUrl(Segment s)
        => "https://www.google.com/search?q=" + Uri.EscapeDataString(
            Code(s) + " flight status " + s.Departure.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));

    public static string Flightradar24Url(Segment s)
        => "https://www.flightradar24.com/data/flights/" + Code(s).ToLowerInvariant();

    [GeneratedRegex(@"\b(?<h>\d{1,2}):(?<m>\d{2})\s*(?<ap>[AaPp]\.?[Mm]\.?)?")]
    private static partial Regex Clock();

    [GeneratedRegex(@"\bTerminal\s*:?\s*(?<v>[A-Z0-9]{1,4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex Terminal();

    [GeneratedRegex(@"\bGate\s*:?\s*(?<v>[A-Z]?\d{1,3}[A-Z]?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Gate();

    /// <summary>
    /// Reads the page text (document.body.innerText) for the booked segment: the part that follows the
    /// flight's code, its status word, its departure time against the booked one, terminal and gate.
    /// </summary>
    public static FlightReading Read(string pageText, Segment s)
    {
        var text = pageText ?? "";
        var number = s.FlightNumber.TrimStart('0');
        var at = Regex.Match(text, $@"\b{Regex.Escape(s.Airline)}\s?0*{number}\b", RegexOptions.IgnoreCase);
        if (!at.Success) return new FlightReading(false, "", null, "", "");
        var card = text[at.Index..Math.Min(text.Length, at.Index + 1500)];
        var terminal = Terminal().Match(card) is { Success: true } t ? t.Groups["v"].Value.ToUpperInvariant() : "";
        var gate = Gate().Match(card) is { Success: true } g ? g.Groups["v"].Value.ToUpperInvariant() : "";
        if (Regex.IsMatch(card, @"\bCancell?ed\b", RegexOptions.IgnoreCase))
            return new FlightReading(true, "Cancelled", null, terminal, gate);

        // The departure time shown first is the one the airline now gives.
        DateTime? time = null;
        foreach (Match m in Clock().Matches(card))
        {
            var h = int.Parse(m.Groups["h"].Value);
            var ap = m.Groups["ap"].Value.ToUpperInvariant();
            if (ap.StartsWith('P') && h < 12) h += 12;
            if (ap.StartsWith('A') && h == 12) h = 0;
            if (h > 23) continue;
            var candidate = s.Departure.Date.AddHours(h).AddMinutes(int.Parse(m.Groups["m"].Value));
            // Past midnight either way of the booked time.
            if ((candidate - s.Departure).TotalHours < -12) candidate = candidate.AddDays(1);
            if ((candidate - s.Departure).TotalHours > 12) candidate = candidate.AddDays(-1);
            time = candidate;
            break;
        }
        var delayed = Regex.IsMatch(card, @"\bDelayed\b", RegexOptions.IgnoreCase);
        var moved = time is { } x && Math.Abs((x - s.Departure).TotalMinutes) >= 5;
        var alert = delayed ? "Delayed"
            : !moved ? ""
            : time < s.Departure ? "Early" : "Time changed";
        return new FlightReading(true, alert, alert.Length > 0 ? time : null, terminal, gate);
    }
}

/// <summary>What a flight-status page says about the booked flight.</summary>
/// <param name="Found">The page shows this flight at all.</param>
/// <param name="Alert">"" on time, or "Delayed", "Time changed", "Early", "Cancelled", as FlightWatch words them.</param>
public sealed record FlightReading(bool Found, string Alert, DateTime? NewTime, string Terminal, string Gate);
