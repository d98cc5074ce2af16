/*
 * Creates or edits a customer or supplier payment. Changing the kind refills the parties through
 * FillParties, which refills the bookings through FillBookings, which then refreshes the balance
 * text. _filling is set during each refill so the selection handlers don't re-enter the chain.
 * Choosing a booking can fill in a zero amount from what that booking owes. OnSave checks the
 * input, copies the form onto the stored payment and hands it to TravelOps.SavePayment through
 * Commit.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

public sealed class PaymentEditor : EditorWindow
{
    private readonly Payment _p;
    private readonly ComboBox _kind = new();
    private readonly ComboBox _party = new();
    private readonly ComboBox _booking = new();
    private readonly ComboBox _method = new();
    private readonly DatePicker _date = new();
    private readonly TextBox _amount = new();
    private readonly TextBox _reference = new();
    private readonly TextBox _notes = new();
    private readonly TextBlock _partyLabel = new();
    private readonly TextBlock _info = new() { FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
    private bool _filling;

    public PaymentEditor(Payment p, bool isNew = false)
        : base(isNew ? (PaymentKinds.IsIncoming(p.Kind) ? "Receive Payment" : "Make Payment") : L.T("Payment ") + p.Number, 640)
    {
        _p = p;
        var kinds = Lists.Words(PaymentKinds.All);
        _kind.ItemsSource = kinds;
        // A stored kind or method that is not in the list falls back to the first entry.
        _kind.SelectedItem = kinds.OfType<Pick>().FirstOrDefault(k => k.Id == p.Kind) ?? kinds[0];
        var methods = Lists.Words(PaymentMethods.All);
        _method.ItemsSource = methods;
        _method.SelectedItem = methods.OfType<Pick>().FirstOrDefault(m => m.Id == p.Method) ?? methods[0];
        // A payment with no date yet starts on today.
        _date.SelectedDate = (p.Date == default ? AppClock.Now() : p.Date).Date;
        _amount.Text = Num.Show(p.Amount);
        _reference.Text = p.Reference;
        _notes.Text = p.Notes;
        foreach (var box in new Control[] { _kind, _party, _booking, _method, _date, _amount, _reference }) box.MinHeight = 32;
        _amount.TextAlignment = TextAlignment.Right;
        _notes.AcceptsReturn = true;
        _notes.TextWrapping = TextWrapping.Wrap;
        _notes.MinHeight = 56;

        Field("Kind", _kind, wide: true);
        var party = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        _partyLabel.FontWeight = FontWeights.SemiBold;
        _partyLabel.Margin = new Thickness(0, 0, 0, 4);
        party.Children.Add(_partyLabel);
        party.Children.Add(_party);
        AddElement(party, stretch: true);
        Field("Booking", _booking, wide: true);
        AddElement(_info, stretch: true);
        Field("Amount", _amount);
        Field("Date", _date);
        Field("Method", _method);
        Field("Reference", _reference, hint: "Cheque, transfer or card reference");
        Field("Notes", _notes, wide: true);

        FillParties();
        // These handlers ignore selection changes raised while the lists are being refilled.
        _kind.SelectionChanged += (_, _) => { if (!_filling) FillParties(); };
        _party.SelectionChanged += (_, _) => { if (!_filling) FillBookings(); };
        _booking.SelectionChanged += (_, _) => { if (_filling) return; SuggestAmount(); UpdateInfo(); };
        Loaded += (_, _) => _amount.Focus();
    }

    private string Kind => (_kind.SelectedItem as Pick)?.Id ?? PaymentKinds.Received;
    private bool ForCustomer => PaymentKinds.IsCustomer(Kind);

    private void FillParties()
    {
        _filling = true;
        var picked = Lists.Id(_party);   // the party chosen stays when the kind changes, if it is of the same sort
        // The current party stays only if it still exists in the new sort. Switching between two
        // customer kinds keeps the chosen customer; switching to a supplier kind falls back to the
        // payment's stored SupplierId.
        var keep = ForCustomer ? (TravelDb.Customer(picked) is not null ? picked : _p.CustomerId) : (TravelDb.Supplier(picked) is not null ? picked : _p.SupplierId);
        var parties = ForCustomer ? Lists.Customers(keep, false) : Lists.Suppliers(keep, false);
        _party.ItemsSource = parties;
        _party.SelectedItem = parties.OfType<Pick>().FirstOrDefault(x => x.Id == keep);
        _partyLabel.Text = L.T(ForCustomer ? "Customer" : "Supplier");
        _filling = false;
        FillBookings();
    }

    private void FillBookings()
    {
        _filling = true;
        var party = Lists.Id(_party);
        // The first entry has an empty id, meaning the payment is on account. It is selected when
        // the payment's booking is not in the list.
        var list = new List<object> { new Pick("", L.T("No booking (on account)")) };
        // Supplier payments list only issued bookings.
        var bookings = ForCustomer
            ? TravelDb.Bookings.All().Where(b => b.CustomerId == party)
            : TravelDb.Bookings.All().Where(b => b.SupplierId == party && b.IsIssued);
        // Cancelled bookings are hidden unless this payment is already linked to one. The list is
        // ordered newest first by issue date, or by creation time when never issued, and is capped
        // at 200.
        foreach (var b in bookings.Where(b => b.Status != BookingStatus.Cancelled || b.Id == _p.BookingId).OrderByDescending(b => b.IssueDate == DateTime.MinValue ? b.CreatedUtc : b.IssueDate).Take(200))
        {
            var due = TravelOps.Due(b);
            // Amounts within half a cent of zero count as settled, so a due of 0.004 shows "paid".
            // Supplier entries show the booking's cost instead.
            var owing = ForCustomer
                ? (b.IsIssued ? (due > 0.005m ? L.F("owes {0}", Fmt.Money(due)) : due < -0.005m ? L.F("credit {0}", Fmt.Money(-due)) : L.T("paid")) : L.T("reservation"))
                : Fmt.Money(Money.Cost(b));
            list.Add(new Pick(b.Id, $"{b.Number}  ·  {TravelOps.Describe(b)}  ·  {owing}"));
        }
        _booking.ItemsSource = list;
        _booking.SelectedItem = list.OfType<Pick>().FirstOrDefault(x => x.Id == _p.BookingId) ?? list[0];
        _filling = false;
        UpdateInfo();
    }

    /// <summary>Fill a zero amount with the booking's outstanding balance.</summary>
    private void SuggestAmount()
    {
        // Acts only when the amount parses as exactly zero, so a typed amount or unreadable text
        // is never replaced.
        if (!Num.TryDecimal(_amount.Text, out var a) || a != 0) return;
        // Supplier payments and on-account payments are never prefilled.
        if (TravelDb.Booking(Lists.Id(_booking)) is not { } b || !ForCustomer) return;
        var due = TravelOps.Due(b);
        // A receipt takes a positive due; a refund takes a negative due (a credit) as a positive
        // amount.
        if (Kind == PaymentKinds.Received && due > 0) _amount.Text = Num.Show(due);
        if (Kind == PaymentKinds.Refunded && due < 0) _amount.Text = Num.Show(-due);
    }

    private void UpdateInfo()
    {
        var id = Lists.Id(_party);
        if (id.Length == 0) { _info.Text = ""; return; }
        if (ForCustomer)
        {
            var balance = TravelOps.Balance(id);
            _info.Text = balance > 0.005m ? L.F("{0} owes {1} in total.", TravelDb.CustomerName(id), Fmt.Money(balance))
                : balance < -0.005m ? L.F("{0} has {1} credit.", TravelDb.CustomerName(id), Fmt.Money(-balance))
                : L.F("{0} owes nothing.", TravelDb.CustomerName(id));
            // The booking's remaining amount is shown as zero when it is overpaid.
            if (TravelDb.Booking(Lists.Id(_booking)) is { } b)
                _info.Text += "  " + L.F("Booking {0}: charged {1}, paid {2}, still to pay {3}.", b.Number, Fmt.Money(TravelOps.Charges(b)), Fmt.Money(TravelOps.Paid(b)), Fmt.Money(Math.Max(0, TravelOps.Due(b))));
        }
        else
        {
            var balance = TravelOps.SupplierBalance(id);
            _info.Text = balance > 0.005m ? L.F("You owe {0} {1}.", TravelDb.SupplierName(id), Fmt.Money(balance))
                : balance < -0.005m ? L.F("{0} owes you {1}.", TravelDb.SupplierName(id), Fmt.Money(-balance))
                : L.F("Nothing is owed to {0}.", TravelDb.SupplierName(id));
        }
    }

    protected override void OnSave()
    {
        if (!ReadDecimal(_amount, "the amount", out var amount)) return;
        if (Lists.Id(_party).Length == 0) { ShowError(ForCustomer ? "Choose the customer." : "Choose the supplier."); _party.Focus(); return; }
        // When editing, the copy held in TravelDb is changed if it still exists; otherwise the
        // passed payment is.
        var p = _p.Id.Length > 0 ? (TravelDb.Payments.Get(_p.Id) ?? _p) : _p;
        p.Kind = Kind;
        var date = _date.SelectedDate ?? AppClock.Now().Date;
        // An unchanged day keeps the original timestamp; a new day uses the current time for today
        // and noon for any other day.
        p.Date = p.Date != DateTime.MinValue && p.Date.Date == date ? p.Date : (date == AppClock.Now().Date ? AppClock.Now() : date.AddHours(12));
        // The other party's id is cleared, so the payment refers to only one party.
        if (ForCustomer) { p.CustomerId = Lists.Id(_party); p.SupplierId = ""; }
        else { p.SupplierId = Lists.Id(_party); p.CustomerId = ""; }
        // An empty id here means the payment is on account.
        p.BookingId = Lists.Id(_booking);
        p.Method = Lists.Id(_method);
        p.Amount = amount;
        p.Reference = _reference.Text;
        p.Notes = _notes.Text;
        Commit("Save payment", ok => TravelOps.SavePayment(p, ok));
    }
}
