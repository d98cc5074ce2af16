/*
 * Holds the booking office's write rules and money arithmetic in one static class. The Save
 * methods share one pattern: normalise the input, return Fail on the first hard error, and collect
 * warnings that are returned as Confirm unless confirmed is true. Only then do they fill defaults
 * such as numbers, dates and agent names, save, and audit. A caller that gets Confirm must call
 * again with confirmed true to go past the warnings. Balances and statements are recomputed on
 * every call from issued bookings, ticket changes and payments in TravelDb. Next hands out
 * document numbers from the highest number in use and a counter kept locally or by the office
 * server.
 */
using System.Text.Json;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>
/// The writer behind every screen, and the money rules. Each writer demands its permission,
/// re-reads what it changes, answers with an <see cref="OpResult"/> (an error, warnings to
/// confirm, or done) and writes the audit trail.
///
/// Signs: what a customer owes the agency is positive and what the agency owes back negative;
/// what the agency owes a supplier is positive and what the supplier owes the agency negative.
/// Sales are counted on the invoice date.
/// </summary>
public static class TravelOps
{
    /// <summary>
    /// Serialises Counter's read, increment and write of counters.json inside this process. Without
    /// it, two threads could read the same stored value and hand out the same number.
    /// </summary>
    private static readonly object CounterGate = new();

    /// <summary>
    /// The date a booking counts on in balances and statements: the invoice date once it is set,
    /// else the issue date.
    /// </summary>
    private static DateTime Day(Booking b) => b.InvoiceDate ?? b.IssueDate;

    // === Money =====================================================================

    /// <summary>What the customer is charged for a booking: the invoice and every change to it. Nothing until issued.</summary>
    public static decimal Charges(Booking b)
        => b.IsIssued ? Money.SalesTotal(b) + TravelDb.ChangesFor(b).Sum(c => c.CustomerAmount) : 0m;

    /// <summary>What the customer paid against the booking, less what was paid back.</summary>
    public static decimal Paid(Booking b) => CustomerNet(TravelDb.PaymentsFor(b));

    /// <summary>What is still to pay; negative when the customer is in credit (a deposit on a reservation, say).</summary>
    public static decimal Due(Booking b) => Charges(b) - Paid(b);

    /// <summary>
    /// A 0.005 tolerance absorbs rounding below a cent. Unissued: a reserved booking paid 100 is
    /// Deposit, a cancelled one paid 100 is Credit, and one paid nothing is None. Issued with
    /// charges 500: paid 500 is Paid, paid 600 (due -100) is Credit, paid 200 is PartPaid, and paid
    /// 0 is Unpaid.
    /// </summary>
    public static string PayState(Booking b)
    {
        var paid = Paid(b);
        if (!b.IsIssued)
            return b.Status == BookingStatus.Reserved && paid > 0.005m ? PayStates.Deposit
                : paid > 0.005m ? PayStates.Credit : PayStates.None;
        // Only reached for issued bookings, so Charges here includes the invoice and its changes.
        var due = Due(b);
        return Math.Abs(due) <= 0.005m ? PayStates.Paid
            : due < -0.005m ? PayStates.Credit
            : paid > 0.005m ? PayStates.PartPaid : PayStates.Unpaid;
    }

    /// <summary>Short words for a booking beside its number: the lead passenger and the route.</summary>
    public static string Describe(Booking b)
        => string.Join("  ·  ", new[] { b.LeadName, b.Route }.Where(x => x.Length > 0));

    /// <summary>
    /// Received counts as plus and refunded as minus, and every other kind (the supplier kinds)
    /// counts as zero, so a mixed list can be passed in. Received 300 and refunded 50 give 250.
    /// </summary>
    private static decimal CustomerNet(IEnumerable<Payment> payments)
        => payments.Sum(p => p.Kind == PaymentKinds.Received ? p.Amount : p.Kind == PaymentKinds.Refunded ? -p.Amount : 0m);

    /// <summary>What the customer owes the agency (negative: the customer's credit), before a moment if given.</summary>
    public static decimal Balance(string customerId, DateTime? before = null)
    {
        // With no moment given, every dated record counts. The comparisons below are strict, so a
        // record at exactly the moment is left out, matching Build, which starts its rows at from
        // inclusive.
        var end = before ?? DateTime.MaxValue;
        // Only issued bookings are charged, and their ids pick out the changes. Payments are
        // filtered by customer alone, so a deposit on a reservation already lowers the balance and
        // shows as credit.
        var bookings = TravelDb.Bookings.All().Where(b => b.CustomerId == customerId && b.IsIssued).ToList();
        var ids = bookings.Select(b => b.Id).ToHashSet();
        // Invoice 1000 dated before end, a change of 150 to the customer and 800 received give
        // 1000 + 150 - 800 = 350 owed.
        return bookings.Where(b => Day(b) < end).Sum(Money.SalesTotal)
               + TravelDb.Changes.All().Where(c => ids.Contains(c.BookingId) && c.Date < end).Sum(c => c.CustomerAmount)
               - CustomerNet(TravelDb.Payments.All().Where(p => p.CustomerId == customerId && p.Date < end));
    }

    /// <summary>What the agency owes the supplier (negative: what the supplier owes the agency), before a moment if given.</summary>
    public static decimal SupplierBalance(string supplierId, DateTime? before = null)
    {
        // Mirrors Balance with cost instead of sales and supplier payment kinds instead of
        // customer ones.
        var end = before ?? DateTime.MaxValue;
        var bookings = TravelDb.Bookings.All().Where(b => b.SupplierId == supplierId && b.IsIssued).ToList();
        var ids = bookings.Select(b => b.Id).ToHashSet();
        // Cost 1000 and 1000 paid give 0. If a refund change then carries -400, the supplier owes
        // 400 (balance -400), and a SupplierRefund of 400 brings it back to 0.
        return bookings.Where(b => Day(b) < end).Sum(Money.Cost)
               + TravelDb.Changes.All().Where(c => ids.Contains(c.BookingId) && c.Date < end).Sum(c => c.SupplierAmount)
               - TravelDb.Payments.All().Where(p => p.SupplierId == supplierId && p.Date < end)
                   .Sum(p => p.Kind == PaymentKinds.SupplierPaid ? p.Amount : p.Kind == PaymentKinds.SupplierRefund ? -p.Amount : 0m);
    }

