using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalveRo.Services;

/// <summary>
/// Reads a raw reservation (PNR) in the format of a travel agent's GDS: Sabre, Amadeus or
/// Galileo. The agent copies that screen, so what reaches us is the raw screen: the booking
/// line, the names, the flight lines, and the accounting section with the tickets. This
/// reader picks out everything needed to fill a booking without retyping: surnames,
/// flights, times, reference numbers and the 13 digit ticket numbers.
/// </summary>
public static class GdsReader
{
    /// <summary>
    /// The text is upper-cased before matching, so the patterns use capitals only. Multiline makes
    /// ^ and $ match at each line.
    /// </summary>
    const RegexOptions Opt = RegexOptions.Multiline | RegexOptions.CultureInvariant;

    // Flight line. An airline may be 2 characters or 1 + a number (for example 4Y). The
    // status and extra fields (SS1, PN1, QD1) drift, so those are matched loosely.
    static readonly Regex SegmentLine = new(
        @"^[ \t]*(?:\d{1,2}[ \t]*\.?[ \t]+)?(?<al>[A-Z0-9]{2})[ \t]{0,2}(?<fn>\d{1,4})[ \t]{0,2}(?<cl>[A-Z])[ \t]+(?<d>\d{1,2}[A-Z]{3})(?:[ \t]+(?:[1-7]|[A-Z]{1,2}))?[ \t]+(?<from>[A-Z]{3})[ \t]?(?<to>[A-Z]{3})(?:[ \t*]+(?<st>[A-Z]{2})\d{0,2})?[ \t]+(?<dep>\d{3,4}[APNM]?)[ \t]+(?<arr>\d{3,4}[APNM]?)(?<plus>[ \t]*[+#]\d)?(?:[ \t]+(?<ad>\d{1,2}[A-Z]{3}))?(?<rest>.*)$",
        Opt);

    // Name line: 1.1SURNAME/GIVEN NAMES MR, with an infant (I/) or child (*C) marker.
    static readonly Regex NameEntry = new(
        @"(?<![\S])(?<no>\d{1,2})\.(?<inf>I/)?\d?(?<last>[A-Z][A-Z'\- ]*?)/(?<first>[A-Z][A-Z'\- ]*?)(?:[ \t]*(?<title>MRS|MR|MS|MISS|MSTR|DR))?(?<extra>(?:\*\S+|\([^)]*\))*)(?=[ \t]+\d{1,2}\.|[ \t]*$)",
        Opt);

    // Amadeus infant under an adult: (INFSURNAME/GIVEN NAME/DDMMMYY), or (INFGIVEN NAME/DDMMMYY)
    // when the infant has the adult's surname
    static readonly Regex AmadeusInfant = new(
        @"\(INF(?:(?<last>[A-Z][A-Z'\-]*)/)?(?<first>[A-Z][A-Z'\- ]*?)(?:/(?<dob>\d{1,2}[A-Z]{3}\d{2}))?\)",
        Opt);

    // Ticket number: the issuing airline's 3 digit code followed by 10 more digits.
    static readonly Regex TicketNo = new(
        @"(?<!\d)(?<a>\d{3})[ \-]?(?<b>\d{4})[ ]?(?<c>\d{6})(?!\d)",
        Opt);

    /// <summary>
    /// "/P2" on a ticket line names passenger 2. The word boundary rejects /P1 followed at once by
    /// a letter or a third digit.
    /// </summary>
    static readonly Regex PaxRef = new(@"/P(?<n>\d{1,2})\b", Opt);

    // Amadeus PNR header: RP/SYD1S2125/SYDEM1234 ... 6QCKK6 (booking reference at line end)
    static readonly Regex AmadeusHeader = new(
        @"^[ \t]*RP/\S+.*?[ \t](?<pnr>[A-Z0-9]{6})[ \t]*$",
        Opt);

    // Amadeus and others print the reference with a heading: PNR / RECORD LOCATOR / BOOKING REF
    static readonly Regex LabelledPnr = new(
        @"(?:PNR|RECORD[ \t]+LOCATOR|BOOKING[ \t]+REF(?:ERENCE)?|RLOC|LOCATOR|CONFIRMATION)[ \t]*(?:NO\.?|NUMBER|CODE)?[ \t]*[:#\-]?[ \t]*(?<pnr>[A-Z0-9]{6})\b",
        Opt);

    // Galileo always starts with the reference: 6QCKK6/1G 01JUL16/1200Q. ...
    static readonly Regex GalileoHeader = new(
        @"^[ \t]*(?<pnr>[A-Z0-9]{6})/[A-Z0-9]{2}\b",
        Opt);

    // A 6 character code on a line of its own. It must hold at least one letter, so a
    // plain number is not taken for a booking reference.
    static readonly Regex LoneLocator = new(
        @"^[ \t]*(?<pnr>(?=[A-Z0-9]*[A-Z])[A-Z0-9]{6})[ \t]*$",
        Opt);

    // Airline reference in the flight line's remarks: DCSV*ABC123 or SV/ABC123
    static readonly Regex AirlineLocator = new(
        @"(?:DC(?<c1>[A-Z0-9]{2})\*|\b(?<c2>[A-Z0-9]{2})/)(?<loc>[A-Z0-9]{6})\b",
        Opt);

    // Amadeus fare-quote line: FA PAX 065-3568168111/ETSV/EGP199.00 (ET<validating carrier>)
    static readonly Regex AmadeusFa = new(
        @"FA[ \t]+PAX[ \t]+\d{3}-\d{10}/ET(?<val>[A-Z0-9]{2})/(?<cur>[A-Z]{3})(?<amt>\d+(?:\.\d+)?)",
        Opt);

