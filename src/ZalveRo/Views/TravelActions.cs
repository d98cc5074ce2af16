/*
 * Gathers the actions the screens can take on travel records: permission checks, the editor
 * dialogs for customers, passengers, suppliers, airlines, airports, bookings, payments and ticket
 * changes, flight-status checks, WhatsApp messages and document output. Most record actions look
 * the record up first, then call Allowed, then open a modal editor owned by the main window. Add
 * methods return the id the editor reports, and edit and delete methods return whether the dialog
 * was confirmed. Deletes go through Delete, which asks first and then runs the given operation
 * through Ops.Run. Documents are described by Doc records and handed to View, Pdf or Email, and
 * Pdf and Email share MakePdf, which uses the static _making flag to run one PDF build at a time.
 */
using System.IO;

using System.Windows;

using ZalveRo.Services;

using ZalveRo.Ui;

using ZalveRo.Views.Editors;



namespace ZalveRo.Views;



/// <summary>

/// Everything the screens can do to a travel record, kept in one place so the

/// list windows and the Customer / Supplier hubs share the same behaviour.

/// </summary>

public static class TravelActions

{

    /// <summary>
    /// Set while MakePdf is building a file. A second MakePdf call made while it is set returns
    /// null at once, so an overlapping request from Pdf, Email or WhatsAppItinerary is dropped
    /// without a message rather than queued.
    /// </summary>
    private static bool _making;



    /// <summary>
    /// Every dialog here is owned by the application's main window. The value is null when there is
    /// no current application or no main window.
    /// </summary>
    private static Window? Owner => Application.Current?.MainWindow;



    // ---- Access ----



    public static bool Allowed(Permission permission)

    {

        // Returns true only when the current role has the permission. Every other path shows a
        // message and returns false, so callers can place it in an && chain after their record
        // lookup.
        if (AccessControl.Can(permission)) return true;

        // A licence block is reported ahead of the role message, and the user may jump straight to
        // the licence page. The action is still refused either way, so it has to be started again
        // after licensing.
        if (AccessControl.BlockedByLicence(permission))

        {

            if (Ops.Confirm(Owner, AppLicense.Current.BlockedMessage + L.T("\n\nOpen Settings › License now?"), "Read-only"))

                MainWindow.Current?.OpenSettings("license");

            return false;

        }

        // Both the role and the permission description go through L.T before they are formatted,
        // so the message is translated as a whole.
        Ops.Show(Owner, L.F("Your role ({0}) cannot {1}. Ask an Administrator.",
            L.T(AuditTrail.CurrentRole), L.T(AccessControl.Describe(permission))),
            "Not allowed", MessageBoxButton.OK, MessageBoxImage.Information);

        return false;

    }



    /// <summary>
    /// True only when ShowDialog returns true. A false or null result, as happens when the window
    /// is simply closed, counts as cancelled.
    /// </summary>
    private static bool Show(EditorWindow editor)

    {

        editor.Owner = Owner;

        return editor.ShowDialog() == true;

    }



    /// <summary>
    /// ResultId is read only after a confirmed dialog. A cancelled dialog gives null, and that is
    /// what every Add method returns.
    /// </summary>
    private static string? ShowId(EditorWindow editor) => Show(editor) ? editor.ResultId : null;



    /// <summary>
    /// A guard that shows the message when ok is false and hands ok back unchanged. It can
    /// therefore sit inside an &amp;&amp; chain, as in EditBooking, or be negated for an early
    /// return.
    /// </summary>
    private static bool Need(bool ok, string message, string title)