    /// <summary>
    /// The text column of a change row in both statements.
    /// </summary>
    private static string ChangeLine(TicketChange c) => TicketNumbers.Show(c.TicketNumber) + "  ·  " + c.PassengerName;

    /// <summary>A customer's invoices, credit notes and payments from <paramref name="from"/> up to (not including) <paramref name="to"/>.</summary>
    public static Statement CustomerStatement(string id, DateTime from, DateTime to)
    {
        // Amount is signed the same way as Balance: what raises the customer's debt is positive,
        // and what lowers it is negative.
        var rows = new List<(DateTime Date, string Type, string Number, string Text, decimal Amount, string BookingId)>();
        // Rows are collected for all dates; Build filters them to the period.
        var bookings = TravelDb.Bookings.All().Where(b => b.CustomerId == id && b.IsIssued).ToList();
        foreach (var b in bookings)
            rows.Add((Day(b), "Invoice", b.InvoiceNumber, b.Number + "  ·  " + Describe(b), Money.SalesTotal(b), b.Id));
        var ids = bookings.Select(b => b.Id).ToHashSet();
        // Void and Refund get their own labels, and any other kind shows as a reissue. The
        // change's own CustomerAmount is carried with its sign.
        foreach (var c in TravelDb.Changes.All().Where(c => ids.Contains(c.BookingId)))
            rows.Add((c.Date, c.Kind switch { ChangeKinds.Void => "Void ticket", ChangeKinds.Refund => "Ticket refund", _ => "Reissued ticket" },
                c.Number, ChangeLine(c), c.CustomerAmount, c.BookingId));
        // Received money lowers the debt, so it is negative here. A refund paid out uses up
        // credit, so it is positive.
        foreach (var p in TravelDb.Payments.All().Where(p => p.CustomerId == id && PaymentKinds.IsCustomer(p.Kind)))
            rows.Add((p.Date, p.Kind == PaymentKinds.Received ? "Payment" : "Refund paid", p.Number,
                PaymentText(p), p.Kind == PaymentKinds.Received ? -p.Amount : p.Amount, p.BookingId));
        // The opening balance is everything strictly before from, so opening plus the period's
        // rows continues without a gap or an overlap.
        return Build(Balance(id, from), rows, from, to);
    }

    /// <summary>A supplier's tickets, changes and payments; a positive balance is what the agency owes.</summary>
    public static Statement SupplierStatement(string id, DateTime from, DateTime to)
    {
        // Same construction as CustomerStatement, using cost and supplier amounts.
        var rows = new List<(DateTime Date, string Type, string Number, string Text, decimal Amount, string BookingId)>();
        var bookings = TravelDb.Bookings.All().Where(b => b.SupplierId == id && b.IsIssued).ToList();
        foreach (var b in bookings)
            rows.Add((Day(b), "Tickets", b.Number, Describe(b), Money.Cost(b), b.Id));
        var ids = bookings.Select(b => b.Id).ToHashSet();
        // Any kind other than Reissue is labelled Refund here, voids included.
        foreach (var c in TravelDb.Changes.All().Where(c => ids.Contains(c.BookingId)))
            rows.Add((c.Date, c.Kind == ChangeKinds.Reissue ? "Reissue" : "Refund", c.Number, ChangeLine(c), c.SupplierAmount, c.BookingId));
        // Only supplier kinds: a payment to the supplier lowers what the agency owes, and a refund
        // received raises it back.
        foreach (var p in TravelDb.Payments.All().Where(p => p.SupplierId == id && !PaymentKinds.IsCustomer(p.Kind)))
            rows.Add((p.Date, p.Kind == PaymentKinds.SupplierPaid ? "Payment" : "Refund received", p.Number,
                PaymentText(p), p.Kind == PaymentKinds.SupplierPaid ? -p.Amount : p.Amount, p.BookingId));
        // The supplier's account is credited with what the agency owes it.
        var st = Build(SupplierBalance(id, from), rows, from, to);
        // Build puts positive amounts under Debit. The swap moves them under Credit, so a 1000
        // ticket cost appears as Credit 1000 on the supplier's account. Amounts and running
        // balances are unchanged.
        return st with { Lines = st.Lines.Select(l => l with { Debit = l.Credit, Credit = l.Debit }).ToList() };
    }

    /// <summary>
    /// When the payment's booking is found, the text is its number and the translated method, and
    /// the notes are not shown. Otherwise it is the method plus any notes.
    /// </summary>
    private static string PaymentText(Payment p)
        => TravelDb.Booking(p.BookingId) is { } b ? b.Number + "  ·  " + L.T(p.Method) : L.T(p.Method) + (p.Notes.Length > 0 ? "  ·  " + p.Notes : "");

    /// <summary>
    /// OrderBy is a stable sort, so rows on the same date keep the order they were added: bookings,
    /// then changes, then payments. Opening 200, an invoice of 500 and a payment of -300 give Debit
    /// 500 with balance 700, then Credit 300 with balance 400. The closing balance is the last
    /// running balance, or the opening one when the period has no rows.
    /// </summary>
    private static Statement Build(decimal opening, List<(DateTime Date, string Type, string Number, string Text, decimal Amount, string BookingId)> rows, DateTime from, DateTime to)
    {
        var balance = opening;
        var lines = new List<StatementLine>();
        foreach (var r in rows.Where(r => r.Date >= from && r.Date < to).OrderBy(r => r.Date))
        {
            balance += r.Amount;
            lines.Add(new StatementLine(r.Date, r.Type, r.Number, r.Text, Math.Max(0, r.Amount), Math.Max(0, -r.Amount), balance, r.BookingId));
        }
        return new Statement(opening, lines, balance);
    }

