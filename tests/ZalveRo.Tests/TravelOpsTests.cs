/*
 * Exercises TravelOps, the rules layer over TravelDb, through whole workflows on the agency set up
 * by Folder.Agency: reading Sabre and Amadeus screens into bookings and issuing them, refunds and
 * reissues with their undo, payments and statements, reservations, deletion guards and role
 * checks, validation messages, and penalty advice from fare rules. Series such as BK, INV, CN, RV
 * and PV start at 00001 in each test because each begins with a fresh folder. Save methods return
 * a result with Ok, Error, Warnings and NeedsConfirmation, and passing true as the second argument
 * lets a save go ahead past what only needs confirmation.
 */
namespace ZalveRo.Tests;

public class TravelOpsTests
{
    /// <summary>
    /// A Sabre PNR for two passengers on a JED-RUH-JED return, with both e-ticket numbers and a
    /// price line of fare 1000, taxes 250 and total 1250.
    /// </summary>
    private const string Sabre = """
        ABC123
         1.1ALTAIR/GROM MR 2.1ALTAIR/LINA MRS
         1 SV1023Y 24OCT 6 JEDRUH HK2  1435  1610 /DCSV*QWE123 /E
         2 SV1024Y 30OCT 5 RUHJED HK2  0900  1035 /DCSV*QWE123 /E
        TKT/TIME LIMIT
          1.T-12OCT-J1AB*AGT
        TICKET
          1.TE 0651234567890-AT ALTAI/G J1AB*AGT 1200/12OCT*
          2.TE 0651234567891-AT ALTAI/L J1AB*AGT 1200/12OCT*
        PQ 1
        SAR1000.00    250.00XT SAR1250.00ADT
        """;

    /// <summary>
    /// An Amadeus PNR with one passenger, one flight and an FA line holding ticket 176-1234567890
    /// and an amount of 1450.
    /// </summary>
    private const string Amadeus = """
        RP/JEDSV0100/JEDSV0100            AA/SU  10OCT26/0930Z   XYZ789
          1.HADDAD/SAMIR MR
          2  EK 802 Y 24OCT 6 JEDDXB HK1  1530 1800  24OCT  E  EK/KLM456
          3 FA PAX 176-1234567890/ETEK/SAR1450.00/10OCT26/JEDSV0100/00000000
        """;