    // Sabre price quote totals: base fare, optional equivalent, taxes ending in XT, then the
    // total and the passenger type.
    static readonly Regex SabrePq = new(
        @"(?<cur>[A-Z]{3})[ \t]?(?<base>\d+(?:\.\d+)?)[ \t]+(?:(?<eq>[A-Z]{3})[ \t]?\d+(?:\.\d+)?[ \t]+)?(?<tax>\d+(?:\.\d+)?)XT[ \t]+(?<cur2>[A-Z]{3})[ \t]?(?<total>\d+(?:\.\d+)?)(?<ptc>ADT|CHD|CNN|INF|C\d\d)?",
        Opt);

    // Other GDS write with labels
    static readonly Regex Labelled = new(
        @"^(?<label>[ \t]*(?:BASE[ \t]+FARE|FARE|EQUIV(?:ALENT)?[ \t]+FARE|TAX(?:ES)?(?:/FEES)?(?:/CHARGES)?|TOTAL(?:[ \t]+FARE|[ \t]+AMOUNT)?|GRAND[ \t]+TOTAL))[ \t]*[:\-]?[ \t]*(?<cur>[A-Z]{3})?[ \t]*(?<amt>\d{1,3}(?:,\d{3})*(?:\.\d+)?|\d+(?:\.\d+)?)",
        Opt);

    // Header words on a line of their own, so as not to mistake them for a booking reference
    static readonly string[] NotLocators = ["TICKET", "TKTTLM", "RECEIV", "PHONES", "REMARK", "GENERA", "SEATS", "ACTIVE", "BOOKED", "ISSUED", "AMOUNT", "TOTALS"];

    /// <summary>
    /// Sabre accounting line: carrier, an optional mark, 10 ticket digits, then commission, base
    /// and tax separated by slashes. The rest runs on over lines indented by three or more spaces,
    /// unless such a line starts a new numbered item.
    /// </summary>
    static readonly Regex SabreAccounting = new(
        @"(?<al>[A-Z0-9]{2})[^\w\s/]?(?<tk>\d{10})/[ \t]*(?<comm>\d+(?:\.\d+)?)/[ \t]*(?<base>\d+(?:\.\d+)?)/[ \t]*(?<tax>\d+(?:\.\d+)?)/(?<rest>[^\n]*(?:\n(?![ \t]*\d+\.)[ \t]{3,}[^\n]*)*)",
        Opt);

    /// <summary>
    /// Issued marker, "n.T-ddMMM" or "n TK OKddMMM"; group d is the issue day.
    /// </summary>
    static readonly Regex Ticketed = new(
        @"^[ \t]*\d+\.T-(?<d>\d{1,2}[A-Z]{3})|^[ \t]*\d+[ \t]+TK[ \t]+OK(?<d>\d{1,2}[A-Z]{3})",
        Opt);

    /// <summary>
    /// Time limit in one of three forms: "n.TAW…ddMMM[time]/", "n TK TLddMMM[/hhmm]" or
    /// "T.TAU/ddMMM[time]". The time is optional.
    /// </summary>
    static readonly Regex TimeLimitLine = new(
        @"^[ \t]*\d+.TAW(?:[A-Z0-9]{3,5}?)?(?<d>\d{1,2}[A-Z]{3})(?<t>\d{3,4})?/|^[ \t]*\d+[ \t]+TK[ \t]+TL(?<d>\d{1,2}[A-Z]{3})(?:/(?<t>\d{4}))?|T\.TAU/(?<d>\d{1,2}[A-Z]{3})(?<t>\d{3,4})?",
        Opt);

    // PQ segment lines: number, stopover mark, origin, flight and class, date, time,
    // fare basis, optional validity dates and the baggage allowance.
    static readonly Regex PqSegment = new(
        @"^[ \t]*\d{2}[ \t]+(?:[OX][ \t]+)?(?<from>[A-Z]{3})[ \t]+(?<al>[A-Z0-9]{2})[ \t]*(?<fn>\d{1,4})(?<cl>[A-Z])[ \t]+(?<d>\d{1,2}[A-Z]{3})[ \t]+(?<t>\d{3,4}[APN]?)[ \t]+(?<fb>[A-Z0-9/]+)(?:[ \t]+(?:\d{2}[A-Z]{3}\d{2}){1,2})?[ \t]+(?<bag>\d{1,2}(?:KG|K|PC|P|L))[ \t]*$",
        Opt);

    /// <summary>
    /// A line holding only "PQ n" starts a price-quote block.
    /// </summary>
    static readonly Regex PqStart = new(@"^[ \t]*PQ[ \t]+\d+[ \t]*$", Opt);

    /// <summary>Reads the GDS screen. Returns an empty result for blank text.</summary>
    public static GdsResult Parse(string text, DateTime reference)
    {
        var r = new GdsResult();

        // Screen copies carry non breaking spaces and mixed line ends: normalised here.
        var t = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').ToUpperInvariant();
        // Blank input returns an empty result with no notes.
        if (t.Trim().Length == 0) return r;

        // The GDS name is guessed from telltale text, Amadeus first, and stays empty when none is
        // seen.
        r.Gds = t.Contains("RP/") || t.Contains("FA PAX")
            ? "Amadeus"
            : t.Contains("TKT/TIME LIMIT") || t.Contains("/DC") || Regex.IsMatch(t, @"^\s*\d+\.T[EA]\b", Opt) ? "Sabre"
            : t.Contains("TKT:") || GalileoHeader.IsMatch(t) || t.Contains(" O* ") ? "Galileo"
            : "";

        // Order matters. Passengers are read before tickets and accounting lines, which attach
        // numbers to names. Flights come before baggage, which matches them, and before birth-date
        // types, which use the first departure. Check runs last on everything read.
        ReadPnr(t, r);
        ReadPassengers(t, r);
        ReadSegments(t, reference, r);
        ReadTickets(t, r);
        ReadAccounting(t, r);
        ReadFares(t, r);
        ReadBaggage(t, r);
        ReadTicketing(t, reference, r);
        SetTypesFromBirthDates(r, reference);
        Check(t, reference, r);

        // Set after Check, so the ticket-prefix test there only sees a carrier read from
        // accounting or fare lines.
        if (r.ValidatingCarrier.Length == 0 && r.Segments.Count > 0) r.ValidatingCarrier = r.Segments[0].Airline;
        if (!r.FoundAnything)
            r.Notes.Add("Nothing could be read. Paste the PNR screen (names and flights), for example Sabre *R, Amadeus RT or Galileo *R.");
        else
        {
            if (r.Passengers.Count == 0) r.Notes.Add("No passenger names were found (they look like 1.1AHMED/KHALID MR). Add the passengers by hand.");
            if (r.Segments.Count == 0) r.Notes.Add("No flights were found (they look like SV1023Y 24OCT JEDRUH HK1 1435 1610). Add the flights by hand.");
        }
        return r;
    }

