/*
 * Records a void, refund or reissue against one ticket line of a booking. The constructor builds
 * the form and wires change handlers, then calls Arrange, which shows the refund or the reissue
 * fields for the chosen kind, fetches penalty advice through ApplyRules and fills suggested
 * refunds through Suggest. Three flags keep automatic values from overwriting the operator's
 * input: _setting marks writes made by code, _penaltyTyped protects a typed penalty, and
 * _refundsTyped protects typed refunds. Update rebuilds the money summary after each edit. OnSave
 * checks the amounts for the current kind and passes a TicketChange to TravelOps.SaveChange
 * through Commit.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>Record a void, refund or reissue of a ticket and the supplier and customer amounts it moves.</summary>
public sealed class ChangeEditor : EditorWindow
{
    private readonly Booking _b;
    private readonly TicketLine _t;
    private readonly ComboBox _kind;
    private readonly DatePicker _date;
    private readonly TextBox _penalty; // airline cancellation fee
    private readonly TextBox _fee; // your own fee
    private readonly TextBox _airlineRefund; // what the airline refunds you
    private readonly TextBox _customerRefund; // what you refund the customer
    private readonly TextBox _newNumber; // reissue
    private readonly TextBox _fareDiff; // reissue: extra fare + taxes
    private readonly TextBox _changePenalty; // reissue: airline change fee
    private readonly TextBox _reason;
    private readonly TextBox _notes;
    private readonly TextBlock _summary = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly FrameworkElement[] _refundFields, _reissueFields;
    private readonly Border _rulesBox;
    private readonly TextBlock _rulesNote = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = NxColors.Text };
    /// <summary>True once the operator typed the airline penalty themselves, so the fare agreement defaults stop replacing it.</summary>
    private bool _penaltyTyped;
    /// <summary>
    /// True once an airline or customer refund is typed; while set, edits to the penalty or fee no
    /// longer re-run Suggest. Changing the kind clears it.
    /// </summary>
    private bool _refundsTyped;
    /// <summary>
    /// Set around text that code writes, so the TextChanged handlers don't count those writes as
    /// typing.
    /// </summary>
    private bool _setting;

    public ChangeEditor(Booking b, TicketLine t, string kind) : base(L.T(kind) + " " + L.T("ticket") + " " + TicketNumbers.Show(t.TicketNumber), 680)
    {
        _b = b; _t = t;
        Subtitle = L.F("{0}  ·  {1}  ·  issued {2}  ·  the customer paid {3} for this ticket", t.Name, b.Route, Fmt.Date(b.IssueDate), Fmt.Money(Money.Total(b, t)));

        var kinds = Lists.Words(ChangeKinds.All);
        // Preselects the kind this window was opened for; if no item has that id, nothing is
        // selected and Kind falls back to Refund.
        _kind = Field("What happened", Choice(kinds, kinds.OfType<Pick>().FirstOrDefault(k => k.Id == kind), false));
        _date = Field("Date", Date(AppClock.Now().Date));

        Section("Amounts", L.F("In {0}. The airline's amounts come from the GDS refund or reissue screen.", Fmt.Currency));
        // Rules the loaded fare agreement sets for this ticket and date, shown as soon as they exist.
        _rulesBox = new Border { Background = NxColors.PrimarySoft, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10), Child = _rulesNote };
        // Starts empty; ApplyRules shows this box only when the agreement returns a non-empty
        // note.
        AddElement(_rulesBox, true);
        _penalty = Field("Airline penalty", Text(), false, "What the airline keeps (cancellation fee)");
        _fee = Field("Agency fee", Text(), false, "Your own fee for the change (VAT is added)");
        _airlineRefund = Field("Airline refunds to you", Text(), false, "Lowers what you owe the supplier");
        _customerRefund = Field("Refund to the customer", Text(), false, "Becomes the customer's credit (pay it back from Payments)");
        _newNumber = Field("New ticket number", Text("", 20), false, "13 digits");
        _fareDiff = Field("Fare difference", Text(), false, "Extra fare and taxes for the new flights");
        _changePenalty = Field("Airline change fee", Text(), false, "The airline's penalty for the change");
        EndRow();
        // Wrap takes each box's parent, the container Field placed it in, so Arrange collapses the
        // whole field rather than only the text box.
        _refundFields = [Wrap(_penalty), Wrap(_airlineRefund), Wrap(_customerRefund)];
        _reissueFields = [Wrap(_newNumber), Wrap(_fareDiff), Wrap(_changePenalty)];
        AddElement(new Border { Background = NxColors.NeutralSoft, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 12), Child = _summary }, true);
        _reason = Field("Reason", Text("", 200), true, "e.g. Passenger cancelled, date change, name correction");
        _notes = Field("Notes", Multiline(), true);

        // Changing a change resets to that change's defaults.
        _kind.SelectionChanged += (_, _) => { _refundsTyped = false; Arrange(); };
        _date.SelectedDateChanged += (_, _) => ApplyRules();
        // A penalty the operator typed is kept from being replaced by the agreement's default.
        _penalty.TextChanged += (_, _) => { if (!_setting) _penaltyTyped = true; };
        _changePenalty.TextChanged += (_, _) => { if (!_setting) _penaltyTyped = true; };
        // The refunds follow the penalty and fee, until a refund itself is typed.
        foreach (var c in new[] { _penalty, _fee })
            c.TextChanged += (_, _) => { if (!_refundsTyped) Suggest(); Update(); };
        foreach (var c in new[] { _airlineRefund, _customerRefund })
            c.TextChanged += (_, _) => { if (!_setting) _refundsTyped = true; Update(); };
        foreach (var c in new[] { _fareDiff, _changePenalty })
            c.TextChanged += (_, _) => Update();
        // Reformats the number only when it is valid; invalid text is left as typed for the
        // operator to correct.
        _newNumber.LostFocus += (_, _) => { if (TicketNumbers.IsValid(_newNumber.Text)) _newNumber.Text = TicketNumbers.Show(_newNumber.Text); };

        Arrange();
        // Focuses the first field shown for the kind: the new number for a reissue, otherwise the
        // airline penalty.
        Loaded += (_, _) => (Kind == ChangeKinds.Reissue ? (Control)_newNumber : _penalty).Focus();
    }

    private static FrameworkElement Wrap(Control c) => (FrameworkElement)c.Parent;
    private string Kind => (_kind.SelectedItem as Pick)?.Id ?? ChangeKinds.Refund;

    /// <summary>
    /// Runs at start and on every kind change. It clears _penaltyTyped so the new kind can take the
    /// rule's penalty. ApplyRules runs before Suggest so suggested refunds are based on that
    /// penalty. Voids also get suggestions; reissues don't.
    /// </summary>
    private void Arrange()
    {
        var reissue = Kind == ChangeKinds.Reissue;
        foreach (var f in _refundFields) f.Visibility = reissue ? Visibility.Collapsed : Visibility.Visible;
        foreach (var f in _reissueFields) f.Visibility = reissue ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Content = L.T(Kind == ChangeKinds.Void ? "Void Ticket" : Kind == ChangeKinds.Refund ? "Refund Ticket" : "Reissue Ticket");
        _penaltyTyped = false;
        ApplyRules();
        if (!reissue) Suggest();
        Update();
    }

    /// <summary>Show the agreement rules that apply, and fill in their penalty unless the operator typed one.</summary>
    private void ApplyRules()
    {
        // Returns early if called before _rulesBox has been created.
        if (_rulesBox is null) return;
        var d = _date.SelectedDate ?? AppClock.Now().Date;
        // Today keeps the current time; any other day is placed at 12:00, so a date three days
        // back becomes noon on that day. OnSave stamps the change with the same rule, so the rules
        // shown match the saved date.
        var at = d == AppClock.Now().Date ? AppClock.Now() : d.AddHours(12);
        var (penalty, note) = TravelOps.RuleAdvice(Kind, _b, _t, at);
        _rulesNote.Text = note; _rulesBox.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The note is refreshed even when no penalty is filled in, because there is no advised
        // amount or the operator typed one.
        if (penalty is not { } amount || _penaltyTyped) return;
        _setting = true;
        // A reissue's penalty is the airline change fee; a refund's is the airline penalty. Voids need none.
        if (Kind == ChangeKinds.Reissue) _changePenalty.Text = Num.Show(amount);
        else if (Kind == ChangeKinds.Refund) _penalty.Text = Num.Show(amount);
        _setting = false;
    }

    /// <summary>
    /// Empty or unparseable text counts as 0, and negative values are raised to 0, so "-50" reads
    /// as 0.
    /// </summary>
    private static decimal Amount(TextBox b) => Num.TryDecimal(b.Text, out var d) ? Math.Max(0, d) : 0;

    /// <summary>The defaults for this kind, leaving what the operator typed untouched.</summary>
    private void Suggest()
    {
        // Suggest's third result is not used here.
        var (airline, customer, _) = TravelOps.Suggest(Kind, _b, _t, Amount(_penalty), Amount(_fee));
        _setting = true; _airlineRefund.Text = Num.Show(airline); _customerRefund.Text = Num.Show(customer); _setting = false;
    }

    /// <summary>The booking's supplier and customer balances before and after this change.</summary>
    private void Update()
    {
        // VAT is charged only on the agency fee, using the percentage and the setting from
        // Fmt.Settings.
        var vat = Money.FeeVat(Amount(_fee), Fmt.Settings.VatPercent, Fmt.Settings.VatOn);
        if (Kind == ChangeKinds.Reissue)
        {
            // For example, with a fare difference of 100, a change fee of 50, a fee of 20 and
            // FeeVat returning 4, the customer is charged 174 and the supplier is owed 150.
            var charge = Amount(_fareDiff) + Amount(_changePenalty) + Amount(_fee) + vat;
            _summary.Text = L.F("The customer is charged {0}", Fmt.Money(charge)) + (vat > 0 ? " " + L.F("(VAT {0})", Fmt.Money(vat)) : "") + ".  "
                + L.F("You owe the supplier {0} more.", Fmt.Money(Amount(_fareDiff) + Amount(_changePenalty))) + "  "
                + L.T("An invoice is made for the reissue; the ticket keeps its old number in its history.");
            return;
        }
        // For example, with an airline refund of 400, a customer refund of 330 and VAT of 4, the
        // effect on profit is 66.
        var saved = Amount(_airlineRefund) - Amount(_customerRefund) - vat;
        _summary.Text = L.F("The customer gets {0} back as credit", Fmt.Money(Amount(_customerRefund))) + (vat > 0 ? " " + L.F("(after the agency fee and VAT {0})", Fmt.Money(vat)) : "") + ".  "
            + L.F("Your supplier balance goes down by {0}.", Fmt.Money(Amount(_airlineRefund))) + "  "
            + L.F("Effect on profit: {0}.", Fmt.Money(saved)) + "  "
            + L.T("A credit note is made.");
    }

    protected override void OnSave()
    {
        var reissue = Kind == ChangeKinds.Reissue;
        // Only the fields shown for this kind are checked; a void uses the refund set. Saving
        // stops at the first field that fails ReadDecimal.
        foreach (var (box, what) in reissue
            ? new (TextBox, string)[] { (_fareDiff, "the fare difference"), (_changePenalty, "the airline change fee"), (_fee, "the agency fee") }
            : [(_penalty, "the airline penalty"), (_fee, "the agency fee"), (_airlineRefund, "the airline refund"), (_customerRefund, "the refund to the customer")])
            if (!ReadDecimal(box, what, out _)) return;
        // Every amount is stored whatever the kind, hidden fields included. They are read through
        // Amount, so unchecked text in a hidden field is stored as 0.
        var c = new TicketChange
        {
            Kind = Kind, BookingId = _b.Id, TicketLineId = _t.Id, Reason = _reason.Text, Notes = _notes.Text,
            AirlinePenalty = Amount(_penalty), AgencyFee = Amount(_fee), AirlineRefund = Amount(_airlineRefund), CustomerRefund = Amount(_customerRefund),
            NewTicketNumber = _newNumber.Text, FareDifference = Amount(_fareDiff), ChangePenalty = Amount(_changePenalty)
        };
        var date = _date.SelectedDate ?? AppClock.Now().Date;
        c.Date = date == AppClock.Now().Date ? AppClock.Now() : date.AddHours(12);
        Commit(L.T(Kind) + " " + L.T("ticket"), ok => TravelOps.SaveChange(c, ok));
    }
}
