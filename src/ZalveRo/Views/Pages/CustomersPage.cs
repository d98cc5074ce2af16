/*
 * Shows customers or passengers from TravelDb in one of two grids, with a text search, a "show"
 * filter and a side panel with the details of one record. Refresh rebuilds the rows of the active
 * tab on every call, reselects the open record and redraws the panel. Open, CloseDetail and
 * ShowDetail drive the panel through _openId and the width of _detailColumn, and _tab decides
 * whether the id is read as a customer or a passenger. _filling is raised around changes the code
 * makes itself to the grids and the combo, so their change handlers do not call Open or Refresh
 * again. Database changes reach Refresh through a UiThrottle, and only while the page is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

/// <summary>Customers and passengers. A customer pays. A passenger flies.</summary>
public sealed class CustomersPage : UserControl, INxPage
{
    private readonly UnderlineTabs _tabs;
    private readonly TextBox _search;
    private readonly ComboBox _show;
    private readonly Button _add;
    /// <summary>
    /// Rewritten by Refresh for each tab: a fixed sentence plus a live total.
    /// </summary>
    private readonly TextBlock _subtitle = new();
    private readonly DataGrid _customers, _passengers;
    /// <summary>
    /// Holds whichever grid the current tab shows. Arrange swaps it, and Refresh arranges first if
    /// it is still empty.
    /// </summary>
    private readonly ContentControl _gridHost = new();
    private readonly TextBlock _footer = PageKit.Footer();
    private readonly ScrollViewer _detail = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// A width of 0 hides the detail panel. Open sets it to 410 and CloseDetail sets it back to 0.
    /// </summary>
    private readonly ColumnDefinition _detailColumn = new() { Width = new GridLength(0) };
    private readonly UiThrottle _refresh;
    /// <summary>
    /// _tab holds the key of a tab ("customers" or "passengers"). An empty _openId means no detail
    /// panel is open.
    /// </summary>
    private string _tab = "customers", _openId = "";
    /// <summary>
    /// True while the code itself sets the grids, combo or search box, so their handlers skip Open
    /// and Refresh.
    /// </summary>
    private bool _filling;

    public CustomersPage()
    {
        _refresh = new UiThrottle(Dispatcher, Refresh);
        _search = PageKit.Search("Search name, phone, email, passport...", Refresh, 320);
        // The Pick ids are the filter keys read in Refresh, and FocusCustomer relies on index 4
        // being "all".
        _show = Layout.Combo(200, new[] { new Pick("active", L.T("Active")), new Pick("owes", L.T("Owe money")),
            new Pick("credit", L.T("In credit")), new Pick("passport", L.T("Passport expiring / expired")),
            new Pick("all", L.T("All, with inactive")) },
            () => { if (!_filling) Refresh(); });

        _add = PageKit.Primary("+ Add Customer", () =>
        {
            // Acts on the current tab. A passenger added here gets an empty customer id, and a
            // null id leaves the page as it is.
            var id = _tab == "customers" ? TravelActions.AddCustomer() : TravelActions.AddPassenger("");
            // Refresh comes first so the new row is in the grid and can be selected when Open
            // redraws.
            if (id != null) { Refresh(); Open(id); }
        });

        var header = PageKit.Header("Customers & Passengers", _subtitle, _add);
        _tabs = PageKit.Tabs(k =>
            {
                // _tab is set first because CloseDetail, Arrange and Refresh all read it. Closing
                // the panel keeps an id of the other kind from being looked up in the wrong table.
                _tab = k;
                CloseDetail();
                Arrange();
                Refresh();
            },
            ("customers", "Customers"), ("passengers", "Passengers"));

        // ---------- customers ----------
        _customers = PageKit.Grid(o => { if (o is PartyRow r) Open(r.Id); });
        _customers.SelectionChanged += (_, _) =>
        {
            // Refresh assigns SelectedItem itself under _filling, so this handler opens a record
            // only on a user's selection.
            if (!_filling && _customers.SelectedItem is PartyRow r) Open(r.Id);
        };
        // Both grids bind to PartyRow, and each tab puts its own data into the shared properties.
        _customers.Columns.Add(PageKit.TwoLine("Customer", "Name", "Sub"));
        _customers.Columns.Add(PageKit.TwoLine("Contact", "Contact", "ContactSub", 230, false));
        _customers.Columns.Add(PageKit.Text("Bookings", "Count", 90, false, false, true));
        _customers.Columns.Add(PageKit.Text("Last booking", "Last", 120, false, false, false));
        _customers.Columns.Add(PageKit.Text("Balance", "Balance", 130, true, false, true));
        _customers.Columns.Add(PageKit.Badge("Status", "State", 100));
        // Sort by the real numbers, not by the formatted strings.
        _customers.Columns[2].SortMemberPath = "CountValue";
        _customers.Columns[3].SortMemberPath = "LastSort";
        _customers.Columns[4].SortMemberPath = "BalanceValue";

        // ---------- passengers ----------
        _passengers = PageKit.Grid(o => { if (o is PartyRow r) Open(r.Id); });
        _passengers.SelectionChanged += (_, _) =>
        {
            if (!_filling && _passengers.SelectedItem is PartyRow r) Open(r.Id);
        };
        _passengers.Columns.Add(PageKit.TwoLine("Passenger (as on the ticket)", "Name", "Sub"));
        _passengers.Columns.Add(PageKit.TwoLine("Passport", "Contact", "ContactSub", 200, false));
        // "Last" carries the customer's name on this tab, and "Contact" carries the passport
        // number.
        _passengers.Columns.Add(PageKit.Text("Customer", "Last", 190, false, false, false));
        _passengers.Columns.Add(PageKit.Text("Trips", "Count", 70, false, false, true));
        _passengers.Columns.Add(PageKit.Badge("Passport", "State", 140));
        // Only Trips gets a numeric sort path on this tab. The other columns sort by their text.
        _passengers.Columns[3].SortMemberPath = "CountValue";

        var card = PageKit.Card(_detail, new Thickness(18, 14, 18, 14));
        var left = new DockPanel();
        DockPanel.SetDock(_footer, Dock.Bottom);
        left.Children.Add(_footer);
        left.Children.Add(new Border
        {
            BorderBrush = NxColors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.White,
            Child = _gridHost
        });

        // The left column takes all remaining width, and the right column is _detailColumn, so the
        // panel appears or hides by width alone.
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(_detailColumn);
        split.Children.Add(left);
        card.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(card, 1);
        split.Children.Add(card);

        Content = Layout.Page(header, Layout.Stack(_tabs, Layout.Filters(_search, _show)), split);
        _tabs.Select("customers");

        // TravelDb.Changed is a static event, so subscribing only while loaded keeps a page that
        // is off screen from refreshing, or from being held by the event.
        Loaded += (_, _) => TravelDb.Changed += _refresh.Request;
        Unloaded += (_, _) => TravelDb.Changed -= _refresh.Request;
    }

    private void Arrange()
    {
        _gridHost.Content = _tab == "customers" ? _customers : _passengers;
        _add.Content = L.T(_tab == "customers" ? "+ Add Customer" : "+ Add Passenger");
    }

    public void OnNavigatedTo() => Refresh();

    /// <summary>Open one customer.</summary>
    public void FocusCustomer(string id)
    {
        _tabs.Select("customers");
        var c = TravelDb.Customer(id);
        // An inactive customer is filtered out unless "All, with inactive" is chosen, so the
        // filter is switched under _filling to avoid an extra Refresh.
        if (c is { Active: false })
        {
            _filling = true;
            _show.SelectedIndex = 4;   // All, with inactive
            _filling = false;
        }
        // The search is cleared so the text cannot hide the row to be opened.
        _filling = true; _search.Text = ""; _filling = false;
        Refresh();
        Open(id);
    }

    public void ShowTab(string tab, string filter = "")
    {
        _tabs.Select(tab);
        // The filter is a Pick id. An unknown id sets SelectedItem to null, and Refresh then
        // treats it as "active".
        if (filter.Length > 0)
        {
            _filling = true;
            _show.SelectedItem = (_show.ItemsSource as IEnumerable<Pick>)?.FirstOrDefault(p => p.Id == filter);
            _filling = false;
        }
        Refresh();
    }

    private void Refresh()
    {
        if (_gridHost.Content == null) Arrange();
        // No selection means "active".
        var show = (_show.SelectedItem as Pick)?.Id ?? "active";
        // Each row's Search text is lowercased too, so this ordinal Contains works as a case-blind
        // match.
        var q = _search.Text.Trim().ToLowerInvariant();
        var today = AppClock.Now().Date;

        // Loaded once here and shared by the per-row lookups in both branches.
        var bookings = TravelDb.Bookings.All();

        if (_tab == "customers")
        {
            var rows = TravelDb.Customers.All().Select(c =>
            {
                // Each customer scans the whole booking list.
                var mine = bookings.Where(b => b.CustomerId == c.Id).ToList();
                var balance = TravelOps.Balance(c.Id);
                // An issued booking counts by its issue date, and any other by its local creation
                // time. With no bookings Max gives null, so LastSort becomes DateTime.MinValue and
                // those customers sort first in ascending order.
                var last = mine.Select(b => (DateTime?)(b.IsIssued ? b.IssueDate : b.CreatedUtc.ToLocalTime())).Max();
                // A balance within half a cent of zero shows "—". Balance -120.50 shows "credit"
                // and then the amount 120.50. With CreditLimit 1000, a balance of 1200 gives "Over
                // limit" and 800 gives "Owes". A limit of 0 never gives "Over limit".
                var r = new PartyRow
                {
                    Id = c.Id,
                    Name = c.Name,
                    Sub = L.T(c.Kind) + (c.City.Length > 0 ? "  ·  " + c.City : "") +
                          (c.ContactPerson.Length > 0 ? "  ·  " + c.ContactPerson : ""),
                    Contact = c.Phone.Length > 0 ? c.Phone : c.Email,
                    ContactSub = c.Phone.Length > 0 ? c.Email : "",
                    Count = mine.Count.ToString(),
                    CountValue = mine.Count,
                    Last = Fmt.Date(last),
                    LastSort = last ?? DateTime.MinValue,
                    Balance = Math.Abs(balance) < 0.005M ? "—"
                            : (balance < 0 ? L.T("credit") + " " : "") + Fmt.Amount(Math.Abs(balance)),
                    BalanceValue = balance,
                    State = !c.Active ? "Inactive"
                            : balance > 0.005M ? (c.CreditLimit > 0 && balance > c.CreditLimit ? "Over limit" : "Owes")
                            : balance < -0.005M ? "Credit" : ""
                };
                // Search also matches the VAT number, which no column shows.
                r.Search = $"{c.Name} {c.ContactPerson} {c.Phone} {c.Email} {c.City} {c.VatNumber}".ToLowerInvariant();
                return (c, row: r, balance);
            }).Where(x => show switch
            {
                "owes" => x.balance > 0.005M,
                "credit" => x.balance < -0.005M,
                "all" => true,
                "passport" => x.c.Active,   // passports live on passengers, not customers
                _ => x.c.Active
            }).Select(x => x.row).Where(r => q.Length == 0 || r.Search.Contains(q))
              .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // The open row is reselected if it survived the filter. _filling keeps that from
            // calling Open.
            _filling = true;
            _customers.ItemsSource = rows;
            _customers.SelectedItem = rows.FirstOrDefault(r => r.Id == _openId);
            _filling = false;

            // All money outstanding, in one line.
            var owed = TravelDb.Customers.All().Sum(c => Math.Max(0, TravelOps.Balance(c.Id)));
            _subtitle.Text = L.T("Customers pay; passengers fly. A company customer can have many passengers.") +
                "  ·  " + L.F("customers owe {0} in total", Fmt.Money(owed));
            // The total counts every customer, not only the rows that match.
            _footer.Text = L.F("Showing {0} of {1} customers", rows.Count, TravelDb.Customers.Count);
        }
        else
        {
            // Counts tickets in bookings that are not cancelled, per passenger id. Two tickets for
            // one passenger in one booking count as 2.
            var trips = bookings.Where(b => b.Status != BookingStatus.Cancelled)
                .SelectMany(b => b.Tickets.Select(t => t.PassengerId))
                .GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());

            // "owes" and "credit" judge a passenger by the balance of the linked customer.
            // "passport" keeps expiries before today plus PassportWarnMonths, expired ones
            // included.
            var rows = TravelDb.Passengers.All().Where(p => show switch
            {
                "all" => true,
                "passport" => p.Active && p.PassportExpiry != null && p.PassportExpiry.Value < today.AddMonths(Fmt.Settings.PassportWarnMonths),
                "owes" => p.Active && p.CustomerId.Length > 0 && TravelOps.Balance(p.CustomerId) > 0.005M,
                "credit" => p.Active && p.CustomerId.Length > 0 && TravelOps.Balance(p.CustomerId) < -0.005M,
                _ => p.Active
            }).Select(p =>
            {
                var count = trips.TryGetValue(p.Id, out var c) ? c : 0;
                string state;
                if (!p.Active) state = "Inactive";
                else if (p.PassportExpiry is { } ex)
                {
                    // With today as 1 March and 6 warning months the cutoff is 1 September. An
                    // expiry on 15 March gives "Expires in 14 days", and any date before today
                    // gives "Expired". With no expiry, the state is "No passport" only if the
                    // number is empty too, and otherwise blank.
                    if (ex < today) state = "Expired";
                    else if (ex < today.AddMonths(Fmt.Settings.PassportWarnMonths))
                        state = L.F("Expires in {0} days", (ex - today).Days);
                    else state = "Valid";
                }
                else state = p.PassportNumber.Length == 0 ? "No passport" : "";

                // Sub joins only the non-empty parts: the age type with the birth date, then
                // nationality, then phone.
                var r = new PartyRow
                {
                    Id = p.Id,
                    Name = p.TicketName,
                    Sub = string.Join("  ·  ", new[]
                    {
                        p.DateOfBirth != null ? L.T(PaxTypes.Describe(p.TypeOn(today))) + " · " + Fmt.Date(p.DateOfBirth) : "",
                        p.Nationality, p.Phone
                    }.Where(x => x.Length > 0)),
                    Contact = p.PassportNumber.Length > 0 ? p.PassportNumber : "—",
                    ContactSub = p.PassportExpiry != null ? L.T("expires") + " " + Fmt.Date(p.PassportExpiry) : "",
                    Last = TravelDb.CustomerName(p.CustomerId),
                    Count = count.ToString(),
                    CountValue = count,
                    State = state,
                    Search = $"{p.TicketName} {p.DisplayName} {p.PassportNumber} {p.Phone} {p.Email} {p.FrequentFlyer} {TravelDb.CustomerName(p.CustomerId)}".ToLowerInvariant()
                };
                return r;
            }).Where(r => q.Length == 0 || r.Search.Contains(q))
              .OrderBy(r => r.Name, StringComparer.Ordinal).ToList();

            _filling = true;
            _passengers.ItemsSource = rows;
            _passengers.SelectedItem = rows.FirstOrDefault(r => r.Id == _openId);
            _filling = false;

            // Counted over all active passengers, whatever the filter or search.
            var expiring = TravelDb.Passengers.All().Count(p => p.Active && p.PassportExpiry != null
                && p.PassportExpiry.Value < today.AddMonths(Fmt.Settings.PassportWarnMonths));
            _subtitle.Text = L.T("Passengers are saved from bookings automatically. Add the passport details once and they are checked on every trip.") +
                (expiring > 0 ? "  ·  " + L.F("{0} passports expire within {1} months", expiring, Fmt.Settings.PassportWarnMonths) : "");
            _footer.Text = L.F("Showing {0} of {1} passengers", rows.Count, TravelDb.Passengers.Count);
        }

        // Redraws the open panel with fresh data, even when its row is now filtered out of the
        // grid.
        if (_openId.Length > 0) ShowDetail();
    }

    /// <summary>
    /// The id is read by the kind of the current tab when ShowDetail runs, so callers switch tabs
    /// before they call Open.
    /// </summary>
    private void Open(string id)
    {
        _openId = id;
        _detailColumn.Width = new GridLength(410);
        ShowDetail();
    }

    private void CloseDetail()
    {
        _openId = "";
        _detailColumn.Width = new GridLength(0);
        // Setting null raises SelectionChanged, but the handlers open a record only when the item
        // is a PartyRow.
        _customers.SelectedItem = _passengers.SelectedItem = null;
    }

    private void ShowDetail()
    {
        if (_tab == "customers") ShowCustomer(); else ShowPassenger();
    }

    private void ShowCustomer()
    {
        var c = TravelDb.Customer(_openId);
        // A record that no longer exists closes the panel instead of showing stale data.
        if (c == null) { CloseDetail(); return; }
        var id = c.Id;
        var balance = TravelOps.Balance(id);

        var stack = new StackPanel();
        stack.Children.Add(Detail.Head(c.Name,
            c.Active ? "" : "Inactive", CloseDetail));
        stack.Children.Add(PageKit.Muted(L.T(c.Kind) +
            (c.ContactPerson.Length > 0 ? "  ·  " + c.ContactPerson : ""), 13));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
        // New Booking opens the booking through MainWindow and returns false. Receive Payment
        // returns true only when a payment id comes back. Each also gets Refresh as its second
        // callback.
        actions.Children.Add(Detail.Small("New Booking", () =>
        {
            var bookingId = TravelActions.NewBooking(id, false);
            if (bookingId != null) MainWindow.Current?.OpenBooking(bookingId);
            return false;
        }, Refresh, true, false));
        actions.Children.Add(Detail.Small("Receive Payment", () => TravelActions.ReceivePayment("", id) != null, Refresh, false, false));
        actions.Children.Add(Detail.Menu("Statement",
            ("View & Print", () => TravelActions.Statement(false, id, "view")),
            ("Save as PDF", () => TravelActions.Statement(false, id, "pdf")),
            ("Email PDF",    () => TravelActions.Statement(false, id, "email"))));
        actions.Children.Add(Detail.Menu("More",
            ("Edit", () => { if (TravelActions.EditCustomer(id)) Refresh(); }),
            ("Add passenger", () => { if (TravelActions.AddPassenger(id) != null) Refresh(); }),
            ("All bookings", () => MainWindow.Current?.OpenCustomerBookings(id)),
            ("Pay back credit", () => { if (TravelActions.PayBack("", id) != null) Refresh(); }),
            ("-", () => { }),
            ("Delete", () => { if (TravelActions.DeleteCustomer(id)) { CloseDetail(); Refresh(); } })));
        stack.Children.Add(actions);

        // Uses the same half-cent thresholds as the Status column: red when the customer owes,
        // green when in credit, neutral otherwise.
        stack.Children.Add(new Border
        {
            Background = balance > 0.005M ? NxColors.DangerSoft :
                         balance < -0.005M ? NxColors.SuccessSoft : NxColors.NeutralSoft,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 4, 0, 6),
            Child = Detail.Line(L.T(balance > 0.005M ? "Owes" : balance < -0.005M ? "In credit" : "Balance"),
                Fmt.Money(Math.Abs(balance)), NxColors.Text, null, true)
        });
        // Shown only when a limit is set. The "over the limit" note uses the same comparison as
        // the grid's "Over limit".
        if (c.CreditLimit > 0)
            stack.Children.Add(PageKit.Muted(L.F("Credit limit {0}", Fmt.Money(c.CreditLimit)) +
                (balance > c.CreditLimit ? "  ·  " + L.T("over the limit") : ""), 12));

        stack.Children.Add(Detail.Facts(
            ("Phone", c.Phone), ("Email", c.Email),
            ("Address", string.Join(", ", new[] { c.Address, c.City, c.Country }.Where(x => x.Length > 0))),
            ("VAT number", c.VatNumber), ("Notes", c.Notes)));

        // Not fully paid.
        var unpaid = TravelDb.Bookings.All().Where(b =>
                b.CustomerId == id && b.IsIssued && TravelOps.Due(b) > 0.005M)
            .OrderBy(b => b.IssueDate).ToList();
        if (unpaid.Count > 0)
        {
            stack.Children.Add(Detail.Heading("Not fully paid"));
            foreach (var b in unpaid.Take(10))
            {
                // Each line keeps its own booking id for its click handler.
                var bid = b.Id;
                stack.Children.Add(Detail.Line(b.Number + "  ·  " + TravelOps.Describe(b),
                    Fmt.Amount(TravelOps.Due(b)), NxColors.Danger,
                    () => MainWindow.Current?.OpenBooking(bid)));
            }
        }

        stack.Children.Add(Detail.Heading("Recent bookings"));
        // Newest first, by the same date rule as the grid's "Last booking" column, capped at 10.
        var recent = TravelDb.Bookings.All().Where(b => b.CustomerId == id)
            .OrderByDescending(b => b.IsIssued ? b.IssueDate : b.CreatedUtc.ToLocalTime()).Take(10).ToList();
        if (recent.Count == 0) stack.Children.Add(PageKit.Muted("No bookings yet.", 12.5));
        foreach (var b in recent)
        {
            var bid = b.Id;
            stack.Children.Add(Detail.Line(b.Number + "  ·  " + TravelOps.Describe(b),
                b.IsIssued ? Fmt.Date(b.IssueDate) : L.T(b.Status),
                null, () => MainWindow.Current?.OpenBooking(bid)));
        }

        // Ordered by last name and capped at 30. A line turns red when the passport expires inside
        // the warning window.
        var pax = TravelDb.Passengers.All().Where(p => p.CustomerId == id)
            .OrderBy(p => p.LastName).ToList();
        stack.Children.Add(Detail.Heading("Passengers"));
        if (pax.Count == 0) stack.Children.Add(PageKit.Muted("Passengers are added with the first booking.", 12.5));
        foreach (var p in pax.Take(30))
        {
            var pid = p.Id;
            stack.Children.Add(Detail.Line(p.TicketName,
                (p.PassportExpiry != null ? L.T("passport") + " " + Fmt.Date(p.PassportExpiry) : ""),
                p.PassportExpiry != null && p.PassportExpiry.Value < AppClock.Now().Date.AddMonths(Fmt.Settings.PassportWarnMonths)
                    ? NxColors.Danger : null,
                () =>
                {
                    _tabs.Select("passengers");
                    // Called after the tab switch so the id is read as a passenger.
                    Open(pid);
                }));
        }

        _detail.Content = stack;
    }

    private void ShowPassenger()
    {
        var p = TravelDb.Passenger(_openId);
        if (p == null) { CloseDetail(); return; }
        var id = p.Id;

        var stack = new StackPanel();
        stack.Children.Add(Detail.Head(p.TicketName, p.Active ? "" : "Inactive", CloseDetail));
        stack.Children.Add(PageKit.Muted(p.DisplayName, 13));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
        // The Edit action's result is passed along with Refresh as the second callback.
        actions.Children.Add(Detail.Small("Edit", () => TravelActions.EditPassenger(id), Refresh, true, false));
        if (p.CustomerId.Length > 0)
        {
            var cid = p.CustomerId;
            actions.Children.Add(Detail.Small("Open Customer", () =>
            {
                // Switches tabs before Open so that ShowDetail reads the id as a customer.
                _tabs.Select("customers");
                Open(cid);
                return false;
            }, Refresh, false, false));
        }
        // After a delete, the panel is closed before Refresh so it does not redraw a removed
        // passenger.
        actions.Children.Add(Detail.Small("Delete", () => TravelActions.DeletePassenger(id), () => { CloseDetail(); Refresh(); }, false, true));
        stack.Children.Add(actions);

        var today = AppClock.Now().Date;
        // The warning appears only inside the warning window. With 6 months and today as 1 March,
        // an expiry on 20 April reads "(50 days)" on the warning colour. A past date reads
        // "expired" on the danger colour.
        if (p.PassportExpiry is { } exp && exp < today.AddMonths(Fmt.Settings.PassportWarnMonths))
            stack.Children.Add(Detail.Box(exp < today
                    ? L.F("The passport expired on {0}.", Fmt.Date(exp))
                    : L.F("The passport expires on {0} ({1} days). Many countries need {2} months.", Fmt.Date(exp), (exp - today).Days, Fmt.Settings.PassportWarnMonths),
                exp < today ? NxColors.DangerSoft : NxColors.WarningSoft));

        stack.Children.Add(Detail.Facts(
            ("Customer", TravelDb.CustomerName(p.CustomerId)),
            ("Date of birth", p.DateOfBirth != null
                ? Fmt.Date(p.DateOfBirth) + "  (" + L.T(PaxTypes.Describe(p.TypeOn(today))) + ")"
                : ""),
            ("Gender", p.Gender == "M" ? L.T("Male") : p.Gender == "F" ? L.T("Female") : ""),
            ("Nationality", p.Nationality),
            ("Passport", p.PassportNumber),
            ("Expires", Fmt.Date(p.PassportExpiry)),
            ("Issued by", p.PassportCountry),
            ("Frequent flyer", p.FrequentFlyer),
            ("Phone", p.Phone), ("Email", p.Email),
            ("Notes", p.Notes)));

        stack.Children.Add(Detail.Heading("Trips"));
        // Unlike the grid's trip count, this list includes cancelled bookings. It shows the latest
        // first departure first, bookings without a departure last, and at most 15 bookings.
        var trips = TravelDb.Bookings.All().Where(b => b.Tickets.Any(t => t.PassengerId == id))
            .OrderByDescending(b => b.FirstDeparture ?? DateTime.MinValue).Take(15).ToList();
        if (trips.Count == 0) stack.Children.Add(PageKit.Muted("No bookings yet.", 12.5));
        foreach (var b in trips)
        {
            var bid = b.Id;
            // Uses this passenger's first ticket in the booking. The line shows its number, or the
            // booking status when the number is empty.
            var t = b.Tickets.First(x => x.PassengerId == id);
            stack.Children.Add(Detail.Line(b.Route + "  ·  " + Fmt.Date(b.FirstDeparture),
                t.TicketNumber.Length > 0 ? TicketNumbers.Show(t.TicketNumber) : L.T(b.Status),
                null, () => MainWindow.Current?.OpenBooking(bid)));
        }

        _detail.Content = stack;
    }
}