    // ---- Booking reference

    static void ReadPnr(string t, GdsResult r)
    {
        // First match wins: Amadeus header, then a labelled reference, then the Galileo header,
        // and only then a lone code.
        var m = AmadeusHeader.Match(t);
        if (!m.Success) m = LabelledPnr.Match(t);
        if (!m.Success) m = GalileoHeader.Match(t);
        if (m.Success) { r.Pnr = m.Groups["pnr"].Value; return; }

        // Sabre has no heading on its line: take the last 6 character code on a line of
        // its own that is not a header word or a plain number.
        foreach (var l in LoneLocator.Matches(t).Cast<Match>().Reverse())
        {
            var v = l.Groups["pnr"].Value;
            if (NotLocators.Contains(v) || v.All(char.IsDigit)) continue;
            r.Pnr = v;
            return;
        }
    }

    // ---- Passengers

    static void ReadPassengers(string t, GdsResult r)
    {
        // Several entries can share a line ("1.1A/B MR 2.1C/D MRS"): the lookahead ends each entry
        // at the next number.
        foreach (Match m in NameEntry.Matches(t))
        {
            var extra = m.Groups["extra"].Value;
            var p = new GdsPassenger
            {
                LastName = Names.Clean(m.Groups["last"].Value),
                FirstName = Names.Clean(m.Groups["first"].Value),
                Title = m.Groups["title"].Value,
                Number = int.Parse(m.Groups["no"].Value, System.Globalization.CultureInfo.InvariantCulture)
            };
            if (p.LastName.Length < 2 || p.FirstName.Length == 0) continue;

            // Date of birth: a name line may carry a *17NOV20 element. An infant is marked
            // by I/ before the name or INF after it; a child by CHD, CNN or *C.
            var dob = Regex.Match(extra, @"\*(?<d>\d{2}[A-Z]{3}\d{2})\b");
            if (dob.Success && DateTime.TryParseExact(dob.Groups["d"].Value, "ddMMMyy",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var borndate))
                p.DateOfBirth = borndate > DateTime.Today ? borndate.AddYears(-100) : borndate;
            if (m.Groups["inf"].Success || Regex.IsMatch(extra, @"(?:^|[*(/])INF(?![A-Z])")) p.PaxType = PaxTypes.Infant;
            else if (extra.Contains("CHD") || extra.Contains("CNN") || Regex.IsMatch(extra, @"\*C\d")) p.PaxType = PaxTypes.Child;
            // A name already read is skipped, together with any Amadeus infants inside its entry.
            if (r.Passengers.Any(x => x.LastName == p.LastName && x.FirstName == p.FirstName)) continue;
            r.Passengers.Add(p);

            // Amadeus writes the infant inside the parent's entry
            foreach (Match i in AmadeusInfant.Matches(extra))
            {
                // An infant entry without a surname of its own takes the parent's.
                var baby = new GdsPassenger
                {
                    LastName = i.Groups["last"].Success ? Names.Clean(i.Groups["last"].Value) : p.LastName, FirstName = Names.Clean(i.Groups["first"].Value), PaxType = PaxTypes.Infant
                };
                if (!r.Passengers.Any(x => x.LastName == baby.LastName && x.FirstName == baby.FirstName))
                    r.Passengers.Add(baby);
            }
        }
    }

    // ---- Flights

    static void ReadSegments(string t, DateTime reference, GdsResult r)
    {
        foreach (Match m in SegmentLine.Matches(t))
        {
            var al = m.Groups["al"].Value;
            if (al.All(char.IsDigit)) continue; // a number under Booking Code on the accounting screen
            var d = Day(m.Groups["d"].Value, reference);
            if (d is null) continue;
            var dep = Clock(m.Groups["dep"].Value);
            var arr = Clock(m.Groups["arr"].Value);
            if (dep is null || arr is null) continue;

            var departure = d.Value + dep.Value;
            DateTime arrival;
            // Amadeus prints the arrival day (5NOV) after the flight: trust it only if it
            // gives a flight of 3 days at most.
            if (m.Groups["ad"].Success
                && Day(m.Groups["ad"].Value, departure.AddDays(-1)) is { } conf && conf >= d.Value && (conf - d.Value).TotalDays <= 3)
                arrival = conf + arr.Value;
            else
            {
                // "+1" or "#1" after the arrival time adds days: departure 2330, arrival 0615+1
                // gives the next morning.
                var plus = m.Groups["plus"].Success && int.TryParse(m.Groups["plus"].Value.Trim().TrimStart('+', '#'), out var x) ? x : 0;
                arrival = d.Value.AddDays(plus) + arr.Value;
                if (plus == 0 && arrival < departure) arrival = arrival.AddDays(1); // passes midnight
            }

            var bc = m.Groups["cl"].Value;
            // A line without a status field is taken as HK.
            var s = new Segment
            {
                Airline = al,
                FlightNumber = m.Groups["fn"].Value,
                BookingClass = bc,
                Cabin = Cabins.ForClass(bc),
                From = m.Groups["from"].Value,
                To = m.Groups["to"].Value,
                Departure = departure,
                Arrival = arrival,
                Status = m.Groups["st"].Success ? m.Groups["st"].Value : "HK"
            };

            // The airline reference can sit on the flight line or on a continuation line starting with /
            var rest = m.Groups["rest"].Value;
            var after = m.Index + m.Length;
            var cont = Regex.Match(t[after..], @"^\n[ \t]+(?<c>/\S.*)$", Opt);
            // Index 0 keeps only the line directly after the flight, and only if it is indented
            // and starts with "/".
            if (cont.Success && cont.Index == 0) rest += " " + cont.Groups["c"].Value;
            var loc = AirlineLocator.Match(rest);
            if (loc.Success) s.AirlinePnr = loc.Groups["loc"].Value;

            // The same airline, number and departure read twice is kept once.
            if (r.Segments.Any(x => x.Airline == s.Airline && x.FlightNumber == s.FlightNumber && x.Departure == s.Departure)) continue;
            r.Segments.Add(s);
        }
        r.Segments.Sort((a, b) => a.Departure.CompareTo(b.Departure));

        // When every flight carries the booking reference as its airline reference, it is
        // not an airline locator: drop it.
        if (r.Segments.Count > 0 && r.Segments.All(s => s.AirlinePnr == r.Pnr))
            foreach (var s in r.Segments) s.AirlinePnr = "";
    }

