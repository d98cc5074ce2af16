/*
 * Holds one booked flight together with the latest status read for it from a flight-status source,
 * the alert derived from that status, and what has already been notified.
 */
using System.Globalization;

namespace ZalveRo.Services;
public sealed class FlightCheck : AppRecord
{
    public string Key { get; set; } = "";

    public string Airline { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string Flight => $"{Airline} {FlightNumber}".Trim();
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public DateTime BookedDeparture { get; set; }

    public DateTime? ScheduledDeparture { get; set; }
    public DateTime? ExpectedDeparture { get; set; }
    public DateTime? ExpectedArrival { get; set; }
    public string Status { get; set; } = "";
    public string DepartureTerminal { get; set; } = "";
    public string Gate { get; set; } = "";
    public string CheckInDesk { get; set; } = "";
    public string ArrivalTerminal { get; set; } = "";
    public string BaggageBelt { get; set; } = "";
    public string Alert { get; set; } = "";
    public string Error { get; set; } = "";

    public DateTime CheckedUtc { get; set; }
    public DateTime? NotifiedUtc { get; set; }
    public string NotifiedAlert { get; set; } = "";
    public string Source { get; set; } = "AeroDataBox";

    /// <summary>
    /// True for a disruption alert not yet notified at its current time. The notified key joins the
    /// alert and the departure time as HHmm, so "Delayed" at 14:35 gives "Delayed1435", and a new
    /// delay time makes the flight need action again.
    /// </summary>
    public bool NeedsAction =>
        Alert is "Delayed" or "Time changed" or "Cancelled" or "Diverted"
        && NotifiedAlert != Alert + ExpectedDeparture?.ToString("HHmm", CultureInfo.InvariantCulture);
}
