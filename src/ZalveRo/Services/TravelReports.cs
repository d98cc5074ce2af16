/*
 * Builds the agency's HTML reports from the data in TravelDb and saves them to disk. Build looks
 * up the requested id in All and creates a ReportHtml with a header and footer. It then filters
 * issued bookings and ticket changes to the half-open period from..to, and one switch branch adds
 * KPI tiles, bars, sections and tables for that report. The small formatters M, A, N and Pct keep
 * figures consistent across reports, and ChangesTable, OldestUnpaid and PassportNote are shared
 * helpers. Save writes the finished report as HTML, and optionally as CSV, into a folder under a
 * timestamped name and records it in the audit trail.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalveRo.Services;

/// <summary>
/// Reports for the agency: sales, profit, changes, balances, ticket register, VAT,
/// departures and passport expiry.
/// </summary>
public static class TravelReports
{
    /// <summary>
    /// Each entry holds an id matched by Build's switch, a title, a description, whether the report
    /// covers a period, and a trailing string that is "customer" or "supplier" for the two
    /// statement reports and empty for the rest. Build falls back to the first entry for an unknown
    /// id.
    /// </summary>
    public static readonly ReportKind[] All =
    [
        new("sales",    "Sales & Profit",          "Every booking issued in the period with its sale, cost, VAT and profit, and the totals.", true, ""),
        new("airlines", "Sales by Airline",        "Tickets, sales and profit for each issuing airline.", true, ""),
        new("agents",   "Sales by Agent",          "What each agent issued in the period, with sales and profit.", true, ""),
        new("customers","Sales by Customer",       "Sales, profit and payments for each customer in the period.", true, ""),
        new("statement", "Customer Statement",     "One customer's invoices, credit notes and payments, with the running balance. Ready to send to the customer.", true, "customer"),
        new("balances", "Customer Balances",       "Who owes the agency money today, and customers in credit.", false, ""),
        new("suppliers","Supplier Balances",       "What the agency owes each supplier today.", false, ""),
        new("supplierstatement", "Supplier Statement", "One supplier's tickets, changes and payments, with the running balance.", true, "supplier"),
        new("changes",  "Voids, Refunds & Reissues", "Every change to issued tickets in the period, with the effect on sales and profit.", true, ""),
        new("payments", "Payments",                "Money received and paid in the period, by method (cash, card, transfer...).", true, ""),
        new("register", "Ticket Register",         "Every ticket number issued in the period with the passenger, route and status.", true, ""),
        new("vat",      "VAT Report",              "The VAT charged on invoices and changes in the period, for the tax return.", true, ""),
        new("departures","Upcoming Departures",    "Passengers flying in the next 14 days, with their passport expiry.", false, ""),
        new("passports","Passport Expiry",         "Passports that have expired or expire within the next 12 months.", false, ""),
    ];

    /// <summary>
    /// Shows the application version, the creation time, the current user's display name (or the
    /// fixed fallback text when that name is empty) and the company name.
    /// </summary>
    private static string Footer(DateTime now) =>
        L.F("ZentaLin Travel v{0}  ·  created {1} by {2}  ·  {3}",
            AppInfo.Version, Fmt.DateTime(now), AuditTrail.CurrentDisplayName.Length > 0 ? AuditTrail.CurrentDisplayName : "ZentaLin Travel", Fmt.Settings.CompanyDisplay);

    /// <summary>
    /// M formats KPI figures through Fmt.Money, and A formats table cells through Fmt.Amount.
    /// </summary>
    private static string M(decimal v) => Fmt.Money(v);
    private static string A(decimal v) => Fmt.Amount(v);
    /// <summary>
    /// Groups thousands with the invariant culture, so 12345 becomes "12,345" whatever the user's
    /// locale is.
    /// </summary>
    private static string N(int v) => v.ToString("#,0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Pct(25, 200) gives "12.5%", and a zero whole gives "—" instead of dividing by zero.
    /// </summary>
    private static string Pct(decimal part, decimal whole) => whole != 0 ? (part * 100m / whole).ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>
    /// A booking without an invoice date falls back to its issue date, so every issued booking has
    /// a day it is counted on.
    /// </summary>
    private static DateTime Day(Booking b) => b.InvoiceDate ?? b.IssueDate;     // sales are counted on the invoice date

    /// <summary>Build one report for the period. The logo is the caller's, so the saved file carries it too.</summary>
    public static ReportHtml Build(string id, DateTime from, DateTime to, string periodText, string logoDataUri)
    {
        var now = AppClock.Now();
        // An unknown or empty id quietly builds the first report in All.
        var kind = All.FirstOrDefault(k => k.Id == id) ?? All[0];
        // Period reports show the period text the caller supplied, while snapshot reports
        // (UsesPeriod false) show "As of" with today's date.
        var r = new ReportHtml(kind.Title, Fmt.Settings.CompanyDisplay + "  ·  " + (kind.UsesPeriod ? periodText : L.T("As of ") + Fmt.Date(now)), Footer(now), logoDataUri);

        // Issued bookings and changes inside the period, by the invoice date.
        var issued = TravelDb.Bookings.All().Where(b => b.IsIssued && Day(b) >= from && Day(b) < to).ToList();
        // Like bookings, changes use a half-open range: a change dated exactly at "to" falls into
        // the next period. The three change totals are worked out for every report but are read
        // only by the sales, changes and vat branches.
        var changes = TravelDb.Changes.All().Where(c => c.Date >= from && c.Date < to).ToList();
        decimal chSales = changes.Sum(c => c.SalesAmount), chProfit = changes.Sum(c => c.ProfitAmount), chVat = changes.Sum(c => c.Vat);

        switch (kind.Id)
        {
            case "sales":
            {
                // Net sales exclude VAT, so the margin below is profit over net sales. For
                // example, profit 250 on net 2,000 shows "margin 12.5%".
                decimal net = issued.Sum(Money.SalesNet), cost = issued.Sum(Money.Cost), vat = issued.Sum(Money.VatTotal), profit = issued.Sum(Money.Profit);
                // Net profit adds the changes' profit effect to the bookings' profit. The changes
                // tile turns "warn" only when the changes reduce sales.
                r.Kpis(("Bookings", N(issued.Count), L.F("{0} tickets", issued.Sum(b => b.Tickets.Count)), "info"),
                       ("Sales (excl. VAT)", M(net), L.F("{0} with VAT", M(net + vat)), "info"),
                       ("Profit", M(profit), L.F("margin {0}", Pct(profit, net)), profit >= 0 ? "good" : "bad"),
                       ("Voids, refunds, reissues", M(chSales), L.F("profit {0}", M(chProfit)), chSales < 0 ? "warn" : ""),
                       ("Net profit", M(profit + chProfit), L.T("after changes"), profit + chProfit >= 0 ? "good" : "bad"));
                r.Section("Bookings issued");
                // Rows are ordered by invoice day, then by booking number. A negative profit is
                // wrapped as Bad so that it stands out.
                r.Table(["Date", "Invoice", "PNR", "Customer", "Passengers", "Route", "Airline", "Sale", "VAT", "Cost", "Profit", "Agent"],
                    issued.OrderBy(Day).ThenBy(b => b.Number).Select(b => new[] { Fmt.Date(Day(b)), b.InvoiceNumber, b.Pnr, TravelDb.CustomerName(b.CustomerId), b.LeadName, b.Route, b.ValidatingCarrier, A(Money.SalesNet(b)), A(Money.VatTotal(b)), A(Money.Cost(b)), Money.Profit(b) < 0 ? ReportHtml.Bad(A(Money.Profit(b))) : A(Money.Profit(b)), b.AgentName }), limit: 500);
                // The changes section is left out entirely when the period has no changes.
                if (changes.Count > 0) { r.Section("Changes in the period"); ChangesTable(r, changes); }
                break;
            }
            case "airlines":
            {
                // Groups on the validating carrier code and sorts by net sales, so the bar chart
                // and the table list the biggest airline first.
                var rows = issued.GroupBy(b => b.ValidatingCarrier).Select(g => new { Code = g.Key, Name = TravelDb.AirlineName(g.Key), Tickets = g.Sum(b => b.Tickets.Count), Sales = g.Sum(Money.SalesNet), Profit = g.Sum(Money.Profit), Fares = g.Sum(Money.Fares) }).OrderByDescending(x => x.Sales).ToList();
                r.Bars(rows.Select(x => (x.Code + " " + x.Name, (double)x.Sales, M(x.Sales))), "info");
                r.Table(["Airline", "Code", "Tickets", "Fares", "Sales", "Profit", "Margin"],
                    rows.Select(x => new[] { x.Name, x.Code, N(x.Tickets), A(x.Fares), A(x.Sales), A(x.Profit), Pct(x.Profit, x.Sales) }), limit: 500);
                break;
            }
            case "agents":
            {
                // Bookings with an empty agent name are pooled under "(not recorded)" rather than
                // under a blank key. The bars here show profit, not sales.
                var rows = issued.GroupBy(b => b.AgentName.Length > 0 ? b.AgentName : L.T("(not recorded)")).Select(g => new { Agent = g.Key, Bookings = g.Count(), Tickets = g.Sum(b => b.Tickets.Count), Sales = g.Sum(Money.SalesNet), Profit = g.Sum(Money.Profit) }).OrderByDescending(x => x.Sales).ToList();
                r.Bars(rows.Select(x => (x.Agent, (double)x.Profit, M(x.Profit))), "good");
                r.Table(["Agent", "Bookings", "Tickets", "Sales", "Profit", "Margin"],
                    rows.Select(x => new[] { x.Agent, N(x.Bookings), N(x.Tickets), A(x.Sales), A(x.Profit), Pct(x.Profit, x.Sales) }), limit: 500);
                break;
            }
            case "customers":
            {
                // Only payments whose kind is exactly "Received from customer" and that fall
                // inside the period count as paid.
                var paid = TravelDb.Payments.All().Where(p => p.Kind == "Received from customer" && p.Date >= from && p.Date < to).ToList();
                // Sales here use SalesTotal (with VAT), unlike the other reports, while Balance is
                // the customer's balance today regardless of the period. A customer with no issued
                // booking in the period gets no row.
                var rows = issued.GroupBy(b => b.CustomerId).Select(g => new { Name = TravelDb.CustomerName(g.Key), Bookings = g.Count(), Sales = g.Sum(Money.SalesTotal), Profit = g.Sum(Money.Profit), Paid = paid.Where(p => p.CustomerId == g.Key).Sum(p => p.Amount), Balance = TravelOps.Balance(g.Key) }).OrderByDescending(x => x.Sales).ToList();
                // A balance above half a cent is flagged as owed, which ignores rounding dust.
                r.Table(["Customer", "Bookings", "Sales (with VAT)", "Profit", "Paid in period", "Owes today"],
                    rows.Select(x => new[] { x.Name, N(x.Bookings), A(x.Sales), A(x.Profit), A(x.Paid), x.Balance > 0.005m ? ReportHtml.Warn(A(x.Balance)) : A(x.Balance) }), limit: 500);
                break;
            }
            case "balances":
            {
                // Customers whose balance rounds to zero (within 0.005) are dropped. Sorting
                // descending puts the largest debtors first and customers in credit last.
                var rows = TravelDb.Customers.All().Select(c => new { c.Name, c.Phone, Balance = TravelOps.Balance(c.Id), Oldest = OldestUnpaid(c.Id) })
                    .Where(x => Math.Abs(x.Balance) > 0.005m).OrderByDescending(x => x.Balance).ToList();
                // Credit is negated so that the tile shows a positive amount. For example,
                // balances of -30 and -20 give 50.
                decimal owe = rows.Where(x => x.Balance > 0).Sum(x => x.Balance), credit = -rows.Where(x => x.Balance < 0).Sum(x => x.Balance);
                r.Kpis(("Customers owe", M(owe), L.F("{0} customers", rows.Count(x => x.Balance > 0)), owe > 0 ? "warn" : "good"),
                       ("Customers in credit", M(credit), L.F("{0} customers", rows.Count(x => x.Balance < 0)), ""));
                // The age is the number of whole calendar days from the oldest unpaid invoice day
                // to today. Customers in credit have no unpaid booking and show an empty cell.
                r.Table(["Customer", "Phone", "Balance", "Oldest unpaid invoice"],
                    rows.Select(x => new[] { x.Name, x.Phone, x.Balance > 0 ? ReportHtml.Warn(A(x.Balance)) : ReportHtml.Good(A(x.Balance)), x.Oldest is DateTime d ? L.F("{0} ({1} days)", Fmt.Date(d), (int)(now.Date - d.Date).TotalDays) : "" }), limit: 500);
                r.Text("A positive balance is the amount the customer owes; a negative balance is the customer's credit.");
                break;
            }
            case "suppliers":
            {
                var rows = TravelDb.Suppliers.All().Select(s => new { s.Name, s.Kind, Balance = TravelOps.SupplierBalance(s.Id) })
                    .Where(x => Math.Abs(x.Balance) > 0.005m).OrderByDescending(x => x.Balance).ToList();
                // The tile sums only positive balances, that is, what the agency owes.
                r.Kpis(("You owe suppliers", M(rows.Where(x => x.Balance > 0).Sum(x => x.Balance)), L.F("{0} suppliers", rows.Count(x => x.Balance > 0)), "warn"));
                r.Table(["Supplier", "Kind", "Balance"],
                    rows.Select(x => new[] { x.Name, L.T(x.Kind), A(x.Balance) }), limit: 500);
                r.Text("A positive balance is what the agency owes the supplier; a negative balance is money the supplier owes the agency.");
                break;
            }
            case "changes":
                // The credited total includes only changes marked IsCredit, using their
                // CustomerRefund amounts.
                r.Kpis(("Voids", N(changes.Count(c => c.Kind == "Void")), "", ""), ("Refunds", N(changes.Count(c => c.Kind == "Refund")), "", ""),
                       ("Reissues", N(changes.Count(c => c.Kind == "Reissue")), "", ""),
                       ("Credited to customers", M(changes.Where(c => c.IsCredit).Sum(c => c.CustomerRefund)), "", "warn"),
                       ("Effect on profit", M(chProfit), "", chProfit >= 0 ? "good" : "bad"));
                ChangesTable(r, changes);
                break;
            // Payments are counted by their own date inside the period, not by the date of the
            // linked booking.
            case "payments":
            {
                var pays = TravelDb.Payments.All().Where(p => p.Date >= from && p.Date < to).OrderBy(p => p.Date).ToList();
                // Every payment is either incoming or outgoing according to
                // PaymentKinds.IsIncoming, so in plus out equals the total of all payments.
                decimal moneyIn = pays.Where(p => PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount), moneyOut = pays.Where(p => !PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount);
                r.Kpis(("Money in", M(moneyIn), L.F("{0} receipts", pays.Count(p => PaymentKinds.IsIncoming(p.Kind))), "good"),
                       ("Money out", M(moneyOut), L.F("{0} vouchers", pays.Count(p => !PaymentKinds.IsIncoming(p.Kind))), "warn"),
                       ("Net", M(moneyIn - moneyOut), "", moneyIn - moneyOut >= 0 ? "good" : "bad"));
                r.Section("By method");
                // Walks the fixed method list in its own order and skips methods with no money
                // either way in the period. A method value not found in PaymentMethods.All appears
                // only in the table of all payments.
                r.Table(["Method", "In", "Out", "Net"],
                    PaymentMethods.All.Select(m => new { m, In = pays.Where(p => p.Method == m && PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount), Out = pays.Where(p => p.Method == m && !PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount) })
                        .Where(x => x.In != 0 || x.Out != 0).Select(x => new[] { L.T(x.m), A(x.In), A(x.Out), A(x.In - x.Out) }), limit: 500);
                r.Section("All payments");
                // The counterparty is a customer or a supplier depending on the payment kind. The
                // amount goes in exactly one of the In and Out columns.
                r.Table(["Date", "Number", "Kind", "From / to", "Method", "Reference", "Booking", "In", "Out", "By"],
                    pays.Select(p => new[] { Fmt.Date(p.Date), p.Number, L.T(p.Kind), PaymentKinds.IsCustomer(p.Kind) ? TravelDb.CustomerName(p.CustomerId) : TravelDb.SupplierName(p.SupplierId), L.T(p.Method), p.Reference, TravelDb.Booking(p.BookingId)?.Number ?? "", PaymentKinds.IsIncoming(p.Kind) ? A(p.Amount) : "", PaymentKinds.IsIncoming(p.Kind) ? "" : A(p.Amount), p.ReceivedBy }), limit: 500);
                break;
            }
            case "register":
            {
                // Produces one row per ticket, so a booking with three tickets gives three rows,
                // ordered by invoice day and then by ticket number.
                var rows = issued.SelectMany(b => b.Tickets.Select(t => (b, t))).OrderBy(x => Day(x.b)).ThenBy(x => x.t.TicketNumber).ToList();
                r.Kpis(("Tickets", N(rows.Count), "", "info"), ("Void", N(rows.Count(x => x.t.Status == "Void")), "", ""), ("Refunded", N(rows.Count(x => x.t.Status == "Refunded")), "", ""));
                // A reissued ticket lists its earlier numbers, for example "X (was Y, Z)". Any
                // status other than "Issued" is highlighted.
                r.Table(["Issued", "Ticket number", "Passenger", "Type", "PNR", "Route", "Airline", "First flight", "Fare", "Taxes", "Status"],
                    rows.Select(x => new[] { Fmt.Date(Day(x.b)), TicketNumbers.Show(x.t.TicketNumber) + (x.t.PreviousNumbers.Count > 0 ? " (" + L.T("was") + " " + string.Join(", ", x.t.PreviousNumbers.Select(TicketNumbers.Show)) + ")" : ""), x.t.Name, x.t.PaxType, x.b.Pnr, x.b.Route, x.b.ValidatingCarrier, x.b.FirstDeparture is DateTime dd ? Fmt.Date(dd) : "", A(x.t.BaseFare), A(x.t.Taxes), x.t.Status == "Issued" ? x.t.Status : ReportHtml.Warn(x.t.Status) }), limit: 500);
                break;
            }
            case "vat":
            {
                // Bookings without VAT are left out of the table, although adding their zero VAT
                // does not change the total on the next line.
                var withVat = issued.Where(b => Money.VatTotal(b) != 0).ToList();
                decimal invoiceVat = issued.Sum(Money.VatTotal);
                r.Kpis(("VAT on invoices", M(invoiceVat), L.F("{0} invoices", withVat.Count), "info"), ("VAT on changes", M(chVat), "", ""), ("Total VAT", M(invoiceVat + chVat), "", "info"));
                // The taxable amount depends on VatOn. When it is "total", each ticket's Money.Net
                // is used; otherwise only the service fee less the discount is used, floored at
                // zero (fee 20 with discount 30 gives 0). Taxable extras are then added. Change
                // rows follow all invoice rows, with a blank VAT number, and their total is
                // CustomerAmount for a reissue and agency fee plus VAT for anything else.
                r.Table(["Date", "Document", "Customer", "VAT number", "Taxable amount", "VAT", "Total"],
                    withVat.OrderBy(Day).Select(b => new[] { Fmt.Date(Day(b)), b.InvoiceNumber, TravelDb.CustomerName(b.CustomerId), TravelDb.Customer(b.CustomerId)?.VatNumber ?? "", A(b.Tickets.Sum(t => b.VatOn == "total" ? Money.Net(t) : Math.Max(0, t.ServiceFee - t.Discount)) + b.Extras.Where(x => x.Taxable).Sum(x => x.Price)), A(Money.VatTotal(b)), A(Money.SalesTotal(b)) })
                    .Concat(changes.Where(c => c.Vat != 0).Select(c => new[] { Fmt.Date(c.Date), c.Number, TravelDb.CustomerName(TravelDb.Booking(c.BookingId)?.CustomerId ?? ""), "", A(c.AgencyFee), A(c.Vat), A(c.Kind == "Reissue" ? c.CustomerAmount : c.AgencyFee + c.Vat) })), limit: 500);
                break;
            }
            case "departures":
            {
                // The window ends at midnight fifteen days ahead. From the 10th at 09:00, until is
                // the 25th at 00:00, so flights up to the end of the 24th are included.
                var until = now.Date.AddDays(15);
                // A flight that left up to two hours ago still appears. A booking contributes one
                // row per segment inside the window.
                var rows = TravelDb.Bookings.All().Where(b => b.Status != "Cancelled")
                    .SelectMany(b => b.Segments.Where(s => s.Departure >= now.AddHours(-2) && s.Departure < until).Select(s => (b, s))).OrderBy(x => x.s.Departure).ToList();
                // Only passengers on active tickets are listed. A booking that is not issued shows
                // its status as a warning.
                r.Table(["Departure", "Flight", "From", "To", "PNR", "Passengers", "Status", "Passport"],
                    rows.Select(x => new[] { Fmt.DateTime(x.s.Departure), x.s.Flight, x.s.From, x.s.To, x.b.Pnr, string.Join(", ", x.b.Tickets.Where(t => TicketStatus.IsActive(t.Status)).Select(t => t.Name)), x.b.IsIssued ? L.T("Ticketed") : ReportHtml.Warn(x.b.Status), PassportNote(x.b) }), limit: 500);
                break;
            }
            case "passports":
            {
                // Covers active passengers with a recorded expiry before today plus twelve months,
                // which includes passports that have already expired. The earliest expiry comes
                // first.
                var rows = TravelDb.Passengers.All().Where(p => p.Active && p.PassportExpiry is DateTime d && d < now.Date.AddMonths(12)).OrderBy(p => p.PassportExpiry).ToList();
                r.Table(["Passenger", "Passport", "Expires", "Customer", "Phone", "Next flight"],
                    rows.Select(p =>
                    {
                        // A negative count means the passport has already expired. It is shown as
                        // Bad, while under 183 days is shown as Warn.
                        int days = (int)(p.PassportExpiry!.Value.Date - now.Date).TotalDays;
                        // Finds the earliest future departure across every booking that holds a
                        // ticket for this passenger. The cast to nullable makes Min return null
                        // instead of throwing when there is no such flight.
                        var next = TravelDb.Bookings.All().Where(b => b.Tickets.Any(t => t.PassengerId == p.Id)).SelectMany(b => b.Segments).Where(s => s.Departure > now).Min(s => (DateTime?)s.Departure);
                        return new[] { p.TicketName, p.PassportNumber, days < 0 ? ReportHtml.Bad(Fmt.Date(p.PassportExpiry)) : days < 183 ? ReportHtml.Warn(Fmt.Date(p.PassportExpiry)) : Fmt.Date(p.PassportExpiry), TravelDb.CustomerName(p.CustomerId), p.Phone, next is DateTime d ? Fmt.Date(d) : "" }; }), limit: 500);
                break;
            }
        }
        return r;
    }

    /// <summary>
    /// A reissue shows the old and new ticket numbers joined by an arrow. The penalty column adds
    /// the airline penalty and the change penalty together.
    /// </summary>
    private static void ChangesTable(ReportHtml r, IReadOnlyList<TicketChange> changes) =>
        r.Table(["Date", "Number", "Kind", "Ticket", "Passenger", "Customer", "Airline penalty", "Agency fee", "Customer amount", "Supplier amount", "Profit", "Agent"],
            changes.OrderBy(c => c.Date).Select(c => new[] { Fmt.Date(c.Date), c.Number, L.T(c.Kind), TicketNumbers.Show(c.TicketNumber) + (c.Kind == "Reissue" ? " → " + TicketNumbers.Show(c.NewTicketNumber) : ""), c.PassengerName, TravelDb.CustomerName(TravelDb.Booking(c.BookingId)?.CustomerId ?? ""), A(c.AirlinePenalty + c.ChangePenalty), A(c.AgencyFee), A(c.CustomerAmount), A(c.SupplierAmount), A(c.ProfitAmount), c.AgentName }), limit: 500);

    /// <summary>The date the customer has owed the money since (cleared off on its oldest bookings first).</summary>
    private static DateTime? OldestUnpaid(string customerId) =>
        TravelDb.Bookings.All().Where(b => b.CustomerId == customerId && b.IsIssued && TravelOps.Due(b) > 0.005m)
                .Select(b => (DateTime?)Day(b)).Min();

    /// <summary>Whether the passports for a booking will be valid long enough.</summary>
    public static string PassportNote(Booking b)
    {
        // The check is made against the booking's last arrival when it is known, otherwise against
        // today, because the passport must still be valid when the traveller returns.
        var now = (b.LastArrival ?? AppClock.Now()).Date;
        var warnings = new List<string>();
        foreach (var t in b.Tickets.Where(t => TicketStatus.IsActive(t.Status)))
        {
            var p = TravelDb.Passenger(t.PassengerId);
            // A missing passenger record and a missing expiry date both produce a "not recorded"
            // warning.
            if (p == null || p.PassportExpiry is not DateTime d) { warnings.Add(L.F("{0}: not recorded", t.Name)); continue; }
            // With PassportWarnMonths at 6 and a last arrival on 1 March, any expiry before 1
            // September is listed.
            if (d < now.AddMonths(Fmt.Settings.PassportWarnMonths)) warnings.Add(L.F("{0}: expires {1}", t.Name, Fmt.Date(p.PassportExpiry)));
        }
        // All warnings are joined into one Warn cell; "OK" appears only when every active ticket
        // passed.
        return warnings.Count > 0 ? ReportHtml.Warn(string.Join("; ", warnings)) : ReportHtml.Good("OK");
    }

    public static string DefaultFolder => Path.Combine(TravelDocs.DocumentsRoot(), "Lordanex-IT Travel Reports");

    /// <summary>Save the report (and a CSV with the same title) to a folder; returns the report file.</summary>
    public static string Save(ReportHtml report, string title, string folder, bool csv)
    {
        // Creates the folder, and any missing parents, when it does not exist yet.
        Directory.CreateDirectory(folder);
        // Turns the title into a file name. For example, "Sales & Profit" becomes
        // "Sales-and-Profit", and every invalid file-name character or space becomes a dash.
        string baseName = string.Concat(title.Replace("&", "and").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c == ' ' ? '-' : c));
        // The stamp is precise only to the minute, so a second save of the same title in the same
        // minute overwrites the earlier files.
        string file = Path.Combine(folder, baseName + "-" + AppClock.Now().ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture));
        string html = file + ".html";
        // The HTML is written without a byte-order mark, unlike the CSV.
        File.WriteAllText(html, report.Build(), new UTF8Encoding(false));
        if (csv) File.WriteAllText(file + ".csv", report.Csv(), new UTF8Encoding(true)); // BOM so Excel reads Arabic / accents
        // The audit entry records the HTML file name, with " (+ CSV)" added when a CSV was also
        // written.
        AuditTrail.Write("Report created", title, Path.GetFileName(html) + (csv ? " (+ CSV)" : ""));
        return html;
    }
}