    {

        if (!ok) Ops.Show(Owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        return ok;

    }



    /// <summary>
    /// The type label is translated and used both in the prompt and in the title, while the
    /// record's name is shown as it is. The method returns true only when the user confirms and the
    /// operation succeeds.
    /// </summary>
    public static bool Delete(string what, string name, Func<OpResult> delete)

    {

        if (!Ops.Confirm(Owner, L.F("Delete {0} {1}?\n\nThis cannot be undone (backups still have it).",
            L.T(what), name), L.T("Delete ") + L.T(what))) return false;

        // The lambda ignores the argument that Ops.Run passes in. The delete counts as done when
        // Ops.Run gives back any non-null result.
        return Ops.Run(Owner, L.T("Delete ") + L.T(what), _ => delete()) is not null;

    }



    // ---- Customers and passengers ----



    public static string? AddCustomer() => !Allowed(Permission.EditCustomers) ? null

        : ShowId(new CustomerEditor(null));



    /// <summary>
    /// The order of the &amp;&amp; terms matters. An unknown id returns false without any
    /// permission message, and the permission check runs before the editor opens.
    /// </summary>
    public static bool EditCustomer(string id)

    {

        Customer? x = TravelDb.Customers.Get(id);

        return x is not null && Allowed(Permission.EditCustomers) && Show(new CustomerEditor(x));

    }



    /// <summary>
    /// Deleting needs DeleteRecords, not the EditCustomers permission that adding and editing use.
    /// </summary>
    public static bool DeleteCustomer(string id)

    {

        Customer? x = TravelDb.Customers.Get(id);

        return x is not null && Allowed(Permission.DeleteRecords)

            && Delete("customer", x.Name, () => TravelOps.DeleteCustomer(id));

    }



    /// <summary>
    /// Passengers are guarded by the same EditCustomers permission as customers. The customerId is
    /// handed straight to the editor.
    /// </summary>
    public static string? AddPassenger(string customerId = "") => !Allowed(Permission.EditCustomers) ? null

        : ShowId(new PassengerEditor(null, customerId));



    public static bool EditPassenger(string id)

    {

        Passenger? x = TravelDb.Passengers.Get(id);

        return x is not null && Allowed(Permission.EditCustomers) && Show(new PassengerEditor(x));

    }



    public static bool DeletePassenger(string id)

    {

        Passenger? x = TravelDb.Passengers.Get(id);

        return x is not null && Allowed(Permission.DeleteRecords)

            && Delete("passenger", x.DisplayName, () => TravelOps.DeletePassenger(id));

    }



    // ---- Suppliers and their price lists ----



    public static string? AddSupplier() => !Allowed(Permission.EditSetup) ? null

        : ShowId(new SupplierEditor(null));



    /// <summary>
    /// Suppliers, airlines and airports all use the EditSetup permission for adding and editing.
    /// </summary>
    public static bool EditSupplier(string id)

    {

        Supplier? x = TravelDb.Suppliers.Get(id);

        return x is not null && Allowed(Permission.EditSetup) && Show(new SupplierEditor(x));

    }



    public static bool DeleteSupplier(string id)

    {

        Supplier? x = TravelDb.Suppliers.Get(id);

        return x is not null && Allowed(Permission.DeleteRecords)

            && Delete("supplier", x.Name, () => TravelOps.DeleteSupplier(id));

    }



    // ---- Airlines ----



    public static string? AddAirline() => !Allowed(Permission.EditSetup) ? null

        : ShowId(new AirlineEditor(null));



    public static bool EditAirline(string id)

    {

        Airline? x = TravelDb.Airlines.Get(id);

        return x is not null && Allowed(Permission.EditSetup) && Show(new AirlineEditor(x));

    }



    public static bool DeleteAirline(string id)

    {

        Airline? x = TravelDb.Airlines.Get(id);

        // The confirmation names the airline by its code followed by its name.
        return x is not null && Allowed(Permission.DeleteRecords)

            && Delete("airline", x.Code + " " + x.Name, () => TravelOps.DeleteAirline(id));

    }



    // ---- Airports ----



    public static string? AddAirport(string code = "") => !Allowed(Permission.EditSetup) ? null

        : ShowId(new AirportEditor(null, code));



    /// <summary>
    /// The optional code is passed to the new-airport editor along with the null record.
    /// </summary>
    public static bool EditAirport(string id)

    {

        Airport? x = TravelDb.Airports.Get(id);

        return x is not null && Allowed(Permission.EditSetup) && Show(new AirportEditor(x));

    }



    public static bool DeleteAirport(string id)

    {

        Airport? x = TravelDb.Airports.Get(id);

        // The confirmation names the airport by its code followed by its city.
        return x is not null && Allowed(Permission.DeleteRecords)

            && Delete("airport", x.Code + " " + x.City, () => TravelOps.DeleteAirport(id));

    }



    // ---- Bookings and reservations ----



    public static string? NewBooking(string customerId = "", bool reservation = false)

    {

        // The reservation flag picks the starting status: true gives Reserved and false gives
        // Issued.
        if (!Allowed(Permission.IssueTickets)) return null;

        return ShowId(new BookingEditor(new Booking

            { CustomerId = customerId, Status = reservation ? BookingStatus.Reserved : BookingStatus.Issued }, true));

    }



    /// <summary>

    /// Build a booking from a GDS print-out: paste, check, and the booking form opens

    /// filled in (status Reserved when the GDS shows no ticket number).

    /// </summary>

    public static string? NewFromGds()

    {

        if (!Allowed(Permission.IssueTickets)) return null;

        // The paste window starts from an empty Booking that is separate from the one built below.
        var paste = new GdsPasteWindow(new Booking()) { Owner = Owner };

        // Cancelling the paste or getting no parsed result leaves nothing to build, so the method
        // returns null.
        if (paste.ShowDialog() != true || paste.Result is null) return null;

        // The booking is Issued when the result is marked ticketed or when any passenger has a
        // non-empty ticket number. For example, with two passengers and only one ticket number the
        // booking is Issued, and with none it is Reserved. The status is set before ApplyTo runs.
        var b = new Booking { Status = paste.Result.Ticketed
            || paste.Result.Passengers.Any(p => p.TicketNumber.Length > 0) ? BookingStatus.Issued : BookingStatus.Reserved };

        // ApplyTo fills b from the parsed print-out and returns the names of what it read. These
        // names are joined with commas into the note shown on the editor.
        List<string> got = GdsReader.ApplyTo(b, paste.Result, true);

        // The note reads "Read from the GDS: …", then either the count of problems found while
        // pasting or "All checks passed", then a reminder about the customer and the fees.
        return ShowId(new BookingEditor(b, true,
            L.T("Read from the GDS: ") + string.Join(", ", got) + ". "
            + (paste.Result.Problems > 0 ? L.F("{0} thing(s) to check (shown when pasting). ", paste.Result.Problems) : L.T("All checks passed. "))
            + L.T("Choose the customer and check the cost and service fee.")));

    }



    /// <summary>
    /// A cancelled booking is refused with a message. Need returns false in that case, so the
    /// editor never opens.
    /// </summary>
    public static bool EditBooking(string id)

    {

        Booking? b = TravelDb.Bookings.Get(id);

        return b is not null && Allowed(Permission.IssueTickets)

            && Need(b.Status != BookingStatus.Cancelled, "This reservation is cancelled.", "Edit booking")

            && Show(new BookingEditor(b));

    }



    /// <summary>

    /// Turn a reservation into an invoice: check the tickets the GDS gave, enter any

    /// that are missing, and save - the reservation becomes Issued and gets a number.

    /// </summary>

    public static bool IssueReservation(string id)

    {

        Booking? b = TravelDb.Bookings.Get(id);

        // Only a Reserved booking can be issued. An issued or cancelled booking, or a refused
        // permission, returns false without a message from this method.
        if (b is null || b.Status != BookingStatus.Reserved || !Allowed(Permission.IssueTickets)) return false;

        // The status is changed on the loaded booking before the editor opens, so the editor
        // receives it already marked as Issued.
        b.Status = BookingStatus.Issued;

        return Show(new BookingEditor(b, false,

            L.T("Enter the ticket numbers and check the prices, then save to issue the tickets and make the invoice.")));

    }



    public static string? CopyBooking(string id)

    {

        // The copy is made by TravelOps.CopyForNew, and the editor note names the original
        // booking's number.
        Booking? b = TravelDb.Booking(id);

        if (b is null || !Allowed(Permission.IssueTickets)) return null;

        return ShowId(new BookingEditor(TravelOps.CopyForNew(b), true,

            L.T("A copy of ") + b.Number + L.T(": change the dates and enter the new ticket numbers.")));

    }



    public static bool CancelReservation(string id)

    {

        Booking? b = TravelDb.Booking(id);

        // Only a Reserved booking can be cancelled this way.
        if (b is null || b.Status != BookingStatus.Reserved || !Allowed(Permission.IssueTickets)) return false;

        // The prompt asks for the reason, which is passed on as r.Value.
        var r = new TextPrompt(L.T("Cancel ") + b.Number, "Reason", "The reservation stays in the list as Cancelled. Remember to cancel it in the GDS too.", "", false, "Cancel Reservation") { Owner = Owner };

        // Returns true only when the prompt is confirmed and the cancel operation gives back a
        // non-null result.
        return r.ShowDialog() == true && Ops.Run(Owner, "Cancel reservation", _ => TravelOps.CancelReservation(id, r.Value)) is not null;

    }



    public static bool DeleteBooking(string id)

    {

        Booking? b = TravelDb.Booking(id);

        // The label in the confirmation depends on IsIssued: "booking" for an issued one and
        // "reservation" for the rest.
        if (b is not null && Allowed(Permission.DeleteRecords))

            return Delete(b.IsIssued ? "booking" : "reservation",

                b.Number, () => TravelOps.DeleteBooking(id));

        return false;

    }



    // ---- Payments ----



    public static string? ReceivePayment(string bookingId = "", string customerId = "")

    {

        // Receiving a payment needs the Payments permission and at least one customer on file.
        if (!Allowed(Permission.Payments)) return null;

        if (!Need(TravelDb.Customers.Count > 0, "Add the customer first.", "No customers")) return null;

        Booking? b = TravelDb.Booking(bookingId);

        // When a booking is found, its customer and id take precedence over the customerId
        // argument. Without one, the payment has no booking and uses customerId.
        var p = new Payment { Kind = PaymentKinds.Received, CustomerId = b?.CustomerId ?? customerId,

            BookingId = b?.Id ?? "", Date = AppClock.Now() };

        // The amount is prefilled only when something is still owed. For example, a Due of 150
        // sets 150, while 0 or a negative Due leaves the amount unset.
        if (b is not null && TravelOps.Due(b) > 0) p.Amount = TravelOps.Due(b);   // suggest what is outstanding

        return ShowId(new PaymentEditor(p, true));

    }



    public static string? PayBack(string bookingId = "", string customerId = "")

    {

        // Unlike ReceivePayment, this method does not require any customers to exist.
        if (!Allowed(Permission.Payments)) return null;

        Booking? b = TravelDb.Booking(bookingId);

        var p = new Payment { Kind = PaymentKinds.Refunded, CustomerId = b?.CustomerId ?? customerId,

            BookingId = b?.Id ?? "", Date = AppClock.Now() };

        // A refund is the negated amount owed: a booking with a Due of -40, which is overpaid,
        // gives 40. Without a booking, the customer's balance is used, and with neither a booking
        // nor a customer the refund is 0.
        decimal refund = b is not null ? -TravelOps.Due(b) : customerId.Length > 0 ? -TravelOps.Balance(customerId) : 0;

        // Only a positive refund is prefilled, so an account that is not in credit leaves the
        // amount empty.
        if (refund > 0) p.Amount = refund;

        return ShowId(new PaymentEditor(p, true));

    }



    public static string? PaySupplier(string supplierId = "")

    {

        if (!Allowed(Permission.Payments)) return null;

        // Paying a supplier needs at least one supplier on file.
        if (!Need(TravelDb.Suppliers.Count > 0, "Add the supplier first (Suppliers › Add Supplier).", "No suppliers")) return null;

        var p = new Payment { Kind = PaymentKinds.SupplierPaid, SupplierId = supplierId, Date = AppClock.Now() };

        // The supplier's positive balance is prefilled, but only when a supplierId was given.
        if (supplierId.Length > 0 && TravelOps.SupplierBalance(supplierId) > 0) p.Amount = TravelOps.SupplierBalance(supplierId);

        return ShowId(new PaymentEditor(p, true));

    }



    public static bool EditPayment(string id)

    {

        Payment? p = TravelDb.Payments.Get(id);

        return p is not null && Allowed(Permission.Payments) && Show(new PaymentEditor(p));

    }



    public static bool DeletePayment(string id)

    {

        Payment? p = TravelDb.Payment(id);

        // The confirmation shows the payment number and its formatted amount.
        return p is not null && Allowed(Permission.DeleteRecords)

            && Delete("payment", p.Number + " · " + Fmt.Money(p.Amount), () => TravelOps.DeletePayment(id));

    }



    // ---- Ticket changes: change fee, reissue, refund ----



    /// <summary>Change one ticket of an issued booking. kind: RefundOnly | ChangeFee | Reissue.</summary>

    public static bool Change(string bookingId, string ticketLineId, string kind)

    {

        // A change needs an issued booking and the TicketChanges permission.
        Booking? b = TravelDb.Booking(bookingId); if (b is null || !b.IsIssued || !Allowed(Permission.TicketChanges)) return false;

        // The ticket line must belong to this booking. An id from another booking returns false.
        TicketLine? line = b.Tickets.FirstOrDefault(x => x.Id == ticketLineId); if (line is null) return false;

        // A ticket that is already refunded or voided cannot be changed again.

        if (!Need(TicketStatus.IsActive(line.Status),

                L.F("Ticket {0} is already {1}.", TicketNumbers.Show(line.TicketNumber), L.T(line.Status).ToLowerInvariant()),

                "Ticket")) return false;

        // The kind string is passed to ChangeEditor as it was received.
        return Show(new ChangeEditor(b, line, kind));

    }



    /// <summary>Start a change by typing a ticket number instead of opening the booking first.</summary>

    public static bool ChangeByNumber(string kind)

    {

        // The permission is checked before prompting, and Change checks it again once the ticket
        // is found.
        if (!Allowed(Permission.TicketChanges)) return false;

        var r = new TextPrompt(L.T(kind) + " " + L.T("ticket"), "Ticket number",

            "Type or paste the 13-digit ticket number.", "", true, "Find") { Owner = Owner };

        if (r.ShowDialog() != true) return false;

        // This branch runs when the lookup result does not deconstruct into a booking and a ticket
        // line, meaning the number was not found.
        if (TravelDb.FindTicket(r.Value) is not var (b, line))

        {

            Ops.Show(Owner, L.F("Ticket {0} is not in any booking.", TicketNumbers.Show(r.Value)), "Ticket", MessageBoxButton.OK, MessageBoxImage.Information);

            return false;

        }

        // Change checks again that the booking is issued and that the ticket is still active.
        return Change(b.Id, line.Id, kind);

    }



    public static bool UndoChange(string id)

    {

        // Undoing needs both TicketChanges and DeleteRecords. The second check, along with its
        // possible message, runs only if the first passes.
        TicketChange? c = TravelDb.Change(id); if (c is null || !Allowed(Permission.TicketChanges) || !Allowed(Permission.DeleteRecords)) return false;

        if (!Ops.Confirm(Owner, L.F("Undo {0} ({1} of ticket {2})?\n\nThe ticket goes back to how it was before, and {0} is removed.",
            c.Number, L.T(c.Kind).ToLowerInvariant(), TicketNumbers.Show(c.TicketNumber)), "Undo")) return false;

        // Returns true only when the undo operation gives back a non-null result.
        return Ops.Run(Owner, "Undo", _ => TravelOps.UndoChange(id)) is not null;

    }



    // ---- WhatsApp and flight status (GDS refresh) ----



    /// <summary>Send one flight's time/gate/terminal update on WhatsApp; marks it as told only if the chat was opened.</summary>

    public static bool WhatsAppFlight(string bookingId, string flightKey)

    {

        Booking? b = TravelDb.Booking(bookingId);

        if (b is null) return false;

        // The segment and the stored check are both matched on the same flight key.
        Segment? seg = b.Segments.FirstOrDefault(x => FlightWatch.KeyOf(x) == flightKey);

        // An existing flight check is required, so a flight that has never been checked returns
        // false.
        FlightCheck? check = FlightWatch.Checks.All().FirstOrDefault(x => x.Key == flightKey);

        if (seg is null || check is null) return false;

        var wa = new WhatsAppWindow(L.T("Flight update") + " · " + seg.Flight,

            WhatsApp.PhonesFor(b), WhatsApp.FlightUpdate(b, seg, check)) { Owner = Owner };

        // Cancelling the WhatsApp window returns false and leaves the check unmarked.
        if (wa.ShowDialog() != true) return false;

        // The check is marked as notified only when it carries an alert text. A window sent with
        // no alert returns true but marks nothing.
        if (check.Alert.Length > 0) FlightWatch.MarkNotified(check);   // there was a change to tell them about

        return true;

    }



    /// <summary>

    /// Record a flight's status seen on the GDS. Opens the prefilled status window.

    /// </summary>

    public static bool CheckStatus(string bookingId, string flightKey) => CheckStatusRun(bookingId, flightKey) != "cancel";



    /// <summary>Same, but tells the caller what happened.</summary>

    /// <returns>"changed", "same", or "cancel".</returns>

    public static string CheckStatusRun(string bookingId, string flightKey)

    {

        Booking? b = TravelDb.Booking(bookingId);

        if (b is null) return "cancel";

        Segment? seg = b.Segments.FirstOrDefault(x => FlightWatch.KeyOf(x) == flightKey);

        if (seg is null) return "cancel";



        // The window is shown modally, and its result is read from Saved rather than from
        // ShowDialog.
        var win = new FlightStatusWindow(b, seg) { Owner = Owner };

        win.ShowDialog();

        // The WhatsApp update is offered only after a save in which the send option was chosen.
        // Its result does not change what this method returns.
        if (win.Saved && win.SendWhatsApp) WhatsAppFlight(bookingId, flightKey);

        // "same" means the saved status matched the ticket, "changed" means it did not, and
        // closing without saving gives "cancel".
        return win.Saved ? (win.SameAsTicket ? "same" : "changed") : "cancel";

    }



    /// <summary>

    /// Check every flight of every active booking between now minus 1 h and now plus `hours`,

    /// one after another, and count what happened. Skips anything already checked in the last hour.

    /// </summary>

    /// <returns>Checked, still matching (on the GDS), changed.</returns>

    public static (int Checked, int Same, int Changed) CheckAllOnGoogle(int hours)

    {

        // The departure window is measured from AppClock.Now. The freshness test further down uses
        // DateTime.UtcNow against CheckedUtc.
        DateTime now = AppClock.Now();

        // With hours set to 24 at 10:00, departures from 09:00 today up to 10:00 tomorrow are
        // included. Only bookings that are not cancelled and still hold an active ticket take
        // part. A flight checked less than an hour ago is skipped.
        List<(Booking B, Segment S)> queue = TravelDb.Bookings.All()

            .Where(b => b.Status != BookingStatus.Cancelled && b.Tickets.Any(t => TicketStatus.IsActive(t.Status)))

            .SelectMany(b => b.Segments.Where(s => s.Departure >= now.AddHours(-1) && s.Departure <= now.AddHours(hours))

                .Select(s => (b, s)))

            .GroupBy(x => FlightWatch.KeyOf(x.s))          // check each flight once even if two tickets share it

            .Select(g => g.First())

            .Where(x => { FlightCheck? c = FlightWatch.For(x.s); return c is null || DateTime.UtcNow - c.CheckedUtc > TimeSpan.FromHours(1); })

            .OrderBy(x => x.s.Departure)                   // the most urgent first, so a stop still leaves them done

            .ToList();



        int done = 0, same = 0, changed = 0;

        foreach (var (b, seg) in queue)

        {

            string r = CheckStatusRun(b.Id, FlightWatch.KeyOf(seg));

            // Cancelling any window stops the whole run, and flights already done stay in the
            // counts.
            if (r == "cancel") break;

            done++;

            // After the break above, the only remaining result besides "same" is "changed".
            if (r == "same") same++; else changed++;

        }

        return (done, same, changed);

    }



    // ---- WhatsApp ----



    /// <summary>

    /// Create the e-ticket PDF (issued bookings) so it can be dragged into the chat,

    /// open the WhatsApp window, and explain the file step if it worked.

    /// </summary>

    public static async void WhatsAppItinerary(string bookingId, bool withPdf = false)

    {

        // async void: the caller gets no task back, and all failures are shown from inside
        // MakePdf.
        Booking? b = TravelDb.Booking(bookingId); if (b is null) return;

        string hint = "";

        // The PDF is made only when it is requested and the booking is issued. Otherwise the
        // window opens with no hint.
        if (withPdf && b.IsIssued)

        {

            // A null result also happens when another PDF is still being made. In that case the
            // WhatsApp window is not opened.
            string? file = await MakePdf(TicketDoc(b));

            if (file is null) return;                  // it explained the problem

            Shell.ShowInFolder(file);

            hint = L.T("The e-ticket PDF is open in a folder window: after WhatsApp opens, drag the file into the chat (or use the paper-clip).");

        }

        // The title shows the PNR when there is one, and the booking number otherwise.
        new WhatsAppWindow(L.T("Send on WhatsApp") + " · " + (b.Pnr.Length > 0 ? b.Pnr : b.Number),

            WhatsApp.PhonesFor(b), WhatsApp.Itinerary(b), hint) { Owner = Owner }.ShowDialog();

    }



    // ---- Travel documents: e-tickets, invoices, statements ----



    /// <summary>A document kit: the page, a file name, and a way to write the email.</summary>

    public sealed record Doc(string Html, string Name, Func<MailAttachment?, MailDraft> Mail,

        string AuditWhat, string AuditTarget);



    /// <summary>
    /// When only is given, the e-ticket covers that one ticket line, and the audit target adds the
    /// passenger's name.
    /// </summary>
    public static Doc TicketDoc(Booking b, TicketLine? only = null) => new(TravelDocs.ETicket(b, only?.Id),

        TravelDocs.ETicketName(b, only), att => TravelEmail.ForTicket(b, only, att),

        "E-ticket", b.Number + (only != null ? " · " + only.Name : ""));



    /// <summary>
    /// An amount owed of 0.005 or less is treated as paid. For example, a Due of 0.004 makes the
    /// email body read "paid" instead of "still to pay".
    /// </summary>
    public static Doc InvoiceDoc(Booking b) => new(TravelDocs.Invoice(b), "Invoice-" + b.InvoiceNumber,

        att => TravelEmail.ForDocument(TravelEmail.AddressFor(b),

            L.T("Invoice") + " " + b.InvoiceNumber + (b.Pnr.Length > 0 ? " – PNR " + b.Pnr : "") + (b.Route.Length > 0 ? " – " + b.Route : ""),

            "Please find attached invoice " + b.InvoiceNumber + " for booking " + (b.Pnr.Length > 0 ? b.Pnr : b.Number)

            + ".\nAmount: " + Fmt.Money(Money.SalesTotal(b)) + (TravelOps.Due(b) > 0.005m ? ", still to pay: " + Fmt.Money(TravelOps.Due(b)) : ", paid") + ".", att),

        "Invoice", b.InvoiceNumber);



    /// <summary>
    /// The booking may no longer exist. In that case the email has an empty address and Email asks
    /// before opening it.
    /// </summary>
    public static Doc ChangeDoc(TicketChange c)

    {

        Booking? b = TravelDb.Booking(c.BookingId);

        // A reissue is sent as an invoice, and every other change kind as a credit note.
        string what = c.Kind == ChangeKinds.Reissue ? "Invoice" : "Credit note";

        return new(TravelDocs.ChangeDocument(c), (c.Kind == ChangeKinds.Reissue ? "Reissue-" : "Credit-note-") + c.Number,

            att => TravelEmail.ForDocument(b is null ? "" : TravelEmail.AddressFor(b),

                what + " " + c.Number + " – " + c.Kind + " " + TicketNumbers.Show(c.TicketNumber) + " – " + c.PassengerName,

                "Please find attached " + what.ToLowerInvariant() + " " + c.Number + " for the " + c.Kind.ToLowerInvariant()

                + " of ticket " + TicketNumbers.Show(c.TicketNumber) + " (" + c.PassengerName + ").", att),

            what, c.Number);

    }



    public static Doc PaymentDoc(Payment p)

    {

        // Customer payment kinds go to the customer's email and the others to the supplier's. A
        // missing record gives an empty address.
        string to = PaymentKinds.IsCustomer(p.Kind) ? TravelDb.Customer(p.CustomerId)?.Email ?? ""

            : TravelDb.Supplier(p.SupplierId)?.Email ?? "";

        string what = PaymentKinds.IsIncoming(p.Kind) ? "Receipt" : "Payment voucher";

        // Spaces in the label become dashes in the file name, so "Payment voucher" gives names
        // such as Payment-voucher-{number}.
        return new(TravelDocs.PaymentDocument(p), what.Replace(' ', '-') + "-" + p.Number,

            att => TravelEmail.ForDocument(to, what + " " + p.Number + " – " + Fmt.Money(p.Amount),

                "Please find attached " + what.ToLowerInvariant() + " " + p.Number + " for " + Fmt.Money(p.Amount) + ".", att),

            what, p.Number);

    }



    /// <summary>
    /// The to date is the first day after the period. The file name, subject and body show to minus
    /// one day, while the closing balance is taken at to.
    /// </summary>
    public static Doc StatementDoc(bool supplier, string id, DateTime from, DateTime to)

    {

        string who = supplier ? TravelDb.SupplierName(id) : TravelDb.CustomerName(id);

        string email = supplier ? TravelDb.Supplier(id)?.Email ?? "" : TravelDb.Customer(id)?.Email ?? "";

        decimal closing = supplier ? TravelOps.SupplierBalance(id, to) : TravelOps.Balance(id, to);

        return new(TravelDocs.StatementDocument(supplier, id, from, to),

            "Statement-" + who + "-" + from.ToString("yyyy-MM-dd") + "-to-" + to.AddDays(-1).ToString("yyyy-MM-dd"),

            att => TravelEmail.ForDocument(email,

                "Statement of account – " + Fmt.Settings.CompanyDisplay + " – " + Fmt.Date(to.AddDays(-1)),

                "Please find attached your statement of account for " + Fmt.Date(from) + " to " + Fmt.Date(to.AddDays(-1))

                + ".\nClosing balance: " + Fmt.Money(closing) + ".", att),

            "Statement", who);

    }



    /// <summary>Save the page and open it in a window you can print from.</summary>

    public static void View(Doc d)

    {

        try

        {

            // The HTML is written to a file first, and the audit entry records that file's name.
            string path = TravelDocs.Save(d.Html, d.Name);

            AuditTrail.Write(d.AuditWhat + " opened", d.AuditTarget, Path.GetFileName(path));

            Shell.Open(Owner, path);

        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

        {

            Ops.Show(Owner, L.T("Could not save the document: ") + ex.Message, d.AuditWhat, MessageBoxButton.OK, MessageBoxImage.Information);

        }

    }



    /// <summary>

    /// Create the PDF file and return its path.

    /// </summary>

    private static async Task<string?> MakePdf(Doc d)

    {

        // Returns null straight away when a build is already running, so that run's flag and busy
        // state are left untouched.
        if (_making) return null;

        _making = true;

        Shell.Busy(true);

        try

        {

            // The HTML is saved on the calling thread, and the PDF is then made from that file on
            // a worker thread through Task.Run. TravelPdf.Make's out parameter is returned in a
            // tuple together with the path.
            string html = TravelDocs.Save(d.Html, d.Name);

            (string? path, string error) = await Task.Run(() => { string r; return (TravelPdf.Make(html, out r), r); });

            // When the build fails, the user can open the saved HTML in the browser instead, but
            // the method still returns null.
            if (path is null)

            {

                // Busy is cleared before the prompt appears, and the finally block clears it
                // again.
                Shell.Busy(false);

                if (Ops.Confirm(Owner, error + "\n\n" + L.T("Open the document in the browser instead?"), "PDF"))

                    Shell.Open(Owner, html);

                return null;

            }

            AuditTrail.Write(d.AuditWhat + " saved as PDF", d.AuditTarget, Path.GetFileName(path));

            return path;

        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

        {

            Shell.Busy(false);

            Ops.Show(Owner, L.T("Could not save the document: ") + ex.Message, "PDF", MessageBoxButton.OK, MessageBoxImage.Information);

            return null;

        }

        finally

        {

            // Runs on every exit, including an exception that the catch does not handle, so
            // _making can never stay set.
            Shell.Busy(false);

            _making = false;

        }

    }



    /// <summary>
    /// Opens the PDF and also shows it in its folder. A null from MakePdf ends the method without a
    /// second message.
    /// </summary>
    public static async void Pdf(Doc d)

    {

        string? path = await MakePdf(d);

        if (path is null) return;

        Shell.Open(Owner, path);     // the finished page itself...

        Shell.ShowInFolder(path);    // ...and the folder window showing the file

    }



    public static async void Email(Doc d)

    {

        string? pdf = await MakePdf(d);

        if (pdf is null) return;

        try

        {

            // The PDF bytes are read into the attachment, and the Doc's mail builder writes the
            // subject, body and address.
            MailDraft draft = d.Mail(new MailAttachment(Path.GetFileName(pdf), "application/pdf", File.ReadAllBytes(pdf)));

            // With no address, declining the prompt stops before the draft is written. The PDF is
            // already saved at that point.
            if (draft.To.Length == 0 && !Ops.Confirm(Owner,

                "No email address is saved for this customer. Open the email anyway and type the address there?",

                "Email")) return;

            // The draft file is named after the PDF without its extension.
            string path = TravelEmail.WriteDraft(draft, Path.GetFileNameWithoutExtension(pdf));

            // The audit entry records the address, or "no address", together with the PDF file
            // name.
            AuditTrail.Write(d.AuditWhat + " email opened", d.AuditTarget,

                (draft.To.Length > 0 ? draft.To : "no address") + ", " + Path.GetFileName(pdf));

            Shell.Open(Owner, path);

        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

        {

            Ops.Show(Owner, L.T("Could not write the email: ") + ex.Message, "Email", MessageBoxButton.OK, MessageBoxImage.Information);

        }

    }



    /// <summary>Ask for the period, then do the chosen thing with that statement.</summary>

    public static void Statement(bool supplier, string id, string how)

    {

        // The prompt's title and the name it shows depend on whether this is a supplier or a
        // customer statement.
        var p = new PeriodPrompt(supplier ? "Supplier Statement" : "Customer Statement",

            supplier ? TravelDb.SupplierName(id) : TravelDb.CustomerName(id)) { Owner = Owner };

        if (p.ShowDialog() != true) return;

        Doc d = StatementDoc(supplier, id, p.From, p.To);

        // "pdf" and "email" pick those outputs. Any other value for how opens the page for
        // viewing.
        if (how == "pdf") Pdf(d); else if (how == "email") Email(d); else View(d);

    }



    /// <summary>

    /// The same document laid out in another language (or both), with the email

    /// written in that language too. Returns null when there is no such document.

    /// </summary>

    public static Doc? InLanguage(string language, Func<Doc> make)

    {

        // TravelDocs.In runs make inside the requested language and gives null when there is no
        // such document.
        Doc? d = TravelDocs.In(language, make);

        if (d is null) return null;

        // The original mail builder is kept in a local, so the replacement below wraps it and runs
        // it inside the same language as the page.
        Func<MailAttachment?, MailDraft> mail = d.Mail;

        // "ar" gives -AR, "both" gives -EN-AR, and any other code, including "en", gives -EN. For
        // example, an Arabic Invoice-123 becomes Invoice-123-AR.
        string suffix = language == "ar" ? "-AR" : language == "both" ? "-EN-AR" : "-EN";

        return d with { Name = d.Name + suffix, Mail = att => TravelDocs.In(language, () => mail(att))! };

    }



    /// <summary>

    /// The language menus for a document: English, Arabic, or both - the one Settings

    /// sets first - for View & Print, Save as PDF and Email PDF.

    /// </summary>

    public static (string Header, Action Go)[] DocMenu(Func<Doc> make)

    {

        var langs = new List<(string Code, string Name)> {

            ("en", "English"), ("ar", "Arabic"), ("both", "English + Arabic") };

        // Finds where the language chosen in Settings sits in the list.
        int mine = langs.FindIndex(l => l.Code == Fmt.Settings.DocumentLanguage);

        // The entry moves to the front only when it is found and not already first. For example,
        // "both" at index 2 gives the order both, en, ar, while -1 or 0 leaves the list unchanged.
        if (mine > 0) { var tmp = langs[mine]; langs.RemoveAt(mine); langs.Insert(0, tmp); }

        var menu = new List<(string, Action)>();

        // This builds nine entries, grouped by action and then by language in the order above.
        // Each lambda makes the document only when it is clicked and does nothing if InLanguage
        // gives null.
        foreach ((string what, Action<Doc> go) in new (string, Action<Doc>)[] { ("View & Print", View), ("Save as PDF", Pdf), ("Email PDF", Email) })

            foreach ((string l, string name) in langs)

            menu.Add((what + " › " + name, () => { Doc? d = InLanguage(l, make); if (d is not null) go(d); }));

        return menu.ToArray();

    }

}