    /// <summary>"ALTAIR/GROM MR" as (last, first, title), the other way round from <see cref="Names.Ticket"/>.</summary>
    public static (string Last, string First, string Title) SplitTicketName(string name)
    {
        // A null name is treated as empty. With no slash, the whole cleaned name is the last name,
        // with no first name or title.
        var slash = (name ?? "").IndexOf('/');
        if (slash < 0) return (Names.Clean(name), "", "");
        var first = Names.Clean(name![(slash + 1)..]);
        var title = "";
        // "ALTAIR/GROM MR": the part after the slash cleans to "GROM MR", the last word is "MR",
        // and if MR is in Names.Titles, the title is MR and the first name is "GROM". "ALTAIR/MR"
        // has no space, so first equals lastWord, which gives title MR and an empty first name.
        var space = first.LastIndexOf(' ');
        var lastWord = space < 0 ? first : first[(space + 1)..];
        if (Names.Titles.Contains(lastWord) && (space > 0 || first == lastWord))
        {
            title = lastWord;
            first = space < 0 ? "" : first[..space];
        }
        // The slash was found, so name is not null here. The last name is cut from the name as
        // given, then cleaned.
        return (Names.Clean(name[..slash]), first, title);
    }

    // === Ticket changes ============================================================

    /// <summary>What the fare rules say about this change now: the penalty to fill in (null: none to fill) and a sentence.</summary>
    public static (decimal? Penalty, string Note) RuleAdvice(string kind, Booking b, TicketLine t, DateTime at)
    {
        // A void gets no advice, and neither does a booking without fare rules.
        if (kind == ChangeKinds.Void || b.Rules.IsEmpty) return (null, "");
        // With no departure known, the change counts as before departure.
        var before = b.FirstDeparture is not { } dep || at < dep;
        var charge = kind == ChangeKinds.Reissue
            ? (before ? b.Rules.ChangeBefore : b.Rules.ChangeAfter)
            : (before ? b.Rules.RefundBefore : b.Rules.RefundAfter);
        // A rule that is not known gives no penalty and no sentence.
        if (!charge.Known) return (null, "");
        var note = L.T(kind == ChangeKinds.Reissue
                       ? before ? "Change before departure" : "Change after departure"
                       : before ? "Refund before departure" : "Refund after departure")
                   + ": " + FareRuleText.Describe(charge, b.Rules.Currency) + ".";
        // When the rules' currency is not the same, the rule is described but no amount is offered
        // to fill in.
        if (!b.Rules.SameCurrency) return (null, note);
        // A Fee of 50 suggests 50, and Free suggests 0. Any other mode leaves the penalty to the
        // user.
        return (charge.Mode switch { "Fee" => charge.Amount, "Free" => 0m, _ => null }, note);
    }

    /// <summary>The refunds to suggest: the supplier gives back the cost less the penalty, the customer the
    /// price paid less the penalty, the agency fee and its VAT.</summary>
    public static (decimal AirlineRefund, decimal CustomerRefund, decimal Vat) Suggest(string kind, Booking b, TicketLine t, decimal penalty, decimal fee)
    {
        // The VAT is on the agency fee only, at today's settings.
        var vat = Money.FeeVat(fee, Fmt.Settings.VatPercent, Fmt.Settings.VatOn);
        // Cost 800, price 1000, penalty 100, fee 50, and a FeeVat result of 2.5 give an airline
        // refund of 700 and a customer refund of 847.5. Both refunds are floored at zero.
        return (Math.Max(0, t.Cost - penalty), Math.Max(0, Money.Total(b, t) - penalty - fee - vat), vat);
    }