    // ---- Dates and times

    /// <summary>2OCT → 2 Oct, in the first year that puts it no more than 60 days before the reference.</summary>
    public static DateTime? Day(string ddmmm, DateTime reference)
    {
        // Parsed in 2000, a leap year, so 29FEB is accepted; the real year is found below.
        if (!DateTime.TryParseExact(ddmmm + "2000", ["dMMMyyyy", "ddMMMyyyy"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var raw)) return null;
        var center = reference.Date.AddDays(-60);

        // 29 February exists only in a leap year: the next 4 years always hold one.
        static DateTime? Make(int year, DateTime leap)
            => leap.Month == 2 && leap.Day == 29 && !DateTime.IsLeapYear(year) ? null : new DateTime(year, leap.Month, leap.Day);

        // Reference 10 Jan of year Y puts the centre at 11 Nov of Y-1. 20DEC gives 20 Dec of Y-1;
        // 05JAN gives 5 Jan of Y, because 5 Jan of Y-1 is before the centre.
        for (var i = center.Year; i <= center.Year + 4; i++)
            if (Make(i, raw) is DateTime y && y >= center) return y;
        return null;
    }

    /// <summary>0830, 805 or 143P → 8:30, 8:05, 13:43.</summary>
    public static TimeSpan? Clock(string text)
    {
        var marker = text.Trim();
        var qualifier = marker.Length > 0 && char.IsLetter(marker[^1]) ? marker[^1] : ' ';
        var digits = qualifier != ' ' ? marker[..^1] : marker;
        if (digits.Length is < 1 or > 4 || !digits.All(char.IsDigit)) return null;

        // One or two digits with no qualifier are not read as a time.
        if (digits.Length <= 2 && qualifier == ' ') return null;

        int h, mi;
        // "805" gives 8:05 and "1430" gives 14:30. "12N" gives 12:00, "12A" gives 0:00 and "7P"
        // gives 19:00. Any other letter leaves the hour as written.
        if (digits.Length > 2)
        {
            h = int.Parse(digits[..^2], System.Globalization.CultureInfo.InvariantCulture);
            mi = int.Parse(digits[^2..], System.Globalization.CultureInfo.InvariantCulture);
        }
        else { h = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture); mi = 0; }
        // Rejects minutes such as "0875". An hour over 23, as in "2500", is rejected at the end.
        if (mi > 59) return null;
        switch (qualifier)
        {
            case 'A': if (h == 12) h = 0; break;
            case 'P': if (h < 12) h += 12; break;
            case 'N': h = 12; break;
            case 'M': h = 0; break;
        }
        return h is >= 0 and <= 23 ? new TimeSpan(h, mi, 0) : null;
    }

    // ---- Tickets

    static void ReadTickets(string t, GdsResult r)
    {
        var seen = new HashSet<string>();
        foreach (var line in t.Split('\n'))
            foreach (Match m in TicketNo.Matches(line))
            {
                // The 3-4-6 groups join into a single 13 digit number, whether written with or
                // without spaces or dashes.
                var ticket = m.Groups["a"].Value + m.Groups["b"].Value + m.Groups["c"].Value;
                // A number that appears on several lines is assigned only once.
                if (!seen.Add(ticket)) continue;
                // On a line that is not a ticket line, a number only counts when it names a passenger
                if (!Regex.IsMatch(line, @"\bT[EAKT]\b|TKT|TICKET|FA[ \t]+PAX|ETKT|\bE-?TICKET|\d{3}-\d{10}|\.T[EA]\b"))
                    if (r.Passengers.Count > 0 && !r.Passengers.Any(p => line.Contains(p.LastName + "/"))) continue;

                GdsPassenger? owner = null;
                // Owner order: a /Pn reference, then the full name on the line, then surname and
                // first initial. Last comes the first passenger still without a ticket, adults and
                // children before infants.
                var pr = PaxRef.Match(line);
                if (pr.Success && int.TryParse(pr.Groups["n"].Value, out var idx))
                    owner = r.Passengers.FirstOrDefault(p => p.Number == idx);
                owner ??= r.Passengers.Where(p => p.TicketNumber.Length == 0 && line.Contains(p.LastName + "/" + p.FirstName)).FirstOrDefault();
                owner ??= r.Passengers.Where(p => p.TicketNumber.Length == 0 && line.Contains(p.LastName + "/" + p.FirstName[..1])).FirstOrDefault();
                owner ??= r.Passengers.FirstOrDefault(p => p.TicketNumber.Length == 0 && p.PaxType != PaxTypes.Infant)
                       ?? r.Passengers.FirstOrDefault(p => p.TicketNumber.Length == 0);

                // A ticket goes only to a passenger without one. When the /Pn passenger already
                // holds a number, this one is not assigned and no note is added.
                if (owner is { TicketNumber.Length: 0 }) owner.TicketNumber = ticket;
                else if (owner is null && r.Passengers.Count == 0)
                    r.Notes.Add(L.F("Ticket number {0} was found but no passenger name.", TicketNumbers.Show(ticket)));
            }
    }

