using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZalveRo.Services;

/// <summary>
/// Customer master. Two kinds - Individual and Company - so an agency can book for a
/// retail traveller or for a business client.
/// </summary>
public static class CustomerKinds
{
    /// <summary>
    /// These strings are saved with each record and compared with ==, so changing the text stops
    /// old records matching.
    /// </summary>
    public const string Individual = "Individual";
    public const string Company = "Company";
    public static readonly string[] All = { Individual, Company };
}

public sealed class Customer : AppRecord
{
    public string Kind { get; set; } = CustomerKinds.Individual;
    public string Name { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    /// <summary>VAT / tax registration number of the customer.</summary>
    public string VatNumber { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;
    public decimal CreditLimit { get; set; }
}

/// <summary>
/// Passenger type codes: adult, child and infant.
/// </summary>
public static class PaxTypes
{
    /// <summary>
    /// Saved on each passenger and ticket line and compared exactly, so changing these codes leaves
    /// stored values unrecognised.
    /// </summary>
    public const string Adult = "ADT";
    public const string Child = "CHD";
    public const string Infant = "INF";
    public static readonly string[] All = { Adult, Child, Infant };
    /// <summary>
    /// A blank or unrecognised code reads as "Adult", matching the default on Passenger and
    /// TicketLine.
    /// </summary>
    public static string Describe(string t) => t == Child ? "Child" : t == Infant ? "Infant" : "Adult";
}

public sealed class Passenger : AppRecord
{
    public string CustomerId { get; set; } = "";

    public string Title { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public DateTime? DateOfBirth { get; set; }
    public string PaxType { get; set; } = PaxTypes.Adult;
    public string Gender { get; set; } = "";
    public string Nationality { get; set; } = "";
    public string PassportNumber { get; set; } = "";
    public DateTime? PassportExpiry { get; set; }
    public string PassportCountry { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string FrequentFlyer { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;

    /// <summary>LAST/FIRST TITLE, the form a ticket carries.</summary>
    [JsonIgnore]
    public string TicketName => Names.Ticket(LastName, FirstName, Title);

    /// <summary>TITLE FIRST LAST, for screens and letters.</summary>
    [JsonIgnore]
    public string DisplayName => Names.Display(LastName, FirstName, Title);

    /// <summary>Age band a passenger falls into on a date: ADT 12+, CHD 2-11, INF under 2.
    /// No date of birth counts as an adult.</summary>
    public string TypeOn(DateTime date)
    {
        // With no date of birth, the passenger is an adult on every date.
        if (DateOfBirth is not { } dob)
        {
            return PaxTypes.Adult;
        }
        // Counts whole years and takes one off if this year's birthday has not yet come. For a
        // birth date of 10 June 2015 and a travel date of 9 June 2027, the result is 12 - 1 = 11,
        // so the passenger is a child. AddYears moves 29 February to 28 February in a non-leap
        // year, so those birthdays count from the 28th.
        var age = date.Year - dob.Year - (date.Date < dob.Date.AddYears(date.Year - dob.Year) ? 1 : 0);
        // Each band starts on the birthday itself: exactly 12 is an adult and exactly 2 is a
        // child.
        return age >= 12 ? PaxTypes.Adult : age >= 2 ? PaxTypes.Child : PaxTypes.Infant;
    }
}

/// <summary>Names in the form airlines print on a ticket: uppercase, LAST/FIRST,
/// every run of spaces compressed to one.</summary>
public static class Names
{
    /// <summary>Airline boarding form: uppercase, collapsed spaces.</summary>
    public static string Clean(string? s) =>
        string.Join(" ", (s ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>How the name prints on the ticket: LAST/FIRST with the title after the
    /// given names, e.g. "ALTAIR/GROM MR".</summary>
    public static string Ticket(string? last, string? first, string? title) =>
        Clean(last) + "/" + Clean(first) + (Clean(title).Length > 0 ? " " + Clean(title) : "");

    /// <summary>How the name reads with the title first, as in a greeting or on an
    /// invoice: "MR GROM ALTAIR".</summary>
    public static string Display(string? last, string? first, string? title) =>
        string.Join(" ", new[] { Clean(title), Clean(first), Clean(last) }.Where(x => x.Length > 0));

    /// <summary>True when every letter is a Latin A-Z letter.</summary>
    public static bool IsLatin(string s)
    {
        // Digits, spaces, slashes and other non-letters pass, so an empty string returns true. Any
        // accented or non-Latin letter makes it false.
        return s.All(c => !char.IsLetter(c) || (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z'));
    }

    /// <summary>Honorifics the ticket carries.</summary>
    public static readonly string[] Titles = { "MR", "MRS", "MS", "MISS", "MSTR", "DR" };
}

/// <summary>
/// Supplier master - where bookings are bought.
/// </summary>
public static class SupplierKinds
{
    /// <summary>
    /// These are the stored values, not just labels, so rewording one no longer matches suppliers
    /// saved with the old text.
    /// </summary>
    public const string Bsp = "BSP / IATA";
    public const string Consolidator = "Consolidator";
    public const string Airline = "Airline direct";
    public const string Other = "Other";
    public static readonly string[] All = { Bsp, Consolidator, Airline, Other };
}

public sealed class Supplier : AppRecord
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = SupplierKinds.Consolidator;
    public string AccountNumber { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;
}

/// <summary>Airline reference data (code, name, ticketing prefix).</summary>
public sealed class Airline : AppRecord
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string TicketPrefix { get; set; } = "";
    public bool Active { get; set; } = true;
}

/// <summary>Airport IATA code catalogue, one row per airport.</summary>
public sealed class Airport : AppRecord
{
    public string Code { get; set; } = "";
    public string City { get; set; } = "";
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
}

public static class BookingStatus
{
    /// <summary>
    /// Saved on each booking and compared with ==, e.g. by IsIssued, so the text must stay stable.
    /// </summary>
    public const string Reserved = "Reserved";
    public const string Issued = "Issued";
    public const string Cancelled = "Cancelled";
    public static readonly string[] All = { Reserved, Issued, Cancelled };
}

public static class TicketStatus
{
    public const string Issued = "Issued";
    public const string Void = "Void";
    public const string Refunded = "Refunded";
    /// <summary>
    /// Only Issued counts; Void, Refunded, null and any other text return false.
    /// </summary>
    public static bool IsActive(string? s) => s == Issued;
}

/// <summary>
/// Cabin class - distinct from the booking code (a one-letter RBD like Y / J / F).
/// </summary>
public static class Cabins
{
    public const string Economy = "Economy";
    public const string Premium = "Premium Economy";
    public const string Business = "Business";
    public const string First = "First";
    public static readonly string[] All = { Economy, Premium, Business, First };

    /// <summary>Cabin a one-letter booking code maps to; a missing or unrecognised code
    /// counts as Economy.</summary>
    public static string ForClass(string? bookingClass) => (bookingClass ?? "").Trim().ToUpperInvariant() switch
    {
        "F" or "A" or "P" => First,
        "C" or "J" or "D" or "I" or "R" or "Z" => Business,
        "W" or "E" => Premium,
        _ => Economy,
    };
}

/// <summary>
/// One flight leg on a booking. Times carry no zone here.
/// </summary>
public sealed class Segment
{
    /// <summary>Composite display ("QR 204") - the airline code and flight number are
    /// stored separately (<see cref="Airline"/>, <see cref="FlightNumber"/>).</summary>
    [JsonIgnore]
    public string Flight => (Airline + " " + FlightNumber).Trim();
    /// <summary>
    /// The Flight display trims, so a blank airline code shows just the number.
    /// </summary>
    public string Airline { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string BookingClass { get; set; } = "";
    /// <summary>Economy / Premium Economy / Business / First.</summary>
    public string Cabin { get; set; } = Cabins.Economy;
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>
    /// No time zone is kept, so duration and day offset come from local clock times at each end.
    /// </summary>
    public DateTime Departure { get; set; }
    public DateTime Arrival { get; set; }

    /// <summary>
    /// An arrival at or before departure, including an unset one, gives zero rather than a negative
    /// span.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => Arrival > Departure ? Arrival - Departure : TimeSpan.Zero;

    /// <summary>Days between the departure date and the arrival date.</summary>
    [JsonIgnore]
    public int ArrivalDayOffset => (Arrival.Date - Departure.Date).Days;

    public string DepartureTerminal { get; set; } = "";
    public string ArrivalTerminal { get; set; } = "";
    /// <summary>
    /// New legs default to "HK".
    /// </summary>
    public string Status { get; set; } = "HK";
    public string Baggage { get; set; } = "";
    /// <summary>Fare basis for this leg (e.g. YOWUS5).</summary>
    public string FareBasis { get; set; } = "";
    /// <summary>The airline's own locator for this leg. Blank on a manual booking.</summary>
    public string AirlinePnr { get; set; } = "";
}

public sealed class TicketLine
{
    /// <summary>Stable identity for this ticket line.</summary>
    public string Id { get; set; } = "";
    public string PassengerId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Set per ticket line, separate from the passenger's own PaxType and from TypeOn.
    /// </summary>
    public string PaxType { get; set; } = PaxTypes.Adult;
    public string TicketNumber { get; set; } = "";
    public string Status { get; set; } = TicketStatus.Issued;
    public decimal BaseFare { get; set; }
    public decimal Taxes { get; set; }
    public decimal Cost { get; set; }
    public decimal ServiceFee { get; set; }
    public decimal Discount { get; set; }
    /// <summary>Ticket numbers this ticket replaced.</summary>
    public List<string> PreviousNumbers { get; set; } = new();

    /// <summary>Base fare plus taxes.</summary>
    [JsonIgnore]
    public decimal AirlineTotal => BaseFare + Taxes;
}

public static class ExtraKinds
{
    /// <summary>
    /// Free text; ExtraItem defaults to "Other", the last entry here.
    /// </summary>
    public static readonly string[] All = { "Hotel", "Visa", "Travel insurance", "Transfer", "Baggage", "Seat", "Other" };
}

/// <summary>
/// A non-ticket charge on a booking (hotel, insurance, transfer, extra baggage ...),
/// with its own supplier cost and the customer's selling price.
/// </summary>
public sealed class ExtraItem
{
    /// <summary>
    /// Defaults to "Other", which is the last entry in ExtraKinds.All.
    /// </summary>
    public string Kind { get; set; } = "Other";
    public string Description { get; set; } = "";
    public decimal Cost { get; set; }
    public decimal Price { get; set; }
    /// <summary>True when this line is included in the VAT base. New lines default to
    /// taxable.</summary>
    public bool Taxable { get; set; } = true;
}

public sealed class Booking : AppRecord
{
    public string Number { get; set; } = "";
    public DateTime IssueDate { get; set; }
    /// <summary>Ticketing time limit; null means none set.</summary>
    public DateTime? TimeLimit { get; set; }
    /// <summary>
    /// A new booking starts as Issued, not Reserved.
    /// </summary>
    public string Status { get; set; } = BookingStatus.Issued;
    public string CustomerId { get; set; } = "";
    public string Pnr { get; set; } = "";
    public string Gds { get; set; } = "";
    public List<TicketLine> Tickets { get; set; } = new();
    public List<Segment> Segments { get; set; } = new();
    public List<ExtraItem> Extras { get; set; } = new();
    public string TicketRemarks { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Which supplier this booking is bought from (for the supplier account).</summary>
    public string SupplierId { get; set; } = "";
    public string ValidatingCarrier { get; set; } = "";
    public string AgentName { get; set; } = "";
    public FareRules Rules { get; set; } = new();
    /// <summary>Internal invoice number.</summary>
    public string InvoiceNumber { get; set; } = "";
    /// <summary>Date the agency issued its invoice for this booking; null means no invoice yet.</summary>
    public DateTime? InvoiceDate { get; set; }
    /// <summary>VAT percent; zero disables it.</summary>
    public decimal VatPercent { get; set; }
    /// <summary>What the VAT applies to: "fee" or "total".</summary>
    public string VatOn { get; set; } = VatModes.Fee;

    /// <summary>
    /// Compares against the stored text exactly, so a status spelt differently is not issued.
    /// </summary>
    [JsonIgnore]
    public bool IsIssued => Status == BookingStatus.Issued;

    /// <summary>
    /// Null when there are no segments, since Min would throw on an empty list.
    /// </summary>
    [JsonIgnore]
    public DateTime? FirstDeparture => Segments.Count == 0 ? null : Segments.Min(s => s.Departure);

    /// <summary>
    /// A leg whose arrival is not after its departure, such as an unset arrival, uses its departure
    /// instead.
    /// </summary>
    [JsonIgnore]
    public DateTime? LastArrival => Segments.Count == 0 ? null : Segments.Max(s => s.Arrival > s.Departure ? s.Arrival : s.Departure);

    /// <summary>Full travel sequence - origin, every stopover, final destination in order.
    /// Shows a break (//) wherever consecutive segments do not connect.</summary>
    [JsonIgnore]
    public string Route
    {
        get
        {
            if (Segments.Count == 0)
            {
                return "";
            }
            // Legs are put in departure order first, so the route does not depend on the order the
            // list was entered in.
            var ordered = Segments.OrderBy(s => s.Departure).ToList();
            var airports = new List<string> { ordered[0].From };
            for (var i = 0; i < ordered.Count; i++)
            {
                // If a leg starts somewhere other than where the previous one landed, its origin
                // gets a "// " marker instead of being dropped.
                if (i > 0 && ordered[i].From != ordered[i - 1].To)
                {
                    airports.Add("// " + ordered[i].From);
                }
                airports.Add(ordered[i].To);
            }
            // Join puts a dash before the marker and Replace turns it into a spaced break. Legs
            // A-B and C-D give "A-B-// C-D" and then "A-B // C-D", while a return A-B, B-A gives
            // "A-B-A".
            return string.Join("-", airports).Replace("-// ", " // ");
        }
    }

    [JsonIgnore]
    public string PassengerNames => string.Join(", ", Tickets.Select(t => t.Name));

    /// <summary>
    /// Two or more tickets show the first name plus the count of the rest, e.g. three tickets give
    /// the first name followed by " +2".
    /// </summary>
    [JsonIgnore]
    public string LeadName =>
        Tickets.Count == 0 ? "" :
        Tickets.Count == 1 ? Tickets[0].Name :
        $"{Tickets[0].Name} +{Tickets.Count - 1}";
}

/// <summary>
/// A change made to a ticket (void / refund / reissue) - the money that moves on the
/// customer leg and the supplier leg, plus the agency margin. Amounts a customer owes
/// the agency are positive; amounts the agency owes back are negative.
/// </summary>
public static class ChangeKinds
{
    /// <summary>
    /// The amounts on TicketChange test only for Reissue, so Void and Refund are handled the same
    /// way.
    /// </summary>
    public const string Void = "Void";
    public const string Refund = "Refund";
    public const string Reissue = "Reissue";
    public static readonly string[] All = { Void, Refund, Reissue };
}

public sealed class TicketChange : AppRecord
{
    public string Number { get; set; } = "";
    /// <summary>
    /// A new change starts as a refund.
    /// </summary>
    public string Kind { get; set; } = ChangeKinds.Refund;
    public DateTime Date { get; set; }
    public string BookingId { get; set; } = "";
    /// <summary>Id of the ticket line changed.</summary>
    public string TicketLineId { get; set; } = "";
    /// <summary>Ticket number of the line changed.</summary>
    public string TicketNumber { get; set; } = "";
    public string PassengerName { get; set; } = "";
    public string NewTicketNumber { get; set; } = "";
    /// <summary>Why the change was made (name change, date change, schedule, cancellation ...).</summary>
    public string Reason { get; set; } = "";
    public decimal AirlinePenalty { get; set; }   // penalty the airline charges
    public decimal AirlineRefund { get; set; }    // refund the airline returns to the agency
    public decimal CustomerRefund { get; set; }   // refund paid back to the customer
    public decimal FareDifference { get; set; }
    /// <summary>The airline's change penalty on a reissue.</summary>
    public decimal ChangePenalty { get; set; }
    public decimal AgencyFee { get; set; }        // reissue: the agency's own charge, margin
    public decimal Vat { get; set; }
    public string Notes { get; set; } = "";
    public string AgentName { get; set; } = "";

    /// <summary>Signed amount on the CUSTOMER's account: positive = the customer owes the
    /// agency, negative = the agency owes the customer.</summary>
    [JsonIgnore]
    public decimal CustomerAmount
    {
        get
        {
            // Any kind other than Reissue, including Void, takes the refund branch. With
            // CustomerRefund 400, AirlineRefund 450 and Vat 5, the customer amount is -400, the
            // supplier amount is -450, the profit is 45 and the sales amount is -405.
            if (Kind == ChangeKinds.Reissue)
            {
                // What the customer pays = fare difference + change penalty + agency fee + VAT.
                return FareDifference + ChangePenalty + AgencyFee + Vat;
            }
            return -CustomerRefund;
        }
    }

    /// <summary>Signed amount on the SUPPLIER's account: positive = the agency pays the
    /// supplier, negative = the supplier owes the agency (refund we receive).</summary>
    [JsonIgnore]
    public decimal SupplierAmount
    {
        get
        {
            // As with the customer amount, every kind other than Reissue is treated as a refund.
            if (Kind == ChangeKinds.Reissue)
            {
                // The supplier is paid the fare difference plus the change penalty.
                return FareDifference + ChangePenalty;
            }
            return -AirlineRefund;
        }
    }

    /// <summary>The agency's own margin on this change: the agency fee on a reissue,
    /// otherwise the airline refund less the customer refund and VAT.</summary>
    [JsonIgnore]
    public decimal ProfitAmount => Kind == ChangeKinds.Reissue
        ? AgencyFee
        : AirlineRefund - CustomerRefund - Vat;

    /// <summary>What the sales report adds to the agency's sales total for this change.</summary>
    [JsonIgnore]
    public decimal SalesAmount => Kind == ChangeKinds.Reissue
        ? FareDifference + ChangePenalty + AgencyFee
        : -(CustomerRefund + Vat);

    /// <summary>True for every change except a reissue.</summary>
    [JsonIgnore]
    public bool IsCredit => Kind != ChangeKinds.Reissue;
}

public static class PaymentKinds
{
    public const string Received = "Received from customer";
    public const string Refunded = "Paid back to customer";
    public const string SupplierPaid = "Paid to supplier";
    public const string SupplierRefund = "Received from supplier";

    /// <summary>
    /// Received and Refunded are the customer side and the other two are the supplier side. Any
    /// unlisted string is neither customer nor incoming.
    /// </summary>
    public static bool IsCustomer(string k) => k == Received || k == Refunded;
    public static bool IsIncoming(string k) => k == Received || k == SupplierRefund;
    public static readonly string[] All = { Received, Refunded, SupplierPaid, SupplierRefund };
}