    public static OpResult SaveChange(TicketChange c, bool confirmed)
    {
        AccessControl.Demand(Permission.TicketChanges, c.TicketNumber);
        var b = TravelDb.Bookings.Get(c.BookingId);
        var t = b?.Tickets.FirstOrDefault(x => x.Id == c.TicketLineId);
        // The booking is re-read from storage, so a ticket removed or a booking no longer issued
        // since the screen opened is refused.
        if (b is null || t is null || !b.IsIssued) return OpResult.Fail("The ticket is no longer on an issued booking.");
        // Only a ticket that is still active can take another change.
        if (!TicketStatus.IsActive(t.Status)) return OpResult.Fail("A ticket that is already refunded or voided cannot be changed again.");
        if (!ChangeKinds.All.Contains(c.Kind)) return OpResult.Fail("Choose void, refund or reissue.");
        // All amounts are entered as positive numbers.
        if (new[] { c.AirlinePenalty, c.AirlineRefund, c.CustomerRefund, c.FareDifference, c.ChangePenalty, c.AgencyFee }.Any(v => v < 0))
            return OpResult.Fail("Amounts cannot be negative.");
        var newNumber = TicketNumbers.Clean(c.NewTicketNumber);
        if (c.Kind == ChangeKinds.Reissue)
        {
            if (newNumber.Length != 13) return OpResult.Fail("The new ticket number must have 13 digits.");
            // FindTicket searches every booking, this one included, so the ticket's own current
            // number is refused too.
            if (TravelDb.FindTicket(newNumber) is var (other, _))
                return OpResult.Fail(L.F("Ticket {0} is already on booking {1}.", TicketNumbers.Show(newNumber), other.Number));
        }
        var warnings = new List<string>();
        // The checks compare refunds with what the ticket cost. Reissues are not checked.
        if (c.Kind != ChangeKinds.Reissue && c.CustomerRefund > Money.Total(b, t))
            warnings.Add(L.F("The refund to the customer is more than the {0} the ticket cost.", Fmt.Money(Money.Total(b, t))));
        if (c.Kind != ChangeKinds.Reissue && c.AirlineRefund > t.Cost)
            warnings.Add(L.F("The airline refund is more than the {0} the ticket cost the agency.", Fmt.Money(t.Cost)));
        if (!confirmed && warnings.Count > 0) return OpResult.Confirm(warnings);

        // The number and name are copied from the ticket line as it is now. For a reissue,
        // TicketNumber therefore keeps the number before the change, which UndoChange puts back.
        c.TicketNumber = t.TicketNumber;
        c.PassengerName = t.Name;
        c.NewTicketNumber = c.Kind == ChangeKinds.Reissue ? newNumber : "";
        // The VAT is always recomputed from the fee at the current settings, replacing any value
        // the caller set.
        c.Vat = Money.FeeVat(c.AgencyFee, Fmt.Settings.VatPercent, Fmt.Settings.VatOn);
        if (c.AgentName.Length == 0) c.AgentName = AuditTrail.CurrentDisplayName;
        // DateTime.MinValue means no date was entered.
        if (c.Date == DateTime.MinValue) c.Date = AppClock.Now();
        // A reissue is invoiced; a void or refund gets a credit note.
        if (c.Number.Length == 0) c.Number = c.Kind == ChangeKinds.Reissue ? NextInvoice() : Next("CN", TravelDb.Changes.All().Select(x => x.Number));
        switch (c.Kind)
        {
            case ChangeKinds.Void: t.Status = TicketStatus.Void; break;
            case ChangeKinds.Refund: t.Status = TicketStatus.Refunded; break;
            default:
                // The old number moves into PreviousNumbers, and the line takes the new one.
                t.PreviousNumbers.Add(t.TicketNumber);
                t.TicketNumber = newNumber;
                break;
        }
        // The booking, with the ticket's new status or number, is saved before the change record.
        TravelDb.Bookings.Save(b);
        TravelDb.Changes.Save(c);
        AuditTrail.Write(c.Kind + " saved", c.Number, $"{b.Number}, ticket {TicketNumbers.Show(c.TicketNumber)}, customer {Fmt.Money(c.CustomerAmount)}");
        return OpResult.Done(c.Id, warnings);
    }

    /// <summary>The ticket goes back to how it was before the change, and the change is removed.</summary>
    public static OpResult UndoChange(string id)
    {
        // Undoing needs both the change permission and the delete permission.
        AccessControl.Demand(Permission.TicketChanges, id);
        AccessControl.Demand(Permission.DeleteRecords, id);
        var c = TravelDb.Changes.Get(id);
        if (c is null) return OpResult.Fail("The change is no longer there.");
        var b = TravelDb.Bookings.Get(c.BookingId);
        var t = b?.Tickets.FirstOrDefault(x => x.Id == c.TicketLineId);
        if (b is null || t is null) return OpResult.Fail("The ticket of this change is no longer there.");
        // The set contains c itself, so Last always has an element. Changes on the same date are
        // ordered by creation time.
        var latest = TravelDb.Changes.All().Where(x => x.BookingId == c.BookingId && x.TicketLineId == c.TicketLineId)
            .OrderBy(x => x.Date).ThenBy(x => x.CreatedUtc).Last();
        // Undoing changes out of order would restore a state that a later change was based on.
        if (latest.Id != c.Id) return OpResult.Fail(L.F("Undo {0} first: only a ticket's latest change can be undone.", latest.Number));
        if (c.Kind == ChangeKinds.Reissue)
        {
            // Puts back the number the ticket had before the reissue, and drops the reissued
            // number.
            t.PreviousNumbers.Remove(c.TicketNumber);
            t.TicketNumber = c.TicketNumber;
        }
        else t.Status = TicketStatus.Issued;
        // The ticket is restored before the change is deleted.
        TravelDb.Bookings.Save(b);
        TravelDb.Changes.Delete(c.Id);
        AuditTrail.Write("Change undone", c.Number, $"{c.Kind} of ticket {TicketNumbers.Show(c.TicketNumber)}");
        return OpResult.Done(b.Id);
    }

    // === Bookings ==================================================================