    // ---- Price and commission per ticket (Sabre accounting lines)

    // AB*1234567890/commission/fare/taxes/tax breakdown and passenger, possibly
    // continued on indented lines
    static void ReadAccounting(string t, GdsResult r)
    {
        // Lines are gathered per passenger in screen order, so the last in each list is the last
        // on the screen.
        var per = new Dictionary<GdsPassenger, List<(string number, decimal comm, decimal fare, decimal tax)>>();
        foreach (Match m in SabreAccounting.Matches(t))
        {
            var al = m.Groups["al"].Value;
            if (al.All(char.IsDigit)) continue;
            // Without a known 3 digit prefix the ticket number is left empty, but commission, fare
            // and tax are still kept.
            var prefix = TravelDb.AirlineByCode(al)?.TicketPrefix ?? Reference.Airline(al)?.Prefix ?? "";
            // Whitespace is removed so a name split over continuation lines still matches; names
            // are compared with their spaces taken out.
            var rest = Regex.Replace(m.Groups["rest"].Value, @"\s+", "");

            // The passenger number (2.1 before the name), else the name itself.
            GdsPassenger? owner = null;
            // "2.1" before a letter gives passenger 2; an amount such as 150.1 is not taken as a
            // passenger number.
            var who = Regex.Match(rest, @"(?<![\d.])(?<n>\d{1,2})\.1(?=[A-Z])");
            if (who.Success && int.TryParse(who.Groups["n"].Value, out var idx))
                owner = r.Passengers.FirstOrDefault(p => p.Number == idx);
            // With one passenger every line belongs to them; with several, a line naming nobody is
            // skipped.
            owner ??= r.Passengers.FirstOrDefault(p => rest.Contains((p.LastName + p.FirstName).Replace(" ", "")))
                   ?? (r.Passengers.Count == 1 ? r.Passengers[0] : null);
            if (owner is null) continue;
            if (!per.TryGetValue(owner, out var list)) per[owner] = list = [];
            list.Add((prefix.Length == 3 ? prefix + m.Groups["tk"].Value : "",
                      Dec(m.Groups["comm"].Value), Dec(m.Groups["base"].Value), Dec(m.Groups["tax"].Value)));
            // CHD only turns an adult into a child, never an infant.
            if (rest.Contains("CHD") && owner.PaxType == PaxTypes.Adult) owner.PaxType = PaxTypes.Child;
            if (r.ValidatingCarrier.Length == 0) r.ValidatingCarrier = al;
        }
        foreach (var (owner, all) in per)
        {
            // One booking can carry several accounting lines for the same passenger, each
            // with its own ticket number, for example a rewrite after a change. Take the
            // latest line for the fare and the commission, and say what was dropped.
            var last = all[^1];
            owner.Commission = last.comm;
            owner.Base = last.fare;
            owner.Taxes = last.tax;
            if (owner.TicketNumber.Length == 0) owner.TicketNumber = last.number;
            else if (last.number.Length > 0 && last.number != owner.TicketNumber && all.All(x => x.number != owner.TicketNumber))
                r.Checks.Add(("warn", L.F("{0}: the ticket list shows {1}, the accounting lines {2}. Check which ticket is valid (*T or WETR).",
                    owner.TicketName, TicketNumbers.Show(owner.TicketNumber), TicketNumbers.Show(last.number))));

            // Only distinct ticket numbers count: repeated lines with the same number raise no
            // warning.
            if (all.Select(x => x.number).Distinct().Count() > 1)
                r.Checks.Add(("warn", L.F("{0} has {1} accounting lines (tickets {2}). The latest, {3}, was used; check that the others were voided or exchanged.",
                    owner.TicketName, all.Count, string.Join(", ", all.Select(x => TicketNumbers.Show(x.number)).Distinct()), TicketNumbers.Show(last.number))));
        }
    }

    // ---- Baggage allowance (Sabre *PQ)

    static void ReadBaggage(string t, GdsResult r)
    {
        // Each price quote block starts with "PQ n"; its bags belong to the passenger type it prices.
        var starts = PqStart.Matches(t).Cast<Match>().Select(m => m.Index).ToList();
        if (starts.Count == 0 && PqSegment.IsMatch(t)) starts.Add(0); // no PQ heading: read the whole text
        var per = new Dictionary<Segment, Dictionary<string, string>>(); // bags per flight by passenger type
        for (var b = 0; b < starts.Count; b++)
        {
            // Each block runs to the next PQ heading, or to the end of the text.
            var block = t[starts[b]..(b + 1 < starts.Count ? starts[b + 1] : t.Length)];
            var head = SabrePq.Match(block);
            // The type comes from the block's totals line; a block without one counts as adult,
            // and C plus two digits as child.
            var ptc = head.Success ? head.Groups["ptc"].Value switch
            {
                "CNN" or "CHD" => "CHD",
                "INF" => "INF",
                _ when head.Groups["ptc"].Value.StartsWith('C') && head.Groups["ptc"].Value.Length == 3 => "CHD",
                _ => "ADT"
            } : "ADT";
            foreach (Match m in PqSegment.Matches(block))
            {
                var s = r.Segments.FirstOrDefault(x => x.Airline == m.Groups["al"].Value
                    && x.FlightNumber.TrimStart('0') == m.Groups["fn"].Value.TrimStart('0') && x.From == m.Groups["from"].Value);
                if (s is null) continue;
                if (!per.TryGetValue(s, out var bags)) per[s] = bags = [];
                // The first block for a type sets that type's allowance on a flight.
                bags.TryAdd(ptc, m.Groups["bag"].Value);
                // The adult fare basis replaces any other; other types fill it only when empty. A
                // basis longer than 15 characters is not taken.
                if ((ptc == "ADT" || s.FareBasis.Length == 0) && m.Groups["fb"].Value.Length <= 15) s.FareBasis = m.Groups["fb"].Value;
            }
        }
        foreach (var (s, bags) in per)
        {
            var vals = bags.Values.Distinct().ToList();
            // One shared allowance is shown as is, for example "23K". Differing ones are listed by
            // type, for example "ADT 23K INF 10K".
            s.Baggage = vals.Count == 1 ? vals[0] : string.Join(" ", new[] { "ADT", "CHD", "INF" }.Where(bags.ContainsKey).Select(k => k + " " + bags[k]));
        }
    }

