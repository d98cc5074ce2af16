/*
 * Lists every recorded payment in a filterable grid, with a detail pane for the one that is open.
 * Refresh rebuilds the rows from TravelDb.Payments by period, kind and search text, then updates
 * the grid, the footer totals and, if one is open, the detail pane. While code sets controls or
 * the grid selection itself, _filling is true, and the kind, period and selection handlers check
 * it to skip nested refreshes and opens. The header actions and Focus refresh the list and then
 * call Open, which widens the detail column and builds the pane in ShowDetail from the stored
 * payment.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

/// <summary>
/// One grid row: display text plus Sort and AmountValue, which the Number and Amount columns sort
/// by instead of their formatted text.
/// </summary>
public sealed class PaymentRow
{
    public string Id { get; init; } = "";
    public string Number { get; init; } = "";
    public string When { get; init; } = "";
    public DateTime Sort { get; init; }
    public string Kind { get; init; } = "";
    public string Party { get; init; } = "";
    public string PartySub { get; init; } = "";
    public string Booking { get; init; } = "";
    public string Method { get; init; } = "";
    public string Amount { get; init; } = "";
    public decimal AmountValue { get; init; }
    /// <summary>
    /// Lower-cased number, party, reference, booking number, PNR and method, matched with Contains
    /// against the query in Refresh.
    /// </summary>
    public string Search { get; init; } = "";
}

/// <summary>
/// Every payment, customer and supplier alike: their number, and a way to see and hand over
/// the voucher or receipt after the fact.
/// </summary>
public sealed class PaymentsPage : UserControl, INxPage
{
    private readonly TextBox _search;
    private readonly ComboBox _kind;
    private readonly PeriodPicker _period;
    private readonly DataGrid _grid;
    /// <summary>
    /// Wraps Refresh and is fed by TravelDb.Changed while the page is loaded.
    /// </summary>
    private readonly UiThrottle _refresh;
    /// <summary>
    /// The rows currently shown; Focus checks it to see whether a payment is visible.
    /// </summary>
    private List<PaymentRow> _rows = [];
    /// <summary>
    /// True while the page itself changes filters or selection, so handlers that check it do not
    /// refresh or open again.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Id of the payment shown in the detail pane; empty means the pane is closed.
    /// </summary>
    private string _openId = "";

    private readonly TextBlock _subtitle = new();
    private readonly TextBlock _footer = PageKit.Footer();
    private readonly ScrollViewer _detail = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Width 0 hides the detail pane; Open sets it to 400.
    /// </summary>
    private readonly ColumnDefinition _detailColumn = new() { Width = new GridLength(0) };

    public PaymentsPage()
    {
        _refresh = new UiThrottle(Dispatcher, Refresh);
        _search = PageKit.Search("Search number, customer, supplier, reference...", Refresh);
        // The first entry has an empty id, meaning all kinds; Focus resets to it with index 0.
        _kind = Layout.Combo(220, [new Pick("", L.T("All payments")), .. PaymentKinds.All.Select(k => new Pick(k, L.T(k)))],
            () => { if (!_filling) Refresh(); });
        _period = new PeriodPicker("This month", () => { if (!_filling) Refresh(); });

        var header = PageKit.Header("Payments", _subtitle,
            PageKit.Plain("Pay Supplier", () => Opened(TravelActions.PaySupplier(""))),
            PageKit.Plain("Pay Back to Customer", () => Opened(TravelActions.PayBack("", ""))),
            PageKit.Primary("+ Receive Payment", () => Opened(TravelActions.ReceivePayment("", ""))));

        _grid = PageKit.Grid(o => { if (o is PaymentRow row) Open(row.Id); });
        // A selection made by Refresh or CloseDetail is skipped, either through _filling or
        // because the item is null.
        _grid.SelectionChanged += (_, _) => { if (!_filling && _grid.SelectedItem is PaymentRow p) Open(p.Id); };
        _grid.Columns.Add(PageKit.TwoLine("Number", "Number", "When", 120));
        _grid.Columns.Add(PageKit.Badge("Payment", "Kind", 190));
        _grid.Columns.Add(PageKit.TwoLine("From / to", "Party", "PartySub", double.NaN, true));
        _grid.Columns.Add(PageKit.Text("Booking", "Booking", 170));
        _grid.Columns.Add(PageKit.Text("Method", "Method", 120));
        _grid.Columns.Add(PageKit.Text("Amount", "Amount", 120, true, false, true));
        // Sort the Number column by the date and the Amount column by the signed decimal, so "−"
        // amounts order numerically.
        _grid.Columns[0].SortMemberPath = nameof(PaymentRow.Sort);
        _grid.Columns[5].SortMemberPath = nameof(PaymentRow.AmountValue);

        var detail = PageKit.Card(_detail, new Thickness(18, 14, 18, 14));
        Content = Layout.Page(header, Layout.Filters(_search, _kind, _period),
            Layout.ListWithDetail(_grid, _footer, _detailColumn, detail));

        // Subscribed only while the page is loaded, and removed on unload so the static event
        // stops reaching this page.
        Loaded += (_, _) => TravelDb.Changed += _refresh.Request;
        Unloaded += (_, _) => TravelDb.Changed -= _refresh.Request;
    }

    public void OnNavigatedTo() => Refresh();

    // Action → refresh → open the payment you just recorded.
    private void Opened(string? id)
    {
        // A null id ends here without refreshing or opening anything.
        if (id is null) return;
        Refresh();
        Focus(id);
    }

    /// <summary>Filter down to one payment and open it.</summary>
    public void Focus(string id)
    {
        // An id with no stored payment does nothing.
        if (TravelDb.Payment(id) is null) return;
        // Clear search and kind but keep the period, then refresh to see whether the payment
        // appears.
        if (_rows.All(r => r.Id != id))
        {
            _filling = true;
            _search.Text = "";
            _kind.SelectedIndex = 0;
            _filling = false;
            Refresh();
            // The payment may have fallen outside the period — widen to its own number so the
            // click never lands on a row that isn't there.
            if (_rows.All(r => r.Id != id) && TravelDb.Payment(id) is { } p)
            {
                _filling = true;
                // Searching by its number drops the period filter, but only when the number has at
                // least three characters.
                _search.Text = p.Number;
                _filling = false;
                Refresh();
            }
        }
        // Opens even if the row is still hidden, because ShowDetail reads the payment straight
        // from TravelDb.
        Open(id);
    }

    private void Refresh()
    {
        var kind = (_kind.SelectedItem as Pick)?.Id ?? "";
        // A query of 1–2 characters filters by text within the period; 3 or more searches all
        // dates; empty applies no text filter.
        var q = _search.Text.Trim().ToLowerInvariant();
        var (from, to) = _period.Range;

        _rows = TravelDb.Payments.All()
            // A search reaches back through everything.
            .Where(p => (q.Length >= 3 || (p.Date >= from && p.Date < to)) &&
                        (kind.Length == 0 || p.Kind == kind))
            .Select(p =>
            {
                // The kind decides whether the party is looked up as a customer or as a supplier.
                var customer = PaymentKinds.IsCustomer(p.Kind);
                var party = customer ? TravelDb.CustomerName(p.CustomerId) : TravelDb.SupplierName(p.SupplierId);
                var booking = TravelDb.Booking(p.BookingId);
                // Incoming 50 gives Amount "50" (as Fmt formats it) and AmountValue 50; outgoing
                // gives "−50" and −50.
                return new PaymentRow
                {
                    Id = p.Id, Number = p.Number, When = Fmt.Date(p.Date), Sort = p.Date,
                    Kind = p.Kind, Party = party,
                    PartySub = L.T(customer ? "Customer" : "Supplier") +
                               (p.ReceivedBy.Length > 0 ? "  ·  " + p.ReceivedBy : ""),
                    Booking = booking is null ? L.T("on account") : booking.Number + (booking.Pnr.Length > 0 ? " · " + booking.Pnr : ""),
                    Method = L.T(p.Method) + (p.Reference.Length > 0 ? " · " + p.Reference : ""),
                    Amount = (PaymentKinds.IsIncoming(p.Kind) ? "" : "−") + Fmt.Amount(p.Amount),
                    AmountValue = PaymentKinds.IsIncoming(p.Kind) ? p.Amount : -p.Amount,
                    Search = $"{p.Number} {party} {p.Reference} {booking?.Number} {booking?.Pnr} {p.Method}".ToLowerInvariant()
                };
            }).Where(r => q.Length == 0 || r.Search.Contains(q)).OrderByDescending(r => r.Sort).ToList();

        _filling = true;
        _grid.ItemsSource = _rows;
        // Restore the open row's selection under _filling so SelectionChanged does not call Open;
        // if that row is filtered out, nothing is selected but the pane stays.
        _grid.SelectedItem = _rows.FirstOrDefault(r => r.Id == _openId);
        _filling = false;

        // Money in and out for the period on the filters, so a cashier can balance a till.
        var shown = _rows.Select(r => TravelDb.Payment(r.Id)).Where(p => p is not null).Cast<Payment>().ToList();
        // Both totals sum the positive stored amounts, split by direction: receipts of 100 and 30
        // plus a payout of 40 give in 130 and out 40.
        var cashIn = shown.Where(p => PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount);
        var cashOut = shown.Where(p => !PaymentKinds.IsIncoming(p.Kind)).Sum(p => p.Amount);

        _subtitle.Text = L.T("Money received from customers, paid back to them, and paid to suppliers. Every payment gets a receipt or voucher number.");
        // The footer ends with the same period-or-all-dates rule that the filter used.
        _footer.Text = L.F("Showing {0} payments", _rows.Count) + "  ·  " + L.F("in {0}", Fmt.Money(cashIn)) +
                       "  ·  " + L.F("out {0}", Fmt.Money(cashOut)) +
                       (q.Length >= 3 ? "  ·  " + L.T("searching all dates") : "  ·  " + _period.Describe());

        // A payment that is gone (e.g. deleted) closes its detail.
        if (_openId.Length > 0) ShowDetail();
    }

    /// <summary>
    /// Widens the column first, then builds the pane for this id.
    /// </summary>
    private void Open(string id) { _openId = id; _detailColumn.Width = new GridLength(400); ShowDetail(); }
    private void CloseDetail() { _openId = ""; _detailColumn.Width = new GridLength(0); _grid.SelectedItem = null; }

    private void ShowDetail()
    {
        // A payment that no longer exists closes the pane instead of drawing it.
        var p = TravelDb.Payment(_openId);
        if (p is null) { CloseDetail(); return; }
        // Buttons keep only the id and reload the payment when clicked, so edits are picked up and
        // a deleted payment gives null.
        var id = p.Id;
        var customer = PaymentKinds.IsCustomer(p.Kind);

        var column = new StackPanel();
        column.Children.Add(Detail.Head(Fmt.Money(p.Amount), p.Kind, CloseDetail));
        column.Children.Add(PageKit.Muted(p.Number + "  ·  " + Fmt.DateTime(p.Date), 13));

        // Re-print after handing over the copy.
        var docs = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
        // Label follows direction: incoming shows Receipt, outgoing shows Voucher.
        docs.Children.Add(Detail.Menu(PaymentKinds.IsIncoming(p.Kind) ? "Receipt" : "Voucher",
            TravelActions.DocMenu(() => TravelDb.Payment(id) is { } pp ? TravelActions.PaymentDoc(pp) : null)));
        docs.Children.Add(Detail.Small("Edit", () => TravelActions.EditPayment(id), Refresh));
        // Delete closes the pane before refreshing, so Refresh does not try to show it again.
        docs.Children.Add(Detail.Small("Delete", () => TravelActions.DeletePayment(id), () => { CloseDetail(); Refresh(); }, danger: true));
        column.Children.Add(docs);

        var booking = TravelDb.Booking(p.BookingId);
        column.Children.Add(Detail.Facts(
            (customer ? "Customer" : "Supplier", customer ? TravelDb.CustomerName(p.CustomerId) : TravelDb.SupplierName(p.SupplierId)),
            ("Booking", booking is null ? L.T("on account") : booking.Number + "  ·  " + TravelOps.Describe(booking)),
            ("Method", L.T(p.Method)),
            ("Reference", p.Reference),
            ("Recorded by", p.ReceivedBy),
            ("Notes", p.Notes)));

        // Money against a booking always shows where that booking stands.
        if (booking is not null)
        {
            var bid = booking.Id;
            column.Children.Add(Detail.Heading("Booking"));
            column.Children.Add(Detail.Line(L.T("Charged"), Fmt.Money(TravelOps.Charges(booking))));
            column.Children.Add(Detail.Line(L.T("Paid"), Fmt.Money(TravelOps.Paid(booking))));
            // Due is shown no lower than zero; any value up to 0.005 counts as settled, so 0.004
            // shows green.
            column.Children.Add(Detail.Line(L.T("Still to pay"), Fmt.Money(Math.Max(0, TravelOps.Due(booking))),
                TravelOps.Due(booking) > 0.005m ? NxColors.Danger : NxColors.Success, bold: true));
            column.Children.Add(PageKit.LinkButton(L.F("Open booking {0} →", booking.Number), () => MainWindow.Current?.OpenBooking(bid)));
        }

        if (customer)
        {
            // What this customer still owes across everything, after this payment.
            var balance = TravelOps.Balance(p.CustomerId);
            column.Children.Add(Detail.Heading("Customer account"));
            // A negative balance is credit shown as a positive amount: −20 reads Credit 20; within
            // ±0.005 it reads Owes in total, in green.
            column.Children.Add(Detail.Line(L.T(balance < -0.005m ? "Credit" : "Owes in total"), Fmt.Money(Math.Abs(balance)),
                balance > 0.005m ? NxColors.Danger : NxColors.Success, bold: true));
        }

        // The whole pane is rebuilt and replaced on each call.
        _detail.Content = column;
    }
}
