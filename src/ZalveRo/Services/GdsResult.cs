/*
 * Holds what was read from a GDS booking: passengers with optional fare and ticket details, fares
 * keyed by passenger type, flight segments, notes and levelled checks. GdsResult gathers these,
 * counts the checks whose level is not "ok", tells whether any passenger, segment or PNR was
 * found, and builds a one-line summary from the parts that are present.
 */
namespace ZalveRo.Services;

/// <summary>
/// What a GDS knows about a booking: passengers, ticket numbers, fare lines
/// and flight segments, ready to compare and apply.
/// </summary>
public sealed class GdsPassenger
{
    /// <summary>
    /// Null when no per-passenger fare was read; Summary mentions a fare once any passenger has a
    /// non-null Base, even if Fares is empty.
    /// </summary>
    public decimal? Base { get; set; }
    public decimal? Taxes { get; set; }
    public decimal Commission { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string Title { get; set; } = "";
    public string PaxType { get; set; } = PaxTypes.Adult;
    public string TicketNumber { get; set; } = "";
    /// <summary>The passenger's number on the screen (2 for 2.1); 0 for an infant inside an adult's entry.</summary>
    public int Number { get; set; }

    /// <summary>The name as a ticket carries it.</summary>
    public string TicketName => Names.Ticket(LastName, FirstName, Title);
}
public sealed class GdsFare
{
    public decimal Base { get; set; }
    public decimal Taxes { get; set; }
    public decimal Total { get; set; }
}
public sealed class GdsResult
{
    public string Gds { get; set; } = "";
    public string Pnr { get; set; } = "";
    public string ValidatingCarrier { get; set; } = "";
    public string Currency { get; set; } = "";
    public bool Ticketed { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? TimeLimit { get; set; }
    public List<GdsPassenger> Passengers { get; } = new();
    public List<Segment> Segments { get; } = new();
    public Dictionary<string, GdsFare> Fares { get; } = new();   // per pax type
    public List<string> Notes { get; } = new();
    public List<(string Level, string Text)> Checks { get; } = new();

    /// <summary>
    /// Any level other than exactly "ok" counts, so an empty or differently cased level is also a
    /// problem.
    /// </summary>
    public int Problems => Checks.Count(c => c.Level != "ok");
    public bool FoundAnything => Passengers.Count > 0 || Segments.Count > 0 || Pnr.Length > 0;
    public string Summary
    {
        get
        {
            // Each entry is a phrase or an empty string. Ticketed takes precedence, so a time
            // limit is only mentioned for an unticketed booking.
            var parts = new[]
            {
                Passengers.Count > 0 ? L.F("{0} passenger(s)", Passengers.Count) : "",
                Segments.Count > 0 ? L.F("{0} flight(s)", Segments.Count) : "",
                Passengers.Count(p => p.TicketNumber.Length > 0) > 0 ? L.F("{0} ticket number(s)", Passengers.Count(p => p.TicketNumber.Length > 0)) : "",
                Pnr.Length > 0 ? "PNR " + Pnr : "",
                Fares.Count > 0 || Passengers.Any(p => p.Base != null) ? L.T("fare") : "",
                Ticketed ? L.T("ticketed") : TimeLimit != null ? L.T("time limit") : "",
            };
            // Empty entries are dropped, so a result with nothing found gives an empty string, and
            // two passengers plus a PNR give two parts joined by one comma.
            return string.Join(", ", parts.Where(x => x.Length > 0));
        }
    }
}
