/*
 * Builds one HTML report and a matching CSV export step by step as the caller chains calls. Each
 * chained call appends an HTML fragment to the body buffer, and Bars and Table also append their
 * rows to the CSV buffer, so both outputs keep the order of the calls. Build wraps the body in a
 * page with its head, styles, header and footer, and Csv returns the CSV text as it stands. Table
 * cells made by Bad, Warn, Good or Badge become coloured badges in HTML and plain text in CSV.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace ZalveRo.Services;

/// <summary>
/// Builds the printable HTML reports.
/// Every value string passes through <see cref="E"/>, and the printed page carries
/// a Content-Security-Policy (no network access) as defence in depth, so a
/// customer or airline name containing markup can never run in the embedded
/// WebView2 with local file access.
/// Cell strings may carry a tone marker: "!bad x", "!warn x", "!good x" renders the
/// text in a coloured pill.
/// </summary>
public sealed class ReportHtml
{
    /// <summary>
    /// Stored as given. Only the title has already been passed through L.T in the constructor.
    /// </summary>
    private readonly string _title;
    private readonly string _subtitle;
    private readonly string _footer;
    private readonly string _logoDataUri;
    /// <summary>
    /// The body holds already-encoded fragments, which Build inserts unchanged between the header
    /// and the footer.
    /// </summary>
    private readonly StringBuilder _body = new();
    /// <summary>
    /// Seeded with the title and subtitle lines in the constructor, then extended only by Bars and
    /// Table. Callouts, KPIs, text and signatures never reach the CSV.
    /// </summary>
    private readonly StringBuilder _csv = new();
    /// <summary>
    /// Class names here match those the builders emit. Any tone that Tone maps to "plain" has no
    /// rule of its own, so it keeps the grey or blue base styling.
    /// </summary>
    private const string Css = """
        *{box-sizing:border-box}body{font-family:'Segoe UI','Microsoft YaHei','Tahoma',Arial,sans-serif;color:#0f172a;margin:0;padding:28px 36px;background:#fff;font-size:13px}
        header{display:flex;align-items:center;gap:16px;border-bottom:3px solid #2563eb;padding-bottom:14px;margin-bottom:8px}
        .logo{max-width:140px;max-height:54px;object-fit:contain}h1{font-size:22px;margin:0}.sub{color:#64748b;margin-top:2px}
        .print{margin-inline-start:auto;background:#2563eb;color:#fff;border:0;border-radius:6px;padding:8px 14px;font-size:13px;cursor:pointer}
        h2{font-size:16px;margin:26px 0 8px;padding-bottom:4px;border-bottom:1px solid #e2e8f0;page-break-after:avoid}
        p{margin:6px 0}.note{color:#64748b;font-size:12px}.empty{color:#64748b;font-style:italic}
        .kpis{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:10px;margin:12px 0}
        .kpi{border:1px solid #e2e8f0;border-radius:8px;padding:10px 12px;border-inline-start:4px solid #94a3b8}
        .kpi.good{border-inline-start-color:#16a34a}.kpi.warn{border-inline-start-color:#d97706}.kpi.bad{border-inline-start-color:#dc2626}.kpi.info{border-inline-start-color:#2563eb}
        .kv{font-size:22px;font-weight:700}.kl{color:#334155;font-weight:600;margin-top:2px}.ks{color:#64748b;font-size:11.5px;margin-top:2px}
        table{width:100%;border-collapse:collapse;margin:8px 0 4px;font-size:12px}th{background:#f1f5f9;text-align:start;padding:6px 8px;border-bottom:1px solid #cbd5e1}
        td{padding:5px 8px;border-bottom:1px solid #e2e8f0;vertical-align:top;unicode-bidi:plaintext}tr{page-break-inside:avoid}
        .badge{display:inline-block;border-radius:10px;padding:1px 8px;font-size:11px;font-weight:600}
        .badge.good{background:#dcfce7;color:#166534}.badge.warn{background:#fef3c7;color:#92400e}.badge.bad{background:#fee2e2;color:#991b1b}
        .bars{margin:8px 0}.bar{display:flex;align-items:center;gap:8px;margin:3px 0}.bl{width:34%;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
        .bt{flex:1;background:#f1f5f9;border-radius:4px;height:14px;overflow:hidden}.bf{display:block;height:100%;border-radius:4px;background:#94a3b8}
        .bf.info{background:#3b82f6}.bf.good{background:#22c55e}.bf.warn{background:#f59e0b}.bf.bad{background:#ef4444}.bv{width:110px;text-align:end;color:#334155}
        .callout{border-radius:8px;padding:10px 12px;margin:10px 0;background:#eff6ff;border:1px solid #bfdbfe}
        .callout.warn{background:#fffbeb;border-color:#fde68a}.callout.bad{background:#fef2f2;border-color:#fecaca}.callout.good{background:#f0fdf4;border-color:#bbf7d0}
        .signs{display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:28px;margin-top:34px;page-break-inside:avoid}
        .sl{font-weight:700;color:#334155}.sn{margin:4px 0 30px;color:#0f172a}.sline{border-top:1px solid #64748b;color:#64748b;font-size:11px;padding-top:3px;margin-bottom:26px}
        tr.total td{font-weight:700;border-top:2px solid #94a3b8}
        .cols{display:grid;grid-template-columns:1fr 1fr;gap:24px}
        footer{margin-top:30px;padding-top:10px;border-top:1px solid #e2e8f0;color:#94a3b8;font-size:11px}
        @media print{body{padding:0}.print{display:none}h2{margin-top:18px}@page{margin:14mm}}
        """;

    public ReportHtml(string title, string subtitle, string footer, string logoDataUri)
    {
        // The title goes through L.T once here, so Build and the CSV header both use that result.
        // The subtitle and footer are not passed through it.
        _title = L.T(title);
        _subtitle = subtitle;
        _footer = footer;
        _logoDataUri = logoDataUri;
        // The CSV always opens with two single-cell lines, title then subtitle, each quoted by
        // Csv.
        _csv.Append(Csv(_title)).Append("\r\n").Append(Csv(subtitle)).Append("\r\n");
    }

    /// <summary>
    /// A null value becomes an empty string, and markup characters become entities, so "&lt;b&gt;"
    /// is printed as text.
    /// </summary>
    public static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    // CSV opens in Excel. A value beginning with = + - @ (or a tab/CR) is treated as
    // a formula, and a hostile customer or airline name would execute it on open -
    // prefix an apostrophe, the standard neutralisation.
    private static string Csv(string value)
    {
        var v = value ?? "";
        // Only the first character is checked. "-5" becomes "'-5", while "5-" stays unchanged.
        if (v.Length > 0 && v[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            v = "'" + v;
        }
        // Every value is quoted and inner quotes are doubled, so He said "hi" becomes "He said
        // ""hi""". Commas and line breaks then stay inside one field.
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Uses the current culture, so 1234.5 with "0.0" prints with a comma or a point as the decimal
    /// separator depending on the user's settings.
    /// </summary>
    public static string N(double value, string format = "0") => value.ToString(format, CultureInfo.CurrentCulture);

    public ReportHtml Section(string title, string? note = null)
    {
        _body.Append("<h2>").Append(E(L.T(title))).Append("</h2>");
        if (!string.IsNullOrEmpty(note))
        {
            _body.Append("<p class=\"note\">").Append(E(L.T(note))).Append("</p>");
        }
        return this;
    }

    public ReportHtml Text(string text)
    {
        _body.Append("<p>").Append(E(L.T(text))).Append("</p>");
        return this;
    }

    /// <summary>
    /// Tone values other than good, warn, bad and info fall back to the base blue callout.
    /// </summary>
    public ReportHtml Callout(string text, string tone = "info")
    {
        _body.Append("<div class=\"callout ").Append(Tone(tone)).Append("\">").Append(E(L.T(text))).Append("</div>");
        return this;
    }

    /// <summary>
    /// The value is encoded but not passed through L.T, while the label and sub line are. An empty
    /// sub omits its line.
    /// </summary>
    public ReportHtml Kpis(params (string Label, string Value, string Sub, string Tone)[] items)
    {
        _body.Append("<div class=\"kpis\">");
        foreach (var (label, value, sub, tone) in items)
        {
            _body.Append("<div class=\"kpi ").Append(Tone(tone)).Append("\"><div class=\"kv\">").Append(E(value))
                .Append("</div><div class=\"kl\">").Append(E(L.T(label))).Append("</div>")
                .Append(sub.Length > 0 ? "<div class=\"ks\">" + E(L.T(sub)) + "</div>" : "")
                .Append("</div>");
        }
        _body.Append("</div>");
        return this;
    }

    /// <summary>
    /// Each bar's width is its share of the scale. The CSV gets a blank separator line followed by
    /// label and formatted value pairs, and the raw number is left out.
    /// </summary>
    public ReportHtml Bars(IEnumerable<(string Label, double Value, string Formatted)> items, string tone = "info",
        double? max = null)
    {
        var list = items.ToList();
        if (list.Count == 0)
        {
            return Empty("No data in this period.");
        }
        // Without an explicit max, the largest value sets the scale, with a floor of 1. For values
        // 20 and 50, m is 50 and the bars are 40% and 100%. For values all below 1, such as 0.3, m
        // is 1 and the bar is 30%.
        var m = max ?? Math.Max(1, list.Max(i => i.Value));
        _body.Append("<div class=\"bars\">");
        foreach (var (label, value, formatted) in list)
        {
            // Negative values clamp to 0%, and values above an explicit max clamp to 100%.
            var pct = Math.Clamp(value * 100 / m, 0, 100);
            _body.Append("<div class=\"bar\"><span class=\"bl\">").Append(E(label)).Append("</span>")
                .Append("<span class=\"bt\"><span class=\"bf ").Append(Tone(tone)).Append("\" style=\"width:")
                .Append(pct.ToString("0.#", CultureInfo.InvariantCulture)).Append("%\"></span></span>")
                .Append("<span class=\"bv\">").Append(E(formatted)).Append("</span></div>");
        }
        _body.Append("</div>");
        _csv.Append("\r\n");
        foreach (var (label, _, formatted) in list)
        {
            _csv.Append(Csv(label)).Append(',').Append(Csv(formatted)).Append("\r\n");
        }
        return this;
    }

    /// <summary>
    /// Counts every Table call, including those that rendered only the empty message.
    /// </summary>
    public int TableCount { get; private set; }

    public ReportHtml Table(string[] headers, IEnumerable<string[]> rows, int limit = 500, string? csvTitle = null)
    {
        var list = rows.ToList();
        // Incremented before the empty check, so an empty table still counts.
        TableCount++;
        if (list.Count == 0)
        {
            return Empty("Nothing to show for this period.");
        }
        _body.Append("<table><thead><tr>");
        foreach (var h in headers)
        {
            _body.Append("<th>").Append(E(L.T(h))).Append("</th>");
        }
        _body.Append("</tr></thead><tbody>");
        // Only the first limit rows reach the HTML. The CSV below receives every row.
        foreach (var row in list.Take(limit))
        {
            _body.Append("<tr>");
            foreach (var cell in row)
            {
                _body.Append("<td>").Append(Cell(cell)).Append("</td>");
            }
            _body.Append("</tr>");
        }
        _body.Append("</tbody></table>");
        if (list.Count > limit)
        {
            _body.Append("<p class=\"note\">").Append(E($"Showing {limit} of {list.Count} rows.")).Append("</p>");
        }

        // A blank line separates this table from earlier CSV content, and the optional title line
        // comes before the header row.
        _csv.Append("\r\n");
        if (csvTitle != null)
        {
            _csv.Append(Csv(L.T(csvTitle))).Append("\r\n");
        }
        _csv.Append(string.Join(",", headers.Select(h => Csv(L.T(h))))).Append("\r\n");
        foreach (var row in list)
        {
            // Tone markers are removed for the CSV, so "!bad Late" is exported as the L.T result
            // for "Late" rather than as a badge.
            _csv.Append(string.Join(",", row.Select(c => Csv(StripTone(c))))).Append("\r\n");
        }
        return this;
    }

    public ReportHtml Signatures(params (string Label, string Detail)[] boxes)
    {
        _body.Append("<div class=\"signs\">");
        foreach (var (label, detail) in boxes)
        {
            _body.Append("<div class=\"sign\"><div class=\"sl\">").Append(E(L.T(label))).Append("</div>")
                .Append("<div class=\"sn\">").Append(E(detail.Length > 0 ? detail : L.T("Name:") + " ")).Append("</div>")
                .Append("<div class=\"sline\">").Append(E(L.T("Signature"))).Append("</div>")
                .Append("<div class=\"sline\">").Append(E(L.T("Date"))).Append("</div></div>");
        }
        _body.Append("</div>");
        return this;
    }

    /// <summary>
    /// Also serves as the fallback for Bars and Table when they have no rows.
    /// </summary>
    public ReportHtml Empty(string text)
    {
        _body.Append("<p class=\"empty\">").Append(E(L.T(text))).Append("</p>");
        return this;
    }

    /// <summary>Two report columns side by side, for supplementary tables that should
    /// not push the main report down the page.</summary>
    public ReportHtml Columns(Action<ReportHtml> left, Action<ReportHtml> right)
    {
        // Both callbacks write into this same instance, in order left then right. Their CSV output
        // is appended in that order too, and the wrapping divs close only after each callback
        // returns.
        _body.Append("<div class=\"cols\"><div>");
        left(this);
        _body.Append("</div><div>");
        right(this);
        _body.Append("</div></div>");
        return this;
    }

    // ---------- Cell markers ----------
    public static string Bad(string text) => "!bad " + text;
    public static string Warn(string text) => "!warn " + text;
    public static string Good(string text) => "!good " + text;
    /// <summary>
    /// Unknown tones return the text unmarked, so it renders as plain encoded text.
    /// </summary>
    public static string Badge(string text, string tone) => tone switch
    {
        "bad" => Bad(text),
        "warn" => Warn(text),
        "good" => Good(text),
        _ => text
    };

    /// <summary>
    /// The slice lengths match each prefix including its trailing space: 5 for "!bad " and 6 for
    /// the other two. A cell with no marker is returned without passing through L.T.
    /// </summary>
    private static string StripTone(string cell) =>
        cell.StartsWith("!bad ") ? L.T(cell[5..]) :
        cell.StartsWith("!warn ") ? L.T(cell[6..]) :
        cell.StartsWith("!good ") ? L.T(cell[6..]) : cell;

    /// <summary>
    /// Marked text is passed through L.T and then encoded inside a badge span. Unmarked text is
    /// only encoded.
    /// </summary>
    private static string Cell(string cell)
    {
        if (cell.StartsWith("!bad "))
        {
            return "<span class=\"badge bad\">" + E(L.T(cell[5..])) + "</span>";
        }
        if (cell.StartsWith("!warn "))
        {
            return "<span class=\"badge warn\">" + E(L.T(cell[6..])) + "</span>";
        }
        if (cell.StartsWith("!good "))
        {
            return "<span class=\"badge good\">" + E(L.T(cell[6..])) + "</span>";
        }
        return E(cell);
    }

    /// <summary>
    /// Keeps emitted class names to a fixed set, so caller input never reaches the class attribute.
    /// </summary>
    private static string Tone(string tone) =>
        tone is "good" or "warn" or "bad" or "info" ? tone : "plain";

    public string Csv() => _csv.ToString();

    /// <summary>
    /// The page language and direction come from L.Code and L.Rtl. The CSP limits images to data
    /// URIs and styles and scripts to inline ones, which the print button's onclick needs.
    /// </summary>
    public string Build()
    {
        var sb = new StringBuilder();
        // Logos are inlined as data URIs and the CSP is built in; the printed report
        // can fetch nothing from anywhere.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(L.Code).Append("\" dir=\"")
            .Append(L.Rtl ? "rtl" : "ltr").Append("\"><head><meta charset=\"utf-8\">")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'\">")
            .Append("<title>").Append(E(_title)).Append("</title><style>").Append(Css).Append("</style></head><body>")
            .Append("<header>");
        // Only base64 PNG or JPEG data URIs are emitted. Any other value, or none at all, leaves
        // the header without an image.
        if (!string.IsNullOrEmpty(_logoDataUri) && (_logoDataUri!.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
            || _logoDataUri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)))
        {
            sb.Append("<img class=\"logo\" alt=\"\" src=\"").Append(_logoDataUri).Append("\">");
        }
        // The body is appended raw because each fragment was encoded when it was added. The title,
        // subtitle and footer are encoded here.
        sb.Append("<div><h1>").Append(E(_title)).Append("</h1><div class=\"sub\">").Append(E(_subtitle)).Append("</div></div>")
            .Append("<button class=\"print\" onclick=\"window.print()\">").Append(E(L.T("Print / Save as PDF"))).Append("</button>")
            .Append("</header>").Append(_body)
            .Append("<footer>").Append(E(_footer)).Append("</footer></body></html>");
        return sb.ToString();
    }
}
