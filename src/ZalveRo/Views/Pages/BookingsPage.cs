/*
 * Lists bookings in a grid filtered by free text, a Show choice, a date period and an optional
 * customer, and shows the selected booking in a side panel that opens by widening its column and
 * closes by collapsing it. Refresh rebuilds the rows from TravelDb on every call and, while a
 * booking is open, rebuilds its detail as well, so actions only need to call Refresh after they
 * succeed. The _filling flag is raised while code sets controls itself, so the combo, period and
 * grid-selection handlers don't start a second Refresh or reopen a row partway through an update.
 * Callers elsewhere steer the page through Focus, ShowCustomer and ShowOnly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

/// <summary>
/// Every booking and its tickets in one list. By default it covers the
/// last three months, newest issue first. The open booking's documents,
/// payments, changes and flights are shown beside the list.
/// </summary>
public sealed class BookingsPage : UserControl, INxPage
{
    readonly TextBox _search;
    readonly ComboBox _show;
    readonly PeriodPicker _period;
    /// <summary>
    /// Filled by Refresh with counts over every booking, whatever filters are set.
    /// </summary>
    readonly TextBlock _subtitle = new();
    readonly TextBlock _footer = PageKit.Footer();
    readonly DataGrid _grid;
    readonly ScrollViewer _detail = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Width 0 hides the detail panel; Open sets it to 440 and CloseDetail sets it back to 0.
    /// </summary>
    readonly ColumnDefinition _detailColumn = new() { Width = new GridLength(0) };
    /// <summary>
    /// Database change notifications reach Refresh only through this throttle, and only while the
    /// page is loaded.
    /// </summary>
    readonly UiThrottle _refresh;

    /// <summary>
    /// The rows now shown, newest first. Focus checks this list to learn whether a booking is
    /// visible under the current filters.
    /// </summary>
    List<BookingRow> _rows = [];
    /// <summary>
    /// Raised while code sets the combo, period or grid selection, so their handlers skip Refresh
    /// and Open.
    /// </summary>
    bool _filling;
    /// <summary>
    /// Empty when no detail is open. Refresh rebuilds the detail only when this is set.
    /// </summary>
    string _openId = "";
    /// <summary>
    /// Empty means every customer. It is also handed to new bookings and reservations made from the
    /// header buttons.
    /// </summary>
    string _customerFilter = "";

    public BookingsPage()
    {
        _refresh = new UiThrottle(Dispatcher, Refresh);
        // Typing in the box calls Refresh directly; the box's callback has no _filling check.
        _search = PageKit.Search("Search PNR, ticket number, passenger, customer...", Refresh, 330);
        // Refresh and ShowOnly match these Ids, so a renamed Id must change in all three places.
        _show = Layout.Combo(210,
            [
                new Pick("all", L.T("All bookings")),
                new Pick("issued", L.T("Issued tickets")),
                new Pick("reserved", L.T("Reservations")),
                new Pick("unpaid", L.T("Not fully paid")),
                new Pick("flying", L.T("Flying in the next 14 days")),
                new Pick("changed", L.T("With voids / refunds / reissues")),
                new Pick("cancelled", L.T("Cancelled"))
            ],
            () => { if (!_filling) Refresh(); });

        _period = new PeriodPicker("Last 3 months", () => { if (!_filling) Refresh(); });

        // The callback given to the grid opens the row it is handed.
        _grid = PageKit.Grid(o => { if (o is BookingRow r) Open(r.Id); });

        _grid.SelectionChanged += (_, _) =>
        {
            // A selection that code makes during Refresh, or a null selection from CloseDetail,
            // opens nothing.
            if (!_filling && _grid.SelectedItem is BookingRow r) Open(r.Id);
        };

        // Column order matters: the SortMemberPath lines below address columns 0, 4 and 5 by
        // index.
        _grid.Columns.Add(PageKit.TwoLine("Booking", nameof(BookingRow.Number), nameof(BookingRow.When), 120, false));
        _grid.Columns.Add(PageKit.TwoLine("PNR", nameof(BookingRow.Pnr), nameof(BookingRow.Gds), 95, false));
        _grid.Columns.Add(PageKit.TwoLine("Passengers", nameof(BookingRow.Passengers), nameof(BookingRow.Route), double.NaN, true));
        _grid.Columns.Add(PageKit.Text("Customer", nameof(BookingRow.Customer), 170, false, false, false));
        _grid.Columns.Add(PageKit.Text("Flies", nameof(BookingRow.Flies), 100, false, false, false));
        _grid.Columns.Add(PageKit.Text("Total", nameof(BookingRow.Total), 110, true, false, true));
        _grid.Columns.Add(PageKit.Badge("Payment", nameof(BookingRow.Pay), 105));
        _grid.Columns.Add(PageKit.Badge("Status", nameof(BookingRow.Status), 105));

        // These sort on a backing field rather than on the text the
        // column shows.
        _grid.Columns[0].SortMemberPath = nameof(BookingRow.Sort);
        // Flies shows a formatted date, so it sorts on FliesSort, which is DateTime.MinValue when
        // there is no departure.
        _grid.Columns[4].SortMemberPath = nameof(BookingRow.FliesSort);
        _grid.Columns[5].SortMemberPath = nameof(BookingRow.TotalValue);

        var detail = PageKit.Card(_detail, new Thickness(18, 14, 18, 14));

        Content = Layout.Page(
            PageKit.Header(
                "Bookings & Tickets", _subtitle,
                PageKit.Plain("Paste from GDS", () => Opened(TravelActions.NewFromGds())),
                PageKit.Plain("+ Reservation", () => Opened(TravelActions.NewBooking(_customerFilter, true))),
                PageKit.Primary("+ Issue Tickets", () => Opened(TravelActions.NewBooking(_customerFilter, false)))),
            Layout.Filters(_search, _show, _period),
            Layout.ListWithDetail(_grid, _footer, _detailColumn, detail));

        // Subscribing on Loaded and removing on Unloaded means a page that is off screen never
        // refreshes on database changes.
        Loaded += (_, _) => TravelDb.Changed += _refresh.Request;
        Unloaded += (_, _) => TravelDb.Changed -= _refresh.Request;
    }

    // ---------------- navigation from elsewhere ----------------

    public void OnNavigatedTo() => Refresh();

    /// <summary>
    /// Refreshes the list and shows a booking that a command just
    /// created. A null id means the command was cancelled.
    /// </summary>
    void Opened(string? id)
    {
        // No Refresh is made when nothing was created.
        if (id is null) return;

        // Refresh comes first so the new booking is already in _rows if the filters allow it;
        // otherwise Focus widens the filters.
        Refresh();
        Focus(id);
    }

    /// <summary>
    /// Open a record and make sure it is in view.
    ///
    /// A record that the current filters hide is searched for by its number,
    /// which reaches every date, and the Show filter and the customer filter
    /// are cleared, so the record is not left hidden.
    /// </summary>
    public void Focus(string id)
    {
        // An id with no booking behind it changes nothing.
        if (TravelDb.Booking(id) is not { } b) return;

        // Only a booking missing from the current rows resets the filters. The period stays as it
        // is, because a search of three or more characters ignores it anyway.
        if (!_rows.Any(r => r.Id == id))
        {
            // With _filling raised, the Show change doesn't refresh, so the list is rebuilt once,
            // below.
            _filling = true;
            _search.Text = b.Number;
            _show.SelectedIndex = 0;
            _customerFilter = "";
            _filling = false;
            Refresh();
        }

        // Open runs even when the row is still filtered out, so the detail appears whether or not
        // the grid shows it.
        Open(id);

        // Scrolls only when the booking made it into _rows.
        if (_rows.FirstOrDefault(r => r.Id == id) is { } row)
            _grid.ScrollIntoView(row);
    }

    /// <summary>
    /// Used by the customer page. The list stays limited to this customer
    /// until the footer link clears it.
    /// </summary>
    public void ShowCustomer(string customerId)
    {
        // The search and Show filter are cleared so that nothing else narrows this customer's
        // list; the period is kept.
        _customerFilter = customerId;
        _filling = true;
        _search.Text = "";
        _show.SelectedIndex = 0;
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// Select a Show filter from a dashboard card. The period is left as
    /// it is. An unknown filter keeps the current selection.
    /// </summary>
    public void ShowOnly(string filter)
    {
        _filling = true;
        // When no Pick has a matching Id, the current SelectedItem is assigned back, so the
        // selection stays the same and Refresh still runs.
        _show.SelectedItem = (_show.ItemsSource is IEnumerable<Pick> items
            ? items.FirstOrDefault(p => p.Id == filter) : null) ?? _show.SelectedItem;
        _filling = false;

        Refresh();
    }

    // ---------------- list ----------------

    /// <summary>
    /// When a booking counts as issued. That is the invoice date if there
    /// is one, else the issue date. An unissued booking counts from when
    /// it was created.
    /// </summary>
    internal static DateTime IssuedAt(Booking b)
        => b.IsIssued ? (b.InvoiceDate ?? b.IssueDate) : b.CreatedUtc.ToLocalTime();

    void Refresh()
    {
        // Read once so that every filter and the Flies column use the same instant.
        var now = AppClock.Now();
        // Without a Pick selected, the Show filter falls back to all bookings.
        var typed = _show.SelectedItem is Pick p ? p.Id : "all";
        var q = _search.Text.Trim().ToLowerInvariant();
        // When the cleaned query is six or more characters, it is matched separately against the
        // row's search text with its spaces removed.
        var qDigits = TicketNumbers.Clean(q);

        // From is inclusive and to is exclusive in the filter below.
        var (from, to) = _period.Range;

        // A search looks for the ticket itself. From three characters on,
        // it reaches every date rather than only the chosen period.
        var searching = q.Length >= 3;

        // A booking is "changed" if any of its tickets is.
        var changed = TravelDb.Changes.All().Select(c => c.BookingId).ToHashSet();

        // Kept whole for the subtitle counts, which ignore every filter.
        var bookings = TravelDb.Bookings.All();

        IEnumerable<Booking> filtered = bookings;

        // The customer filter applies even while searching, so a search inside one customer's list
        // stays within that customer.
        if (_customerFilter.Length > 0)
            filtered = filtered.Where(b => b.CustomerId == _customerFilter);
        // Flying, reserved and unpaid describe the present state, so they skip the period; a
        // search of three characters or more skips it too.
        if (!searching && typed is not ("flying" or "reserved" or "unpaid"))
            filtered = filtered.Where(b => IssuedAt(b) >= from && IssuedAt(b) < to);

        // Unpaid treats anything within half a cent as settled: a due of 0.004 is not unpaid, but
        // a due of 0.006 is. The flying window runs from now up to, but not including, 14 days
        // from now.
        filtered = typed switch
        {
            "issued" => filtered.Where(b => b.IsIssued),
            "reserved" => filtered.Where(b => b.Status == BookingStatus.Reserved),
            "cancelled" => filtered.Where(b => b.Status == BookingStatus.Cancelled),
            "unpaid" => filtered.Where(b => b.IsIssued && TravelOps.Due(b) > 0.005m),

            // Flying soon is a fact about a booking, not a title, so it
            // reads every segment rather than the first one.
            "flying" => filtered.Where(b => b.Status != BookingStatus.Cancelled
                                        && b.Segments.Any(s => s.Departure >= now && s.Departure < now.AddDays(14))),
            "changed" => filtered.Where(b => changed.Contains(b.Id)),
            _ => filtered,
        };

        // A row passes when the query is empty or appears in its search text. Otherwise a cleaned
        // query of at least six characters may match the text with spaces removed, so a number
        // split by spaces in the row still matches.
        _rows = [.. filtered.Select(b =>
        {
            // "Flies" is the next departure from today on. Once the trip
            // is over, it is the first departure.
            var flies = b.Segments
                .Where(s => s.Departure >= now.Date)
                .Select(s => (DateTime?)s.Departure)
                .Min() ?? b.FirstDeparture;

            // The same name is shown in the Customer column and searched.
            var customer = TravelDb.CustomerName(b.CustomerId);
            // Previous ticket numbers are included, so a reissued ticket can still be found by its
            // old number.
            var search = string.Join(" ", b.Tickets.SelectMany(t => t.PreviousNumbers.Append(t.TicketNumber)));

            // Total is blank and TotalValue 0 for an unissued booking, so the footer sum counts
            // only issued bookings.
            return new BookingRow
            {
                Id = b.Id,
                Number = b.Number,
                When = Fmt.Date(IssuedAt(b)),
                Sort = IssuedAt(b),

                Pnr = b.Pnr.Length > 0 ? b.Pnr : "—",
                Gds = b.Gds,

                Passengers = b.LeadName,
                Route = b.Route,
                Customer = customer,
                Flies = Fmt.Date(flies),
                FliesSort = flies ?? DateTime.MinValue,

                Total = b.IsIssued ? Fmt.Amount(TravelOps.Charges(b)) : "",
                TotalValue = b.IsIssued ? TravelOps.Charges(b) : 0,
                Pay = TravelOps.PayState(b),

                // An issued booking with changes shows Refunded once no
                // ticket is active, and Changed otherwise. Any other
                // booking shows its own status.
                Status = b.Status == BookingStatus.Issued && changed.Contains(b.Id)
                    ? b.Tickets.All(t => !TicketStatus.IsActive(t.Status)) ? "Refunded" : "Changed"
                    : b.Status,

                Search = $"{b.Number} {b.Pnr} {b.InvoiceNumber} {b.PassengerNames} {customer} {b.Route} {search}".ToLowerInvariant()
            };
        }).Where(r => q.Length == 0 || r.Search.Contains(q)
                   || qDigits.Length >= 6 && r.Search.Replace(" ", "").Contains(qDigits))
          .OrderByDescending(r => r.Sort)];

        // The grid selection follows _openId across the rebuild without firing Open.
        _filling = true;
        _grid.ItemsSource = _rows;
        _grid.SelectedItem = _rows.FirstOrDefault(r => r.Id == _openId);
        _filling = false;

        // Both counts use the full booking list, so the subtitle stays the same whatever the
        // filters are.
        var reservedWaiting = bookings.Count(b => b.Status == BookingStatus.Reserved);
        var stillToPay = bookings.Count(b => b.IsIssued && TravelOps.Due(b) > 0.005m);

        // With a customer filter set, the subtitle adds the customer's name to its counts.
        _subtitle.Text = bookings.Count == 0
            ? L.T("Issue your first tickets: enter them, or paste the PNR from the GDS.")
            : L.F("{0} bookings  ·  {1} reservations waiting  ·  {2} not fully paid", bookings.Count, reservedWaiting, stillToPay)
              + (_customerFilter.Length > 0 ? $"  ·  {L.F("only {0}", TravelDb.CustomerName(_customerFilter))}" : "");

        // For example, two issued rows of 300 and 450 and one reservation give 750; a total of 0
        // is not shown.
        var total = _rows.Sum(r => r.TotalValue);
        _footer.Inlines.Clear();
        // The footer notes a search across all dates. Otherwise it describes the period, except
        // for Show choices that ignore the period.
        _footer.Inlines.Add(new Run(L.F("Showing {0} bookings", _rows.Count)
            + (total != 0 ? $"  ·  {Fmt.Money(total)}" : "")
            + (searching ? $"  ·  {L.T("searching all dates")}"
               : (typed is "flying" or "reserved" or "unpaid" ? "" : $"  ·  {_period.Describe()}"))));

        // The link is built again on every Refresh because the footer inlines are cleared above;
        // clicking it drops the filter and refreshes.
        if (_customerFilter.Length > 0)
        {
            var clear = new Hyperlink(new Run("   " + L.T("Show all customers"))) { Foreground = NxColors.Primary };
            clear.Click += (_, _) => { _customerFilter = ""; Refresh(); };
            _footer.Inlines.Add(clear);
        }

        // Rebuilds the open booking's panel so it matches the data just reloaded.
        if (_openId.Length > 0) ShowDetail();
    }

    void Open(string id)
    {
        // The id is stored before ShowDetail runs, because ShowDetail reads the booking from
        // _openId.
        _openId = id;
        _detailColumn.Width = new GridLength(440);
        ShowDetail();
    }

    void CloseDetail()
    {
        // Clearing _openId stops Refresh from rebuilding the panel. Setting the selection to null
        // fires SelectionChanged, but a null item opens nothing.
        _openId = "";
        _detailColumn.Width = new GridLength(0);
        _grid.SelectedItem = null;
    }

    // ---------------- money ----------------

    /// <summary>
    /// The booking is fetched fresh when the document is made. The copy
    /// captured when the detail panel was built is not used. Returns null
    /// when the booking no longer exists.
    /// </summary>
    static TravelActions.Doc? Doc(string id, Func<Booking, TravelActions.Doc> make)
        => TravelDb.Booking(id) is { } b ? make(b) : null;

    /// <summary>
    /// What a booking says to a passenger, by WhatsApp.
    ///
    /// This is a menu rather than a button because there is a choice to
    /// make: trip details alone, with the e-ticket, or a flight update.
    /// </summary>
    Button WhatsAppMenu(Booking b)
    {
        // The menu actions capture only the id; the actions that take it work from that id, not
        // from this copy of the booking.
        var id = b.Id;
        var items = new List<(string, Action)>
        {
            ("Send trip details", () => TravelActions.WhatsAppItinerary(id, false)),
        };

        // The e-ticket PDF is offered only for an issued booking.
        if (b.IsIssued)
            items.Add(("Send trip details + e-ticket PDF", () => TravelActions.WhatsAppItinerary(id, true)));

        // There is one entry per flight that has already been checked. A
        // flight that has never been looked up is not offered, because
        // the message would have nothing backing it.
        foreach (var seg in b.Segments.Where(s => FlightWatch.For(s) is not null))
        {
            // The key is taken per segment, so each menu entry sends the update for its own
            // flight.
            var key = FlightWatch.KeyOf(seg);

            // The label shows the last checked state. A successful send refreshes the page.
            items.Add((L.F("Flight update {0} ({1})", seg.Flight, FlightWatch.Describe(FlightWatch.For(seg))),
                       () => { if (TravelActions.WhatsAppFlight(id, key)) Refresh(); }));
        }

        return Detail.Menu("WhatsApp", [.. items]);
    }

    void ShowDetail()
    {
        // A booking that has been deleted closes the panel rather than showing stale data.
        if (TravelDb.Booking(_openId) is not { } b) { CloseDetail(); return; }

        var id = b.Id;
        var p = new StackPanel();

        // The header shows the PNR, or the booking number when there is no PNR, and its close
        // button calls CloseDetail.
        p.Children.Add(Detail.Head(b.Pnr.Length > 0 ? b.Pnr : b.Number, b.Status, CloseDetail));
        // Empty parts are dropped, so a missing customer or route leaves no stray separator.
        p.Children.Add(PageKit.Muted(string.Join("  ·  ", new[] { b.Number, TravelDb.CustomerName(b.CustomerId), b.Route }.Where(x => x.Length > 0)), 13));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };

        // The actions depend on the booking's state: issued, reserved, or anything else, such as
        // cancelled.
        if (b.IsIssued)
        {
            actions.Children.Add(Detail.Menu("E-ticket", TravelActions.DocMenu(() => Doc(id, x => TravelActions.TicketDoc(x, null)))));
            actions.Children.Add(Detail.Menu("Invoice", TravelActions.DocMenu(() => Doc(id, TravelActions.InvoiceDoc))));
            // The direct Receive Payment button appears only when more than half a cent is due;
            // the More menu offers it always.
            if (TravelOps.Due(b) > 0.005m)
                actions.Children.Add(Detail.Small("Receive Payment", () => TravelActions.ReceivePayment(id, "") is not null, Refresh, true, false));
            actions.Children.Add(Detail.Small("Edit", () => TravelActions.EditBooking(id), Refresh, false, false));

            // Copying goes through Opened, so the new booking is refreshed into view and opened.
            var more = new List<(string, Action)>
            {
                ("Copy as new booking", () => Opened(TravelActions.CopyBooking(id))),
                ("Receive payment", () => { if (TravelActions.ReceivePayment(id, "") is not null) Refresh(); }),
            };

            // A customer in credit is paid back from here, where the
            // credit is visible.
            if (TravelOps.Due(b) < -0.005m)
                more.Add(("Pay back the credit", () => { if (TravelActions.PayBack(id, "") is not null) Refresh(); }));

            // A "-" entry with a no-op action sits between groups in these menus.
            more.Add(("-", () => { }));
            more.Add(("Customer statement", () => TravelActions.Statement(false, b.CustomerId, "view")));
            actions.Children.Add(Detail.Menu("More", [.. more]));
            actions.Children.Add(WhatsAppMenu(b));
        }
        else if (b.Status == BookingStatus.Reserved)
        {
            // Issuing uses the same follow-up as the other small buttons: the id and Refresh.
            actions.Children.Add(Detail.Small("Issue Tickets", () => TravelActions.IssueReservation(id), Refresh, true, false));
            actions.Children.Add(Detail.Menu("Itinerary", TravelActions.DocMenu(() => Doc(id, x => TravelActions.TicketDoc(x, null)))));
            actions.Children.Add(Detail.Small("Edit", () => TravelActions.EditBooking(id), Refresh, false, false));
            actions.Children.Add(WhatsAppMenu(b));
            // Delete closes the panel before refreshing, since the booking it shows is gone.
            actions.Children.Add(Detail.Menu("More",
                ("Receive a deposit", () => { if (TravelActions.ReceivePayment(id, "") is not null) Refresh(); }),
                ("Copy as new booking", () => Opened(TravelActions.CopyBooking(id))),
                ("-", () => { }),
                ("Cancel reservation", () => { if (TravelActions.CancelReservation(id)) Refresh(); }),
                ("Delete", () => { if (TravelActions.DeleteBooking(id)) { CloseDetail(); Refresh(); } })));
        }
        else
        {
            // Opened already refreshes and opens the copy; the lambda returns false.
            actions.Children.Add(Detail.Small("Copy as new booking", () => { Opened(TravelActions.CopyBooking(id)); return false; }, Refresh, false, false));
            actions.Children.Add(Detail.Small("Delete", () => TravelActions.DeleteBooking(id), () => { CloseDetail(); Refresh(); }, false, true));
        }

        p.Children.Add(actions);

        // Shown only for a reservation that has a time limit. It is marked passed once the limit
        // is earlier than now, and it turns to the danger colour within 24 hours of the limit,
        // passed limits included.
        if (b.Status == BookingStatus.Reserved && b.TimeLimit is { } limit)
            p.Children.Add(Detail.Box(
                L.F("Ticketing time limit: {0}", Fmt.DateTime(limit)) + (limit < AppClock.Now() ? $"  ·  {L.T("passed")}" : ""),
                limit < AppClock.Now().AddHours(24) ? NxColors.DangerSoft : NxColors.WarningSoft));

        // Values that don't apply, such as an issue date on an unissued booking, are passed as
        // empty strings.
        p.Children.Add(Detail.Facts(
            ("Customer", TravelDb.CustomerName(b.CustomerId)),
            ("PNR", b.Pnr),
            ("Booked in", b.Gds),
            ("Issuing airline", b.ValidatingCarrier.Length > 0 ? TravelDb.AirlineName(b.ValidatingCarrier) + " (" + b.ValidatingCarrier + ")" : ""),
            ("Supplier", TravelDb.SupplierName(b.SupplierId)),
            ("Issued", b.IsIssued ? Fmt.DateTime(b.IssueDate) : ""),
            ("Invoice", b.InvoiceNumber.Length > 0 ? $"{b.InvoiceNumber}  ·  {Fmt.Date(b.InvoiceDate)}" : ""),
            ("Agent", b.AgentName)));

        p.Children.Add(Detail.Heading("Passengers"));
        // One row per ticket, built with a DockPanel: the menu and amount are docked right, and
        // the name and number fill the rest.
        foreach (var t in b.Tickets)
        {
            // The ticket id is captured so that menu actions find this ticket again after the
            // booking is reloaded.
            var tid = t.Id;
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 5) };

            if (b.IsIssued)
            {
                // This passenger's own ticket document.
                var docItems = TravelActions.DocMenu(() =>
                {
                    // Fetched at click time. The document is null if the booking or this ticket no
                    // longer exists.
                    if (TravelDb.Booking(id) is not { } box) return null;
                    return box.Tickets.FirstOrDefault(x => x.Id == tid) is { } line
                        ? TravelActions.TicketDoc(box, line) : null;
                });

                // Copied into a list so that change entries can be added after the document
                // entries.
                var items = docItems.ToList();

                // Only an active ticket can still be voided, refunded or
                // reissued.
                if (TicketStatus.IsActive(t.Status))
                {
                    items.Add(("-", () => { }));
                    // One entry per change kind. Each refreshes the page only when the change goes
                    // through.
                    foreach (var kind in ChangeKinds.All)
                        items.Add((kind + "…", () => { if (TravelActions.Change(id, tid, kind)) Refresh(); }));
                }

                // The menu is restyled as a compact ⋯ button docked to the row's right edge.
                var menu = Detail.Menu("…", [.. items]);
                menu.Content = "⋯";
                menu.Padding = new Thickness(8, 2, 8, 2);
                menu.MinHeight = 26;
                menu.Margin = new Thickness(6, 0, 0, 0);
                menu.ToolTip = L.T("This passenger's e-ticket, void, refund or reissue");
                DockPanel.SetDock(menu, Dock.Right);
                row.Children.Add(menu);
            }

            var tail = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };

            // The per-passenger amount is shown only once the booking is issued.
            if (b.IsIssued)
                tail.Children.Add(new TextBlock { Text = Fmt.Amount(Money.Total(b, t)), FontSize = 12.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });

            // The badge reads Reissued for an active ticket that has previous numbers, and
            // otherwise the ticket's own status. An active ticket with no history gets no badge.
            if (!TicketStatus.IsActive(t.Status) || t.PreviousNumbers.Count > 0)
                tail.Children.Add(new StatusBadge
                {
                    Text = t.PreviousNumbers.Count > 0 && TicketStatus.IsActive(t.Status) ? "Reissued" : t.Status,
                    HorizontalAlignment = HorizontalAlignment.Right
                });

            DockPanel.SetDock(tail, Dock.Right);
            row.Children.Add(tail);

            var detailText = new StackPanel();
            detailText.Children.Add(new TextBlock { Text = $"{t.Name}  ·  {L.T(PaxTypes.Describe(t.PaxType))}", FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });

            // Old numbers follow in brackets, in the order they are stored.
            var number = t.TicketNumber.Length > 0 ? TicketNumbers.Show(t.TicketNumber) : L.T("no ticket number yet");
            if (t.PreviousNumbers.Count > 0)
                number += "  (" + L.T("was") + " " + string.Join(", ", t.PreviousNumbers.Select(TicketNumbers.Show)) + ")";

            detailText.Children.Add(new TextBlock { Text = number, FontSize = 11.5, Foreground = NxColors.Muted, FontFamily = new("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis });

            // A passport that lapses before the trip ends is the kind of
            // thing that turns up at the airport rather than at booking.
            if (TravelDb.Passenger(t.PassengerId)?.PassportExpiry is { } expiry
                && b.LastArrival is { } travelEnds
                && expiry < travelEnds.Date.AddMonths(Fmt.Settings.PassportWarnMonths))
                detailText.Children.Add(new TextBlock
                {
                    Text = L.F("Passport expires {0}", Fmt.Date(expiry)),
                    FontSize = 11.5,
                    Foreground = NxColors.Danger
                });

            row.Children.Add(detailText);
            p.Children.Add(row);
        }

        p.Children.Add(Detail.Heading("Flights"));
        foreach (var s in b.Segments)
        {
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 4) };
            t.Inlines.Add(new Run(s.Flight + "  ") { FontWeight = FontWeights.SemiBold });
            t.Inlines.Add(new Run($"{s.From} → {s.To}   ") { FontWeight = FontWeights.SemiBold });
            // A positive ArrivalDayOffset is appended as "+1", "+2" and so on after the arrival
            // time.
            t.Inlines.Add(new Run($"{Fmt.Date(s.Departure)} {Fmt.Time(s.Departure)} – {Fmt.Time(s.Arrival)}{(s.ArrivalDayOffset > 0 ? $" +{s.ArrivalDayOffset}" : "")}"));
            t.Inlines.Add(new LineBreak());
            // Empty parts are dropped, and the segment status is shown only when it is something
            // other than HK.
            t.Inlines.Add(new Run(string.Join("  ·  ",
                new[]
                {
                    $"{TravelDb.City(s.From)} – {TravelDb.City(s.To)}",
                    L.T(s.Cabin) + (s.BookingClass.Length > 0 ? $" ({s.BookingClass})" : ""),
                    s.Baggage,
                    s.Status != "HK" ? s.Status : ""
                }.Where(x => x.Length > 0)))
            { Foreground = NxColors.Muted, FontSize = 11.5 });

            // Only segments that have been checked get a status line, coloured by their alert:
            // Cancelled and Diverted use the danger colour, Delayed, Time changed and Early use
            // the warning colour, and any other alert uses the success colour.
            if (FlightWatch.For(s) is { } fc)
            {
                t.Inlines.Add(new LineBreak());
                t.Inlines.Add(new Run($"{L.T("Status now: ")}{FlightWatch.Describe(fc)}{(fc.Gate.Length > 0 ? $"  ·  {L.T("Gate")} {fc.Gate}" : "")}  ·  {L.F("checked {0}", fc.CheckedUtc.ToLocalTime().ToString("dd MMM HH:mm"))}")
                {
                    Foreground = fc.Alert is "Cancelled" or "Diverted" ? NxColors.Danger
                              : fc.Alert is "Delayed" or "Time changed" or "Early" ? NxColors.Warning
                              : NxColors.Success,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold
                });
            }

            p.Children.Add(t);

            // Offered until six hours after departure. A check against a
            // flight long gone would tell nothing.
            if (s.Departure > AppClock.Now().AddHours(-6)
                && b.Status != BookingStatus.Cancelled)
            {
                // The key is captured per segment for the check action, which refreshes the page
                // when it succeeds.
                var key = FlightWatch.KeyOf(s);
                var check = PageKit.LinkButton("Check status on Google", () =>
                {
                    if (TravelActions.CheckStatus(id, key)) Refresh();
                });
                check.HorizontalAlignment = HorizontalAlignment.Left;
                check.FontSize = 12;
                check.Margin = new Thickness(-4, -2, 0, 4);
                p.Children.Add(check);
            }
        }

        // A reservation gets a Money section only when at least one ticket has a positive net,
        // which is then labelled a quote.
        if (b.IsIssued || b.Tickets.Any(t => Money.Net(t) > 0))
        {
            p.Children.Add(Detail.Heading("Money"));
            // The VAT line is left out when VAT is zero.
            var vat = Money.VatTotal(b);

            p.Children.Add(Detail.Line(L.T("Sale"), Fmt.Money(Money.SalesNet(b))));
            if (vat != 0) p.Children.Add(Detail.Line(L.F("VAT {0}%", b.VatPercent.ToString("0.##")), Fmt.Money(vat)));
            p.Children.Add(Detail.Line(L.T(b.IsIssued ? "Invoice total" : "Quoted total"), Fmt.Money(Money.SalesTotal(b)), NxColors.Text, null, true));

            // Every change booked against this booking, one line apiece.
            var bookingChanges = TravelDb.ChangesFor(b).OrderBy(c => c.Date).ToList();
            // Changes are listed in date order. The sign comes from CustomerAmount (+ for zero or
            // more, − below zero), and credits are shown in the success colour.
            foreach (var change in bookingChanges)
            {
                var cid = change.Id;
                // Clicking a change line opens that change through the main window, when there is
                // one.
                p.Children.Add(Detail.Line(
                    $"{change.Number}  {L.T(change.Kind)}  ·  {change.PassengerName}",
                    (change.CustomerAmount >= 0 ? "+" : "−") + Fmt.Amount(Math.Abs(change.CustomerAmount)),
                    change.IsCredit ? NxColors.Success : NxColors.Text,
                    () => MainWindow.Current?.OpenChange(cid)));
            }

            // Only customer payments are listed. Money received shows −, because it reduces what
            // is owed; any other customer payment shows +.
            foreach (var pay in TravelDb.PaymentsFor(b).OrderBy(p => p.Date))
            {
                var pid = pay.Id;
                var paidIn = pay.Kind == PaymentKinds.Received;
                if (PaymentKinds.IsCustomer(pay.Kind))
                {
                    p.Children.Add(Detail.Line(
                        $"{pay.Number}  {L.T(paidIn ? "Paid" : "Paid back")}  ·  {L.T(pay.Method)}  ·  {Fmt.Date(pay.Date)}",
                        (paidIn ? "−" : "+") + Fmt.Amount(pay.Amount), NxColors.Muted,
                        () => MainWindow.Current?.OpenPayment(pid)));
                }
            }

            if (b.IsIssued)
            {
                // A credit of −20 reads "Customer's credit 20" in the success colour, a due of 20
                // reads "Still to pay 20" in the danger colour, and anything within half a cent
                // reads "Still to pay" in the success colour.
                var due = TravelOps.Due(b);
                p.Children.Add(Detail.Separator());
                p.Children.Add(Detail.Line(L.T(due < -0.005m ? "Customer's credit" : "Still to pay"), Fmt.Money(Math.Abs(due)),
                    due > 0.005m ? NxColors.Danger : NxColors.Success, null, true));
                // Shown only to users with the payments or settings permission. Cost and profit
                // include the supplier and profit amounts of every change listed above.
                if (AccessControl.Can(Permission.Payments) || AccessControl.Can(Permission.ManageSettings))
                    p.Children.Add(Detail.Line(L.T("Cost · profit"), Fmt.Money(Money.Cost(b) + bookingChanges.Sum(c => c.SupplierAmount)) + "  ·  " + Fmt.Money(Money.Profit(b) + bookingChanges.Sum(c => c.ProfitAmount))));
            }
        }

        // Each extra shows its kind, its description when there is one, and its price.
        if (b.Extras.Count > 0)
        {
            p.Children.Add(Detail.Heading("Other services"));
            foreach (var e in b.Extras) p.Children.Add(Detail.Line(L.T(e.Kind) + (e.Description.Length > 0 ? "  ·  " + e.Description : ""), Fmt.Amount(e.Price)));
        }

        // The rules that came with these fares, when any were recorded.
        if (b.Rules is { IsEmpty: false } fareRules)
        {
            p.Children.Add(Detail.Heading("Fare rules"));
            // Warning colour when the fare is non-refundable or changes before departure are not
            // allowed; the neutral colour otherwise.
            p.Children.Add(Detail.Box(FareRuleText.Summary(fareRules),
                fareRules.NonRefundable || fareRules.ChangeBefore.Mode == "Not allowed"
                    ? NxColors.WarningSoft : NxColors.NeutralSoft));
        }

        // Ticket remarks are shown as muted text and internal notes in a box; each appears only
        // when it is not empty.
        if (b.TicketRemarks.Length > 0 || b.Notes.Length > 0)
        {
            p.Children.Add(Detail.Heading("Remarks"));
            if (b.TicketRemarks.Length > 0)
                p.Children.Add(PageKit.Muted(b.TicketRemarks, 12.5));
            if (b.Notes.Length > 0)
                p.Children.Add(Detail.Box(b.Notes, NxColors.NeutralSoft));
        }

        // Each call replaces the whole panel, so nothing from the previous booking is carried
        // over.
        _detail.Content = p;
    }
}
