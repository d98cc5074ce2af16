/*
 * An editor window that loads one Booking into controls and writes the user's edits back into that
 * same object. The user edits the header fields, the passenger, flight and extra-service rows, and
 * the fare rules. The constructor builds the header and rule controls. Rebuild then creates one
 * PaxRow per ticket and one SegRow per segment. Each row owns its controls and reads them back
 * into a new model object on request. Collect copies everything into _b: leniently before a GDS
 * paste, so typed edits survive the redraw, and strictly from OnSave, where the first invalid row
 * stops the save. Every price edit makes UpdateTotals rebuild a throwaway preview Booking to show
 * the sale, VAT, cost and profit.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalveRo.Services;
using ZalveRo.Ui;
using static ZalveRo.Ui.Layout;
using static ZalveRo.Ui.NxColors;

namespace ZalveRo.Views.Editors;

/// <summary>
/// One booking: fill the GDS panel and the header once, then type each passenger,
/// flight and price on its own line — as in a GDS or a spreadsheet.
/// </summary>
public sealed class BookingEditor : EditorWindow
{
    /// <summary>
    /// The empty first entry lets a booking with no GDS show a blank box. The box is editable, so
    /// any other text the user types is kept, because Collect reads _gds.Text rather than the
    /// selection.
    /// </summary>
    static readonly string[] GdsNames = ["", "Sabre", "Amadeus", "Galileo", "Worldspan", "Airline website", "Other"];

    readonly Booking _b;
    /// <summary>
    /// Set only when the booking opened already issued. It stops the save caption, the status and
    /// issue date on a GDS paste, and the VAT rate and mode in the totals from following later
    /// changes.
    /// </summary>
    readonly bool _wasIssued;          // a saved, already-issued booking keeps its rate and date
    /// <summary>
    /// Holds the TicketLineId of every change TravelDb records for this booking. Rows built for
    /// these ids are locked, so their type, ticket number and prices cannot be edited here.
    /// </summary>
    readonly HashSet<string> _locked;  // passengers already refunded or reissued

    readonly ComboBox _customer, _status, _gds, _supplier;
    readonly TextBox _pnr, _carrier, _remarks, _notes;
    readonly DatePicker _issueDate;
    readonly DateTimeInput _timeLimit;
    readonly StackPanel _paxRows, _segRows, _extraRows;
    readonly TextBlock _totals, _vatNote;
    readonly List<PaxRow> _pax = [];
    readonly List<SegRow> _segs = [];
    readonly List<ExtraRow> _extras = [];
    /// <summary>
    /// Not readonly because a GDS paste, a fare-rules paste or ReadRules replaces it. It starts
    /// from b.Rules.Copy() and reaches _b.Rules only through ReadRules.
    /// </summary>
    FareRules _rules;
    readonly RuleRow _chBefore, _chAfter, _rfBefore, _rfAfter, _noShow;
    readonly ComboBox _taxes;
    readonly TextBox _ruleCurrency, _ruleNotes;
    readonly TextBlock _rulesInfo;

    /// <summary>
    /// Order matters here: the header controls and rule rows must exist before Rebuild and
    /// UpdateStatusFields run. Row constructors call UpdateTotals, which returns early until
    /// _status is set.
    /// </summary>
    public BookingEditor(Booking b, bool isNew = false, string subtitle = "")
        : base(isNew ? (b.Status == BookingStatus.Reserved ? "New Reservation" : "New Booking") : L.T("Booking ") + b.Number, 1220)
    {
        _b = b;
        _wasIssued = !isNew && b.IsIssued;
        // Only the ids are kept. Whether a passenger row is locked is decided by membership in
        // this set when the row is built.
        _locked = TravelDb.ChangesFor(b).Select(c => c.TicketLineId).ToHashSet();
        _rules = b.Rules.Copy();
        Subtitle = subtitle.Length > 0 ? subtitle
            : isNew ? "Paste the PNR from the GDS, or type each passenger, flight and price on its own line." : "";

        _gds = new ComboBox { ItemsSource = GdsNames, IsEditable = true, Text = b.Gds, MinHeight = 32 };
        _pnr = Text(b.Pnr, 12);
        _pnr.CharacterCasing = CharacterCasing.Upper;
        _carrier = Text(b.ValidatingCarrier, 3);
        _carrier.CharacterCasing = CharacterCasing.Upper;
        var customers = Lists.Customers(b.CustomerId);
        // Selects the entry whose id matches the booking's customer. When none matches,
        // FirstOrDefault gives null and the box starts empty, which CustomerId later reads as "".
        _customer = Choice(customers, customers.OfType<Pick>().FirstOrDefault(c => c.Id == b.CustomerId));
        _customer.IsTextSearchEnabled = true;
        var suppliers = Lists.Suppliers(b.SupplierId);
        // Falls back to the first supplier in the list when the booking's own supplier is not
        // found.
        _supplier = Choice(suppliers, suppliers.OfType<Pick>().FirstOrDefault(s => s.Id == b.SupplierId) ?? suppliers[0], false);
        var statuses = new List<object> { new Pick(BookingStatus.Reserved, L.T("Reservation")), new Pick(BookingStatus.Issued, L.T("Issued tickets")) };
        // Any stored status other than Reserved maps to the "Issued tickets" entry, so the box
        // only ever offers these two states.
        _status = Choice(statuses, statuses.OfType<Pick>().First(s => s.Id == (b.Status == BookingStatus.Reserved ? BookingStatus.Reserved : BookingStatus.Issued)), false);
        // A booking with no issue date yet opens on today's date. Collect later decides whether
        // that date is actually kept.
        _issueDate = Date(b.IssueDate == default ? AppClock.Now().Date : b.IssueDate.Date);
        _timeLimit = new DateTimeInput { Value = b.TimeLimit };
        _remarks = Multiline(b.TicketRemarks);
        _notes = Multiline(b.Notes);
        _paxRows = new StackPanel();
        _segRows = new StackPanel();
        _extraRows = new StackPanel();
        _totals = new TextBlock { FontSize = 14, Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap };
        _vatNote = PageKit.Muted("", 12);
        var rules = new StackPanel();
        // Each RuleRow adds its own line to the rules panel in its constructor, so the order of
        // these calls is the order on screen. The taxes, currency and notes lines are appended
        // after the five charge rows.
        _chBefore = new RuleRow("Change before departure", rules, false);
        _chAfter = new RuleRow("Change after departure", rules, false);
        _rfBefore = new RuleRow("Refund before departure", rules, false);
        _rfAfter = new RuleRow("Refund after departure", rules, false);
        _noShow = new RuleRow("No-show", rules, true);
        _taxes = new ComboBox { ItemsSource = new List<object> { new Pick("", L.T("Not known")), new Pick("yes", L.T("Yes")), new Pick("no", L.T("No")) }, Width = 130 };
        rules.Children.Add(RuleRow.Line("Taxes refundable", _taxes));
        _ruleCurrency = new TextBox { Width = 70, MaxLength = 3, MinHeight = 30, CharacterCasing = CharacterCasing.Upper, ToolTip = L.T("Blank: the agency's currency") };
        rules.Children.Add(RuleRow.Line("Currency", _ruleCurrency));
        _ruleNotes = new TextBox { Width = 420, MaxLength = 300, MinHeight = 30 };
        rules.Children.Add(RuleRow.Line("Notes", _ruleNotes));
        _rulesInfo = PageKit.Muted("", 12);

        AddElement(Row(PageKit.Primary("Paste from GDS", PasteFromGds), PageKit.Muted("  " + L.T("Sabre, Amadeus or Galileo: the PNR, the ticket list and the price quote."))));
        Section("Booking");
        Field("GDS", _gds);
        Field("Booking reference (PNR)", _pnr);
        Field("Customer", Columns((_customer, Star), (PageKit.LinkButton("+ New", NewCustomer), Auto)), hint: "A ticket needs one.");
        Field("Supplier", _supplier);
        Field("Status", _status);
        Field("Issuing airline", _carrier, hint: "Two characters, e.g. SV");
        Field("Issue date", _issueDate);
        Field("Ticketing time limit", _timeLimit, hint: "Reservations only");
        Section("Passengers");
        AddElement(PaxRow.Header());
        AddElement(_paxRows);
        AddElement(Row(PageKit.LinkButton("+ Passenger", () => AddPax(new TicketLine())), PageKit.LinkButton("+ Saved passenger", PickSavedPassenger),
            PageKit.LinkButton("Copy the first prices to all", CopyPrices)));
        Section("Flights");
        AddElement(SegRow.Header());
        AddElement(_segRows);
        AddElement(Row(PageKit.LinkButton("+ Flight", () => AddSeg(NextFlight())), PageKit.LinkButton("+ Return flight", AddReturn)));
        Section("Other services", "Hotel, visa, insurance, transfers, extra baggage: each with its cost and price.");
        AddElement(_extraRows);
        AddElement(PageKit.LinkButton("+ Service", () => AddExtra(new ExtraItem())));
        Section("Fare rules");
        AddElement(_rulesInfo);
        AddElement(rules);
        AddElement(PageKit.LinkButton("Paste fare rules", PasteRules));
        Section("Remarks");
        Field("Remarks on the ticket", _remarks);
        Field("Notes (not printed)", _notes);
        AddElement(_totals, stretch: true);
        AddElement(_vatNote, stretch: true);

        // Extras are added once, here. Rebuild only clears passengers and flights, so extra
        // services survive a GDS paste without being redrawn.
        foreach (var x in b.Extras) AddExtra(x);
        // ShowRules fills the rule controls from _rules, and Rebuild builds the passenger and
        // flight rows from _b.
        ShowRules();
        Rebuild();
        // The handler is attached after the initial selection, so building the window does not
        // fire it. The explicit call that follows sets the first enabled states and the save
        // caption.
        _status.SelectionChanged += (_, _) => UpdateStatusFields();
        UpdateStatusFields();
    }

    /// <summary>
    /// Anything other than Reserved counts as issued, including no selection at all.
    /// </summary>
    bool Issued => (_status.SelectedItem as Pick)?.Id != BookingStatus.Reserved;

    /// <summary>
    /// The time limit applies only to reservations, and the issue date and ticket numbers only to
    /// issued bookings. The save caption follows the choice only for bookings that were not issued
    /// when opened.
    /// </summary>
    void UpdateStatusFields()
    {
        _timeLimit.IsEnabled = !Issued;
        _issueDate.IsEnabled = Issued;
        foreach (var p in _pax) p.SetIssued(Issued);
        if (!_wasIssued) SaveButton.Content = L.T(Issued ? "Issue Tickets" : "Save Reservation");
        UpdateTotals();
    }

    // ---------- Building rows ----------

    void AddPax(TicketLine t)
    {
        // The remove callback takes the row out of both _pax and the panel. Collect and
        // UpdateTotals read _pax, so the list and the panel must stay in step.
        var row = new PaxRow(t, _locked.Contains(t.Id), UpdateTotals, r =>
        {
            _pax.Remove(r);
            _paxRows.Children.Remove(r.Ui);
            UpdateTotals();
        });
        // Matches the new row's ticket-number box to the current status, so rows added after a
        // status change behave the same as the others.
        row.SetIssued(Issued);
        _pax.Add(row);
        _paxRows.Children.Add(row.Ui);
        UpdateTotals();
    }

    void AddSeg(Segment s)
    {
        // No change callback is passed, because flights do not enter the totals.
        var row = new SegRow(s, r =>
        {
            _segs.Remove(r);
            _segRows.Children.Remove(r.Ui);
        });
        _segs.Add(row);
        _segRows.Children.Add(row.Ui);
    }

    void AddExtra(ExtraItem x)
    {
        var row = new ExtraRow(x, UpdateTotals, r =>
        {
            _extras.Remove(r);
            _extraRows.Children.Remove(r.Ui);
            UpdateTotals();
        });
        _extras.Add(row);
        _extraRows.Children.Add(row.Ui);
        UpdateTotals();
    }

    /// <summary>The next hop — from where the last one ended — to save typing the same route twice.</summary>
    Segment NextFlight()
    {
        var last = _segs.LastOrDefault();
        // Takes the last row's current, unsaved values through Peek. The new row starts at the
        // last destination with the same airline, and both dates are set to midnight of the last
        // arrival day. For example, a last row arriving in RUH at 18:30 gives a new row from RUH
        // at 00:00 that day.
        return last is null ? new Segment() : new Segment { Airline = last.Peek().Airline, From = last.Peek().To, Departure = last.Peek().Arrival.Date, Arrival = last.Peek().Arrival.Date };
    }

    /// <summary>A return leg: back the way the first one came.</summary>
    void AddReturn()
    {
        // With no rows there is nothing to reverse, so a blank row is added instead.
        if (_segs.Count == 0) { AddSeg(new Segment()); return; }
        var first = _segs[0].Peek();
        var last = _segs[^1].Peek();
        // Runs from the last row's destination back to the first row's origin, reusing the last
        // airline, class, cabin and baggage, with no flight number or dates. For example, rows
        // JED→CAI and CAI→IST give IST→JED.
        AddSeg(new Segment { Airline = last.Airline, From = last.To, To = first.From, BookingClass = last.BookingClass, Cabin = last.Cabin, Baggage = last.Baggage });
    }

    /// <summary>Add a passenger this customer has used before, so their name needs no typing.</summary>
    void PickSavedPassenger()
    {
        string customerId = CustomerId();
        // Active saved passengers are listed with the current customer's first, but only when a
        // customer is chosen, then sorted by last and first name. Each label adds the passport
        // number when there is one, and the other customer's name for a passenger who belongs to
        // someone else.
        var all = TravelDb.Passengers.All().Where(p => p.Active)
            .OrderBy(p => p.CustomerId == customerId && customerId.Length > 0 ? 0 : 1).ThenBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Select(p => new Pick(p.Id, p.TicketName + (p.PassportNumber.Length > 0 ? "  ·  " + p.PassportNumber : "") + (p.CustomerId.Length > 0 && p.CustomerId != customerId ? "  ·  " + TravelDb.CustomerName(p.CustomerId) : "")))
            .ToList();
        if (all.Count == 0)
        {
            Ops.Show(this, "No passengers are saved yet. Type the name in the row; the passenger is saved with the booking.", "Passengers", icon: MessageBoxImage.Information);
            return;
        }
        var pick = new ChoicePrompt("Saved passenger", "Passenger",
            customerId.Length > 0 ? L.F("{0}'s passengers are listed first.", TravelDb.CustomerName(customerId)) : "", all, "Add") { Owner = this };
        // Adds nothing when the dialog is cancelled, when the passenger can no longer be found, or
        // when a row is already linked to that passenger id.
        if (pick.ShowDialog() != true || TravelDb.Passenger(pick.Value.Id) is not { } p || _pax.Any(r => r.PassengerId == p.Id)) return;
        // The earliest dated departure among the flight rows, or the current time when no row has
        // a date. TypeOn is evaluated on this date, so the passenger type refers to the day of
        // travel.
        var baseFlight = _segs.Select(r => r.Peek().Departure).Where(d => d != default).DefaultIfEmpty(AppClock.Now()).Min();
        var t = new TicketLine { PassengerId = p.Id, Name = p.TicketName, PaxType = p.TypeOn(baseFlight) };
        // The blank row left to type into is replaced by the first saved passenger.
        var blank = _pax.FirstOrDefault(r => r.IsBlank);
        // Only the first blank row is replaced. Other blank rows and any filled rows stay in
        // place.
        if (blank is not null) { _pax.Remove(blank); _paxRows.Children.Remove(blank.Ui); }
        AddPax(t);
    }

    /// <summary>Put the first open passenger's prices on every other open row of the same type.</summary>
    void CopyPrices()
    {
        // The source is the first unlocked row. Locked rows are never overwritten, and only rows
        // of the source's type receive its prices, so a child or infant row keeps its own amounts
        // when adult prices are copied.
        var source = _pax.FirstOrDefault(r => !r.Locked);
        if (source is null) return;
        foreach (var row in _pax.Where(r => r != source && !r.Locked && r.TypeId == source.TypeId))
            row.CopyPricesFrom(source);
        UpdateTotals();
    }

    /// <summary>
    /// Returns "" when nothing is selected, including when the user typed a name that matches no
    /// entry. OnSave checks for that case.
    /// </summary>
    string CustomerId() => (_customer.SelectedItem as Pick)?.Id ?? "";

    /// <summary>
    /// Create the customer inside this booking: a ticket needs one, and sending
    /// someone out of the booking to add a company breaks the rhythm of booking.
    /// </summary>
    void NewCustomer()
    {
        // The typed text is offered as the new customer's name only when nothing is selected,
        // meaning the user typed a name that is not in the list.
        string name = _customer.SelectedItem is null ? _customer.Text.Trim() : "";
        if (!AccessControl.Can(Permission.EditCustomers)) { ShowError("Your role cannot add customers."); return; }
        var editor = new CustomerEditor(null, name) { Owner = this };
        if (editor.ShowDialog() != true) return;

        // The list is reloaded with the new id so that the new customer is present, and then
        // selected.
        var list = Lists.Customers(editor.ResultId);
        _customer.ItemsSource = list;
        _customer.SelectedItem = list.OfType<Pick>().FirstOrDefault(c => c.Id == editor.ResultId);
    }


    /// <summary>Read the GDS panel and fill in everything it carries — no retyping.</summary>
    void PasteFromGds()
    {
        // Copies the current screen into _b even when some rows are invalid. GdsReader writes onto
        // _b and Rebuild then redraws every row from _b, so without this step any unsaved typing
        // would be lost.
        Collect(strict: false, out _);
        var window = new GdsPasteWindow(_b) { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;

        // ApplyTo returns the names of what it changed. The list is extended below and shown in
        // the subtitle.
        var changed = GdsReader.ApplyTo(_b, window.Result, replaceFlights: true);

        // Fare rules pasted in the same GDS display fill the conditions too.
        if (_rules.IsEmpty)
        {
            var fareRules = FareRuleText.Read(window.PastedText);
            if (fareRules is not null && fareRules.Found)
            {
                _rules = fareRules.Rules.Copy();
                ShowRules();
                changed.Add(L.T("fare rules"));
            }
        }

        // A ticketed PNR is an issued booking — switch to Issued and date it.
        if ((window.Result.Ticketed || window.Result.Passengers.Any(p => p.TicketNumber.Length > 0)) && !_wasIssued)
            SelectStatus(BookingStatus.Issued);
        if (_b.IssueDate != default && !_wasIssued)
            _issueDate.SelectedDate = _b.IssueDate.Date;
        // The header controls are refreshed from _b because the paste may have changed them. The
        // rows are redrawn by Rebuild just after.
        if (_b.TimeLimit is not null) _timeLimit.Value = _b.TimeLimit;
        _pnr.Text = _b.Pnr;
        _gds.Text = _b.Gds;
        _carrier.Text = _b.ValidatingCarrier;

        Rebuild();
        Subtitle = L.T("Read from the GDS: ") + string.Join(", ", changed) + ". " + L.T("Check the details and enter the cost and service fee.");
    }

    /// <summary>
    /// When no entry has the given id, the current selection is kept.
    /// </summary>
    void SelectStatus(string status) => _status.SelectedItem =
        (_status.ItemsSource as IEnumerable<object>)?.OfType<Pick>().FirstOrDefault(p => p.Id == status) ?? _status.SelectedItem;

    /// <summary>
    /// Passenger and flight rows are rebuilt from _b, with one empty row of each when the booking
    /// has none, so there is always a line to type into. Flights are ordered by departure, so
    /// undated ones (the default value) come first.
    /// </summary>
    void Rebuild()
    {
        _pax.Clear();         _paxRows.Children.Clear();
        _segs.Clear();        _segRows.Children.Clear();
        foreach (var t in _b.Tickets) AddPax(t);
        if (_b.Tickets.Count == 0) AddPax(new TicketLine());
        foreach (var s in _b.Segments.OrderBy(s => s.Departure)) AddSeg(s);
        if (_b.Segments.Count == 0) AddSeg(new Segment());
        UpdateTotals();
    }

    // ---------- Saving ----------

    bool Collect(bool strict, out string error)
    {
        // Header fields are written to _b before any row is read. In strict mode the first failing
        // row sets the error and returns false. In lenient mode a failing row is still kept with
        // what its Read produced, for example zero for an amount that could not be parsed.
        error = "";
        _b.CustomerId = CustomerId();
        _b.Pnr = _pnr.Text;
        _b.Gds = _gds.Text.Trim();
        _b.ValidatingCarrier = _carrier.Text;
        _b.SupplierId = Lists.Id(_supplier);
        _b.Status = (_status.SelectedItem as Pick)?.Id ?? BookingStatus.Issued;
        var day = _issueDate.SelectedDate?.Date ?? AppClock.Now().Date;
        // The stored timestamp is kept when the picked day matches it. Otherwise the current time
        // is used if today is picked, or noon of the picked day. For example, a stored 09:15 on
        // the picked day stays; an earlier day becomes 12:00 of that day.
        _b.IssueDate = (_b.IssueDate != default && _b.IssueDate.Date == day) ? _b.IssueDate : (day == AppClock.Now().Date ? AppClock.Now() : day.AddHours(12));
        // A booking that is not issued and has no invoice number carries no issue date, whatever
        // the date picker shows.
        if (!_b.IsIssued && _b.InvoiceNumber.Length == 0) _b.IssueDate = default;
        // Only bookings that are not issued keep a ticketing time limit.
        _b.TimeLimit = _b.IsIssued ? null : _timeLimit.Value;
        _b.TicketRemarks = _remarks.Text;
        _b.Notes = _notes.Text;

        var ts = new List<TicketLine>();
        foreach (var r in _pax)
        {
            if (!r.Read(out var t, out var err)) { if (strict) { error = err; return false; } }
            ts.Add(t);
        }
        _b.Tickets = ts;

        var ss = new List<Segment>();
        foreach (var r in _segs)
        {
            if (!r.Read(out var s, out var err)) { if (strict) { error = err; return false; } }
            ss.Add(s);
        }
        _b.Segments = ss;

        var xs = new List<ExtraItem>();
        foreach (var r in _extras)
        {
            if (!r.Read(out var x, out var err)) { if (strict) { error = err; return false; } }
            xs.Add(x);
        }
        _b.Extras = xs;

        // Rules are read last. In lenient mode ReadRules always returns true, so only strict mode
        // can fail here.
        if (!ReadRules(strict, out var ruleError)) { if (strict) { error = ruleError; return false; } }
        return true;
    }

    // ---------- Fare rules ----------

    void ShowRules()
    {
        _chBefore.Show(_rules.ChangeBefore); _chAfter.Show(_rules.ChangeAfter);
        _rfBefore.Show(_rules.RefundBefore); _rfAfter.Show(_rules.RefundAfter);
        _noShow.Show(_rules.NoShow);
        // Maps TaxesRefundable true to "yes", false to "no" and null to the "Not known" entry, the
        // reverse of ReadRules.
        _taxes.SelectedItem = (_taxes.ItemsSource as IEnumerable<object>)?.OfType<Pick>()
            .FirstOrDefault(p => p.Id == (_rules.TaxesRefundable == true ? "yes" : _rules.TaxesRefundable == false ? "no" : ""));
        _ruleCurrency.Text = _rules.Currency;
        _ruleNotes.Text = _rules.Notes;
        // Rules with source text count as pasted, so rules still carrying pasted text show the
        // pasted message even after hand edits, because ReadRules keeps Text.
        _rulesInfo.Text = _rules.IsEmpty ? L.T("No fare rules yet.")
            : _rules.Text.Length > 0 ? L.T("Read from the pasted fare rules. Check them against the GDS.")
            : L.T("Entered by hand.");
    }

    /// <summary>
    /// Builds a new FareRules that keeps the pasted source text and refills the five charges in a
    /// fixed order. Strict mode stops at the first invalid charge, and lenient mode stores whatever
    /// each row returned. The result is written to both _rules and _b.Rules.
    /// </summary>
    bool ReadRules(bool strict, out string error)
    {
        error = "";
        var r = new FareRules { Text = _rules.Text };
        // Pairs each row with a setter, so one loop can fill five different properties.
        foreach (var (row, assign) in new (RuleRow Row, Action<RuleCharge> Set)[] { (_chBefore, c => r.ChangeBefore = c), (_chAfter, c => r.ChangeAfter = c),
                                                (_rfBefore, c => r.RefundBefore = c), (_rfAfter, c => r.RefundAfter = c), (_noShow, c => r.NoShow = c) })
        {
            if (!row.Read(out var charge, out var err) && strict) { error = err; return false; }
            assign(charge);
        }
        string taxes = (_taxes.SelectedItem as Pick)?.Id ?? "";
        r.TaxesRefundable = taxes == "yes" ? true : taxes == "no" ? false : null;
        r.Currency = _ruleCurrency.Text.Trim().ToUpperInvariant();
        // After upper-casing, the code must be exactly three letters A–Z: "usd" passes as USD,
        // while "US" or "US1" fails. Strict mode reports the error, and lenient mode blanks the
        // currency.
        if (r.Currency.Length > 0 && !Regex.IsMatch(r.Currency, "^[A-Z]{3}$"))
        {
            if (strict) { error = L.T("The currency of the fare rules must be a 3-letter code such as SAR or USD."); return false; }
            r.Currency = "";
        }
        r.Notes = _ruleNotes.Text.Trim();

        _rules = r;
        _b.Rules = r;
        return true;
    }

    void PasteRules()
    {
        var w = new FareRulesPasteWindow { Owner = this };
        if (w.ShowDialog() != true || w.Result is null) return;
        // Replaces all current rules, whether or not any existed. They reach _b only when Collect
        // runs ReadRules.
        _rules = w.Result.Rules.Copy();
        ShowRules();
    }

    /// <summary>Recompute the sale, VAT, cost and profit shown under the rows.</summary>
    void UpdateTotals()
    {
        // Also fires while the window is building, before the controls exist.
        if (_status is null) return;
        // The preview holds only tickets and extras. A booking that was issued when opened uses
        // its stored VAT rate and mode; any other uses the current settings.
        var preview = new Booking { VatPercent = _wasIssued ? _b.VatPercent : Fmt.Settings.VatPercent, VatOn = _wasIssued ? _b.VatOn : Fmt.Settings.VatOn };
        // Read errors are ignored here, so an amount that does not parse counts as zero in the
        // totals, while locked rows contribute their stored amounts. Each row also shows its own
        // total from Money.Total.
        foreach (var r in _pax) { r.Read(out var t, out _); preview.Tickets.Add(t); r.ShowTotal(Money.Total(preview, t)); }
        foreach (var r in _extras) { r.Read(out var x, out _); preview.Extras.Add(x); }
        decimal sale = Money.SalesNet(preview), vat = Money.VatTotal(preview), cost = Money.Cost(preview), profit = Money.Profit(preview);

        _totals.Inlines.Clear();
        // Puts a muted gap before every item except the first, so the totals read as a single line
        // of label and amount pairs.
        void Add(string label, decimal v, bool strong = false, Brush color = null)
        {
            if (_totals.Inlines.Count > 0) _totals.Inlines.Add(new Run("     ") { Foreground = Muted });
            _totals.Inlines.Add(new Run(L.T(label) + "  ") { Foreground = Muted });
            _totals.Inlines.Add(new Run(Fmt.Money(v)) { FontWeight = strong ? FontWeights.Bold : FontWeights.SemiBold, Foreground = color ?? NxColors.Text });
        }
        Add("Sale", sale);
        // VAT is listed only when the rate is above zero and the mode is not None. The same test
        // chooses the wording of the note below.
        if (preview.VatPercent > 0 && preview.VatOn != VatModes.None) Add("VAT", vat);
        Add("Customer pays", sale + vat, true);
        Add("Cost", cost);
        // The profit is drawn with the Danger brush when it is below zero, and with Success
        // otherwise.
        Add("Profit", profit, true, profit < 0 ? Danger : Success);

        // The rate is formatted with "0.##" in the invariant culture, so 15 shows as "15" and 7.5
        // as "7.5" in every locale.
        _vatNote.Text = preview.VatPercent > 0 && preview.VatOn != VatModes.None
            ? L.F("VAT {0}% {1}", preview.VatPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), L.T(VatModes.Describe(preview.VatOn)).ToLowerInvariant())
              + (_wasIssued ? "  ·  " + L.T("the rate kept from the day of issue") : "")
            : L.T("No VAT is added (Settings › General › VAT %).");
    }

    /// <summary>
    /// Runs a strict Collect first. It then rejects text in the customer box that matches no entry.
    /// An empty box with no text passes through to SaveBooking.
    /// </summary>
    protected override void OnSave()
    {
        if (!Collect(strict: true, out var error)) { ShowError(error); return; }
        if (_b.CustomerId.Length == 0 && _customer.Text.Trim().Length > 0)
        { ShowError(L.F("\"{0}\" is not in the customer list. Click + New to add the customer.", _customer.Text.Trim())); return; }

        Commit(_b.IsIssued ? "Issue tickets" : "Save reservation",
               ok => TravelOps.SaveBooking(_b, ok));
    }

    // ---------- Rows ----------

    static TextBox Box(string text, double width, int max, bool right = false, bool mono = false)
    {
        // Amount boxes are right-aligned. Other boxes of five characters or fewer (airline, class,
        // airport codes, flight number, status) are centred with narrower padding.
        var b = new TextBox
        {
            Text = text, Width = width, MaxLength = max, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 32, Padding = new Thickness(6, 3, 6, 3),
        };
        if (right) b.TextAlignment = TextAlignment.Right;
        else if (max <= 5) { b.TextAlignment = TextAlignment.Center; b.Padding = new Thickness(2, 3, 2, 3); }
        if (mono) b.FontFamily = new FontFamily("Consolas");
        return b;
    }

    /// <summary>
    /// The widths passed here must match the Box widths in the rows so that the headings sit over
    /// their columns.
    /// </summary>
    static TextBlock Head(string text, double width, bool right = false) => new()
    {
        Text = L.T(text), Width = width, Margin = new Thickness(0, 0, 6, 4), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        Foreground = Muted, TextAlignment = right ? TextAlignment.Right : TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    static Button Remove(Action click)
    {
        // Every row gets the same small remove button, which calls the supplied action on click.
        var b = new Button { Content = "✕", Width = 30, MinHeight = 30, Padding = new Thickness(0), ToolTip = L.T("Remove"), Foreground = Muted };
        b.Click += delegate { click(); };
        return b;
    }

    /// <summary>
    /// Accepts only text that Num.TryDecimal parses to zero or more. On failure the value is 0 and
    /// the message names both the field and the row.
    /// </summary>
    static bool Dec(TextBox box, string what, string who, out decimal v, out string error)
    {
        error = "";
        if (Num.TryDecimal(box.Text, out v) && v >= 0) return true;
        error = L.F("Enter a valid amount for {0} ({1}).", L.T(what), who); v = 0; return false;
    }

    // ----- One passenger ------------------------------------------------------

    /// <summary>
    /// One passenger per row: name, type, ticket number and prices. A passenger
    /// already refunded or reissued keeps its number and amounts.
    /// </summary>
    sealed class PaxRow
    {
        /// <summary>
        /// The line the row was built from. Read copies its id, passenger link, status and previous
        /// numbers, and locked rows take their ticket number, type and amounts from it.
        /// </summary>
        readonly TicketLine _t;
        readonly TextBox _name, _number, _fare, _taxes, _cost, _fee, _disc;
        readonly ComboBox _type;
        readonly TextBlock _total;
        public StackPanel Ui { get; }
        public bool Locked { get; }
        public string PassengerId => _t.PassengerId;
        /// <summary>
        /// Falls back to Adult when no type is selected.
        /// </summary>
        public string TypeId => (_type.SelectedItem as Pick)?.Id ?? PaxTypes.Adult;
        /// <summary>
        /// A row with no name, no ticket number and no saved-passenger link counts as blank. These
        /// are the rows PickSavedPassenger replaces.
        /// </summary>
        public bool IsBlank => _name.Text.Trim().Length == 0 && _number.Text.Trim().Length == 0 && _t.PassengerId.Length == 0;

        public PaxRow(TicketLine t, bool locked, Action changed, Action<PaxRow> remove)
        {
            Ui = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _t = t;
            Locked = locked;
            _name = Box(t.Name, 250, 70); _name.CharacterCasing = CharacterCasing.Upper;
            _name.ToolTip = L.T("SURNAME/GIVEN NAMES TITLE, e.g. AHMED/KHALID MR");
            var types = PaxTypes.All.Select(x => new Pick(x, L.T(PaxTypes.Describe(x)))).ToList();
            // A ticket whose type is not in the list opens on the first type.
            _type = new ComboBox { ItemsSource = types, SelectedItem = types.FirstOrDefault(x => x.Id == t.PaxType) ?? types[0], Width = 84, Margin = new Thickness(0, 0, 6, 0), MinHeight = 30 };
            _number = Box(TicketNumbers.Show(t.TicketNumber), 140, 20, mono: true);
            _fare = Box(Num.Show(t.BaseFare), 86, 12, right: true);
            _taxes = Box(Num.Show(t.Taxes), 80, 12, right: true);
            _cost = Box(Num.Show(t.Cost), 86, 12, right: true);
            _fee = Box(Num.Show(t.ServiceFee), 76, 12, right: true);
            _disc = Box(Num.Show(t.Discount), 72, 12, right: true);
            // Only the five amount boxes raise changed, so editing the name, type or ticket number
            // does not refresh the totals.
            foreach (var b in (TextBox[])[_fare, _taxes, _cost, _fee, _disc])
                b.TextChanged += (_, _) => changed();
            // The number is reformatted on leaving the box only when it is valid. Invalid input
            // stays exactly as typed.
            _number.LostFocus += (_, _) => { if (TicketNumbers.IsValid(_number.Text)) _number.Text = TicketNumbers.Show(_number.Text); };
            // When the cost is still empty, leaving the taxes box fills it with fare plus taxes if
            // that sum is positive. For example, fare 1000 and taxes 250 give a cost of 1250. A
            // cost already typed is never overwritten.
            _taxes.LostFocus += (_, _) => { if (_cost.Text.Trim().Length == 0 && Num.TryDecimal(_fare.Text, out var f) && Num.TryDecimal(_taxes.Text, out var x) && f + x > 0) _cost.Text = Num.Show(f + x); };
            _total = new TextBlock { Width = 100, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) };

            foreach (Control c in new Control[] { _name, _type, _number, _fare, _taxes, _cost, _fee, _disc })
                Ui.Children.Add(c);
            Ui.Children.Add(_total);
            // A locked row keeps only the name editable and shows the ticket status in place of
            // the remove button, so the row cannot be deleted here.
            if (locked)
            {
                foreach (Control c in new Control[] { _type, _number, _fare, _taxes, _cost, _fee, _disc }) c.IsEnabled = false;
                Ui.Children.Add(new StatusBadge { Text = t.Status, ToolTip = L.T("This ticket has a void, refund or reissue. Its number and amounts change only in Refunds & Changes.") });
            }
            else
            {
                Ui.Children.Add(Remove(() => remove(this)));
            }
        }

        /// <summary>The heading row, with the same widths as the passenger rows.</summary>
        public static StackPanel Header()
        {
            var h = new StackPanel { Orientation = Orientation.Horizontal };
            h.Children.Add(Head("Passenger (SURNAME/GIVEN TITLE)", 250));
            h.Children.Add(Head("Type", 84));
            h.Children.Add(Head("Ticket number", 140));
            h.Children.Add(Head("Fare", 86, right: true));
            h.Children.Add(Head("Taxes", 80, right: true));
            h.Children.Add(Head("Cost", 86, right: true));
            h.Children.Add(Head("Service fee", 76, right: true));
            h.Children.Add(Head("Discount", 72, right: true));
            h.Children.Add(Head("Total", 100, right: true));
            return h;
        }

        /// <summary>The ticket number is typed only once the booking is issued, and never on a locked row.</summary>
        public void SetIssued(bool issued) => _number.IsEnabled = issued && !Locked;

        public void ShowTotal(decimal v) => _total.Text = Fmt.Amount(v);
        public void CopyPricesFrom(PaxRow other)
        {
            // Copies the text itself, so each box's TextChanged fires and the totals update once
            // per box.
            _fare.Text = other._fare.Text; _taxes.Text = other._taxes.Text;
            _cost.Text = other._cost.Text; _fee.Text = other._fee.Text; _disc.Text = other._disc.Text;
        }

        /// <summary>
        /// Each read starts from the stored amounts. Unlocked rows then overwrite them with the
        /// typed values. All five fields are always parsed, the first error is kept, and any field
        /// that fails becomes 0.
        /// </summary>
        public bool Read(out TicketLine t, out string error)
        {
            t = new TicketLine
            {
                Id = _t.Id, PassengerId = _t.PassengerId, Name = _name.Text.Trim(), PaxType = TypeId, TicketNumber = _number.Text,
                Status = _t.Status, PreviousNumbers = _t.PreviousNumbers.ToList(),
                BaseFare = _t.BaseFare, Taxes = _t.Taxes, Cost = _t.Cost, ServiceFee = _t.ServiceFee, Discount = _t.Discount,
            };
            // Editing the name turns it into someone else; it then belongs with no one.
            if (TravelDb.Passenger(_t.PassengerId) is { } p && Names.Clean(t.Name) != p.TicketName && Names.Clean(t.Name) != Names.Clean(_t.Name))
                t.PassengerId = "";
            var who = t.Name.Length > 0 ? t.Name : L.T("a passenger");
            error = "";
            // Locked rows return before any amount is parsed, so they never fail. They keep their
            // stored amounts, while the name and passenger link still come from the box.
            if (Locked)
            {
                // Refunded and reissued passengers keep what was charged; the name
                // can still be corrected.
                t.TicketNumber = _t.TicketNumber;
                t.PaxType = _t.PaxType;
                return true;
            }
            // The indexes follow the order of fields: 0 fare, 1 taxes, 2 cost, 3 service fee, 4
            // discount.
            decimal[] v = new decimal[5];
            var fields = new[] { (_fare, "the fare"), (_taxes, "the taxes"), (_cost, "the cost"), (_fee, "the service fee"), (_disc, "the discount") };
            for (int i = 0; i < fields.Length; i++)
                if (!Dec(fields[i].Item1, fields[i].Item2, who, out v[i], out var msg) && error.Length == 0) error = msg;
            t.BaseFare = v[0]; t.Taxes = v[1]; t.Cost = v[2]; t.ServiceFee = v[3]; t.Discount = v[4];
            return error.Length == 0;
        }
    }

    // ----- One flight ---------------------------------------------------------

    /// <summary>
    /// The GDS line for a leg: carrier, number, date, route and times, with the
    /// cabin filled in as you type the class letter.
    /// </summary>
    sealed class SegRow
    {
        /// <summary>
        /// Supplies the values the row has no controls for (terminals, fare basis, airline PNR),
        /// which Read carries over unchanged.
        /// </summary>
        readonly Segment _s;
        readonly TextBox _airline, _flight, _class, _from, _to, _bag, _status;
        readonly ComboBox _cabin;
        readonly DateTimeInput _dep, _arr;
        public StackPanel Ui { get; }

        public SegRow(Segment s, Action<SegRow> remove)
        {
            Ui = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _s = s;
            _airline = Box(s.Airline, 56, 2); _airline.CharacterCasing = CharacterCasing.Upper;
            _flight = Box(s.FlightNumber, 66, 5);
            _class = Box(s.BookingClass, 48, 1); _class.CharacterCasing = CharacterCasing.Upper;
            var cabins = Cabins.All.Select(c => new Pick(c, L.T(c))).ToList();
            _cabin = new ComboBox { ItemsSource = cabins, SelectedItem = cabins.FirstOrDefault(c => c.Id == s.Cabin) ?? cabins[0], Width = 136, Margin = new Thickness(0, 0, 6, 0), MinHeight = 30 };
            // Typing a single class letter selects the cabin Cabins.ForClass gives for it. If no
            // cabin matches, the selection becomes null and Read falls back to Economy.
            _class.TextChanged += (_, _) => { if (_class.Text.Trim().Length == 1) _cabin.SelectedItem = cabins.FirstOrDefault(c => c.Id == Cabins.ForClass(_class.Text)); };
            _from = Box(s.From, 62, 3); _from.CharacterCasing = CharacterCasing.Upper;
            _to = Box(s.To, 62, 3); _to.CharacterCasing = CharacterCasing.Upper;
            _from.ToolTip = _to.ToolTip = L.T("Three-letter airport code, e.g. JED");
            // Shows the city and name of a known airport as the tooltip, or the format hint when
            // the code is not found.
            _from.LostFocus += (_, _) => _from.ToolTip = TravelDb.Place(_from.Text.Trim()) is { } p1 ? p1.City + " · " + p1.Name : L.T("Three-letter airport code, e.g. JED");
            _to.LostFocus += (_, _) => _to.ToolTip = TravelDb.Place(_to.Text.Trim()) is { } p2 ? p2.City + " · " + p2.Name : L.T("Three-letter airport code, e.g. JED");
            _dep = new DateTimeInput { Value = s.Departure == default ? null : s.Departure, Width = 214, Margin = new Thickness(0, 0, 6, 0) };
            _arr = new DateTimeInput { Value = s.Arrival == default ? null : s.Arrival, Width = 214, Margin = new Thickness(0, 0, 6, 0) };
            // Same day: the departure fills the arrival date while it is still empty.
            _dep.Changed += () => { if (_arr.Value is null && _dep.Value is { } d) _arr.SetDate(d); };
            _bag = Box(s.Baggage, 72, 24);
            _bag.ToolTip = L.T("e.g. 30K (30 kg), 23K, 2PC (2 pieces). Printed on the e-ticket as 30 kg / 2 pieces.");
            _status = Box(s.Status, 56, 4); _status.CharacterCasing = CharacterCasing.Upper;
            _status.ToolTip = L.T("HK = confirmed, HL = waitlisted");

            foreach (var c in new UIElement[] { _airline, _flight, _class, _cabin, _from, _to, _dep, _arr, _bag, _status })
                Ui.Children.Add(c);
            Ui.Children.Add(Remove(() => remove(this)));
        }

        /// <summary>The heading row, with the same widths as the flight rows.</summary>
        public static StackPanel Header()
        {
            var h = new StackPanel { Orientation = Orientation.Horizontal };
            h.Children.Add(Head("Airline", 56));
            h.Children.Add(Head("Flight", 66));
            h.Children.Add(Head("Class", 48));
            h.Children.Add(Head("Cabin", 136));
            h.Children.Add(Head("From", 62));
            h.Children.Add(Head("To", 62));
            h.Children.Add(Head("Departs (date, time)", 214));
            h.Children.Add(Head("Arrives (date, time)", 214));
            h.Children.Add(Head("Baggage", 72));
            h.Children.Add(Head("Status", 56));
            return h;
        }

        /// <summary>
        /// Reads the row while ignoring validation. NextFlight, AddReturn and PickSavedPassenger
        /// use it to look at unsaved values.
        /// </summary>
        public Segment Peek() { Read(out var s, out _); return s; }

        /// <summary>
        /// A missing departure is an error when a time was typed or when any route or flight number
        /// is filled. A missing arrival or arrival time is an error only when there is a flight
        /// number. A departure date without a time is always an error. A row holding only an
        /// airline and a class passes with no dates.
        /// </summary>
        public bool Read(out Segment s, out string error)
        {
            error = "";
            s = new Segment
            {
                Airline = _airline.Text.Trim(), FlightNumber = _flight.Text.Trim(), BookingClass = _class.Text.Trim(),
                Cabin = (_cabin.SelectedItem as Pick)?.Id ?? Cabins.Economy,
                From = _from.Text.Trim(), To = _to.Text.Trim(), Baggage = _bag.Text.Trim(), Status = _status.Text.Trim(),
                DepartureTerminal = _s.DepartureTerminal, ArrivalTerminal = _s.ArrivalTerminal, FareBasis = _s.FareBasis, AirlinePnr = _s.AirlinePnr,
                // An empty date is stored as no date.
                Departure = _dep.Value ?? default, Arrival = _arr.Value ?? default,
            };
            // Names the flight in messages as airline plus number, for example "SV 1020". When
            // both are empty the messages say "a flight" instead.
            string name = (s.Airline + " " + s.FlightNumber).Trim();
            if (_dep.Value is null && (_dep.HasValidTime || s.From.Length + s.To.Length + s.FlightNumber.Length > 0))
                { error = L.F("Enter the departure date and time (HH:mm) for {0}.", name.Length > 0 ? name : L.T("a flight")); return false; }
            if ((_arr.Value is null || !_arr.HasTime) && s.FlightNumber.Length > 0)
                { error = L.F("Enter the arrival date and time (HH:mm) for {0}.", name); return false; }
            if (_dep.Value is not null && !_dep.HasTime) { error = L.F("Enter the departure date and time (HH:mm) for {0}.", name.Length > 0 ? name : L.T("a flight")); return false; }
            return true;
        }
    }

    // ----- One service --------------------------------------------------------

    /// <summary>Hotel, tour, visa, insurance, transfer or anything else — its own line, cost, price and VAT.</summary>
    sealed class ExtraRow
    {
        readonly ComboBox _kind;
        readonly TextBox _text, _cost, _price;
        readonly CheckBox _vat;
        public StackPanel Ui { get; }

        public ExtraRow(ExtraItem x, Action changed, Action<ExtraRow> remove)
        {
            Ui = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var kinds = ExtraKinds.All.Select(k => new Pick(k, L.T(k))).ToList();
            // A kind that is not in the list opens on the last entry.
            _kind = new ComboBox { ItemsSource = kinds, SelectedItem = kinds.FirstOrDefault(k => k.Id == x.Kind) ?? kinds[^1], Width = 140, Margin = new Thickness(0, 0, 6, 0), MinHeight = 30 };
            _text = Box(x.Description, 460, 200);
            _text.ToolTip = L.T("e.g. Hilton Makkah, 3 nights, 2 rooms · or · UAE tourist visa 30 days");
            _cost = Box(Num.Show(x.Cost), 96, 12, right: true); _cost.ToolTip = L.T("Cost");
            _price = Box(Num.Show(x.Price), 96, 12, right: true); _price.ToolTip = L.T("Price to the customer");
            _vat = new CheckBox { Content = L.T("VAT"), IsChecked = x.Taxable, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
            foreach (var b in (TextBox[])[_cost, _price]) b.TextChanged += (_, _) => changed();
            // Click is used rather than a checked event, so setting IsChecked in code does not
            // trigger a totals refresh.
            _vat.Click += (_, _) => changed();

            Ui.Children.Add(_kind);
            Ui.Children.Add(_text);
            Ui.Children.Add(new TextBlock { Text = L.T("Cost"), VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, FontSize = 12, Margin = new Thickness(4, 0, 6, 0) });
            Ui.Children.Add(_cost);
            Ui.Children.Add(new TextBlock { Text = L.T("Price"), VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, FontSize = 12, Margin = new Thickness(4, 0, 6, 0) });
            Ui.Children.Add(_price);
            Ui.Children.Add(_vat);
            Ui.Children.Add(Remove(() => remove(this)));
        }

        /// <summary>
        /// Both amounts are always parsed, so each is 0 when it fails. The cost error is reported
        /// first, and the price error only when the cost is valid. With no kind selected, "Other"
        /// is used.
        /// </summary>
        public bool Read(out ExtraItem x, out string error)
        {
            x = new ExtraItem { Kind = (_kind.SelectedItem as Pick)?.Id ?? "Other", Description = _text.Text.Trim(), Taxable = _vat.IsChecked == true };
            string who = x.Description.Length > 0 ? x.Description : L.T(x.Kind);
            bool okCost = Dec(_cost, "the cost", who, out decimal cost, out error);
            bool okPrice = Dec(_price, "the price", who, out decimal price, out string priceError);
            if (okCost && !okPrice) error = priceError;
            x.Cost = cost; x.Price = price;
            return okCost && okPrice;
        }
    }

    // ----- Fare rules ---------------------------------------------------------

    /// <summary>One condition: free, a fee in the rules' currency, or not allowed.</summary>
    sealed class RuleRow
    {
        readonly ComboBox _mode;
        readonly TextBox _amount;
        readonly string _label;
        /// <summary>
        /// Remembered from the last Show and written back by Read for fee charges, because the row
        /// has no control for it.
        /// </summary>
        bool _varies;

        /// <summary>
        /// The no-show row is built without the "Not allowed" choice.
        /// </summary>
        public RuleRow(string label, Panel host, bool noShow)
        {
            _label = label;
            var modes = new List<object> { new Pick("", L.T("Not known")), new Pick("Free", L.T("Free")), new Pick("Fee", L.T("Fee")) };
            if (!noShow) modes.Add(new Pick("Not allowed", L.T("Not allowed")));
            _mode = new ComboBox { ItemsSource = modes, SelectedIndex = 0, Width = 130, Margin = new Thickness(0, 0, 6, 0) };
            _amount = new TextBox { Width = 90, MaxLength = 12, TextAlignment = TextAlignment.Right, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
            // The amount box is visible only for Fee. Show still sets its text while it is hidden.
            _mode.SelectionChanged += (_, _) => _amount.Visibility = Mode == "Fee" ? Visibility.Visible : Visibility.Collapsed;
            _amount.Visibility = Visibility.Collapsed;
            host.Children.Add(Line(label, Row(_mode, _amount)));
        }

        string Mode => (_mode.SelectedItem as Pick)?.Id ?? "";

        /// <summary>
        /// A fixed 170-wide label keeps every control in the rules panel aligned. The taxes,
        /// currency and notes lines use it as well.
        /// </summary>
        public static FrameworkElement Line(string label, FrameworkElement control)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var t = new TextBlock { Text = L.T(label), Width = 170, VerticalAlignment = VerticalAlignment.Center, Foreground = NxColors.Text, FontSize = 13 };
            row.Children.Add(t);
            row.Children.Add(control);
            return row;
        }

        public void Show(RuleCharge c)
        {
            // A mode that is not in the list falls back to the first entry, "Not known".
            _mode.SelectedItem = (_mode.ItemsSource as IEnumerable<object>)?.OfType<Pick>().FirstOrDefault(p => p.Id == c.Mode)
                                 ?? (_mode.ItemsSource as IEnumerable<object>)?.First();
            _amount.Text = c.Mode == "Fee" ? Num.Show(c.Amount) : "";
            _amount.ToolTip = c.Varies ? L.T("The rules give more than one amount; this is the highest.") : null;
            _varies = c.Varies;
        }

        /// <summary>
        /// Any mode other than Fee returns a charge holding only that mode. A fee needs an amount
        /// that parses to zero or more; on failure an empty charge is returned with a message built
        /// from the lower-cased label. A fee of exactly 0 is stored as RuleCharge.Free().
        /// </summary>
        public bool Read(out RuleCharge c, out string error)
        {
            error = "";
            c = new RuleCharge { Mode = Mode };
            if (c.Mode != "Fee") return true;
            if (!Num.TryDecimal(_amount.Text, out var amount) || amount < 0)
            {
                error = L.F("Enter the fee for {0}.", L.T(_label).ToLowerInvariant()); c = new RuleCharge(); return false;
            }
            c.Amount = amount;
            c.Varies = _varies;
            if (amount == 0) c = RuleCharge.Free();
            return true;
        }
    }
}
