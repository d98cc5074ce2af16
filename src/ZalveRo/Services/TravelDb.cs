/*
 * Cleans and formats airline ticket numbers, works out booking money from ticket lines and extras,
 * and turns dates into month keys and back. TravelDb holds the application's record collections
 * and funnels each collection's change event, plus the flight check list's, into one Changed
 * event. It reloads them all together and offers lookups by id or code, where the agency's own
 * airline and airport lists win over the built-in reference.
 */
namespace ZalveRo.Services;

// ── Numbers and maths ────────────────────────────────────────────────────────
// Airline ticket numbers are 13 digits: 3 for the airline, then the serial
// (e.g. 155 5426953386). Anything written differently is cleaned first.

public static class TicketNumbers
{
    public static string Clean(string? text)
    {
        // Null counts as empty. "155-5426953386/87" is cut at the slash to "155-5426953386", and
        // only the digits "1555426953386" are kept. A slash at position 0 is not cut, so digits
        // after it stay.
        var s = (text ?? "").Trim();
        var slash = s.IndexOf('/');
        if (slash > 0) s = s[..slash];                 // keep the ticket´s own number
        return new string(s.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Validity is only a length check on the cleaned digits, so any 13 digits pass.
    /// </summary>
    public static bool IsValid(string? text) => Clean(text).Length == 13;

    /// <summary>155 5426953386, the standard way to write a ticket number.</summary>
    public static string Show(string number)
    {
        var clean = Clean(number);
        // Anything other than 13 digits comes back as its cleaned digits, without the space.
        return clean.Length == 13 ? clean[..3] + " " + clean[3..] : clean;
    }

    public static string Prefix(string? number)
    {
        var clean = Clean(number);
        // Empty unless there are 13 digits; AirlineByPrefix then returns null because it needs
        // exactly 3 characters.
        return clean.Length == 13 ? clean[..3] : "";
    }
}

public static class Money
{
    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Not clamped: a discount larger than fare, taxes and fee together gives a negative net.
    /// </summary>
    public static decimal Net(TicketLine t) => t.BaseFare + t.Taxes + t.ServiceFee - t.Discount;

    public static decimal Vat(Booking b, TicketLine t)
    {
        if (b.VatPercent <= 0) return 0m;
        // "total" taxes the whole net; "fee" taxes the fee less the discount, floored at zero; any
        // other value gives no VAT. Example: fee 50, discount 20, 15% on "fee" gives 30 × 0.15 =
        // 4.50.
        decimal basis = b.VatOn switch
        {
            "total" => Net(t),
            "fee" => Math.Max(0m, t.ServiceFee - t.Discount),
            _ => 0m,
        };
        // Each ticket is rounded on its own, so VatTotal adds rounded amounts and can differ by
        // cents from rounding the sum.
        return Round(basis * b.VatPercent / 100m);
    }

    /// <summary>
    /// Any VatOn other than "none", including "fee", taxes a taxable extra on its full price.
    /// </summary>
    public static decimal Vat(Booking b, ExtraItem x)
        => b.VatPercent > 0 && b.VatOn != "none" && x.Taxable
            ? Round(x.Price * b.VatPercent / 100m) : 0m;

    public static decimal Total(Booking b, TicketLine t) => Net(t) + Vat(b, t);
    public static decimal Profit(TicketLine t) => Net(t) - t.Cost;

    /// <summary>
    /// Extras count at their price, with no discount.
    /// </summary>
    public static decimal SalesNet(this Booking b)
        => b.Tickets.Sum(Net) + b.Extras.Sum(x => x.Price);

    public static decimal VatTotal(Booking b)
        => b.Tickets.Sum(t => Vat(b, t)) + b.Extras.Sum(x => Vat(b, x));

    public static decimal SalesTotal(this Booking b) => SalesNet(b) + VatTotal(b);
    public static decimal Cost(this Booking b) => b.Tickets.Sum(t => t.Cost) + b.Extras.Sum(x => x.Cost);
    /// <summary>
    /// Profit leaves VAT out: net sales minus ticket and extra costs.
    /// </summary>
    public static decimal Profit(this Booking b) => SalesNet(b) - Cost(b);

    /// <summary>
    /// These four sums cover tickets only; extras are not in them.
    /// </summary>
    public static decimal Fares(Booking b) => b.Tickets.Sum(t => t.BaseFare);
    public static decimal Taxes(Booking b) => b.Tickets.Sum(t => t.Taxes);
    public static decimal Fees(Booking b) => b.Tickets.Sum(t => t.ServiceFee);
    public static decimal Discounts(Booking b) => b.Tickets.Sum(t => t.Discount);

    /// <summary>VAT owed on one fee-style amount.</summary>
    public static decimal FeeVat(decimal fee, decimal percent, string vatOn)
        => percent > 0 && vatOn != "none" && fee > 0 ? Round(fee * percent / 100m) : 0m;
}

// ── Months ───────────────────────────────────────────────────────────────────

public static class Months
{
    /// <summary>
    /// The "yyyy-MM" text is the month key that Start and Name read back.
    /// </summary>
    public static string Of(DateTime d) => d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <returns><c>DateTime.MinValue</c> when <paramref name="month"/> is malformed.</returns>
    public static DateTime Start(string month)
        => DateTime.TryParseExact(month + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : DateTime.MinValue;

    public static string Name(string month)
    {
        var d = Start(month);
        // A malformed key is shown as it was given instead of failing.
        return d == DateTime.MinValue ? month : d.ToString("MMMM yyyy", L.Culture);
    }
}

// ── The application's data ───────────────────────────────────────────────────

public static class TravelDb
{
    public static AppCollection<Customer> Customers { get; } = new("customers", "CUS");
    public static AppCollection<Passenger> Passengers { get; } = new("passengers", "PAX");
    public static AppCollection<Supplier> Suppliers { get; } = new("suppliers", "SUP");
    public static AppCollection<Airline> Airlines { get; } = new("airlines", "AIR");
    public static AppCollection<Airport> Airports { get; } = new("airports", "APT");
    public static AppCollection<Booking> Bookings { get; } = new("bookings", "BKG");
    public static AppCollection<TicketChange> Changes { get; } = new("changes", "CHG");
    public static AppCollection<Payment> Payments { get; } = new("payments", "PAY");

    /// <summary>Any new record or edit, so a screen can refresh without asking.</summary>
    public static event Action? Changed;

    static TravelDb()
    {
        // Each lambda adds a handler to one collection's Changed event, so a single loop attaches
        // Raise to all eight.
        foreach (var c in new Action<Action>[]
        {
            h => Customers.Changed += h, h => Passengers.Changed += h, h => Suppliers.Changed += h,
            h => Airlines.Changed += h, h => Airports.Changed += h, h => Bookings.Changed += h,
            h => Changes.Changed += h, h => Payments.Changed += h,
        }) c(Raise);
        // Flight check edits also raise TravelDb.Changed, so screens hear of them too.
        FlightWatch.Checks.Changed += Raise;
    }

    static void Raise() => Changed?.Invoke();

    /// <summary>
    /// Reloads the eight collections and the flight checks in one sequence.
    /// </summary>
    public static void ReloadAll()
    {
        Customers.Reload();
        Passengers.Reload();
        Suppliers.Reload();
        Airlines.Reload();
        Airports.Reload();
        Bookings.Reload();
        Changes.Reload();
        Payments.Reload();
        FlightWatch.Checks.Reload();
    }

    // ── Lookups ──────────────────────────────────────────────────────────────
    public static Customer? Customer(string id) => id.Length == 0 ? null : Customers.All().FirstOrDefault(c => c.Id == id);
    /// <summary>
    /// An empty id returns null without searching; otherwise each lookup scans All() and returns
    /// the first record whose Id matches.
    /// </summary>
    public static Passenger? Passenger(string id) => id.Length == 0 ? null : Passengers.All().FirstOrDefault(p => p.Id == id);
    public static Supplier? Supplier(string id) => id.Length == 0 ? null : Suppliers.All().FirstOrDefault(s => s.Id == id);
    public static Booking? Booking(string id) => id.Length == 0 ? null : Bookings.All().FirstOrDefault(b => b.Id == id);
    public static Payment? Payment(string id) => id.Length == 0 ? null : Payments.All().FirstOrDefault(p => p.Id == id);
    public static TicketChange? Change(string id) => id.Length == 0 ? null : Changes.All().FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// An unknown or empty id gives an empty name.
    /// </summary>
    public static string CustomerName(string id) => Customer(id)?.Name ?? "";
    public static string SupplierName(string id) => Supplier(id)?.Name ?? "";

    /// <summary>Looked up in the agency´s own list.</summary>
    public static Airline? AirlineByCode(string code)
    {
        // Trimmed and upper-cased first, so " ek" finds "EK"; null is treated as empty.
        var c = (code ?? "").Trim().ToUpperInvariant();
        return c.Length == 0 ? null : Airlines.All().FirstOrDefault(a => a.Code == c);
    }

    /// <summary>
    /// Tries the agency's list, then the built-in reference, and finally shows the upper-cased code
    /// itself.
    /// </summary>
    public static string AirlineName(string code)
        => AirlineByCode(code)?.Name
           ?? Reference.Airline(code)?.Name ?? (code ?? "").ToUpperInvariant();

    /// <summary>The airline behind a 3-digit ticket prefix, if the agency has it in the list.</summary>
    public static Airline? AirlineByPrefix(string prefix)
        => prefix.Length == 3 ? Airlines.All().FirstOrDefault(a => a.TicketPrefix == prefix) : null;

    /// <summary>
    /// The agency´s own airport list wins; airports it does not know fall back to
    /// the built-in reference.
    /// </summary>
    public static Place? Place(string code)
    {
        // Only a code of exactly 3 letters after trimming is looked up.
        var c = (code ?? "").Trim().ToUpperInvariant();
        if (c.Length != 3) return null;
        var own = Airports.All().FirstOrDefault(a => a.Code == c);
        // The agency's airport is copied into a new Place so callers get the same shape from
        // either source.
        return own != null ? new Place(own.Code, own.City, own.Name, own.Country) : Reference.Airport(c);
    }

    /// <summary>
    /// With no place found, the upper-cased code stands in for the city.
    /// </summary>
    public static string City(string code) => Place(code)?.City ?? (code ?? "").ToUpperInvariant();

    /// <summary>
    /// Matched by BookingId, so a payment with an empty BookingId never belongs to a booking with
    /// an id.
    /// </summary>
    public static IEnumerable<Payment> PaymentsFor(Booking b) => Payments.All().Where(p => p.BookingId == b.Id);
    public static IEnumerable<TicketChange> ChangesFor(Booking b) => Changes.All().Where(c => c.BookingId == b.Id);

    public static IEnumerable<Booking> BookingsFor(Customer c) => Bookings.All().Where(b => b.CustomerId == c.Id);

    /// <summary>Finds a ticket across every booking, including the numbers it was reissued with.</summary>
    public static (Booking booking, TicketLine ticket)? FindTicket(string number)
    {
        // Stored numbers are compared as they are, so they match only if saved in this cleaned
        // 13-digit form. The first match in collection order is returned.
        var clean = TicketNumbers.Clean(number);
        if (clean.Length == 0) return null;
        foreach (var b in Bookings.All())
            foreach (var t in b.Tickets)
                if (t.TicketNumber == clean || t.PreviousNumbers.Contains(clean))
                    return (b, t);
        return null;
    }

    /// <summary>Fills the airline list with the most common airlines, once.</summary>
    public static int SeedAirlines()
    {
        // Seeds only an empty list and returns how many airlines were added, or 0.
        if (Airlines.Count > 0) return 0;
        var list = Reference.Airlines.Select(a => new Airline
        {
            Code = a.Code, Name = a.Name, TicketPrefix = a.Prefix,
        }).ToList();
        // All the reference airlines are saved in one call.
        Airlines.SaveMany(list);
        return list.Count;
    }
}