    [Fact]
    public void BookingsAreReadFromAGdsScreenAndIssued()
    {
        var (customer, supplier) = Folder.Agency();
        var b = new Booking { CustomerId = customer.Id, SupplierId = supplier.Id };
        GdsReader.ApplyTo(b, GdsReader.Parse(Sabre, new DateTime(2026, 10, 12)));
        // The screen carries no service fee, so 100 is set on each ticket before saving.
        foreach (var t in b.Tickets) t.ServiceFee = 100;
        var result = TravelOps.SaveBooking(b, false);
        Assert.True(result.NeedsConfirmation);                              // the first flight has left
        Assert.True(TravelOps.SaveBooking(b, true).Ok);

        var saved = TravelDb.Bookings.Get(b.Id)!;
        Assert.Equal(("ABC123", "Sabre", "JED-RUH-JED"), (saved.Pnr, saved.Gds, saved.Route));
        Assert.Equal(new[] { "0651234567890", "0651234567891" }, saved.Tickets.Select(t => t.TicketNumber));
        // Issuing gives the booking its first BK and INV numbers and copies the 15% VAT from the
        // settings onto it.
        Assert.Equal(("BK-00001", "INV-00001", 15m), (saved.Number, saved.InvoiceNumber, saved.VatPercent));
        Assert.NotNull(saved.InvoiceDate);
        // Two tickets at 1000 + 250 + 100, plus 15 VAT on each fee, give 2730.
        Assert.Equal(2 * (1000 + 250 + 100 + 15m), Money.SalesTotal(saved));
        Assert.Equal(new[] { "ALTAIR" }, TravelDb.Passengers.All().Select(p => p.LastName).Distinct());
        // Each ticket name, such as ALTAIR/GROM MR, is linked to the passenger record with the
        // matching first name, and both records share the surname ALTAIR.
        Assert.All(saved.Tickets, t => Assert.Equal(TravelDb.Passengers.All().Single(p => p.FirstName == t.Name.Split('/')[1].Split(' ')[0]).Id, t.PassengerId));

        // A later VAT rate does not touch an issued booking.
        Fmt.Settings.VatPercent = 5;
        Assert.True(TravelOps.SaveBooking(saved, true).Ok);
        Assert.Equal((15m, "INV-00001"), (TravelDb.Bookings.Get(b.Id)!.VatPercent, TravelDb.Bookings.Get(b.Id)!.InvoiceNumber));

        var amadeus = new Booking { CustomerId = customer.Id, SupplierId = supplier.Id };
        GdsReader.ApplyTo(amadeus, GdsReader.Parse(Amadeus, new DateTime(2026, 10, 10)));
        amadeus.Tickets[0].BaseFare = 1200;
        amadeus.Tickets[0].Cost = 1450;
        // Fare and cost are set by hand, and the dashed Amadeus ticket number is stored as 13
        // digits.
        Assert.True(TravelOps.SaveBooking(amadeus, true).Ok);
        Assert.Equal(("XYZ789", "Amadeus", "1761234567890", "BK-00002", "INV-00002"),
            (amadeus.Pnr, amadeus.Gds, amadeus.Tickets[0].TicketNumber, amadeus.Number, amadeus.InvoiceNumber));

        // An infant written inside the first adult's entry, with the adult's surname, is read,
        // and the ticket of passenger 2 still goes to passenger 2.
        var family = GdsReader.Parse("""
            RP/JEDSV0100/JEDSV0100            AA/SU  10OCT26/0930Z   XYZ790
              1.HADDAD/SAMIR MR(INFNOOR/15MAR26)   2.HADDAD/MONA MRS
              3  EK 802 Y 24OCT 6 JEDDXB HK2  1530 1800  24OCT  E  EK/KLM456
              4 FA PAX 176-1234567890/ETEK/SAR1450.00/10OCT26/JEDSV0100/00000000/P1
              5 FA PAX 176-1234567891/ETEK/SAR1450.00/10OCT26/JEDSV0100/00000000/P2
            """, new DateTime(2026, 10, 10));
        // The infant takes the adult's surname and no ticket number, and the /P2 tag still gives
        // the second ticket to MONA, although the infant now sits between them in the list.
        Assert.Equal(new[] { ("HADDAD/SAMIR MR", "1761234567890"), ("HADDAD/NOOR", ""), ("HADDAD/MONA MRS", "1761234567891") },
            family.Passengers.Select(p => (p.TicketName, p.TicketNumber)));
    }

    [Fact]
    public void ARefundAndAReissueMoveTheBalancesAndAreUndone()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        var t = b.Tickets[0];
        // After issue the customer owes 1365, the sales total, and the agency owes the supplier
        // the cost of 1250.
        Assert.Equal(1365m, TravelOps.Balance(customer.Id));
        Assert.Equal(1250m, TravelOps.SupplierBalance(supplier.Id));

        var (air, back, vat) = TravelOps.Suggest(ChangeKinds.Refund, b, t, penalty: 200, fee: 50);
        // Refund with airline penalty 200 and agency fee 50: the airline returns 1250 − 200 =
        // 1050, the VAT is 15% of the fee, 7.5, and the customer gets 1365 − 200 − 50 − 7.5 =
        // 1107.5.
        Assert.Equal((1050m, 1107.5m, 7.5m), (air, back, vat));
        var refund = new TicketChange { Kind = ChangeKinds.Refund, BookingId = b.Id, TicketLineId = t.Id, AirlinePenalty = 200, AgencyFee = 50, AirlineRefund = air, CustomerRefund = back };
        Assert.True(TravelOps.SaveChange(refund, false).Ok);
        Assert.Equal(("CN-00001", TicketStatus.Refunded), (refund.Number, TravelDb.Bookings.Get(b.Id)!.Tickets[0].Status));
        Assert.Equal(1365m - 1107.5m, TravelOps.Balance(customer.Id));
        // The refund lowers both balances by the suggested amounts and marks the ticket Refunded;
        // its number comes from the CN series.
        Assert.Equal(1250m - 1050m, TravelOps.SupplierBalance(supplier.Id));

        // Undo puts the ticket back to Issued and the customer balance back to 1365.
        Assert.True(TravelOps.UndoChange(refund.Id).Ok);
        Assert.Equal(TicketStatus.Issued, TravelDb.Bookings.Get(b.Id)!.Tickets[0].Status);
        Assert.Equal(1365m, TravelOps.Balance(customer.Id));

