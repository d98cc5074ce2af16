/*
 * Shows recorded ticket voids, refunds and reissues in a WPF list that can be filtered by search
 * text, change kind and period, with a side panel for one change. Refresh rebuilds the rows from
 * every stored change, reselects the open change, updates the footer totals and redraws the panel.
 * ShowDetail reloads the change named by _openId each time. The _filling flag stops the handlers
 * for the filters and the selection from running while the page sets those controls itself. The
 * page listens to TravelDb.Changed through a throttle only while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

/// <summary>Refunds &amp; Changes. Every void, refund and reissue, with the buttons that start one from a ticket number.</summary>
public sealed class ChangesPage : UserControl, INxPage
{
    private readonly TextBox _search;
    private readonly ComboBox _kind;
    private readonly PeriodPicker _period;
    private readonly DataGrid _grid;
    /// <summary>
    /// Database change notifications go through this throttle rather than calling Refresh directly.
    /// </summary>
    private readonly UiThrottle _refresh;

    /// <summary>
    /// True while code sets the search text, kind or grid selection itself, so the handlers that
    /// would call Refresh or Open do nothing.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Rows currently shown; Focus checks this list to decide whether a change is already visible.
    /// </summary>
    private List<ChangeRow> _rows = [];
    /// <summary>
    /// Id of the change shown in the side panel, or empty when the panel is closed.
    /// </summary>
    private string _openId = "";
    private readonly TextBlock _subtitle = new()
    { Text = L.T("Voids, refunds and reissues of issued tickets. Each one makes a credit note (void, refund) or an invoice (reissue), and updates the customer's and the supplier's balance.") };
    private readonly TextBlock _footer = PageKit.Footer();

    private readonly ScrollViewer _detail = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// A width of 0 hides the side panel; Open sets it to 400 and CloseDetail sets it back to 0.
    /// </summary>
    private readonly ColumnDefinition _detailColumn = new() { Width = new GridLength(0) };

    public ChangesPage()
    {
        _refresh = new UiThrottle(Dispatcher, Refresh);
        _search = PageKit.Search("Search ticket number, passenger, PNR...", Refresh);
        // The first entry has an empty id, which Refresh treats as no kind filter.
        _kind = Layout.Combo(180, new[] { new Pick("", L.T("All changes")) }.Concat(ChangeKinds.All.Select(k => new Pick(k, L.T(k)))), () => { if (!_filling) Refresh(); });
        _period = new PeriodPicker("Last 3 months", () => { if (!_filling) Refresh(); });

        // Each button refreshes the list only when ChangeByNumber returns true.
        var header = PageKit.Header("Refunds & Changes", _subtitle,
            PageKit.Plain("Void Ticket", () => { if (TravelActions.ChangeByNumber(ChangeKinds.Void)) Refresh(); }),
            PageKit.Plain("Reissue Ticket", () => { if (TravelActions.ChangeByNumber(ChangeKinds.Reissue)) Refresh(); }),
            PageKit.Primary("Refund Ticket", () => { if (TravelActions.ChangeByNumber(ChangeKinds.Refund)) Refresh(); }));

        _grid = PageKit.Grid(o => { if (o is ChangeRow r) Open(r.Id); });
        // Skipped during _filling because Refresh sets SelectedItem itself and must not reopen the
        // panel.
        _grid.SelectionChanged += (_, _) => { if (!_filling && _grid.SelectedItem is ChangeRow r) Open(r.Id); };
        _grid.Columns.Add(PageKit.TwoLine("Number", nameof(ChangeRow.Number), nameof(ChangeRow.When), 120, false));
        _grid.Columns.Add(PageKit.Badge("Change", nameof(ChangeRow.Kind), 100));
        _grid.Columns.Add(PageKit.TwoLine("Ticket", nameof(ChangeRow.Ticket), nameof(ChangeRow.Passenger), double.NaN, true));
        _grid.Columns.Add(PageKit.TwoLine("Booking", nameof(ChangeRow.Booking), nameof(ChangeRow.Customer), 230, false));
        _grid.Columns.Add(PageKit.Text("Customer amount", nameof(ChangeRow.Amount), 140, true, false, true));
        // The Number column sorts by the raw date, and the amount column sorts by the signed
        // decimal rather than by the formatted text with its + or − sign.
        _grid.Columns[0].SortMemberPath = nameof(ChangeRow.Sort);
        _grid.Columns[4].SortMemberPath = nameof(ChangeRow.AmountValue);

        Content = Layout.Page(header,
            Layout.Filters(_search, _kind, _period),
            Layout.ListWithDetail(_grid, _footer, _detailColumn, PageKit.Card(_detail, new Thickness(18, 14, 18, 14))));

        // The handler is added on Loaded and removed on Unloaded, so the page only refreshes while
        // it is shown.
        Loaded += (_, _) => TravelDb.Changed += _refresh.Request;
        Unloaded += (_, _) => TravelDb.Changed -= _refresh.Request;
    }

    public void OnNavigatedTo() => Refresh();

    /// <summary>Opens a change's panel, searching for its number first when the list does not show it.</summary>
    public void Focus(string id)
    {
        // An unknown id does nothing.
        var c = TravelDb.Change(id); if (c is null) return;
        // When the change is not listed, the search is set to its number and the kind is reset to
        // all. The filter handlers are silenced so that only one Refresh runs. A number of 3 or
        // more characters also makes the search ignore the period.
        if (!_rows.Any(r => r.Id == id))
        {
            _filling = true;
            _search.Text = c.Number;
            _kind.SelectedIndex = 0;
            _filling = false;
            Refresh();
        }
        // The panel opens even if the row is still not listed, because ShowDetail reads the change
        // straight from TravelDb.
        Open(id);
    }

    private void Refresh()
    {
        var q = _search.Text.Trim().ToLowerInvariant();
        // The cleaned ticket-number form of the query is matched only when it is at least 6
        // characters long.
        var qd = TicketNumbers.Clean(q);
        var (from, to) = _period.Range;
        var kind = (_kind.SelectedItem as Pick)?.Id ?? "";

        // A search of 3 or more characters scans every change ever recorded, ignoring the period.
        _rows = TravelDb.Changes.All()
            .Where(c => (q.Length >= 3 || c.Date >= from && c.Date < to) && (kind.Length == 0 || c.Kind == kind))
            .Select(c => { var b = TravelDb.Booking(c.BookingId); var customer = b is null ? "" : TravelDb.CustomerName(b.CustomerId); return new ChangeRow
            {
                Id = c.Id, Number = c.Number, When = Fmt.Date(c.Date), Sort = c.Date, Kind = c.Kind,
                Ticket = TicketNumbers.Show(c.TicketNumber) + (c.Kind == ChangeKinds.Reissue ? " → " + TicketNumbers.Show(c.NewTicketNumber) : ""),
                Passenger = c.PassengerName,
                Booking = b is null ? "" : b.Number + (b.Pnr.Length > 0 ? " · " + b.Pnr : ""),
                Customer = customer,
                Amount = (c.CustomerAmount >= 0 ? "+" : "−") + Fmt.Amount(Math.Abs(c.CustomerAmount)),
                AmountValue = c.CustomerAmount,
                Search = $"{c.Number} {c.TicketNumber} {c.NewTicketNumber} {c.PassengerName} {b?.Number} {b?.Pnr} {customer} {c.Reason}".ToLowerInvariant(),
            }; })
            .Where(r => q.Length == 0 || r.Search.Contains(q) || qd.Length >= 6 && r.Search.Contains(qd))
            .OrderByDescending(r => r.Sort)
            .ToList();

        // The grid is rebound and the open change is reselected under _filling. If that change is
        // no longer among the rows, the selection becomes null while the panel stays open.
        _filling = true;
        _grid.ItemsSource = _rows;
        _grid.SelectedItem = _rows.FirstOrDefault(r => r.Id == _openId);
        _filling = false;
        // The credited total negates the sum of the negative amounts. For example, rows of −50,
        // −30 and +20 give 80 credited and 20 charged.
        _footer.Text = L.F("Showing {0} changes", _rows.Count)
            + "  ·  " + L.F("{0} credited to customers, {1} charged",
                Fmt.Money(-_rows.Where(r => r.AmountValue < 0).Sum(r => r.AmountValue)),
                Fmt.Money(_rows.Where(r => r.AmountValue > 0).Sum(r => r.AmountValue)))
            + (q.Length >= 3 ? "  ·  " + L.T("searching all dates") : "  ·  " + _period.Describe());

        if (_openId.Length > 0) ShowDetail();   // refresh the open panel too, or it keeps a change that has since been undone
    }

    private void Open(string id) { _openId = id; _detailColumn.Width = new GridLength(400); ShowDetail(); }
    /// <summary>
    /// Clearing the selection does not reopen anything, because SelectionChanged only opens a
    /// ChangeRow.
    /// </summary>
    private void CloseDetail() { _openId = ""; _detailColumn.Width = new GridLength(0); _grid.SelectedItem = null; }

    private void ShowDetail()
    {
        // The change is loaded again on every call. If it is gone, for instance after Undo, the
        // panel closes.
        var c = TravelDb.Change(_openId);
        if (c is null) { CloseDetail(); return; }
        // These ids are captured by the menu lambdas, which read TravelDb again when clicked so
        // they act on current data.
        var id = c.Id;
        var booking = TravelDb.Booking(c.BookingId);

        var p = new StackPanel();
        p.Children.Add(Detail.Head($"{c.Number}", c.Kind, CloseDetail));
        p.Children.Add(PageKit.Muted($"{TicketNumbers.Show(c.TicketNumber)}  ·  {c.PassengerName}  ·  {Fmt.Date(c.Date)}", 13));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
        // A reissue produces an invoice, and a void or refund produces a credit note.
        actions.Children.Add(Detail.Menu(c.Kind == ChangeKinds.Reissue ? "Invoice" : "Credit note",
            TravelActions.DocMenu(() => { var x = TravelDb.Change(id); return x is null ? null : TravelActions.ChangeDoc(x); })));
        if (c.Kind == ChangeKinds.Reissue && booking is not null)
        {
            var bid = booking.Id; var lineId = c.TicketLineId;
            // Returns null when the booking or the reissued ticket line no longer exists.
            actions.Children.Add(Detail.Menu("New e-ticket", TravelActions.DocMenu(() =>
            { var b = TravelDb.Booking(bid); var t = b?.Tickets.FirstOrDefault(t => t.Id == lineId); return b is null || t is null ? null : TravelActions.TicketDoc(b, t); })));
        }
        // Pay Back appears only when the customer is owed more than half a cent, so an amount such
        // as −0.004 counts as zero.
        if (c.CustomerAmount < -0.005m && booking is not null)
        {
            var bid = booking.Id;
            // Success means that PayBack returned something other than null; Refresh is passed as
            // the follow-up.
            actions.Children.Add(Detail.Small("Pay Back", () => TravelActions.PayBack(bid) is not null, Refresh, primary: true));
        }
        // After an undo the panel is closed before the refresh, since the change no longer exists.
        actions.Children.Add(Detail.Small("Undo", () => TravelActions.UndoChange(id), () => { CloseDetail(); Refresh(); }, danger: true));
        p.Children.Add(actions);

        p.Children.Add(Detail.Facts(
            ("Booking", booking is null ? "" : booking.Number + "  ·  " + TravelOps.Describe(booking)),
            ("Customer", booking is null ? "" : TravelDb.CustomerName(booking.CustomerId)),
            ("New ticket", c.Kind == ChangeKinds.Reissue ? TicketNumbers.Show(c.NewTicketNumber) : ""),
            ("Reason", c.Reason),
            ("Entered by", c.AgentName),
            ("Notes", c.Notes)));

        p.Children.Add(Detail.Heading("Amounts"));
        // A reissue shows the fare difference and change fee, while a void or refund shows the
        // airline penalty, the airline refund and the customer refund.
        if (c.Kind == ChangeKinds.Reissue)
        {
            p.Children.Add(Detail.Line(L.T("Fare difference"), Fmt.Money(c.FareDifference)));
            p.Children.Add(Detail.Line(L.T("Airline change fee"), Fmt.Money(c.ChangePenalty)));
        }
        else
        {
            p.Children.Add(Detail.Line(L.T("Airline penalty"), Fmt.Money(c.AirlinePenalty)));
            p.Children.Add(Detail.Line(L.T("Airline refunds to you"), Fmt.Money(c.AirlineRefund)));
            p.Children.Add(Detail.Line(L.T("Refund to the customer"), Fmt.Money(c.CustomerRefund)));
        }
        p.Children.Add(Detail.Line(L.T("Agency fee"), Fmt.Money(c.AgencyFee)));
        // The VAT line appears only when VAT is not zero.
        if (c.Vat != 0) p.Children.Add(Detail.Line(L.T("VAT"), Fmt.Money(c.Vat)));
        p.Children.Add(Detail.Separator());
        // The label carries the direction and the amount is shown without a sign.
        p.Children.Add(Detail.Line(L.T(c.IsCredit ? "Customer's credit" : "Customer is charged"), Fmt.Money(Math.Abs(c.CustomerAmount)), bold: true));
        // The supplier balance keeps an explicit + or − because its sign is its direction.
        p.Children.Add(Detail.Line(L.T("Supplier balance"), (c.SupplierAmount >= 0 ? "+" : "−") + Fmt.Money(Math.Abs(c.SupplierAmount))));
        p.Children.Add(Detail.Line(L.T("Profit"), Fmt.Money(c.ProfitAmount)));

        if (booking is not null)
        {
            var bid = booking.Id;
            p.Children.Add(new Border { Height = 8 });
            // Nothing happens if MainWindow.Current is null.
            p.Children.Add(PageKit.LinkButton(L.F("Open booking {0} →", booking.Number), () => MainWindow.Current?.OpenBooking(bid)));
        }
        _detail.Content = p;
    }
}