    public static OpResult SaveBooking(Booking b, bool confirmed)
    {
        AccessControl.Demand(Permission.IssueTickets, b.Number);
        // The stored version, read before anything is changed. A new booking, with an empty Id,
        // has none.
        var old = b.Id.Length > 0 ? TravelDb.Bookings.Get(b.Id) : null;
        var issue = b.IsIssued;
        b.Pnr = b.Pnr.Trim().ToUpperInvariant();
        foreach (var t in b.Tickets)
        {
            // A new line gets a 12-character id cut from a GUID.
            if (t.Id.Length == 0) t.Id = Guid.NewGuid().ToString("N")[..12];
            var (last, first, title) = SplitTicketName(t.Name);
            // The name is split and rebuilt in ticket form. A name without a last part becomes
            // empty and is refused below.
            t.Name = last.Length == 0 ? "" : Names.Ticket(last, first, title);
            t.TicketNumber = TicketNumbers.Clean(t.TicketNumber);
        }
        foreach (var s in b.Segments)
        {
            s.Airline = s.Airline.Trim().ToUpperInvariant();
            s.From = s.From.Trim().ToUpperInvariant();
            s.To = s.To.Trim().ToUpperInvariant();
        }

        // Validation runs on the normalised values, so the trimming and upper-casing above count.
        if (b.Tickets.Count == 0) return OpResult.Fail("Add at least one passenger.");
        if (b.Tickets.Any(t => t.Name.Length == 0)) return OpResult.Fail("Every passenger needs a name, as LAST/FIRST.");
        // From and To must each be exactly three ASCII letters after trimming.
        if (b.Segments.Any(s => s.From.Length != 3 || s.To.Length != 3 || !s.From.All(char.IsAsciiLetter) || !s.To.All(char.IsAsciiLetter)))
            return OpResult.Fail("Every flight needs a 3-letter airport code for From and To.");
        if (!BookingStatus.All.Contains(b.Status)) return OpResult.Fail("Choose reserved or issued.");
        // A booking stored as issued cannot be saved back as reserved or cancelled.
        if (old?.IsIssued == true && !issue) return OpResult.Fail("Issued tickets stay issued: void or refund them instead.");
        if (issue)
        {
            if (b.CustomerId.Length == 0 || TravelDb.Customer(b.CustomerId) is null) return OpResult.Fail("Choose the customer: a ticket needs one.");
            // Only active tickets need a 13-digit number that is unique, so voided or refunded
            // lines are not checked.
            foreach (var t in b.Tickets.Where(t => TicketStatus.IsActive(t.Status)))
            {
                if (t.TicketNumber.Length != 13)
                    return OpResult.Fail(L.F("The ticket number of {0} must have 13 digits.", t.Name));
                // The number is refused if two lines of this booking share it, or if it is found
                // on a different booking.
                if (b.Tickets.Count(x => x.TicketNumber == t.TicketNumber) > 1
                    || TravelDb.FindTicket(t.TicketNumber) is var (other, _) && other.Id != b.Id)
                    return OpResult.Fail(L.F("Ticket {0} is already on another booking.", TicketNumbers.Show(t.TicketNumber)));
            }
        }

        var warnings = new List<string>();
        var wasIssued = old?.IsIssued == true;
        // The rate of the day of the first issue; a saved, issued booking keeps its own.
        b.VatPercent = wasIssued ? old!.VatPercent : Fmt.Settings.VatPercent;
        b.VatOn = wasIssued ? old!.VatOn : Fmt.Settings.VatOn;
        if (issue)
        {
            var customer = TravelDb.Customer(b.CustomerId)!;
            // The customer's balance after saving. If the stored version was issued to the same
            // customer, its total is already in Balance and is taken out first. A balance of 2000
            // that includes an old total of 500, with a new total of 700, gives 2200. If the
            // customer changed, nothing is taken out.
            var after = Balance(customer.Id) - (wasIssued && old!.CustomerId == b.CustomerId ? Money.SalesTotal(old) : 0) + Money.SalesTotal(b);
            // A credit limit of 0 means no limit.
            if (customer.CreditLimit > 0 && after > customer.CreditLimit)
                warnings.Add(L.F("{0} will owe {1}, over the credit limit of {2}.", customer.Name, Fmt.Money(after), Fmt.Money(customer.CreditLimit)));
            if (Money.Profit(b) < 0) warnings.Add(L.F("This booking makes a loss of {0}.", Fmt.Money(-Money.Profit(b))));
            if (b.Tickets.Any(t => t.Cost == 0)) warnings.Add(L.T("A ticket has no cost: the supplier balance will not show it."));
            if (b.SupplierId.Length == 0 && TravelDb.Suppliers.Count > 0) warnings.Add(L.T("No supplier is chosen: the cost shows in no supplier balance."));
            foreach (var t in b.Tickets.Where(t => t.TicketNumber.Length == 13))
            {
                // The validating carrier is used when it is set; otherwise the first flight's
                // airline is used.
                var carrier = b.ValidatingCarrier.Length > 0 ? b.ValidatingCarrier : b.Segments.FirstOrDefault()?.Airline ?? "";
                // The airline list is checked first, then the reference table. When neither knows
                // the carrier, the prefix is empty and there is no warning.
                var prefix = TravelDb.AirlineByCode(carrier)?.TicketPrefix ?? Reference.Airline(carrier)?.Prefix ?? "";
                // The prefix is only checked at the first issue.
                if (prefix.Length == 3 && TicketNumbers.Prefix(t.TicketNumber) != prefix && !wasIssued)
                    warnings.Add(L.F("Ticket {0} does not start with {1}, the prefix of {2}.", TicketNumbers.Show(t.TicketNumber), prefix, carrier));
            }
        }
        // A setting of 0 months turns this check off. With a last arrival on 1 June and 6 months,
        // a passport expiring before 1 December is warned about. Lines not yet linked to a
        // passenger fall back to a name match.
        if (Fmt.Settings.PassportWarnMonths > 0 && b.LastArrival is { } back)
            foreach (var t in b.Tickets)
                if ((TravelDb.Passenger(t.PassengerId) ?? KnownPassenger(b, t)) is { PassportExpiry: { } exp } p && exp < back.AddMonths(Fmt.Settings.PassportWarnMonths))
                    warnings.Add(L.F("The passport of {0} expires on {1}.", p.TicketName, Fmt.Date(exp)));
        // Only warned before the first issue, so later edits to an issued booking do not repeat
        // it.
        if (!wasIssued && b.FirstDeparture is { } dep && dep < AppClock.Now())
            warnings.Add(L.T("The first flight has already left."));
        if (!confirmed && warnings.Count > 0) return OpResult.Confirm(warnings);

        // Read once, so the issue date and the invoice date of a first issue are the same moment.
        var now = AppClock.Now();
        if (b.Number.Length == 0) b.Number = Next("BK", TravelDb.Bookings.All().Select(x => x.Number));
        // An issue date that is already set is kept.
        if (issue && b.IssueDate == DateTime.MinValue) b.IssueDate = now;
        if (b.AgentName.Length == 0) b.AgentName = AuditTrail.CurrentDisplayName;
        // Only a reservation keeps a time limit.
        if (b.Status != BookingStatus.Reserved) b.TimeLimit = null;
        if (wasIssued)
        {
            // The stored invoice number and date win over anything the caller sent.
            b.InvoiceNumber = old!.InvoiceNumber;
            b.InvoiceDate = old.InvoiceDate;
        }
        else if (issue)
        {
            // The first issue: the invoice, its date and the VAT rate of the day.
            if (b.InvoiceNumber.Length == 0) b.InvoiceNumber = NextInvoice();
            // Even when the caller supplied the invoice number, the date is set to now.
            b.InvoiceDate = now;
        }
        // Passengers are linked before the save, so the stored lines carry their PassengerId.
        SavePassengers(b);
        TravelDb.Bookings.Save(b);
        AuditTrail.Write(issue ? (wasIssued ? "Booking changed" : "Tickets issued") : b.Status == BookingStatus.Reserved ? "Reservation saved" : "Booking saved",
            b.Number, Describe(b) + (issue ? ", " + Fmt.Money(Money.SalesTotal(b)) : ""));
        return OpResult.Done(b.Id, warnings);
    }

