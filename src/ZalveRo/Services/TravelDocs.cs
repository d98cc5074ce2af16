/*
 * Turns bookings, ticket changes, payments and account statements into standalone HTML pages sized
 * for A4 in English, Arabic or both, and writes them to disk. Each public builder first calls
 * Use() to copy Language, or the settings' language, into DocText.Mode. It then builds a body from
 * small helpers (Notes, Bag, BillTo, Totals and the E/Ltr/A/Money/D formatters) and passes it,
 * with a title and key facts, to Page, which adds the letterhead, the embedded stylesheet and the
 * footer. Language is static state shared by every build; In overrides it for one call and
 * restores it afterwards. Save and SafeName write the finished string to an .html file under
 * Folder.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using static ZalveRo.Services.TravelDb;

namespace ZalveRo.Services;

/// <summary>
/// The printable documents of the agency — the e-ticket / itinerary, the invoice
/// (a tax invoice when VAT is on), the invoice or credit note for a ticket reissue,
/// void or refund, the statement of account, and the receipts and payment vouchers.
///
/// Each is built as one self-contained HTML page — the agency's own logo and details
/// on a standard A4 sheet — which prints from the browser to a printer or to PDF.
/// It is saved into Documents/Lordanex-IT Travel Documents so the agency keeps the file.
/// </summary>
public static class TravelDocs
{
    /// <summary>
    /// Page inlines this whole stylesheet into every page, so a saved file renders with no outside
    /// resources. The print block removes the grey ground, the shadow and the Print button and lets
    /// the browser paginate at A4 with 12 mm margins. The rtl rule mirrors the plane glyph so it
    /// points in the reading direction.
    /// </summary>
    private const string Css = """

* { box-sizing: border-box; }
html { background:#e9eef5; } /* the screen's ground against the page */
body { margin:0; font-family:'Segoe UI','Tahoma','Arial',sans-serif; color:#0f172a; font-size:12.5px; line-height:1.45; }
.sheet { max-width:210mm; min-height:297mm; margin:16px auto; background:#fff;
         padding:16mm 15mm 14mm; box-shadow:0 2px 18px rgba(15,23,42,.12); position:relative; }
bdi { unicode-bidi:isolate; }
.mono { font-family:'Consolas','Cascadia Mono',monospace; letter-spacing:.02em; }

/* Letterhead: company on the left, document title and facts on the right */
header { display:flex; justify-content:space-between; gap:20px; border-bottom:3px solid #1f4e8c; padding-bottom:12px; margin-bottom:16px; }
.brand { display:flex; gap:14px; align-items:flex-start; min-width:0; }
.logo { max-height:64px; max-width:150px; object-fit:contain; }
.co { font-size:19px; font-weight:700; color:#0b2447; }
.addr { color:#475569; font-size:11.5px; margin-top:3px; }
.doc { text-align:end; min-width:230px; }
.dt { font-size:20px; font-weight:800; color:#1f4e8c; letter-spacing:.01em; }
.ds { color:#475569; margin-top:2px; }
.kf { margin-top:8px; margin-inline-start:auto; border-collapse:collapse; font-size:11.5px; }
.kf th { color:#64748b; font-weight:600; text-align:start; padding:2px 10px 2px 0; }
.kf td { text-align:end; padding:2px 0; }
.pnr { font-size:17px; letter-spacing:.08em; color:#0b2447; font-family:'Consolas',monospace; }
.ar { display:block; font-size:.86em; color:#64748b; font-weight:500; }  /* the Arabic echo beneath its heading */
.ari { font-size:.9em; color:#64748b; font-weight:500; margin-inline-start:3px; }  /* beside a cell value */
th .ar, .lbl .ar { font-weight:500; }

/* Section headings and the repeating table */
h2 { font-size:13px; text-transform:uppercase; letter-spacing:.06em; color:#1f4e8c; margin:18px 0 8px;
     border-bottom:1px solid #e2e8f0; padding-bottom:4px; }
h3 { font-size:12px; margin:0 0 4px; color:#334155; }
table.grid { width:100%; border-collapse:collapse; }
.grid th { background:#f1f5f9; text-align:start; padding:6px 8px; font-size:11px; color:#334155;
           border-bottom:1px solid #cbd5e1; }
.grid td { padding:6px 8px; border-bottom:1px solid #e2e8f0; vertical-align:top; }
.money td:not(:first-child), .money th:not(:first-child) { text-align:end; white-space:nowrap; }
.grid .sub td { color:#64748b; }
.grid .sub { background:#f8fafc; }
td .sub { color:#64748b; font-size:11px; margin-top:1px; }
tr.tot td { font-weight:700; border-top:2px solid #94a3b8; background:#f8fafc; }
.ok { color:#15803d; font-weight:600; }
.bad { color:#b91c1c; font-weight:700; }

/* Each flight segment: times either side of a plane crossing */
.seg { border:1px solid #dbe3ee; border-radius:10px; margin:0 0 10px; overflow:hidden; page-break-inside:avoid; }
.sh { display:flex; gap:10px; align-items:center; background:#f1f6fd; padding:7px 12px; border-bottom:1px solid #dbe3ee; }
.sh .al { font-weight:600; }
.sd { margin-inline-start:auto; color:#334155; }
.st { color:#15803d; font-weight:600; }
.sb { display:grid; grid-template-columns:1fr 150px 1fr; gap:10px; padding:10px 14px; }
.pt .lbl { color:#64748b; font-size:10.5px; text-transform:uppercase; letter-spacing:.05em; }
.tm { font-size:22px; font-weight:700; color:#0b2447; }
.tm sup { font-size:11px; color:#b45309; margin-inline-start:2px; }
.code { font-weight:700; font-size:14px; letter-spacing:.06em; }
.city { font-weight:600; }
.ap { color:#64748b; font-size:11px; }
.pt { min-width:0; }
.pt.arr { text-align:end; }
.pt .lbl .ar { display:inline; margin-inline-start:4px; }
.mid { display:flex; flex-direction:column; justify-content:center; align-items:center; }
.line { width:100%; border-top:2px dashed #94a3b8; position:relative; }
.line::after { content:'✈'; position:absolute; inset-inline-start:50%; top:-11px; transform:translateX(-50%);
               background:#fff; padding:0 4px; color:#1f4e8c; font-size:15px; }
[dir=rtl] .line::after { transform:translateX(50%) scaleX(-1); }
.dur { color:#64748b; font-size:11px; margin-top:8px; }
.sf { display:flex; flex-wrap:wrap; gap:6px 18px; padding:7px 14px; border-top:1px dashed #dbe3ee; font-size:11.5px; color:#334155; }

/* The free-text notes: fare rules, ticket remarks, invoice remarks */
.notes p { margin:4px 0; }
.notes p[dir=ltr] { text-align:left; }
.notes p[dir=rtl] { text-align:right; }
.notes { margin-top:14px; background:#f8fafc; border:1px solid #e2e8f0; border-radius:8px;
         padding:9px 12px; font-size:11.5px; color:#334155; page-break-inside:avoid; }

/* Who the document is for, and the totals after the table */
.bill { border:1px solid #e2e8f0; border-radius:8px; padding:9px 12px; margin:0 0 14px; max-width:60%; }
.bill .lbl { color:#64748b; font-size:10.5px; text-transform:uppercase; letter-spacing:.05em; margin-bottom:2px; }
.totals { margin-top:12px; margin-inline-start:auto; border-collapse:collapse; min-width:280px; }
.totals th { text-align:start; padding:5px 12px; color:#334155; font-weight:600; }
.totals td { text-align:end; padding:5px 12px; white-space:nowrap; }
.totals tr.tot th, .totals tr.tot td { font-size:14px; color:#0b2447; border-top:2px solid #1f4e8c; }
.lead { font-size:13px; margin:4px 0 6px; }
.thanks { margin-top:18px; color:#334155; }
.note { color:#64748b; font-size:11px; margin-top:12px; }

/* Receipt / payment voucher: the boxes of a printed form */
table.form { border-collapse:collapse; width:100%; margin-top:6px; }
.form th { width:32%; text-align:start; color:#475569; font-weight:600; padding:9px 10px;
           border-bottom:1px solid #e2e8f0; vertical-align:top; }
.form td { padding:9px 10px; border-bottom:1px solid #e2e8f0; }
.big { font-size:18px; color:#0b2447; }

/* Signature lines at the foot of a voucher */
.signs { display:grid; grid-template-columns:1fr 1fr; gap:40px; margin-top:40px; }
.sl { font-weight:700; color:#334155; }
.sn { margin:4px 0 34px; }
.sline { border-top:1px solid #64748b; color:#64748b; font-size:11px; padding-top:3px; }

/* Footer of the sheet */
footer { position:absolute; bottom:9mm; inset-inline:15mm; display:flex; justify-content:space-between;
         color:#94a3b8; font-size:10.5px; border-top:1px solid #e2e8f0; padding-top:6px; }

.print { position:fixed; top:14px; inset-inline-end:18px; background:#1f4e8c; color:#fff; border:0;
         border-radius:7px; padding:9px 16px; font-size:13px; cursor:pointer; box-shadow:0 2px 8px rgba(0,0,0,.2); }
@media print {
  html { background:#fff; }
  .sheet { margin:0; box-shadow:none; max-width:none; min-height:0; padding:0; }
  .print { display:none; }
  footer { position:static; margin-top:20px; }
  @page { size:A4; margin:12mm; }
}
""";

    /// <summary>
    /// Recomputed on every read, so it always follows whatever DocumentsRoot returns at that moment
    /// rather than being fixed once.
    /// </summary>
    public static string Folder => Path.Combine(DocumentsRoot(), "Lordanex-IT Travel Documents");

    /// The folder the documents are filed under: My Documents, falling back to the
    /// user profile and then the working folder rather than failing, since a document
    /// is still worth writing.
    public static string DocumentsRoot()
    {
        // GetFolderPath returns an empty string rather than throwing when a special folder is
        // unavailable, which is why each fallback tests Length instead of catching an exception.
        var d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The profile is the second choice. If it is also empty, the current working directory,
        // made absolute, is used.
        if (d.Length == 0) d = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return d.Length == 0 ? Path.GetFullPath(".") : d;
    }

    // ---------------------------------------------------------------------
    // Escaping and number/date formatting — kept identical everywhere so a
    // figure printed on the invoice looks like the one on the statement.
    // ---------------------------------------------------------------------

    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The bdi with dir="ltr" isolates the run, so PNRs, ticket numbers, phone numbers, amounts and
    /// dates keep their left-to-right order inside an Arabic page. The text is HTML-encoded first,
    /// so callers pass plain text, never markup.
    /// </summary>
    private static string Ltr(string s) => $"<bdi dir=\"ltr\">{E(s)}</bdi>";
    /// <summary>
    /// Always two decimals with comma grouping in the invariant culture, whatever the machine's
    /// locale: 1234.5 becomes "1,234.50" and -50 becomes "-50.00".
    /// </summary>
    private static string A(decimal v) => v.ToString("#,0.00", CultureInfo.InvariantCulture);
    private static string Cur => Fmt.Settings.Currency;
    /// <summary>
    /// The currency code and the figure sit in one isolated run, so the code stays to the left of
    /// the amount even in right-to-left layout. For example, currency "XYZ" and 99 print as "XYZ
    /// 99.00".
    /// </summary>
    private static string Money(decimal v) => Ltr($"{Cur} {A(v)}");
    /// <summary>
    /// A null date yields an empty string. Page then treats the key fact as missing and leaves its
    /// row out.
    /// </summary>
    private static string D(DateTime? d) => d is { } x ? Ltr(x.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)) : "";
    private static string DT(DateTime d) => Ltr(d.ToString("ddd dd MMM yyyy", CultureInfo.InvariantCulture));
    private static string T(DateTime d) => Ltr(d.ToString("HH:mm", CultureInfo.InvariantCulture));

    /// The language a document is built in: "en", "ar" or "both". Any other value
    /// falls back to the document language in the settings.
    public static string Language { get; set; }

    /// Sets what the document reads in for one build. An explicit <see cref="Language"/> wins.
    private static void Use() => DocText.Mode = Language is "en" or "ar" or "both"
        ? Language
        : Fmt.Settings.DocumentLanguage;

    /// Renders <paramref name="make"/> reading in <paramref name="language"/> and then
    /// puts the language back the way it was.
    public static T In<T>(string language, Func<T> make)
    {
        // Language is a single static field, so the previous value is captured here and put back
        // in finally. A builder that throws still leaves the language as it was, and nested In
        // calls unwind in order.
        var previous = Language;
        Language = language;
        // The override only affects the output once make calls a builder or Bag, because each of
        // those copies Language into DocText.Mode through Use at its start.
        try { return make(); }
        finally { Language = previous; }
    }

    // ---------------------------------------------------------------------
    // The page shell — letterhead, stylesheet, footer — every document uses it.
    // ---------------------------------------------------------------------

    private static string Page(string title, string subtitle,
        IEnumerable<(string Key, string Value)> keyFacts, string body)
    {
        // Page reads the settings itself. Callers supply only the title, subtitle, key facts and
        // the finished body HTML.
        var s = Fmt.Settings;
        // Returns a data URI, which is the only image source the page's content policy allows.
        var logo = AppFiles.LogoDataUri();
        var sb = new StringBuilder();
        // The lang and dir attributes follow DocText.Rtl, so Use must already have set the mode.
        // For the tab title, an opening span of class "ar" becomes " · " and every other tag is
        // stripped, then entities are decoded and the text re-encoded. For example, "Invoice<span
        // class=\"ar\">X</span>" becomes "Invoice · X".
        sb.Append($"<!DOCTYPE html><html lang=\"{(DocText.Rtl ? "ar" : "en")}\" dir=\"{(DocText.Rtl ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\">")
          // The stylesheet and the logo travel inside the file, so nothing else is allowed in.
          .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'\">")
          // The bilingual title carries its companion in a span; the tab is plain.
          .Append($"<title>{E(Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(title, "<span class=\"ar\"[^>]*>", " · ")), "<[^>]+>", ""))}</title>")
          .Append($"<style>{Css}</style></head><body><div class=\"sheet\">");

        // Letterhead
        sb.Append("<header><div class=\"brand\">");
        // When the logo data URI is empty, no img tag is written and the brand block shows the
        // company text alone.
        if (logo.Length > 0) sb.Append($"<img class=\"logo\" alt=\"\" src=\"{logo}\">");
        sb.Append($"<div><div class=\"co\">{E(s.CompanyDisplay)}</div><div class=\"addr\">");
        var lines = new List<string>();
        // A multi-line address is trimmed, encoded and flattened to one line with ", " between the
        // parts. An address that is blank after trimming is left out.
        if (s.CompanyAddress.Trim().Length > 0) lines.Add(E(s.CompanyAddress.Trim()).Replace("\n", ", "));
        if (s.CompanyCity.Trim().Length > 0) lines.Add(E(s.CompanyCity.Trim()));
        // Phone, email and website are each trimmed and isolated left-to-right, and blanks are
        // dropped before the join so no stray dots appear. If all three are blank, the contact
        // line is skipped.
        var contact = string.Join(" · ", new[] { s.CompanyPhone, s.CompanyEmail, s.CompanyWebsite }
            .Where(x => x.Trim().Length > 0).Select(x => Ltr(x.Trim())));
        if (contact.Length > 0) lines.Add(contact);
        // Each registration entry gets its label only when its value is non-blank. Empty strings
        // are filtered out before the join, so one VAT number alone prints without separators.
        var reg = string.Join(" · ", new[]
        {
            s.VatNumber.Trim().Length > 0 ? $"{DocText.I("VAT number")} {Ltr(s.VatNumber.Trim())}" : "",
            s.CommercialRegistration.Trim().Length > 0 ? $"{DocText.I("CR")} {Ltr(s.CommercialRegistration.Trim())}" : "",
            s.AgencyCode.Trim().Length > 0 ? $"{DocText.I("Agency code")} {Ltr(s.AgencyCode.Trim())}" : "",
        }.Where(x => x.Length > 0));
        if (reg.Length > 0) lines.Add(reg);
        // The collected lines are stacked with <br>. An empty list leaves the address block empty
        // under the company name.
        sb.Append(string.Join("<br>", lines))
          .Append("</div></div></div>");

        // Title and subtitle are inserted without encoding because callers pass markup already
        // built by DocText and Ltr. They must never carry raw user text.
        sb.Append($"<div class=\"doc\"><div class=\"dt\">{title}</div>");
        if (subtitle.Length > 0) sb.Append($"<div class=\"ds\">{subtitle}</div>");
        sb.Append("<table class=\"kf\">");
        // Tags are stripped before the emptiness test because empty values still arrive wrapped:
        // Ltr("") is "<bdi dir=\"ltr\"></bdi>", which strips to nothing. So a booking with no
        // airline locator, or an unissued ticket's blank issue date, produces no row. Keys and
        // values are written raw.
        foreach (var (k, v) in keyFacts.Where(f => Regex.Replace(f.Value, "<[^>]+>", "").Trim().Length > 0))
            sb.Append($"<tr><th>{k}</th><td>{v}</td></tr>");
        sb.Append("</table></div></header>");

        sb.Append(body);

        // The footer stamp is taken from AppClock.Now at build time, on a 24-hour clock, so two
        // builds of the same document differ only here.
        sb.Append($"<footer><span>{E(s.CompanyDisplay)}</span>" +
                  $"<span>{DocText.I("Page created")} {Ltr(AppClock.Now().ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture))}</span></footer>");
        // The button runs window.print through the inline-script allowance in the policy above.
        // The print stylesheet hides it, so it never appears on paper or in a PDF.
        sb.Append("<button class=\"print\" onclick=\"window.print()\">Print / PDF</button></div></body></html>");
        return sb.ToString();
    }

    private static string Notes(string heading, string text)
    {
        // This single-language form serves ticket remarks and change reasons. Blank or
        // whitespace-only text produces no section at all, not even the heading.
        var t = text.Trim();
        if (t.Length == 0) return "";
        // The direction is chosen from the content. One Arabic letter anywhere makes the whole
        // paragraph right-to-left, so mixed text such as "Seat 12A" followed by Arabic is
        // right-aligned.
        var dir = Regex.IsMatch(t, @"\p{IsArabic}") ? "rtl" : "ltr";
        // The text is encoded before newlines become <br>, so the only markup in the paragraph is
        // the line breaks.
        return $"<section class=\"notes\"><h3>{DocText.H(heading)}</h3>" +
               $"<p dir=\"{dir}\">{E(t).Replace("\n", "<br>")}</p></section>";
    }

    // ---------------------------------------------------------------------
    // Bilingual notes — a heading, and the note as the agency wrote it in
    // both languages: one language alone, or the two one beneath the other;
    // never mixed into a single sentence.
    //
    // DocText.Mode is "en" / "ar" / "both", read at the moment the document is built.
    // ---------------------------------------------------------------------
    private static string Notes(string heading, string english, string arabic)
    {
        // Writes one encoded paragraph with an explicit direction. The bilingual switch below
        // calls it once or twice.
        static string P(string text, string dir) =>
            $"<p dir=\"{dir}\">{E(text).Replace("\n", "<br>")}</p>";

        var en = english.Trim();
        var ar = arabic.Trim();
        // In "ar" mode an empty Arabic text falls back to the English one. In "en" mode the Arabic
        // text is never shown, even when the English is empty. "both" prints English first, then
        // Arabic, each as its own paragraph.
        var body = DocText.Mode switch
        {
            "ar"   => ar.Length > 0 ? P(ar, "rtl") : en.Length > 0 ? P(en, "ltr") : "",
            "both" => (en.Length > 0 ? P(en, "ltr") : "") + (ar.Length > 0 ? P(ar, "rtl") : ""),
            _      => en.Length > 0 ? P(en, "ltr") : "",
        };
        // With nothing to show in the current mode, the whole section, heading included, is
        // omitted.
        return body.Length == 0
            ? ""
            : $"<section class=\"notes\"><h3>{DocText.H(heading)}</h3>{body}</section>";
    }

    /// Baggage as it appears on the ticket: a GDS pieces code ("1PC", "2PC", "20K") made
    /// readable in the document's language, since a customer shown "1PC" does not know
    /// what they are entitled to.
    public static string Bag(string code)
    {
        // Bag is public and may be called outside a builder, so it fixes the mode itself. Inside
        // ETicket this repeats the same setting.
        Use();
        // The code is trimmed and upper-cased before a one- or two-digit count with a unit is
        // rewritten. "1PC" becomes "1" plus the word for piece, "2PC" uses pieces, and "20K" or
        // "20KG" uses kg. The units L and P are matched too: L is worded as kg and P as pieces.
        var s = Regex.Replace(code.Trim().ToUpperInvariant(),
            @"\b(?<n>\d{1,2})[ ]?(?<u>KG|K|PC|P|L)\b",
            m => m.Groups["n"].Value + " " + (m.Groups["u"].Value is "P" or "PC"
                ? DocText.P(m.Groups["n"].Value == "1" ? "piece" : "pieces")
                : DocText.P("kg")));
        // The passenger type codes in words.
        s = Regex.Replace(s, @"\b(ADT|CHD|CNN|INF)\s+", m =>
            (m.Groups[1].Value == "INF" ? DocText.P("Infant") : m.Groups[1].Value == "ADT" ? DocText.P("Adult") : DocText.P("Child")) + " ");
        // Dot-spaced after the weight or pieces word, so the allowance reads apart
        // from the passenger type that follows it.
        s = Regex.Replace(s, @"(?<=kg|pieces|piece|كغ|قطعة|قطع) (?=\S)", " · ");
        // Example, when the words come back in English: "2PC ADT 1PC INF" becomes "2 pieces ADT 1
        // piece INF", then "2 pieces Adult 1 piece INF" (INF is unchanged because nothing follows
        // it), then "2 pieces · Adult 1 piece · INF". The whole result is encoded once here.
        return $"<bdi>{E(s)}</bdi>";
    }

    /// What a held reservation is without carrying PNR status jargon: the segment status code
    /// resolved to its meaning (HS = confirmed, HL = waitlisted ...). Unknown codes are shown
    /// as-is so nothing is silently mislabelled.
    private static string SegmentStatus(string code) => code switch
    {
        "HK" or "HS" or "KK" or "TK" or "RR" => DocText.H("Confirmed"),
        "HL" or "LL" or "US" => DocText.H("Waitlisted"),
        "HN" or "RQ" or "NN" => DocText.H("On request"),
        _ => Ltr(code),
    };

    // ---------------------------------------------------------------------
    // The e-ticket / itinerary receipt
    // ---------------------------------------------------------------------

    /// The ticket for one passenger line, or for all of them when no line is given.
    public static string ETicket(Booking b, string? ticketLineId = null, bool? showFare = null)
    {
        // Fixes the document language before any DocText call below.
        Use();
        // Passing null for showFare defers to the setting, so a caller can force the fare table on
        // or off for one print.
        var fareOn = showFare ?? Fmt.Settings.ShowFareOnTicket;
        // A null id selects every passenger line. An id that matches none leaves the passenger
        // table and the fare table empty, but the flights still print.
        var lines = b.Tickets.Where(t => ticketLineId == null || t.Id == ticketLineId).ToList();
        // Reads as "Airline name (code)". With no validating carrier it is empty, and Page drops
        // the row.
        var carrier = b.ValidatingCarrier.Length > 0 ? $"{AirlineName(b.ValidatingCarrier)} ({b.ValidatingCarrier})" : "";
        // One entry per distinct airline-and-locator pair, so several segments on the same airline
        // locator show it once.
        var pnrs = b.Segments.Where(s => s.AirlinePnr.Length > 0).Select(s => $"{s.Airline} {s.AirlinePnr}").Distinct().ToList();

        var head = new List<(string, string)>
        {
            (DocText.H("Booking reference (PNR)"), b.Pnr.Length > 0 ? $"<b class=\"pnr\">{Ltr(b.Pnr)}</b>" : ""),
            (DocText.H("Airline reference"), Ltr(string.Join(", ", pnrs))),
            (DocText.H("Issue date"), b.IsIssued ? D(b.IssueDate) : ""),
            (DocText.H("Issuing airline"), Ltr(carrier)),
            (DocText.H("Booking no."), Ltr(b.Number)),
        };

        var body = new StringBuilder();

        // Travellers and their ticket numbers — the most important block on the page.
        body.Append($"<section><h2>{DocText.H("Passengers")}</h2>" +
                    $"<table class=\"grid\"><thead><tr><th>{DocText.H("Passenger")}</th><th>{DocText.H("Type")}</th>" +
                    $"<th>{DocText.H("Ticket number")}</th><th>{DocText.H("Status")}</th></tr></thead><tbody>");
        foreach (var t in lines)
        {
            // A line's own Void or Refunded status takes precedence over the booking. Otherwise
            // the booking decides: Issued when issued, else Cancelled or Reserved, shown as plain
            // text without colour.
            var status = t.Status == "Void" ? $"<span class=\"bad\">{DocText.I("Void")}</span>"
                : t.Status == "Refunded" ? $"<span class=\"bad\">{DocText.I("Refunded")}</span>"
                : b.IsIssued ? $"<span class=\"ok\">{DocText.I("Issued")}</span>"
                : DocText.I(b.Status == "Cancelled" ? "Cancelled" : "Reserved");
            // The passenger type passes through PaxTypes.Describe and then DocText.I. The ticket
            // number is formatted by TicketNumbers.Show before isolation.
            body.Append($"<tr><td><b>{Ltr(t.Name)}</b></td><td>{DocText.I(PaxTypes.Describe(t.PaxType))}</td>" +
                        $"<td class=\"mono\">{Ltr(TicketNumbers.Show(t.TicketNumber))}</td><td>{status}</td></tr>");
        }
        body.Append("</tbody></table></section>");

        // One segment per flight, in departure order.
        body.Append($"<section><h2>{DocText.H("Flights")}</h2>");
        // Segments are sorted by departure here, whatever order the booking stores them in.
        foreach (var s in b.Segments.OrderBy(x => x.Departure))
        {
            // The place lookups may return null. The city then falls back to the airport code and
            // the airport name to an empty string.
            var from = TravelDb.Place(s.From);
            var to = TravelDb.Place(s.To);
            // The strip across the segment shows airline name, flight number, weekday date of
            // departure and the status resolved by SegmentStatus.
            body.Append("<div class=\"seg\"><div class=\"sh\">" +
                        $"<span class=\"al\">{Ltr(AirlineName(s.Airline))}</span> <b class=\"mono\">{Ltr(s.Flight)}</b>" +
                        $"<span class=\"sd\">{DT(s.Departure)}</span><span class=\"st\">{SegmentStatus(s.Status)}</span></div>");
            // In the departure column, the terminal is appended after a dot only when one is
            // recorded.
            body.Append("<div class=\"sb\"><div class=\"pt\">" +
                        $"<div class=\"lbl\">{DocText.H("Departure")}</div><div class=\"tm\">{T(s.Departure)}</div>" +
                        $"<div class=\"code\">{Ltr(s.From)}</div><div class=\"city\">{E(from?.City ?? s.From)}</div>" +
                        $"<div class=\"ap\">{E(from?.Name ?? "")}{(s.DepartureTerminal.Length > 0 ? " · " + DocText.I("Terminal") + " " + Ltr(s.DepartureTerminal) : "")}</div></div>");
            // Hours come from TotalHours truncated, so long flights are not wrapped at 24. A 26 h
            // 5 min flight reads "26h 05m". A zero or negative duration leaves the middle caption
            // blank.
            body.Append($"<div class=\"mid\"><div class=\"line\"></div><div class=\"dur\">" +
                        $"{(s.Duration > TimeSpan.Zero ? Ltr(((int)s.Duration.TotalHours).ToString() + "h " + s.Duration.Minutes.ToString("00") + "m") : "")}" +
                        $"</div></div>");
            // With ArrivalDayOffset 1, the time carries a superscript "+1" and the full arrival
            // date is added beneath the airport, so an overnight arrival is not read as the same
            // day.
            body.Append("<div class=\"pt arr\">" +
                        $"<div class=\"lbl\">{DocText.H("Arrival")}</div><div class=\"tm\">{T(s.Arrival)}" +
                        (s.ArrivalDayOffset > 0 ? $"<sup>{Ltr("+" + s.ArrivalDayOffset)}</sup>" : "") + "</div>" +
                        $"<div class=\"code\">{Ltr(s.To)}</div><div class=\"city\">{E(to?.City ?? s.To)}</div>" +
                        $"<div class=\"ap\">{E(to?.Name ?? "")}{(s.ArrivalTerminal.Length > 0 ? " · " + DocText.I("Terminal") + " " + Ltr(s.ArrivalTerminal) : "")}</div>" +
                        (s.ArrivalDayOffset > 0 ? $"<div class=\"ap\">{DT(s.Arrival)}</div>" : "") +
                        "</div></div>");
            // The booking class is shown in brackets after the cabin only when present. Baggage
            // and airline reference spans are omitted when empty.
            body.Append("<div class=\"sf\">" +
                        $"<span>{DocText.I("Class")}: <b>{DocText.I(s.Cabin)}{(s.BookingClass.Length > 0 ? " (" + Ltr(s.BookingClass) + ")" : "")}</b></span>" +
                        (s.Baggage.Length > 0 ? $"<span>{DocText.I("Baggage")}: <b>{Bag(s.Baggage)}</b></span>" : "") +
                        (s.AirlinePnr.Length > 0 ? $"<span>{DocText.I("Airline reference")}: <b>{Ltr(s.AirlinePnr)}</b></span>" : "") +
                        "</div></div>");
        }
        body.Append("</section>");

        // What was paid for the ticket — per traveller and total.
        if (fareOn && b.IsIssued)
        {
            body.Append($"<section><h2>{DocText.H("Fare")}</h2><table class=\"grid money\"><thead><tr><th>{DocText.H("Passenger")}</th>" +
                        $"<th>{DocText.H("Fare")}</th><th>{DocText.H("Taxes")}</th><th>{DocText.H("Service fee")}</th>");
            // The VAT column appears only if at least one printed line carries VAT above zero.
            // Lines without VAT then show 0.00 in it.
            var anyVat = lines.Any(t => ZalveRo.Services.Money.Vat(b, t) > 0);
            if (anyVat) body.Append($"<th>{DocText.H("VAT")}</th>");
            body.Append($"<th>{DocText.H("Total")}</th></tr></thead><tbody>");
            foreach (var t in lines)
            {
                // The service fee column shows the fee net of the discount. A fee of 50 with a
                // discount of 10 prints 40.00.
                body.Append($"<tr><td>{Ltr(t.Name)}</td><td>{Ltr(A(t.BaseFare))}</td><td>{Ltr(A(t.Taxes))}</td><td>{Ltr(A(t.ServiceFee - t.Discount))}</td>");
                if (anyVat) body.Append($"<td>{Ltr(A(ZalveRo.Services.Money.Vat(b, t)))}</td>");
                // The per-line total comes from Money.Total, not from adding the cells shown, so
                // the computation there decides the figure.
                body.Append($"<td><b>{Money(ZalveRo.Services.Money.Total(b, t))}</b></td></tr>");
            }
            // A single passenger needs no grand total, since its own row already is one.
            if (lines.Count > 1)
            {
                // The label spans every column before Total: Passenger, Fare, Taxes and Service
                // fee, plus VAT when present, which gives 4 or 5.
                body.Append($"<tr class=\"tot\"><td colspan=\"{(anyVat ? 5 : 4)}\">{DocText.H("Grand total")}</td>" +
                            $"<td>{Money(lines.Sum(t => ZalveRo.Services.Money.Total(b, t)))}</td></tr>");
            }
            body.Append("</tbody></table></section>");
        }

        // The ticket remarks use the single-language Notes, whose direction follows the text's own
        // script.
        body.Append(Notes("Remarks", b.TicketRemarks));

        // The fare's conditions travel with the ticket whenever the setting allows it
        // and there is anything to print.
        if (Fmt.Settings.ShowRulesOnTicket && b.Rules is { IsEmpty: false } rules)
        {
            // Each rule line is a pair, English first and Arabic second. The two sides are joined
            // separately with newlines, so the bilingual Notes can choose by mode.
            var ruleLines = FareRuleText.DocumentLines(rules);
            body.Append(Notes("Fare conditions",
                string.Join("\n", ruleLines.Select(l => l.Item1)), string.Join("\n", ruleLines.Select(l => l.Item2))));
        }

        // The text the agency composed once and shares across every ticket, in both languages.
        body.Append(Notes("Important information", Fmt.Settings.TicketNotes, Fmt.Settings.TicketNotesAr));

        // The same builder serves unissued bookings, titled as a reservation instead of a ticket.
        var caption = DocText.H(b.IsIssued ? "Electronic Ticket" : "Reservation");
        // A ticket for one passenger names that passenger in the subtitle. One covering several
        // passengers does not.
        var subtitle = DocText.I("Itinerary Receipt") + (lines.Count == 1 ? " · " + Ltr(lines[0].Name) : "");
        return Page(caption, subtitle, head, body.ToString());
    }

    // ---------------------------------------------------------------------
    // The invoice — the agency's sales document, and a tax invoice when VAT is charged
    // ---------------------------------------------------------------------

    public static string Invoice(Booking b)
    {
        // Sets DocText.Mode before any heading text is produced.
        Use();
        // An unknown customer id produces no bill-to block rather than an error, as far as
        // BillTo's null check shows.
        var customer = TravelDb.Customer(b.CustomerId);
        // VAT applies only when the percentage is positive and VatOn is not "none". Either
        // condition alone turns the tax invoice, the VAT column and the VAT totals row off.
        var vat = b.VatPercent > 0 && b.VatOn != "none";
        var heading = vat ? DocText.H("Tax Invoice") : DocText.H("Invoice");

        // The invoice date falls back to the issue date. If both are null, D returns empty and
        // Page drops the row.
        var head = new List<(string, string)>
        {
            (DocText.H("Invoice no."), $"<b>{Ltr(b.InvoiceNumber)}</b>"),
            (DocText.H("Invoice date"), D(b.InvoiceDate ?? b.IssueDate)),
            (DocText.H("Booking reference (PNR)"), Ltr(b.Pnr)),
            (DocText.H("Booking no."), Ltr(b.Number)),
        };

        var body = new StringBuilder();
        body.Append(BillTo(customer));

        body.Append("<table class=\"grid money\"><thead><tr><th>" + DocText.H("Description") + "</th><th>" + DocText.H("Fare and taxes") + "</th>" +
                    $"<th>{DocText.H("Service fee")}</th><th>{DocText.H("Discount")}</th>");
        // "0.##" trims trailing zeros: 15 prints "15%" and 7.5 prints "7.5%".
        if (vat) body.Append($"<th>{DocText.H("VAT")} {Ltr(b.VatPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%")}</th>");
        body.Append($"<th>{DocText.H("Amount")}</th></tr></thead><tbody>");
        // Every ticket row repeats the same booking route and validating carrier under the
        // passenger's name.
        var route = b.Route;
        foreach (var t in b.Tickets)
        {
            // The discount cell is blank unless the discount is positive, and then it shows a
            // leading minus, such as "-25.00".
            body.Append($"<tr><td><b>{DocText.I("Air ticket")}</b> · {Ltr(t.Name)}" +
                        $"<div class=\"sub\">{Ltr(TicketNumbers.Show(t.TicketNumber))} · {Ltr(route)} · {Ltr(TravelDb.AirlineName(b.ValidatingCarrier))}</div></td>" +
                        $"<td>{Ltr(A(t.AirlineTotal))}</td><td>{Ltr(A(t.ServiceFee))}</td><td>{(t.Discount > 0 ? Ltr("-" + A(t.Discount)) : "")}</td>");
            if (vat) body.Append($"<td>{Ltr(A(ZalveRo.Services.Money.Vat(b, t)))}</td>");
            body.Append($"<td><b>{Ltr(A(ZalveRo.Services.Money.Total(b, t)))}</b></td></tr>");
        }
        // Extras carry no service fee or discount, so those cells stay empty. Their price goes in
        // the fare column.
        foreach (var x in b.Extras)
        {
            var kind = DocText.I(x.Kind);
            body.Append($"<tr><td><b>{kind}</b>{(x.Description.Length > 0 ? " · " + E(x.Description) : "")}</td>" +
                        $"<td>{Ltr(A(x.Price))}</td><td></td><td></td>");
            if (vat) body.Append($"<td>{Ltr(A(ZalveRo.Services.Money.Vat(b, x)))}</td>");
            // The amount is the price plus its VAT from Money.Vat. For example, 100.00 with 15.00
            // VAT shows 115.00.
            body.Append($"<td><b>{Ltr(A(x.Price + ZalveRo.Services.Money.Vat(b, x)))}</b></td></tr>");
        }
        body.Append("</tbody></table>");

        // What has been paid so far against the booking, as computed by TravelOps.Paid.
        var paid = TravelOps.Paid(b);
        var total = ZalveRo.Services.Money.SalesTotal(b);
        // Each tuple is label, value and whether the row is emphasised by Totals.
        var totals = new List<(string, string, bool)>
        {
            (DocText.H("Subtotal"), Money(ZalveRo.Services.Money.SalesNet(b)), false),
        };
        if (vat) totals.Add(($"{DocText.H("VAT")} {Ltr(b.VatPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%")}", Money(ZalveRo.Services.Money.VatTotal(b)), false));
        totals.Add((DocText.H("Total"), Money(total), true));
        // The Paid and balance rows appear only once something has been paid. An unpaid invoice
        // ends at Total.
        if (paid != 0) totals.Add((DocText.H("Paid"), Money(paid), false));
        var balance = total - paid;
        // A negative balance is printed as a positive credit. A total of 1,150.00 with 1,200.00
        // paid shows "Credit 50.00", and a zero balance still shows "Balance due 0.00".
        if (paid != 0) totals.Add(balance >= 0 ? (DocText.H("Balance due"), Money(balance), true) : (DocText.H("Credit"), Money(-balance), true));
        body.Append(Totals(totals));

        // The invoice notes come from settings in both languages and are shown per mode.
        body.Append(Notes("Remarks", Fmt.Settings.InvoiceNotes, Fmt.Settings.InvoiceNotesAr));
        body.Append($"<p class=\"thanks\">{DocText.H("Thank you for your business.")}</p>");

        // The invoice has no subtitle. The empty string makes Page skip that line.
        return Page(heading, "", head, body.ToString());
    }

    // ---------------------------------------------------------------------
    // Invoice / credit note — the record of a ticket reissue, void or refund
    // ---------------------------------------------------------------------

    /// The document raised by a ticket reissue, void or refund.
    public static string ChangeDocument(TicketChange ch)
    {
        // Sets the mode before any text is built.
        Use();
        // The booking may no longer be found. Every use of b below is null-guarded, and the
        // original invoice and PNR rows then vanish as empty.
        var b = TravelDb.Booking(ch.BookingId);
        var customer = b == null ? null : TravelDb.Customer(b.CustomerId);

        // Any kind other than "Reissue" is handled as a void or refund below.
        bool isReissue = ch.Kind == "Reissue";
        // A reissue is numbered as an invoice, while a void or refund is numbered as a credit
        // note. Both use the change's own number.
        var head = new List<(string, string)>
        {
            (isReissue ? DocText.H("Invoice no.") : DocText.H("Credit note no."), $"<b>{Ltr(ch.Number)}</b>"),
            (DocText.H("Date"), D(ch.Date)),
            (DocText.H("Original invoice"), Ltr(b?.InvoiceNumber ?? "")),
            (DocText.H("Booking reference (PNR)"), Ltr(b?.Pnr ?? "")),
        };

        // Bill-to comes first, so the layout matches the invoice.
        var body = new StringBuilder(BillTo(customer));
        // Kinds other than Void and Refund fall through to the reissue wording.
        var title = ch.Kind switch { "Void" => "Void ticket", "Refund" => "Ticket refund", _ => "Reissued ticket" };
        // Only a reissue shows the arrow to the new ticket number. The route is added only when
        // the booking was found.
        body.Append($"<p class=\"lead\"><b>{DocText.I(title)}</b> · {Ltr(ch.PassengerName)} · {Ltr(TicketNumbers.Show(ch.TicketNumber))}" +
                    $"{(isReissue ? " → " + Ltr(TicketNumbers.Show(ch.NewTicketNumber)) : "")}{(b != null ? " · " + Ltr(b.Route) : "")}</p>");

        var totals = new List<(string, string, bool)>();
        if (isReissue)
        {
            // The reissue charge is listed as its parts, with VAT only when positive. The Total
            // row shows CustomerAmount as recorded rather than a sum computed here.
            totals.Add((DocText.H("Fare difference"), Money(ch.FareDifference), false));
            totals.Add((DocText.H("Change penalty"), Money(ch.ChangePenalty), false));
            totals.Add((DocText.H("Agency fee"), Money(ch.AgencyFee), false));
            if (ch.Vat > 0) totals.Add((DocText.H("VAT"), Money(ch.Vat), false));
            totals.Add((DocText.H("Total"), Money(ch.CustomerAmount), true));
        }
        else
        {
            // The price of the ticket, the airline's cut of it, then what comes back —
            // so the agency's revenue on the void or refund is visible, not just the net.
            decimal ticketPrice = ch.CustomerRefund + ch.AirlinePenalty + ch.AgencyFee + ch.Vat;
            // The ticket price is rebuilt from its parts. For a refund of 800 with an airline
            // penalty of 150, an agency fee of 50 and VAT of 7.50, it prints 1,007.50, then the
            // three deductions, then 800.00 credited.
            totals.Add((DocText.H("Ticket price"), Money(ticketPrice), false));
            // Deductions are written as text with a leading "- " rather than negative numbers, and
            // each appears only when above zero.
            if (ch.AirlinePenalty > 0) totals.Add((DocText.H("Airline penalty"), Ltr("- " + Cur + " " + A(ch.AirlinePenalty)), false));
            if (ch.AgencyFee > 0) totals.Add((DocText.H("Agency fee"), Ltr("- " + Cur + " " + A(ch.AgencyFee)), false));
            if (ch.Vat > 0) totals.Add((DocText.H("VAT"), Ltr("- " + Cur + " " + A(ch.Vat)), false));
            totals.Add((DocText.H("Credited to the customer"), Money(ch.CustomerRefund), true));
        }
        body.Append(Totals(totals));
        // The reason uses the single-language Notes, so its direction follows its script.
        if (ch.Reason.Length > 0) body.Append(Notes("Reason", ch.Reason));

        // A reissue charges the customer, so it carries the VAT like any sales invoice;
        // a void or refund gets a credit note.
        var heading = isReissue && ch.Vat > 0 ? DocText.H("Tax Invoice") : DocText.H(isReissue ? "Invoice" : "Credit Note");
        // A reissue with VAT is titled a tax invoice and one without an invoice. A void or refund
        // is always a credit note.
        return Page(heading, "", head, body.ToString());
    }

    // ---------------------------------------------------------------------
    // Receipt and payment voucher
    // ---------------------------------------------------------------------

    public static string PaymentDocument(Payment p)
    {
        // Sets the mode before labels are built.
        Use();
        // The kind decides both the direction of money (receipt or voucher) and the party
        // (customer or supplier). The party sets which id is used for the name.
        bool incoming = PaymentKinds.IsIncoming(p.Kind);
        bool customer = PaymentKinds.IsCustomer(p.Kind);
        var name = customer ? TravelDb.CustomerName(p.CustomerId) : TravelDb.SupplierName(p.SupplierId);
        // The linked booking may be absent. The "For" row then falls back to the payment's own
        // notes.
        var booking = TravelDb.Booking(p.BookingId);

        var head = new List<(string, string)>
        {
            (DocText.H("Number"), $"<b>{Ltr(p.Number)}</b>"),
            (DocText.H("Date"), D(p.Date)),
        };
        var body = new StringBuilder("<table class=\"form\">");
        // A row is written only when its value is non-empty. Labels pass through DocText.H, and
        // values must already be HTML.
        void Row(string label, string value) { if (value.Length > 0) body.Append($"<tr><th>{DocText.H(label)}</th><td>{value}</td></tr>"); }
        Row(incoming ? "Received from" : "Paid to", $"<b>{E(name)}</b>");
        Row("The sum of", $"<b class=\"big\">{Money(p.Amount)}</b>");
        // An empty method would normally leave this row out, but that depends on what DocText.I
        // returns for an empty string.
        Row("Payment method", DocText.I(p.Method));
        Row("Reference", Ltr(p.Reference));
        // Reads as booking number, then TravelOps.Describe of the booking, then the invoice number
        // when one exists.
        Row("For", booking != null ? $"{Ltr(booking.Number)} · {Ltr(TravelOps.Describe(booking))}{(booking.InvoiceNumber.Length > 0 ? " · " + Ltr(booking.InvoiceNumber) : "")}" : E(p.Notes));
        if (customer)
        {
            // The balance as it stood once this payment was booked — the figure a
            // receipt should carry, so paying it down by instalments reads as progress.
            var after = TravelOps.Balance(p.CustomerId, p.Date.AddTicks(1));
            // Shown as an absolute figure with a word for the side: above 0.005 owes, below -0.005
            // in credit, otherwise no word. A rounding remnant such as 0.003 prints as 0.00 alone.
            Row("Balance after this payment", Money(Math.Abs(after)) + " " + (after > 0.005m ? DocText.I("Owes") : after < -0.005m ? DocText.I("In credit") : ""));
        }
        // The second signature below names the customer or supplier for money received, and the
        // payee for money paid out.
        body.Append("</table>");

        // Signature lines: who took or paid out the money for the agency, and the other party.
        body.Append("<div class=\"signs\">" +
                    $"<div><div class=\"sl\">{DocText.H(incoming ? "Received by" : "Paid by")}</div><div class=\"sn\">{E(p.ReceivedBy)}</div><div class=\"sline\">{DocText.H("Signature")}</div></div>" +
                    $"<div><div class=\"sl\">{DocText.H(incoming ? (customer ? "Customer" : "Supplier") : "Received by")}</div><div class=\"sn\">{E(name)}</div><div class=\"sline\">{DocText.H("Signature")}</div></div>" +
                    "</div>");
        // Every receipt and voucher carries this line, whatever the VAT setting.
        body.Append($"<p class=\"note\">{DocText.H("This is not a tax invoice.")}</p>");

        // Incoming money is titled a receipt, and outgoing money a payment voucher.
        var caption = incoming ? DocText.H("Receipt") : DocText.H("Payment Voucher");
        return Page(caption, "", head, body.ToString());
    }

    // ---------------------------------------------------------------------
    // Statement of account
    // ---------------------------------------------------------------------

    public static string StatementDocument(bool supplier, string id, DateTime from, DateTime to)
    {
        // Sets the mode before labels are built.
        Use();
        // The supplier flag selects both the statement source and the name lookup, and the same id
        // is used for either.
        var st = supplier ? TravelOps.SupplierStatement(id, from, to) : TravelOps.CustomerStatement(id, from, to);
        var name = supplier ? TravelDb.SupplierName(id) : TravelDb.CustomerName(id);

        // The period ends at to minus one day, so an exclusive end such as the first of next month
        // prints the last day of this month.
        var head = new List<(string, string)>
        {
            (DocText.H(supplier ? "Supplier" : "Customer"), $"<b>{E(name)}</b>"),
            (DocText.H("Period"), D(from) + " – " + D(to.AddDays(-1))),
        };
        var body = new StringBuilder();
        // Only a customer statement carries a bill-to block.
        if (!supplier) body.Append(BillTo(TravelDb.Customer(id)));

        body.Append($"<table class=\"grid money\"><thead><tr><th>{DocText.H("Date")}</th><th>{DocText.H("Type")}</th><th>{DocText.H("Number")}</th><th>{DocText.H("Description")}</th><th>{DocText.H("Debit")}</th><th>{DocText.H("Credit ")}</th><th>{DocText.H("Balance")}</th></tr></thead><tbody>");
        // The opening row spans the five columns from Type to Credit, so the opening balance lines
        // up under Balance.
        body.Append($"<tr class=\"sub\"><td>{D(from)}</td><td colspan=\"5\">{DocText.H("Opening balance")}</td><td>{Ltr(A(st.Opening))}</td></tr>");
        // Debit and credit cells are blank when zero. The running balance comes from the statement
        // line, not from a computation here.
        foreach (var line in st.Lines)
            body.Append($"<tr><td>{D(line.Date)}</td><td>{DocText.I(line.Type)}</td><td class=\"mono\">{Ltr(line.Number)}</td>" +
                        $"<td>{Ltr(line.Description)}</td><td>{(line.Debit != 0 ? Ltr(A(line.Debit)) : "")}</td>" +
                        $"<td>{(line.Credit != 0 ? Ltr(A(line.Credit)) : "")}</td><td>{Ltr(A(line.Balance))}</td></tr>");
        // Only the closing balance carries the currency code. The other amounts are plain figures.
        body.Append($"<tr class=\"tot\"><td colspan=\"6\">{DocText.H("Closing balance")}</td><td>{Money(st.Closing)}</td></tr>");
        body.Append("</tbody></table>");
        // The explanation of the sign depends on the party and on whether the closing balance is
        // at least zero. A balance of exactly zero takes the positive wording.
        body.Append($"<p class=\"note\">{E(supplier ? (st.Closing >= 0 ? DocText.P("A positive balance is what the agency owes the supplier.") : DocText.P("A negative balance is what the supplier owes the agency.")) : (st.Closing >= 0 ? DocText.P("A positive balance is the amount the customer owes.") : DocText.P("A negative balance is the customer's credit with the agency.")))}</p>");
        return Page(DocText.H("Statement of Account"), "", head, body.ToString());
    }

    // ---------------------------------------------------------------------
    // Common pieces
    // ---------------------------------------------------------------------

    private static string BillTo(Customer? c)
    {
        // A null customer gives an empty string, so callers can append the result unconditionally.
        if (c == null) return "";
        var lines = new List<string> { $"<b>{E(c.Name)}</b>" };
        if (c.ContactPerson.Length > 0) lines.Add(E(c.ContactPerson));
        if (c.Address.Length > 0) lines.Add(E(c.Address).Replace("\n", ", "));
        // City and country are joined with ", ", and an empty one is skipped.
        var loc = string.Join(", ", new[] { c.City, c.Country }.Where(x => x.Length > 0));
        if (loc.Length > 0) lines.Add(E(loc));
        var contact = string.Join(" · ", new[] { c.Phone, c.Email }.Where(x => x.Length > 0).Select(x => Ltr(x)));
        if (contact.Length > 0) lines.Add(contact);
        if (c.VatNumber.Length > 0) lines.Add(DocText.I("VAT number") + " " + Ltr(c.VatNumber));
        // The lines are stacked with <br> under the "Bill to" label. The name is always the first
        // line.
        return $"<section class=\"bill\"><div class=\"lbl\">{DocText.H("Bill to")}</div>{string.Join("<br>", lines)}</section>";
    }

    /// <summary>
    /// Labels and values are written raw, so callers pass markup already encoded. An emphasised row
    /// gets the tr.tot style with its top rule.
    /// </summary>
    private static string Totals(IEnumerable<(string Label, string Value, bool Strong)> rows)
    {
        var sb = new StringBuilder("<table class=\"totals\">");
        foreach (var (l, v, strong) in rows)
            sb.Append($"{(strong ? "<tr class=\"tot\">" : "<tr>")}<th>{l}</th><td>{v}</td></tr>");
        return sb.Append("</table>").ToString();
    }

    /// Writes the document into Documents/Lordanex-IT Travel Documents and returns its path.
    public static string Save(string html, string name)
    {
        // Creates the folder on each save, so a removed folder is recreated. This does nothing if
        // it already exists.
        Directory.CreateDirectory(Folder);
        var safe = SafeName(name);
        var path = Path.Combine(Folder, safe + ".html");
        // Overwrites any file of the same name and writes UTF-8 without a byte-order mark,
        // matching the meta charset in the page head.
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return path;
    }

    /// Keeps a file name the file system will accept and Windows Explorer will show.
    public static string SafeName(string name)
    {
        // Invalid characters, slashes, colons and spaces become hyphens, and leading or trailing
        // hyphens and dots are trimmed. "Smith / John: 2" becomes "Smith---John--2" at this step.
        var s = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c == ' ' ? '-' : c).ToArray()).Trim('-', '.');
        while (s.Contains("--")) s = s.Replace("--", "-");
        // An empty result becomes "document", and a name longer than 90 characters is cut to its
        // first 90.
        return s.Length == 0 ? "document" : s.Length > 90 ? s[..90] : s;
    }

    /// <summary>
    /// The PNR is used when present and the booking number otherwise. A single-passenger ticket
    /// appends the name with slashes turned into hyphens, which SafeName then cleans further.
    /// </summary>
    public static string ETicketName(Booking b, TicketLine? only = null) =>
        "E-ticket-" + (b.Pnr.Length > 0 ? b.Pnr : b.Number) + (only != null ? "-" + only.Name.Replace("/", "-") : "");
}
