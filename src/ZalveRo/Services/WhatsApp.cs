/*
 * Builds WhatsApp chat material for a travel booking. Number turns a typed phone into a bare digit
 * string in country-code form, and AppLink and WebLink wrap such a number with URL-escaped text
 * into chat links. PhonesFor gathers the customer and passenger phones for a booking. FlightUpdate
 * and Itinerary write message text in English and Arabic from the shared Greeting, Signature, Day
 * and Hm helpers, then pick one or both languages through Lang. No state is kept between calls, so
 * each message is rebuilt from the booking and the settings read at call time.
 */
using System.Text;

namespace ZalveRo.Services;

/// <summary>
/// WhatsApp helpers: phone numbers in country-code form, chat links for the
/// Windows app and the web, and ready-written messages for a booking.
/// </summary>
public static class WhatsApp
{
    /// <summary>Normalise a phone the agent typed into wa.me / country-code form (digits only).</summary>
    public static string Number(string phone, string countryCode)
    {
        string s = (phone ?? "").Trim();
        // The text is cut only when the mark comes after the first character, because cut > 0
        // leaves a string that starts with one of these marks whole.
        int cut = s.IndexOfAny(new[] { 'x', 'X', '/', ',' });   // a "ext." after the number
        if (cut > 0) s = s[..cut];                              // never read "ext." out as digits
        // The leading plus is noted here because the digit filter on the next line drops it.
        bool international = s.StartsWith('+');
        string digits = new(s.Where(char.IsDigit).ToArray());
        string cc = new((countryCode ?? "").Where(char.IsDigit).ToArray());

        // Example: phone "050 123 4567" with code "+971" gives cc "971" and digits "0501234567".
        // The trunk "0" is replaced, giving "971501234567", which is 12 digits and is kept. "0044
        // 20 7946 0000" gives "442079460000".
        if (digits.StartsWith("00"))
            digits = digits[2..];                       // international "00" prefix
        else if (!international)
        {
            // Without a country code, a number with a trunk "0" becomes "" rather than being sent
            // without a code. A number of up to 10 digits gets the code in front, unless it
            // already starts with it. Longer numbers are taken as international already.
            if (digits.StartsWith('0'))
                digits = cc.Length > 0 ? cc + digits.TrimStart('0') : "";   // national trunk "0" → code
            else if (digits.Length <= 10 && cc.Length > 0 && !digits.StartsWith(cc))
                digits = cc + digits;                   // bare national number
        }

        // Any result outside 8 to 15 digits comes back as "", which is the "no usable number"
        // value.
        return digits.Length is >= 8 and <= 15 ? digits : "";   // E.164: 8–15 digits
    }

    /// <summary>Opens a chat pre-filled with <paramref name="text"/> in the Windows app.</summary>
    public static string AppLink(string number, string text)
        => $"whatsapp://send?phone={number}&text={Uri.EscapeDataString(text)}";

    /// <summary>
    /// The number is put into the link unescaped, so it is expected to be Number's digit-only
    /// output.
    /// </summary>
    public static string WebLink(string number, string text)
        => $"https://wa.me/{number}?text={Uri.EscapeDataString(text)}";

    /// <summary>
    /// The phones worth writing to for a booking: the customer, then each
    /// passenger on the booking's tickets. De-duped so one person with several
    /// tickets is one chat.
    /// </summary>
    public static List<(string Name, string Phone)> PhonesFor(Booking b)
    {
        var list = new List<(string, string)>();
        // The customer is added first, labelled "Contact (Company)" when a contact person is set.
        // The customer's phone is added without a duplicate check.
        if (TravelDb.Customer(b.CustomerId) is { } cust && cust.Phone.Trim().Length > 0)
            list.Add(((cust.ContactPerson.Length > 0 ? cust.ContactPerson + " (" + cust.Name + ")" : cust.Name), cust.Phone));
        // A passenger is skipped when the exact same phone string is already listed. The match
        // uses the raw text, so one number written two ways appears twice.
        foreach (var t in b.Tickets)
            if (TravelDb.Passenger(t.PassengerId) is { } p
                && !string.IsNullOrEmpty(p.Phone)
                && !list.Any(x => x.Item2 == p.Phone))
                list.Add((p.DisplayName, p.Phone));
        return list;
    }

    // ── messages the agent can send in one click ───────────────────────────────