    /// <summary>A named passenger not yet in the passenger list is added to it and linked to the ticket line.</summary>
    private static void SavePassengers(Booking b)
    {
        // A line whose PassengerId still points to a passenger is left alone. Others are linked to
        // a matching passenger, or to a new one made from the ticket name and the booking's
        // customer.
        foreach (var t in b.Tickets.Where(t => t.Name.Length > 0))
        {
            if (t.PassengerId.Length > 0 && TravelDb.Passenger(t.PassengerId) is not null) continue;
            var (last, first, title) = SplitTicketName(t.Name);
            var known = KnownPassenger(b, t);
            known ??= TravelDb.Passengers.Save(new Passenger
            {
                LastName = last, FirstName = first, Title = title, PaxType = t.PaxType, CustomerId = b.CustomerId
            });
            t.PassengerId = known.Id;
        }
    }

    /// <summary>The passenger of the list that a ticket line names, of this customer or of none.</summary>
    private static Passenger? KnownPassenger(Booking b, TicketLine t)
    {
        var (last, first, _) = SplitTicketName(t.Name);
        // Exact last and first names must match, and the title is ignored. The first match
        // belonging to this customer, or to no customer, is returned.
        return TravelDb.Passengers.All().FirstOrDefault(p => p.LastName == last && p.FirstName == first
            && (p.CustomerId == b.CustomerId || p.CustomerId.Length == 0));
    }

    public static OpResult CancelReservation(string id, string reason)
    {
        AccessControl.Demand(Permission.IssueTickets, id);
        var b = TravelDb.Bookings.Get(id);
        // Issued and already-cancelled bookings are refused.
        if (b is null || b.Status != BookingStatus.Reserved) return OpResult.Fail("Only a reservation can be cancelled.");
        b.Status = BookingStatus.Cancelled;
        b.TimeLimit = null;
        var why = (reason ?? "").Trim();
        // The note is added on a new line. The outer Trim removes the leading line break when
        // there were no notes.
        b.Notes = (b.Notes.Trim() + "\n" + L.F("Cancelled on {0}", Fmt.Date(AppClock.Now())) + (why.Length > 0 ? ": " + why : "")).Trim();
        TravelDb.Bookings.Save(b);
        AuditTrail.Write("Reservation cancelled", b.Number, why);
        return OpResult.Done(b.Id);
    }

    /// <summary>A copy to book again: the same passengers, prices, flights and rules, without numbers or dates of issue.</summary>
    public static Booking CopyForNew(Booking b)
    {
        // A round trip through JSON gives a copy whose lists and lines are separate from the
        // original's.
        var copy = JsonSerializer.Deserialize<Booking>(JsonSerializer.Serialize(b))!;
        copy.Id = copy.Number = copy.InvoiceNumber = copy.AgentName = copy.CreatedBy = copy.ChangedBy = "";
        copy.Rev = 0;
        copy.CreatedUtc = copy.ChangedUtc = default;
        copy.InvoiceDate = null;
        copy.IssueDate = DateTime.MinValue;
        // A reservation stays reserved; any other status, cancelled included, becomes Issued.
        copy.Status = b.Status == BookingStatus.Reserved ? BookingStatus.Reserved : BookingStatus.Issued;
        foreach (var t in copy.Tickets)
        {
            // Ticket lines lose their ids and numbers. SaveBooking gives them new ids, and issuing
            // needs new numbers.
            t.Id = t.TicketNumber = "";
            t.PreviousNumbers = new();
            t.Status = TicketStatus.Issued;
        }
        return copy;
    }

    // === Payments ==================================================================

