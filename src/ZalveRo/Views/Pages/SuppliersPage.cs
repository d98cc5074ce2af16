/*
 * Shows three lists on one page, chosen by tabs: suppliers, airlines and airports. A single grid
 * serves all three, and Arrange rebuilds its columns, the add button's text and the subtitle for
 * the current tab. Refresh reads that tab's table from TravelDb and turns each record into a
 * PartyRow with a lowercased Search string. It then filters the rows by the search box and redraws
 * the detail card if one is open. Open fills the right-hand card for one id and widens its column.
 * CloseDetail clears _openId and collapses the column. While the page is loaded, TravelDb change
 * events reach Refresh through a UiThrottle.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

/// <summary>The lists behind the comboboxes: suppliers (where tickets are bought), airlines and airports.</summary>
public sealed class SuppliersPage : UserControl, INxPage
{
    private readonly UnderlineTabs _tabs;
    private readonly TextBox _search;
    private readonly Button _add, _seed;
    private readonly TextBlock _subtitle = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _footer = PageKit.Footer();
    private readonly StackPanel _detail = new();
    /// <summary>
    /// The detail column starts at zero width, so the grid fills the page until a row is opened.
    /// </summary>
    private readonly ColumnDefinition _detailColumn = new() { Width = new GridLength(0) };
    private readonly UiThrottle _refresh;
    /// <summary>
    /// _tab is the key of the selected tab and drives every switch below. _openId is the id shown
    /// in the card, or empty when the card is closed; Refresh uses it to redraw the card after the
    /// data changes.
    /// </summary>
    private string _tab = "suppliers", _openId = "";

    public SuppliersPage()
    {
        // TravelDb change events reach Refresh only through this throttle, which is built with the
        // page's Dispatcher.
        _refresh = new UiThrottle(Dispatcher, Refresh);
        // Refresh reads this box's text on every call, so the filter also holds across tab
        // switches and data changes.
        _search = PageKit.Search("Search name, code, city...", Refresh, 320);
        _add = PageKit.Primary("+ Add Supplier", () =>
        {
            // The button adds whatever kind the current tab lists, and any other key falls back to
            // a supplier. A null id means nothing was added. Otherwise the list is refreshed
            // before Open, so the new row is already in the grid.
            var id = _tab switch { "airlines" => TravelActions.AddAirline(), "airports" => TravelActions.AddAirport(), _ => TravelActions.AddSupplier() };
            if (id != null) { Refresh(); Open(id); }
        });
        // The airline list starts empty; the common airlines can be put in at once.
        _seed = PageKit.LinkButton("Add the common airlines", () =>
        {
            // Without the EditSetup permission it returns at once, with no change and no audit
            // entry.
            if (!TravelActions.Allowed(Permission.EditSetup)) return;
            // SeedAirlines returns how many airlines it added, and that count goes into the audit
            // entry.
            var added = TravelDb.SeedAirlines();
            AuditTrail.Write("Airlines added", L.F("{0} airline(s)", added));
            Refresh();
        });
        // A tab switch closes the detail first, because the open id belongs to the old list.
        // Arrange then rebuilds the columns before Refresh fills the rows.
        _tabs = PageKit.Tabs(k => { _tab = k; CloseDetail(); Arrange(); Refresh(); },
            ("suppliers", "Suppliers"), ("airlines", "Airlines"), ("airports", "Airports"));

        // A row activated through the grid's callback and a changed selection both open the
        // detail. The PartyRow test skips a null selection, such as when ItemsSource is replaced.
        _grid = PageKit.Grid(o => { if (o is PartyRow r) Open(r.Id); });
        _grid.SelectionChanged += (_, _) => { if (_grid.SelectedItem is PartyRow r) Open(r.Id); };

        var card = PageKit.Card(new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, new Thickness(18, 14, 18, 14));
        Content = Layout.Page(PageKit.Header("Suppliers", _subtitle, _add),
            Layout.Stack(_tabs, Layout.Filters(_search, _seed)), Layout.ListWithDetail(_grid, _footer, _detailColumn, card));
        _tabs.Select("suppliers");

        // The page subscribes only while loaded and unsubscribes on unload, so a page that is no
        // longer shown stops refreshing on TravelDb.Changed.
        Loaded += (_, _) => TravelDb.Changed += _refresh.Request;
        Unloaded += (_, _) => TravelDb.Changed -= _refresh.Request;
    }

    /// <summary>
    /// Reloads on every visit, since changes made while the page was unloaded were not heard.
    /// </summary>
    public void OnNavigatedTo() => Refresh();

    /// <summary>
    /// Every tab reuses the PartyRow fields. For airlines and airports, Contact holds the code.
    /// ContactSub holds the ticket prefix or the country, matching the mapping in Refresh.
    /// </summary>
    private void Arrange()
    {
        _grid.Columns.Clear();
        switch (_tab)
        {
            case "airlines":
                _add.Content = L.T("+ Add Airline");
                _subtitle.Text = L.T("The airlines the agency sells, with the 3-digit prefix of their tickets.");
                _grid.Columns.Add(PageKit.Text("Code", "Contact", 80, true));
                _grid.Columns.Add(PageKit.Text("Airline", "Name", star: true));
                _grid.Columns.Add(PageKit.Text("Ticket prefix", "ContactSub", 120));
                _grid.Columns.Add(PageKit.Badge("Status", "State", 100));
                break;
            case "airports":
                _add.Content = L.T("+ Add Airport");
                _subtitle.Text = L.T("About 200 airports are built in. Add the ones the e-tickets show only as a code.");
                _grid.Columns.Add(PageKit.Text("Code", "Contact", 80, true));
                _grid.Columns.Add(PageKit.TwoLine("City", "Name", "Sub", star: true));
                _grid.Columns.Add(PageKit.Text("Country", "ContactSub", 120));
                break;
            default:
                _add.Content = L.T("+ Add Supplier");
                _subtitle.Text = L.T("Where the tickets are bought, and what the agency owes each one.");
                _grid.Columns.Add(PageKit.TwoLine("Supplier", "Name", "Sub", star: true));
                _grid.Columns.Add(PageKit.TwoLine("Contact", "Contact", "ContactSub", 220));
                _grid.Columns.Add(PageKit.Text("Balance", "Balance", 130, true, false, true));
                _grid.Columns.Add(PageKit.Badge("Status", "State", 100));
                // The Balance column shows formatted text, so it sorts on the numeric
                // BalanceValue. Index 2 is the Balance column added just above.
                _grid.Columns[2].SortMemberPath = "BalanceValue";
                break;
        }
    }

    private void Refresh()
    {
        // Fills the columns if none exist yet, so the first fill works even before any tab
        // callback has run.
        if (_grid.Columns.Count == 0) Arrange();
        // Both the query and each row's Search text are lowercased with the invariant culture,
        // which makes matching a case-insensitive substring test. An empty query keeps every row.
        var q = _search.Text.Trim().ToLowerInvariant();
        IEnumerable<PartyRow> rows = _tab switch
        {
            "airlines" => TravelDb.Airlines.All().OrderBy(a => a.Code).Select(a => new PartyRow
            {
                Id = a.Id, Name = a.Name, Contact = a.Code, ContactSub = a.TicketPrefix, State = a.Active ? "" : "Inactive",
                Search = $"{a.Code} {a.Name} {a.TicketPrefix}".ToLowerInvariant()
            }),
            "airports" => TravelDb.Airports.All().OrderBy(a => a.Code).Select(a => new PartyRow
            {
                Id = a.Id, Name = a.City, Sub = a.Name, Contact = a.Code, ContactSub = a.Country,
                Search = $"{a.Code} {a.City} {a.Name} {a.Country}".ToLowerInvariant()
            }),
            _ => TravelDb.Suppliers.All().OrderBy(s => s.Name).Select(s =>
            {
                // A positive balance means the agency owes the supplier, and a negative one means
                // the supplier owes the agency. Any balance within 0.005 of zero shows as a dash
                // with no badge. For example, -12.50 shows "owes you" and 12.50 with the Credit
                // badge, while 12.50 shows the plain amount and Owes. Inactive outranks both
                // badges.
                var balance = TravelOps.SupplierBalance(s.Id);
                return new PartyRow
                {
                    Id = s.Id, Name = s.Name, Sub = L.T(s.Kind) + (s.AccountNumber.Length > 0 ? "  ·  " + s.AccountNumber : ""),
                    Contact = s.Phone, ContactSub = s.Email, BalanceValue = balance,
                    Balance = Math.Abs(balance) < 0.005m ? "—" : (balance < 0 ? L.T("owes you") + " " : "") + Fmt.Amount(Math.Abs(balance)),
                    State = !s.Active ? "Inactive" : balance > 0.005m ? "Owes" : balance < -0.005m ? "Credit" : "",
                    Search = $"{s.Name} {s.AccountNumber} {s.Phone} {s.Email}".ToLowerInvariant()
                };
            })
        };
        // The seed link is visible only on the airlines tab, and only while the airline table is
        // empty.
        _seed.Visibility = _tab == "airlines" && TravelDb.Airlines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // ToList runs the lazy query once, here. The footer counts the rows left after filtering.
        var list = rows.Where(r => q.Length == 0 || r.Search.Contains(q)).ToList();
        _grid.ItemsSource = list;
        _footer.Text = L.F("{0} shown", list.Count);
        // Redraws the open record's card with fresh data. If the record is gone, Open finds
        // nothing and closes the card.
        if (_openId.Length > 0) Open(_openId);
    }

    private void CloseDetail()
    {
        _openId = "";
        _detailColumn.Width = new GridLength(0);
    }

    /// <summary>
    /// Records the id, then rebuilds the card for the current tab. If the id has no record in that
    /// tab's table, it closes the card and returns.
    /// </summary>
    private void Open(string id)
    {
        _openId = id;
        _detail.Children.Clear();
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        switch (_tab)
        {
            case "airlines":
                if (TravelDb.Airlines.Get(id) is not { } a) { CloseDetail(); return; }
                _detail.Children.Add(Detail.Head(a.Code + "  " + a.Name, a.Active ? "" : "Inactive", CloseDetail));
                _detail.Children.Add(Detail.Facts(("Ticket prefix", a.TicketPrefix)));
                // Edit and Delete refresh only when the action reports a change. A delete closes
                // the detail before Refresh, so Refresh does not reopen the removed id.
                actions.Children.Add(Detail.Do("Edit", () => { if (TravelActions.EditAirline(id)) Refresh(); }, true));
                actions.Children.Add(Detail.Do("Delete", () => { if (TravelActions.DeleteAirline(id)) { CloseDetail(); Refresh(); } }));
                break;
            case "airports":
                if (TravelDb.Airports.Get(id) is not { } p) { CloseDetail(); return; }
                _detail.Children.Add(Detail.Head(p.Code + "  " + p.City, "", CloseDetail));
                _detail.Children.Add(Detail.Facts(("Airport name", p.Name), ("Country", p.Country)));
                actions.Children.Add(Detail.Do("Edit", () => { if (TravelActions.EditAirport(id)) Refresh(); }, true));
                actions.Children.Add(Detail.Do("Delete", () => { if (TravelActions.DeleteAirport(id)) { CloseDetail(); Refresh(); } }));
                break;
            default:
                if (TravelDb.Suppliers.Get(id) is not { } s) { CloseDetail(); return; }
                // A balance of zero or more is labelled "You owe", and the amount is shown as an
                // absolute value. The danger colour is used only above 0.005, so a zero balance
                // reads "You owe" in the success colour.
                var balance = TravelOps.SupplierBalance(id);
                _detail.Children.Add(Detail.Head(s.Name, s.Active ? "" : "Inactive", CloseDetail));
                _detail.Children.Add(Detail.Facts(("Kind", L.T(s.Kind)), ("Account", s.AccountNumber), ("Phone", s.Phone), ("Email", s.Email), ("Notes", s.Notes)));
                _detail.Children.Add(Detail.Line(L.T(balance >= 0 ? "You owe" : "Owes you"), Fmt.Money(Math.Abs(balance)),
                    balance > 0.005m ? NxColors.Danger : NxColors.Success, bold: true));
                // A null result from PaySupplier means nothing was paid, and the list is left as
                // it is.
                actions.Children.Add(Detail.Do("Pay supplier", () => { if (TravelActions.PaySupplier(id) != null) Refresh(); }, true));
                // The three entries call Statement with the same supplier id and differ only in
                // the mode string.
                actions.Children.Add(Detail.Menu("Statement",
                    ("View & Print", () => TravelActions.Statement(true, id, "view")),
                    ("Save as PDF", () => TravelActions.Statement(true, id, "pdf")),
                    ("Email PDF", () => TravelActions.Statement(true, id, "email"))));
                actions.Children.Add(Detail.Do("Edit", () => { if (TravelActions.EditSupplier(id)) Refresh(); }));
                actions.Children.Add(Detail.Do("Delete", () => { if (TravelActions.DeleteSupplier(id)) { CloseDetail(); Refresh(); } }));
                break;
        }
        _detail.Children.Add(actions);
        // The column widens to 380 only after the card is built. The early returns above leave it
        // closed.
        _detailColumn.Width = new GridLength(380);
    }
}