    internal static string Lang => TravelDocs.Language ?? Fmt.Settings.DocumentLanguage;
    /// <summary>
    /// The invariant culture keeps English weekday and month names, so the Arabic text shows them
    /// too.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("ddd dd MMM", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing time becomes "", so a message can show an empty time rather than throw.
    /// </summary>
    private static string Hm(DateTime? d) => d?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    internal static string Signature()
    {
        var s = Fmt.Settings;
        // Blank entries are dropped, so a missing company phone leaves no trailing empty line.
        return string.Join("\n", new[] { s.CompanyDisplay, s.CompanyPhone.Trim() }.Where(x => x.Length > 0));
    }

    internal static string Greeting(Booking b, bool ar)
    {
        // A company booking is booked against the firm, so the message greets the
        // contact person — writing "Dear Acme Trading LLC," reads as though the
        // firm itself were travelling. Otherwise the first ticket name opens the note.
        var cust = TravelDb.Customer(b.CustomerId);
        // When neither a company contact nor a ticket name exists, who is "" and the greeting has
        // no name.
        string who = (cust?.Kind == "Company" && !string.IsNullOrEmpty(cust.ContactPerson)
                        ? cust.ContactPerson
                        : b.Tickets.FirstOrDefault()?.Name) ?? "";
        return ar ? $"عزيزنا {who}،" : $"Dear {who},";
    }

    public static string FlightUpdate(Booking b, Segment s, FlightCheck c)
    {
        // The airline PNR is shown when present, otherwise the booking's own number.
        string line = $"Update for your flight {s.Flight} {s.From} → {s.To} on {Day(s.Departure)} (booking {(b.Pnr.Length > 0 ? b.Pnr : b.Number)}):";
        // Alert is matched as an exact string. Any other value, null included, gives the on-time
        // text. For "Time changed" the new time is the check's scheduled time and the old one is
        // the segment's stored departure.
        string body = c.Alert switch
        {
            "Cancelled" => "The airline has cancelled this flight. We are arranging another option and will contact you shortly.",
            "Diverted" => "The airline has diverted this flight. Please contact us for the latest information.",
            "Delayed" => $"The flight is delayed. New departure time: {Hm(c.ExpectedDeparture)} (was {Hm(c.ScheduledDeparture ?? s.Departure)}).",
            "Early" => $"The flight will leave earlier: {Hm(c.ExpectedDeparture)} (was {Hm(c.ScheduledDeparture ?? s.Departure)}). Please be at the airport in time.",
            "Time changed" => $"The airline changed the departure time to {Hm(c.ScheduledDeparture)} (was {Hm(s.Departure)}). Please plan your trip to the airport accordingly.",
            _ => $"Your flight is on time. Departure {Hm(c.ExpectedDeparture ?? s.Departure)}.",
        };
        // Both languages are always built, and Lang only chooses which to return.
        string en = Greeting(b, false) + "\n\n" + line + "\n" + body + Extras(c, false) + "\n\n" + Signature();

        // The Arabic cases mirror the English ones case for case, so a change to one switch needs
        // the same change in the other.
        line = $"تحديث بخصوص رحلتكم {s.Flight} من {s.From} إلى {s.To} بتاريخ {Day(s.Departure)} (رقم الحجز {(b.Pnr.Length > 0 ? b.Pnr : b.Number)}):";
        body = c.Alert switch
        {
            "Cancelled" => "قامت شركة الطيران بإلغاء هذه الرحلة. نعمل على ترتيب بديل وسنتواصل معكم قريباً.",
            "Diverted" => "قامت شركة الطيران بتحويل مسار هذه الرحلة. يرجى التواصل معنا لآخر المستجدات.",
            "Delayed" => $"الرحلة متأخرة. موعد المغادرة الجديد: {Hm(c.ExpectedDeparture)} (بدلاً من {Hm(c.ScheduledDeparture ?? s.Departure)}).",
            "Early" => $"ستغادر الرحلة مبكراً: {Hm(c.ExpectedDeparture)} (بدلاً من {Hm(c.ScheduledDeparture ?? s.Departure)}). يرجى الحضور إلى المطار في الوقت المناسب.",
            "Time changed" => $"غيّرت شركة الطيران موعد المغادرة إلى {Hm(c.ScheduledDeparture)} (بدلاً من {Hm(s.Departure)}). يرجى ترتيب موعد الوصول إلى المطار على ذلك.",
            _ => $"رحلتكم في موعدها. المغادرة الساعة {Hm(c.ExpectedDeparture ?? s.Departure)}.",
        };
        string ar = Greeting(b, true) + "\n\n" + line + "\n" + body + Extras(c, true) + "\n\n" + Signature();

        // "both" puts English first with a dashed separator, and any value other than "ar" or
        // "both" gives English alone.
        return Lang switch { "ar" => ar, "both" => en + "\n\n— — —\n\n" + ar, _ => en };
    }