    public static OpResult SavePayment(Payment p, bool confirmed)
    {
        AccessControl.Demand(Permission.Payments, p.Number);
        // The amount is always positive; its direction comes from the kind.
        if (p.Amount <= 0) return OpResult.Fail("Enter an amount above zero.");
        if (!PaymentKinds.All.Contains(p.Kind)) return OpResult.Fail("Choose what kind of payment this is.");
        var customer = PaymentKinds.IsCustomer(p.Kind);
        if (customer && TravelDb.Customer(p.CustomerId) is null) return OpResult.Fail("Choose the customer.");
        if (!customer && TravelDb.Supplier(p.SupplierId) is null) return OpResult.Fail("Choose the supplier.");
        var b = TravelDb.Booking(p.BookingId);
        // A booking is optional. When one is given, it must exist and belong to the same customer,
        // or be bought from the same supplier.
        if (p.BookingId.Length > 0 && (b is null || (customer ? b.CustomerId != p.CustomerId : b.SupplierId != p.SupplierId)))
            return OpResult.Fail(customer ? "The booking is not this customer's." : "The booking is not bought from this supplier.");

        var warnings = new List<string>();
        if (customer)
        {
            // Without this payment's earlier version, if it is being changed.
            var others = TravelDb.Payments.All().Where(x => x.Id != p.Id);
            // Warned only against an issued booking. Charges 1000, other payments netting 700 and
            // this payment of 500 give due 300, so the payment is flagged.
            if (p.Kind == PaymentKinds.Received && b is { IsIssued: true })
            {
                var due = Charges(b) - CustomerNet(others.Where(x => x.BookingId == b.Id));
                if (p.Amount > due + 0.005m)
                    warnings.Add(L.F("{0} is more than the {1} still to pay on {2}: the rest stays as credit.", Fmt.Money(p.Amount), Fmt.Money(Math.Max(0, due)), b.Number));
            }
            if (p.Kind == PaymentKinds.Refunded)
            {
                // Balance already counts this payment's stored version, so its net is added back.
                // A stored refund of 50 with Balance -150 gives a credit of -(-150 - 50) = 200.
                var credit = -(Balance(p.CustomerId) + (TravelDb.Payments.Get(p.Id) is { } was ? CustomerNet([was]) : 0));
                if (p.Amount > credit + 0.005m)
                    warnings.Add(L.F("{0} is more than the customer's credit of {1}.", Fmt.Money(p.Amount), Fmt.Money(Math.Max(0, credit))));
            }
        }
        if (!confirmed && warnings.Count > 0) return OpResult.Confirm(warnings);

        // An unset date becomes now, and an empty receiver becomes the current user.
        if (p.Date == DateTime.MinValue) p.Date = AppClock.Now();
        if (p.ReceivedBy.Length == 0) p.ReceivedBy = AuditTrail.CurrentDisplayName;
        var incoming = PaymentKinds.IsIncoming(p.Kind);
        // RV for incoming and PV for outgoing payments. Both prefixes are looked up in the same
        // list of payment numbers.
        if (p.Number.Length == 0)
            p.Number = Next(incoming ? "RV" : "PV", TravelDb.Payments.All().Select(x => x.Number));
        TravelDb.Payments.Save(p);
        AuditTrail.Write("Payment saved", p.Number, $"{p.Kind}, {Fmt.Money(p.Amount)}" + (b is null ? "" : ", " + b.Number));
        return OpResult.Done(p.Id, warnings);
    }

    // === The lists =================================================================

