using System.Globalization;

namespace ZalveRo.Services;

/// <summary>The public pages that show a flight's status, for a look by hand.</summary>
public static class GoogleFlight
{
    private static string Code(Segment s) => s.Airline + s.FlightNumber.TrimStart('0');

    /// <summary>Google, searched as a person would: the flight and its day.</summary>
    public static string SearchUrl(Segment s)
        => "https://www.google.com/search?q=" + Uri.EscapeDataString(
            Code(s) + " flight status " + s.Departure.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));

    public static string Flightradar24Url(Segment s)
        => "https://www.flightradar24.com/data/flights/" + Code(s).ToLowerInvariant();
}