    static void SetTypesFromBirthDates(GdsResult r, DateTime reference)
    {
        // Ages are taken on the day of the first flight (segments are sorted), else on the
        // reference day.
        var departure = r.Segments.Count > 0 ? r.Segments[0].Departure.Date : reference.Date;
        foreach (var p in r.Passengers.Where(p => p.DateOfBirth is not null))
        {
            var t = new Passenger { DateOfBirth = p.DateOfBirth }.TypeOn(departure);
            // A birth date can change an adult to any type, or anyone to an infant. A marked child
            // or infant never becomes an adult, and an infant never becomes a child.
            if (p.PaxType == PaxTypes.Adult || t == PaxTypes.Infant) p.PaxType = t;
        }
    }

    // ---- Checks

    static void Check(string t, DateTime reference, GdsResult r)
    {
        // When nothing was read, Parse adds its own note and no checks are made.
        if (!r.FoundAnything) return;

        // Issued: the screen shows a ticketing line or a ticket number.
        var ticketed = r.Ticketed || r.Passengers.Any(p => p.TicketNumber.Length > 0);
        if (ticketed)
        {
            var unticketed = r.Passengers.Where(p => p.TicketNumber.Length == 0).Select(p => p.TicketName).ToList();
            r.Checks.Add(unticketed.Count == 0
                ? ("ok", L.F("Every passenger has a ticket number ({0}).", r.Passengers.Count))
                : ("bad", L.F("No ticket number for {0}. Display the ticket list (*T) and paste it too.", string.Join(", ", unticketed))));
        }

        // The 13 digit number must start with the validating airline's ticket code.
        var prefix = TravelDb.AirlineByCode(r.ValidatingCarrier)?.TicketPrefix ?? Reference.Airline(r.ValidatingCarrier)?.Prefix ?? "";
        if (prefix.Length == 3)
        {
            // Only full 13 digit numbers are compared, and only the first mismatch is reported.
            var mismatch = r.Passengers.Where(p => p.TicketNumber.Length == 13 && !p.TicketNumber.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            if (mismatch.Count > 0)
                r.Checks.Add(("bad", L.F("Ticket {0} does not start with {1}, the code of {2}.",
                    TicketNumbers.Show(mismatch[0].TicketNumber), prefix, r.ValidatingCarrier)));
            else if (r.Passengers.Any(p => p.TicketNumber.Length == 13))
                r.Checks.Add(("ok", L.F("Ticket numbers match the issuing airline {0} ({1}).", r.ValidatingCarrier, prefix)));
        }

        // The same ticket number on two passengers means the screen is wrong somewhere.
        foreach (var d in r.Passengers.Where(p => p.TicketNumber.Length > 0).GroupBy(p => p.TicketNumber).Where(g => g.Count() > 1))
            r.Checks.Add(("bad", L.F("Ticket {0} is shown for more than one passenger.", TicketNumbers.Show(d.Key))));

        // The accounting lines' fare against the price quote's.
        var disagree = false;
        foreach (var p in r.Passengers.Where(p => p.Base is not null))
        {
            // A passenger's own type is looked up first, else the adult quote, which is never used
            // for infants.
            if (!(r.Fares.TryGetValue(p.PaxType, out var fare) || (p.PaxType != PaxTypes.Infant && r.Fares.TryGetValue("ADT", out fare)))) continue;
            // Half a cent either way counts as equal.
            if (Math.Abs(fare.Base - p.Base!.Value) <= 0.005m && Math.Abs(fare.Taxes - (p.Taxes ?? 0)) <= 0.005m) continue;
            disagree = true;
            r.Checks.Add(("warn", L.F("{0}: the accounting line says {1} + {2}, the price quote {3} + {4}. Check which is right.",
                p.TicketName, Fmt.Amount(p.Base!.Value), Fmt.Amount(p.Taxes ?? 0), Fmt.Amount(fare.Base), Fmt.Amount(fare.Taxes))));
        }
        if (r.Passengers.Any(p => p.Base is not null) && !disagree && r.Fares.Count > 0)
            r.Checks.Add(("ok", L.T("The fares in the accounting lines match the price quote.")));

        // A passenger type without a price quote of its own.
        foreach (var ty in r.Passengers.Select(p => p.PaxType).Distinct().ToList().Where(ty => r.Fares.Count > 0 && !r.Fares.ContainsKey(ty)))
            r.Checks.Add(("warn", L.F("There is no price quote for {0} passengers.", L.T(PaxTypes.Describe(ty)).ToLowerInvariant())));

        // Flights
        foreach (var s in r.Segments)
        {
            if (s.Baggage.Length == 0)
                r.Checks.Add(("warn", L.F("No baggage allowance was found for {0} {1}-{2}. Paste the price quote (*PQ) too, or type it in.", s.Flight, s.From, s.To)));
            // Compared with the reference time Parse was given.
            if (s.Departure < reference)
                r.Checks.Add(("warn", L.F("{0} on {1} has already left.", s.Flight, Fmt.DateTime(s.Departure))));
            switch (s.Status)
            {
                case "TK" or "TL":
                    r.Checks.Add(("bad", L.F("{0}: schedule change ({1}). Accept the new time in the GDS and send the new itinerary.", s.Flight, s.Status)));
                    break;
                case "US" or "UN" or "UC" or "NO" or "HX":
                    r.Checks.Add(("bad", L.F("{0}: the airline cancelled or did not confirm this flight ({1}). Rebook it.", s.Flight, s.Status)));
                    break;
                case "HL" or "LL":
                    r.Checks.Add(("warn", L.F("{0} is waitlisted ({1}), not confirmed.", s.Flight, s.Status)));
                    break;
                case "HK" or "KK" or "RR" or "HS": break;
                default:
                    r.Checks.Add(("warn", L.F("{0} has status {1}. Check it is confirmed.", s.Flight, s.Status)));
                    break;
            }
        }
        if (r.Segments.Count > 0 && r.Segments.All(s => s.Status is "HK" or "KK" or "RR" or "HS"))
            r.Checks.Add(("ok", L.F("All {0} flights are confirmed.", r.Segments.Count)));
        if (r.Segments.Count > 0 && r.Segments.All(s => s.Baggage.Length > 0))
            r.Checks.Add(("ok", L.T("Baggage allowance found for every flight.")));

        // ARNK marks an open part the passengers travel by other means from one place to the next.
        if (Regex.IsMatch(t, @"^[ \t]*\d+[ \t]+ARNK\b", Opt))
        {
            var ordered = r.Segments.OrderBy(s => s.Departure).ToList();
            // Runs only when the screen has an ARNK line; then each change of airport between one
            // flight and the next is listed.
            for (var i = 1; i < ordered.Count; i++)
                if (ordered[i].From != ordered[i - 1].To)
                    r.Checks.Add(("ok", L.F("Open part {0} → {1} (ARNK): the passengers travel this part by other means.", ordered[i - 1].To, ordered[i].From)));
        }

        // A time limit only matters while nothing is ticketed.
        if (!ticketed && r.TimeLimit is { } limit)
        {
            if (limit < reference) r.Checks.Add(("bad", L.F("The ticketing time limit ({0}) has passed. The airline may cancel the booking.", Fmt.DateTime(limit))));
        }

        foreach (var p in r.Passengers.Where(p => p.DateOfBirth is not null && p.PaxType != PaxTypes.Adult))
            r.Checks.Add(("ok", L.F("{0}: {1}, born {2}.", p.TicketName, L.T(PaxTypes.Describe(p.PaxType)).ToLowerInvariant(), Fmt.Date(p.DateOfBirth))));
    }

    // ---- Ticket and time limit

    static void ReadTicketing(string t, DateTime reference, GdsResult r)
    {
        var issued = Ticketed.Match(t);
        if (issued.Success)
        {
            r.Ticketed = true;
            // An issue day later than tomorrow is put a year back. Read on 10 Mar, T-20DEC
            // resolves to a December ahead and is moved to last December.
            if (Day(issued.Groups["d"].Value, reference) is { } d) r.IssueDate = d > reference.Date.AddDays(1) ? d.AddYears(-1) : d;
            return;
        }
        var tl = TimeLimitLine.Match(t);
        // With no time given, the limit is 23:59 on that day.
        if (tl.Success && Day(tl.Groups["d"].Value, reference) is { } day)
            r.TimeLimit = day + (tl.Groups["t"].Success && Clock(tl.Groups["t"].Value) is { } tm ? tm : new TimeSpan(23, 59, 0));
    }

    // ---- Prices

    static void ReadFares(string t, GdsResult r)
    {
        // Sabre /PQ
        foreach (Match m in SabrePq.Matches(t))
        {
            var ptc = m.Groups["ptc"].Value switch
            {
                "CNN" or "CHD" => "CHD",
                "INF" => "INF",
                "" => "ADT",
                var v when v.StartsWith('C') => "CHD",
                _ => "ADT"
            };
            // The first quote for a type wins. The currency is taken from each quote, so the last
            // one read sets it.
            if (r.Fares.ContainsKey(ptc)) continue;
            var total = Dec(m.Groups["total"].Value);
            var tax = Dec(m.Groups["tax"].Value);
            // Base is total minus tax, not the quoted base, which can be in another currency than
            // the total.
            r.Fares[ptc] = new GdsFare { Taxes = tax, Total = total, Base = Math.Max(0, total - tax) };
            r.Currency = m.Groups["cur2"].Value;
        }

        // Amadeus FA PAX
        if (r.Fares.Count == 0)
            foreach (Match m in AmadeusFa.Matches(t))
            {
                // Each FA line overwrites the carrier, so the last one wins. Its amount is the
                // whole price, so base equals total and taxes stay zero.
                r.ValidatingCarrier = m.Groups["val"].Value;
                r.Currency = m.Groups["cur"].Value;
                if (!r.Fares.ContainsKey("ADT"))
                    r.Fares["ADT"] = new GdsFare { Total = Dec(m.Groups["amt"].Value), Base = Dec(m.Groups["amt"].Value) };
            }
        else
            foreach (Match m in AmadeusFa.Matches(t)) r.ValidatingCarrier = m.Groups["val"].Value;

        // Galileo / Amadeus labels
        if (r.Fares.Count == 0)
        {
            // The first non-zero tax and total are kept. Any other label, an equivalent fare
            // included, fills the base only once.
            decimal baseFare = 0, tax = 0, total = 0;
            foreach (Match m in Labelled.Matches(t))
            {
                var label = m.Groups["label"].Value.Trim();
                var v = Dec(m.Groups["amt"].Value);
                if (m.Groups["cur"].Success && m.Groups["cur"].Value.Length == 3) r.Currency = m.Groups["cur"].Value;
                if (label.StartsWith("TAX")) tax = tax == 0 ? v : tax;
                else if (label.StartsWith("TOTAL") || label.StartsWith("GRAND")) total = total == 0 ? v : total;
                else if (baseFare == 0) baseFare = v;
            }
            // A missing base becomes total minus tax, and a missing total becomes base plus tax.
            if (baseFare > 0 || total > 0)
                r.Fares["ADT"] = new GdsFare { Base = baseFare > 0 ? baseFare : Math.Max(0, total - tax), Taxes = tax, Total = total > 0 ? total : baseFare + tax };
        }

        // Fares in another currency than the one set in the app's settings: say so.
        if (r.Fares.Count > 0 && r.Currency.Length == 3 && r.Currency != Fmt.Settings.Currency)
            r.Notes.Add(L.F("The fare is in {0}; the app works in {1}. Check the amounts.", r.Currency, Fmt.Settings.Currency));
    }

    /// <summary>
    /// Commas are dropped as thousands separators: "1,250.00" gives 1250.00. Text that cannot be
    /// read gives 0.
    /// </summary>
    static decimal Dec(string s) => decimal.TryParse(s.Replace(",", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    // ---- Applying everything to a booking

    /// <summary>
    /// Copies what was read onto a booking: the booking reference, the passengers with
    /// their ticket numbers, the flights, the time limit and the fares. Returns the list
    /// of what was added.
    /// </summary>
    public static List<string> ApplyTo(Booking b, GdsResult r, bool replaceFlights = true)
    {
        var filled = new List<string>();
        if (r.Pnr.Length > 0 && b.Pnr != r.Pnr) { b.Pnr = r.Pnr; filled.Add("PNR " + r.Pnr); }
        if (r.Gds.Length > 0) b.Gds = r.Gds;
        if (r.ValidatingCarrier.Length > 0) b.ValidatingCarrier = r.ValidatingCarrier;

        if (r.Segments.Count > 0)
        {
            // With replaceFlights off, only flights with a new airline, number and departure are
            // added to the ones already there.
            if (replaceFlights) b.Segments.Clear();
            foreach (var s in r.Segments)
                if (!b.Segments.Any(x => x.Airline == s.Airline && x.FlightNumber == s.FlightNumber && x.Departure == s.Departure))
                    b.Segments.Add(s);
            b.Segments.Sort((x, y) => x.Departure.CompareTo(y.Departure));
            filled.Add(L.F("{0} flight(s)", r.Segments.Count));
        }

        // A fare with no currency read counts as the app's currency.
        var sameCurrency = r.Currency.Length == 0 || r.Currency.Equals(Fmt.Settings.Currency, StringComparison.OrdinalIgnoreCase);

        var added = 0;
        foreach (var p in r.Passengers)
        {
            // Matched on surname and given name. Failing that, a blank, unlinked line is reused
            // before a new one is added. Name and type are set only on such lines, so an existing
            // line keeps its own type.
            var line = b.Tickets.FirstOrDefault(t => {
                var (l, f, _) = TravelOps.SplitTicketName(t.Name); return l == p.LastName && f == p.FirstName; });
            if (line is null)
            {
                line = b.Tickets.FirstOrDefault(t => t.Name.Trim().Length == 0 && t.PassengerId.Length == 0);
                if (line is null) { line = new TicketLine(); b.Tickets.Add(line); }
                line.Name = p.TicketName;
                line.PaxType = p.PaxType;
                added++;
            }

            if (p.TicketNumber.Length > 0) line.TicketNumber = p.TicketNumber;

            // The accounting line's fare and tax as issued, not re-derived from the price quote.
            if (p.Base is not null && line.BaseFare == 0 && line.Taxes == 0)
            {
                line.BaseFare = p.Base.Value;
                line.Taxes = p.Taxes ?? 0;
                // Cost is fare plus tax minus commission, not below zero: 1000 + 150 − 50 = 1100.
                // It is set only when no cost has been entered.
                if (line.Cost == 0) line.Cost = Math.Max(0, p.Base.Value + (p.Taxes ?? 0) - p.Commission);
                // Once the accounting fare is applied, the price quote is not used for this line,
                // and the currency test below is skipped.
                continue;
            }
            if (!sameCurrency) continue;
            if (!(r.Fares.TryGetValue(p.PaxType, out var fare) || (p.PaxType != PaxTypes.Infant && r.Fares.TryGetValue("ADT", out fare)))) continue;
            // From a price quote, the cost is the full fare plus taxes.
            if (line.BaseFare == 0 && line.Taxes == 0) { line.BaseFare = fare.Base; line.Taxes = fare.Taxes; if (line.Cost == 0) line.Cost = fare.Base + fare.Taxes; }
        }
        if (added > 0) filled.Add(L.F("{0} passenger(s)", added));
        var numbers = r.Passengers.Count(p => p.TicketNumber.Length > 0);
        if (numbers > 0) filled.Add(L.F("{0} ticket number(s)", numbers));

        if (r.Ticketed)
        {
            // An issue day of today keeps the current time; any other day is set to noon.
            if (b.IssueDate == default && r.IssueDate is { } d) b.IssueDate = d.Date == AppClock.Now().Date ? AppClock.Now() : d.Date.AddHours(12);
        }
        else if (r.TimeLimit is { } tl && b.TimeLimit is null) { b.TimeLimit = tl; filled.Add(L.F("time limit {0}", Fmt.DateTime(tl))); }

        if (r.Passengers.Any(p => p.Base is not null)) filled.Add(L.T("fares from the accounting lines (cost = fare + taxes − commission)"));
        else if (r.Fares.Count > 0 && sameCurrency) filled.Add(L.T("fares (cost set to the fare; change it if you get a commission)"));
        else if (r.Fares.Count > 0) filled.Add(L.F("no fares (they are in {0}, not {1})", r.Currency, Fmt.Settings.Currency));

        return filled;
    }
}