    public static OpResult SaveCustomer(Customer c, bool confirmed)
    {
        AccessControl.Demand(Permission.EditCustomers, c.Name);
        c.Name = c.Name.Trim();
        // The name is required after trimming.
        if (c.Name.Length == 0) return OpResult.Fail("The name is required.");
        if (c.CreditLimit < 0) return OpResult.Fail("The credit limit cannot be negative.");
        // A duplicate name, ignoring case, only asks for confirmation; it does not block the save.
        if (!confirmed && TravelDb.Customers.All().Any(x => x.Id != c.Id && x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
            return OpResult.Confirm([L.F("A customer named {0} already exists.", c.Name)]);
        TravelDb.Customers.Save(c);
        AuditTrail.Write("Customer saved", c.Name);
        return OpResult.Done(c.Id);
    }

    public static OpResult SavePassenger(Passenger p, bool confirmed)
    {
        AccessControl.Demand(Permission.EditCustomers, p.TicketName);
        p.LastName = Names.Clean(p.LastName);
        p.FirstName = Names.Clean(p.FirstName);
        p.Title = Names.Clean(p.Title);
        p.PassportNumber = p.PassportNumber.Trim().ToUpperInvariant();
        // The names are cleaned first, so a name of only spaces counts as missing.
        if (p.LastName.Length == 0 || p.FirstName.Length == 0) return OpResult.Fail("The first and last names are required.");
        if (!Names.IsLatin(p.LastName + p.FirstName)) return OpResult.Fail("Enter the names exactly as in the passport, in Latin letters.");
        // The same passport on another passenger asks for confirmation.
        if (!confirmed && p.PassportNumber.Length > 0
            && TravelDb.Passengers.All().FirstOrDefault(x => x.Id != p.Id && x.PassportNumber == p.PassportNumber) is { } twin)
            return OpResult.Confirm([L.F("Passport {0} is already saved for {1}.", p.PassportNumber, twin.TicketName)]);
        TravelDb.Passengers.Save(p);
        AuditTrail.Write("Passenger saved", p.TicketName);
        return OpResult.Done(p.Id);
    }

    public static OpResult SaveSupplier(Supplier s)
    {
        AccessControl.Demand(Permission.EditSetup, s.Name);
        s.Name = s.Name.Trim();
        // A blank name after trimming is refused.
        if (s.Name.Length == 0) return OpResult.Fail("The name is required.");
        TravelDb.Suppliers.Save(s);
        AuditTrail.Write("Supplier saved", s.Name);
        return OpResult.Done(s.Id);
    }

    public static OpResult SaveAirline(Airline a)
    {
        AccessControl.Demand(Permission.EditSetup, a.Code);
        a.Code = a.Code.Trim().ToUpperInvariant();
        a.TicketPrefix = a.TicketPrefix.Trim();
        a.Name = a.Name.Trim();
        if (a.Name.Length == 0) return OpResult.Fail("The name is required.");
        // The code is checked after trimming and upper-casing, and must be two ASCII letters or
        // digits.
        if (a.Code.Length != 2 || !a.Code.All(char.IsAsciiLetterOrDigit)) return OpResult.Fail("The airline code has 2 letters or digits.");
        // The ticket prefix may be empty; otherwise it must be exactly three digits.
        if (a.TicketPrefix.Length > 0 && (a.TicketPrefix.Length != 3 || !a.TicketPrefix.All(char.IsAsciiDigit)))
            return OpResult.Fail("The ticket prefix has 3 digits.");
        // Unlike customer names, a duplicate code is refused outright.
        if (TravelDb.Airlines.All().Any(x => x.Id != a.Id && x.Code == a.Code)) return OpResult.Fail(L.F("The airline {0} is already in the list.", a.Code));
        TravelDb.Airlines.Save(a);
        AuditTrail.Write("Airline saved", a.Code, a.Name);
        return OpResult.Done(a.Id);
    }

    public static OpResult SaveAirport(Airport a)
    {
        AccessControl.Demand(Permission.EditSetup, a.Code);
        a.Code = a.Code.Trim().ToUpperInvariant();
        // The code must be three ASCII letters after trimming and upper-casing.
        if (a.Code.Length != 3 || !a.Code.All(char.IsAsciiLetter)) return OpResult.Fail("The airport code has 3 letters.");
        if (TravelDb.Airports.All().Any(x => x.Id != a.Id && x.Code == a.Code)) return OpResult.Fail(L.F("The airport {0} is already in the list.", a.Code));
        TravelDb.Airports.Save(a);
        AuditTrail.Write("Airport saved", a.Code, a.City);
        return OpResult.Done(a.Id);
    }

    // === Deleting ==================================================================

    private static OpResult Delete<T>(AppCollection<T> list, string id, string what, string? refusal) where T : AppRecord
    {
        // The permission is demanded before the refusal is looked at. The refusal itself was
        // computed by the caller when building the arguments.
        AccessControl.Demand(Permission.DeleteRecords, id);
        if (refusal is not null) return OpResult.Fail(refusal);
        // A false result from the list means the record was already gone.
        if (!list.Delete(id)) return OpResult.Fail("It is no longer there.");
        AuditTrail.Write(what + " deleted", id);
        return OpResult.Done(id);
    }

    /// <summary>
    /// Refused while any booking or payment names this customer.
    /// </summary>
    public static OpResult DeleteCustomer(string id)
        => Delete(TravelDb.Customers, id, "Customer",
            TravelDb.Bookings.All().Any(b => b.CustomerId == id) || TravelDb.Payments.All().Any(p => p.CustomerId == id)
                ? "This customer has bookings or payments, so it cannot be deleted. Mark it inactive instead." : null);

    /// <summary>
    /// Refused while any ticket line on any booking links to this passenger.
    /// </summary>
    public static OpResult DeletePassenger(string id)
        => Delete(TravelDb.Passengers, id, "Passenger",
            TravelDb.Bookings.All().Any(b => b.Tickets.Any(t => t.PassengerId == id))
                ? "This passenger is on bookings, so it cannot be deleted. Mark it inactive instead." : null);

    /// <summary>
    /// Refused while any booking or payment names this supplier.
    /// </summary>
    public static OpResult DeleteSupplier(string id)
        => Delete(TravelDb.Suppliers, id, "Supplier",
            TravelDb.Bookings.All().Any(b => b.SupplierId == id) || TravelDb.Payments.All().Any(p => p.SupplierId == id)
                ? "This supplier has bookings or payments, so it cannot be deleted. Mark it inactive instead." : null);

    public static OpResult DeleteAirline(string id) => Delete(TravelDb.Airlines, id, "Airline", null);

    public static OpResult DeleteAirport(string id) => Delete(TravelDb.Airports, id, "Airport", null);

    public static OpResult DeleteBooking(string id)
    {
        // A booking that is not found gives no refusal, so Delete reports that it is no longer
        // there. Issued bookings, and bookings with payments, are refused.
        var b = TravelDb.Booking(id);
        return Delete(TravelDb.Bookings, id, "Booking",
            b is null ? null
            : b.IsIssued ? "Issued tickets cannot be deleted: void or refund them instead."
            : TravelDb.PaymentsFor(b).Any() ? "This booking has payments: delete or move them first." : null);
    }

    public static OpResult DeletePayment(string id) => Delete(TravelDb.Payments, id, "Payment", null);

    // === Numbers ===================================================================

    /// <summary>Invoices and reissue invoices share one series.</summary>
    private static string NextInvoice() => Next("INV",
        TravelDb.Bookings.All().Select(b => b.InvoiceNumber).Concat(TravelDb.Changes.All().Select(c => c.Number)));

    /// <summary>The next number of a series, e.g. INV-00042: above every number already used, and never given twice.
    /// The counters are kept in the data folder, or by the office server when one is in use.</summary>
    private static string Next(string prefix, IEnumerable<string> used)
    {
        // Only numbers starting with the prefix and a dash count, and an unparsable tail counts as
        // 0. INV-00041 and INV-00007 give 41, so 42 is asked for. With no numbers at all, 1 is
        // asked for.
        var highest = used.Where(n => n.StartsWith(prefix + "-", StringComparison.Ordinal))
            .Select(n => int.TryParse(n[(prefix.Length + 1)..], out var v) ? v : 0).DefaultIfEmpty(0).Max();
        // In both cases highest + 1 is only a minimum; the counter may return more.
        var next = OfficeClient.Remote ? OfficeClient.Current!.Number(prefix, highest + 1) : Counter(prefix, highest + 1);
        // Padded to five digits. A value above 99999 simply prints with more digits.
        return $"{prefix}-{next:00000}";
    }

    /// <summary>The next value of a counter in the data folder's counters.json, at least <paramref name="minimum"/>.</summary>
    internal static int Counter(string prefix, int minimum)
    {
        lock (CounterGate)
        {
            var path = Path.Combine(AppPaths.DataFolder, "counters.json");
            // When no counters file can be read, every counter starts from 0.
            var counters = JsonFile.Read<Dictionary<string, int>>(path) ?? new();
            // A stored 45 with a minimum of 42 gives 46, and a stored 10 with a minimum of 42
            // gives 42. A number given out is never given again, even after its record is deleted.
            var next = Math.Max(counters.GetValueOrDefault(prefix) + 1, minimum);
            counters[prefix] = next;
            // Written before returning, so the number is recorded before anyone uses it.
            JsonFile.Write(path, counters);
            return next;
        }
    }
}