        var reissue = new TicketChange { Kind = ChangeKinds.Reissue, BookingId = b.Id, TicketLineId = t.Id, NewTicketNumber = "065 1234567899", FareDifference = 300, ChangePenalty = 150, AgencyFee = 100 };
        Assert.True(TravelOps.SaveChange(reissue, false).Ok);
        var line = TravelDb.Bookings.Get(b.Id)!.Tickets[0];
        // The spaced new number is stored as 13 digits, the old one moves to PreviousNumbers, and
        // the reissue takes the next invoice number, INV-00002.
        Assert.Equal(("0651234567899", "0651234567890", "INV-00002"), (line.TicketNumber, line.PreviousNumbers.Single(), reissue.Number));
        // The customer pays fare difference 300, penalty 150 and fee 100, plus 15% VAT on the fee,
        // 15; the supplier is owed the 300 and the 150.
        Assert.Equal(1365m + 300 + 150 + 100 + 15, TravelOps.Balance(customer.Id));
        Assert.Equal(1250m + 450, TravelOps.SupplierBalance(supplier.Id));
        // The old ticket number still finds the booking after the reissue.
        Assert.Equal(b.Id, TravelDb.FindTicket("0651234567890")!.Value.booking.Id);

        Assert.True(TravelOps.UndoChange(reissue.Id).Ok);
        line = TravelDb.Bookings.Get(b.Id)!.Tickets[0];
        Assert.Equal("0651234567890", line.TicketNumber);
        // Undo restores the old number and clears the list of previous ones.
        Assert.Empty(line.PreviousNumbers);
    }

    [Fact]
    public void PaymentsSetThePayStateAndTheStatementAddsUp()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        Assert.Equal(PayStates.Unpaid, TravelOps.PayState(b));
        var part = new Payment { Kind = PaymentKinds.Received, CustomerId = customer.Id, BookingId = b.Id, Amount = 500 };
        Assert.True(TravelOps.SavePayment(part, false).Ok);
        // 500 paid of 1365 leaves 865 due and the state PartPaid; receipts are numbered in the RV
        // series.
        Assert.Equal(("RV-00001", PayStates.PartPaid, 865m), (part.Number, TravelOps.PayState(b), TravelOps.Due(b)));

        var more = new Payment { Kind = PaymentKinds.Received, CustomerId = customer.Id, BookingId = b.Id, Amount = 1000 };
        Assert.True(TravelOps.SavePayment(more, false).NeedsConfirmation);     // more than is due
        Assert.True(TravelOps.SavePayment(more, true).Ok);
        // The extra 1000 puts the customer 135 in credit, shown as a negative amount due.
        Assert.Equal((PayStates.Credit, -135m), (TravelOps.PayState(b), TravelOps.Due(b)));

        var paid = new Payment { Kind = PaymentKinds.SupplierPaid, SupplierId = supplier.Id, Amount = 1000 };
        Assert.True(TravelOps.SavePayment(paid, false).Ok);
        // A supplier payment of 1000 against the cost of 1250 leaves 250 owed and takes a PV
        // number.
        Assert.Equal(("PV-00001", 250m), (paid.Number, TravelOps.SupplierBalance(supplier.Id)));

        var from = DateTime.Today.AddDays(-1);
        var to = DateTime.Today.AddDays(2);
        var st = TravelOps.CustomerStatement(customer.Id, from, to);
        Assert.Equal(0m, st.Opening);
        // The window from yesterday to two days ahead holds the invoice and both payments, so the
        // opening is 0 and the closing is 1365 − 500 − 1000 = −135.
        Assert.Equal(new[] { "Invoice", "Payment", "Payment" }, st.Lines.Select(l => l.Type));
        Assert.Equal(TravelOps.Balance(customer.Id, to), st.Closing);
        Assert.Equal(-135m, st.Closing);
        var sst = TravelOps.SupplierStatement(supplier.Id, from, to);
        // On the supplier side the invoice cost shows as a credit and the payment as a debit.
        Assert.Equal((250m, 1250m, 1000m), (sst.Closing, sst.Lines[0].Credit, sst.Lines[1].Debit));
    }

    [Fact]
    public void ReservationsAreCancelledCopiedAndDeleted()
    {
        var (customer, supplier) = Folder.Agency();
        // The ticket name is typed in lowercase; the assertion after the save expects it stored
        // upper-cased.
        var r = new Booking { Status = BookingStatus.Reserved, CustomerId = customer.Id, TimeLimit = DateTime.Now.AddDays(2) };
        r.Tickets.Add(new TicketLine { Name = "altair/grom mr", BaseFare = 900 });
        r.Segments.Add(new Segment { Airline = "SV", FlightNumber = "1", From = "jed", To = "ruh", Departure = DateTime.Now.AddDays(9) });
        // The passport expires two months ahead, which SaveBooking reports as its single warning;
        // the passenger is matched from the typed name.
        var pax = TravelDb.Passengers.Save(new Passenger { LastName = "ALTAIR", FirstName = "GROM", Title = "MR", PassportExpiry = DateTime.Today.AddMonths(2) });
        Assert.StartsWith("The passport of ALTAIR/GROM MR expires on", TravelOps.SaveBooking(r, false).Warnings.Single());   // typed by name, not picked
        Assert.True(TravelOps.SaveBooking(r, true).Ok);
        // A reservation gets a BK number but no invoice number, keeps IssueDate at
        // DateTime.MinValue, and is linked to the passenger found by name.
        Assert.Equal(("BK-00001", "", "ALTAIR/GROM MR", pax.Id, DateTime.MinValue), (r.Number, r.InvoiceNumber, r.Tickets[0].Name, r.Tickets[0].PassengerId, r.IssueDate));

        var deposit = new Payment { Kind = PaymentKinds.Received, CustomerId = customer.Id, BookingId = r.Id, Amount = 100 };
        Assert.True(TravelOps.SavePayment(deposit, true).Ok);
        // A reservation has nothing due, so the 100 received shows as a deposit and a due of −100.
        Assert.Equal((PayStates.Deposit, -100m), (TravelOps.PayState(r), TravelOps.Due(r)));
        Assert.False(TravelOps.DeleteBooking(r.Id).Ok);                        // the deposit points at it
        Assert.True(TravelOps.DeletePayment(deposit.Id).Ok);

        var copy = TravelOps.CopyForNew(TravelDb.Bookings.Get(r.Id)!);
        // CopyForNew clears Id and Number so the copy saves as a new booking, and keeps the status
        // and the passengers.
        Assert.Equal(("", "", BookingStatus.Reserved, "ALTAIR/GROM MR"), (copy.Id, copy.Number, copy.Status, copy.Tickets[0].Name));

        Assert.True(TravelOps.CancelReservation(r.Id, "Customer changed plans").Ok);
        var cancelled = TravelDb.Bookings.Get(r.Id)!;
        Assert.Equal(BookingStatus.Cancelled, cancelled.Status);
        Assert.Contains("Customer changed plans", cancelled.Notes);
        // Once cancelled, and with no payment pointing at it, the booking can be deleted.
        Assert.True(TravelOps.DeleteBooking(r.Id).Ok);
        Assert.Null(TravelDb.Booking(r.Id));
    }

    [Fact]
    public void RecordsInUseAreNotDeletedAndAViewerIsRefused()
    {
        var (customer, supplier) = Folder.Agency();
        Folder.Issued(customer, supplier);
        // Deleting a customer, supplier or passenger that is in use fails with an error result,
        // not an exception.
        Assert.Equal("This customer has bookings or payments, so it cannot be deleted. Mark it inactive instead.", TravelOps.DeleteCustomer(customer.Id).Error);
        Assert.False(TravelOps.DeleteSupplier(supplier.Id).Ok);
        Assert.False(TravelOps.DeletePassenger(TravelDb.Passengers.All().Single().Id).Ok);
        var spare = TravelDb.Customers.Save(new Customer { Name = "Spare" });
        Assert.True(TravelOps.DeleteCustomer(spare.Id).Ok);

        // The airline code must have 2 characters; lowercase sv is then accepted and a second SV
        // is refused as the same code.
        Assert.Equal("The airline code has 2 letters or digits.", TravelOps.SaveAirline(new Airline { Code = "SVX", Name = "Saudia" }).Error);
        Assert.True(TravelOps.SaveAirline(new Airline { Code = "sv", Name = "Saudia", TicketPrefix = "065" }).Ok);
        Assert.False(TravelOps.SaveAirline(new Airline { Code = "SV", Name = "Saudia again" }).Ok);
        Assert.Equal("Enter the names exactly as in the passport, in Latin letters.",
            TravelOps.SavePassenger(new Passenger { LastName = "حداد", FirstName = "Lina" }, true).Error);

        AppAuth.CreateUser("vera", "Vera", AppRoles.Viewer, "Viewer123", false);
        AppAuth.SignIn("vera", "Viewer123", false, out _);
        // For a viewer, save and delete throw AccessDeniedException instead of returning an error
        // result.
        Assert.Throws<AccessDeniedException>(() => TravelOps.SaveCustomer(new Customer { Name = "New" }, true));
        Assert.Throws<AccessDeniedException>(() => TravelOps.DeleteCustomer(spare.Id));
    }

    [Fact]
    public void WrongTicketsAndPaymentsAreRefused()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        Assert.Equal(DateTime.Today, b.IssueDate.Date);

        // The copy keeps the original ticket number, so each change below clears one error to
        // reach the next check: length, then duplicate, then customer.
        var bad = TravelOps.CopyForNew(b);
        bad.Tickets[0].TicketNumber = "065123";
        Assert.Equal("The ticket number of ALTAIR/GROM MR must have 13 digits.", TravelOps.SaveBooking(bad, true).Error);
        bad.Tickets[0].TicketNumber = "065-1234567890";
        // The dashed number reads as the original's 13 digits, so it counts as a duplicate.
        Assert.Equal("Ticket 065 1234567890 is already on another booking.", TravelOps.SaveBooking(bad, true).Error);
        bad.CustomerId = "";
        bad.Tickets[0].TicketNumber = "0651234567777";
        Assert.Equal("Choose the customer: a ticket needs one.", TravelOps.SaveBooking(bad, true).Error);
        b.Status = BookingStatus.Reserved;
        // An issued booking cannot be moved back to Reserved.
        Assert.Equal("Issued tickets stay issued: void or refund them instead.", TravelOps.SaveBooking(b, true).Error);

        var t = b.Tickets[0];
        Assert.True(TravelOps.SaveChange(new TicketChange { Kind = ChangeKinds.Void, BookingId = b.Id, TicketLineId = t.Id }, true).Ok);
        // Once voided, a ticket refuses any further change.
        Assert.Equal("A ticket that is already refunded or voided cannot be changed again.",
            TravelOps.SaveChange(new TicketChange { Kind = ChangeKinds.Refund, BookingId = b.Id, TicketLineId = t.Id }, true).Error);

        Assert.Equal("Enter an amount above zero.",
            TravelOps.SavePayment(new Payment { Kind = PaymentKinds.Received, CustomerId = customer.Id, Amount = 0 }, true).Error);
        Assert.Equal("Choose the supplier.",
            TravelOps.SavePayment(new Payment { Kind = PaymentKinds.SupplierPaid, Amount = 10 }, true).Error);
        var other = TravelDb.Customers.Save(new Customer { Name = "Other" });
        // A payment's booking must belong to the payment's customer.
        Assert.Equal("The booking is not this customer's.",
            TravelOps.SavePayment(new Payment { Kind = PaymentKinds.Received, CustomerId = other.Id, BookingId = b.Id, Amount = 10 }, true).Error);
    }

    [Fact]
    public void TheRulesAdviseThePenalty()
    {
        var (customer, supplier) = Folder.Agency();
        var b = Folder.Issued(customer, supplier);
        // Rules: a change fee of 200 and a refund charge of 300 before departure, non-refundable
        // after.
        b.Rules = FareRuleText.Read("CHANGES BEFORE DEPARTURE CHANGE FEE SAR 200.00\nCANCELLATIONS BEFORE DEPARTURE CHARGE SAR 300.00\nAFTER DEPARTURE TICKET IS NON-REFUNDABLE").Rules;
        Assert.Equal(200m, TravelOps.RuleAdvice(ChangeKinds.Reissue, b, b.Tickets[0], DateTime.Now).Penalty);
        var (penalty, note) = TravelOps.RuleAdvice(ChangeKinds.Refund, b, b.Tickets[0], DateTime.Now);
        Assert.Equal((300m, "Refund before departure: SAR 300."), (penalty, note));
        // 40 days on is past the departure 20 days ahead, so the non-refundable rule gives no
        // penalty figure.
        Assert.Null(TravelOps.RuleAdvice(ChangeKinds.Refund, b, b.Tickets[0], DateTime.Now.AddDays(40)).Penalty);
        // A void gets no advice at all.
        Assert.Equal((null, ""), TravelOps.RuleAdvice(ChangeKinds.Void, b, b.Tickets[0], DateTime.Now));
        // SplitTicketName upper-cases the parts and ignores the double space.
        Assert.Equal(("ALTAIR", "GROM", "MR"), TravelOps.SplitTicketName("altair/grom  mr"));
    }
}