    private static string Extras(FlightCheck c, bool ar)
    {
        // Cancelled and diverted flights get no terminal, desk or gate line.
        if (c.Alert is "Cancelled" or "Diverted") return "";
        var parts = new List<string>();
        if (c.DepartureTerminal.Length > 0) parts.Add((ar ? "صالة " : "Terminal ") + c.DepartureTerminal);
        if (c.CheckInDesk.Length > 0) parts.Add((ar ? "كاونتر " : "check-in ") + c.CheckInDesk);
        if (c.Gate.Length > 0) parts.Add((ar ? "بوابة " : "gate ") + c.Gate);
        // Example: terminal "3" and gate "B12" with no desk give "\nTerminal 3, gate B12.".
        return parts.Count == 0 ? "" : "\n" + string.Join(ar ? "، " : ", ", parts) + ".";
    }

    /// <summary>The whole itinerary, written out rather than left to the PDF.</summary>
    public static string Itinerary(Booking b)
    {
        var en = new StringBuilder();
        var ar = new StringBuilder();
        en.Append(Greeting(b, false)).Append('\n');
        en.Append('\n');
        en.Append((b.IsIssued ? "Your e-ticket is ready" : "Your reservation") + " – booking " + (b.Pnr.Length > 0 ? b.Pnr : b.Number)).Append('\n');
        ar.Append(Greeting(b, true)).Append('\n');
        ar.Append('\n');
        ar.Append((b.IsIssued ? "تذكرتكم الإلكترونية جاهزة" : "تفاصيل حجزكم") + " – رقم الحجز " + (b.Pnr.Length > 0 ? b.Pnr : b.Number)).Append('\n');
        // Only tickets whose status counts as active are listed. The name and ticket number line
        // is the same in both languages.
        foreach (var t in b.Tickets.Where(t => TicketStatus.IsActive(t.Status)))
        {
            string l = "• " + t.Name + (t.TicketNumber.Length > 0 ? "  " + TicketNumbers.Show(t.TicketNumber) : "");
            en.Append(l).Append('\n');
            ar.Append(l).Append('\n');
        }
        // Segments are written in departure order, whatever order the booking stores them in.
        foreach (var s in b.Segments.OrderBy(s => s.Departure))
        {
            // Example: "30K" becomes "30 kg", and the Arabic line then turns it into "30 كغ".
            // Every "K" in the text is replaced, not only a trailing one.
            string bag = s.Baggage.Length > 0 ? s.Baggage.Replace("K", " kg") : "";
            // A positive ArrivalDayOffset adds a suffix such as " (+1)" after the arrival time.
            en.Append($"\n✈ {s.Flight}  {s.From} → {s.To}\n{Day(s.Departure)}  {Hm(s.Departure)} – {Hm(s.Arrival)}" + (s.ArrivalDayOffset > 0 ? $" (+{s.ArrivalDayOffset})" : "") + (bag.Length > 0 ? "\nBaggage " + bag : "") + "\n");
            ar.Append($"\n✈ {s.Flight}  من {s.From} إلى {s.To}\n{Day(s.Departure)}  {Hm(s.Departure)} – {Hm(s.Arrival)}" + (s.ArrivalDayOffset > 0 ? $" (+{s.ArrivalDayOffset})" : "") + (bag.Length > 0 ? "\nالأمتعة " + bag.Replace("kg", "كغ") : "") + "\n");
        }
        en.Append("\nPlease carry your passport and arrive at the airport 3 hours before international flights.\n\n").Append(Signature());
        ar.Append("\nيرجى حمل جواز السفر والحضور إلى المطار قبل 3 ساعات من الرحلات الدولية.\n\n").Append(Signature());
        // The "both" separator here has one newline before the dashes, unlike FlightUpdate's two.
        return Lang switch { "ar" => ar.ToString(), "both" => en + "\n— — —\n\n" + ar, _ => en.ToString() };
    }
}
