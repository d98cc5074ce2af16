/*
 * Turns pasted fare-rules text into a FareRules record and reports what was found. Read narrows
 * the text to the penalties block when it can find one. It then walks that block line by line,
 * deciding for each line whether it is about change, refund or no-show, and whether it applies
 * before or after departure. Every charge it recognises goes through Set and Merge, so the
 * strongest reading for each direction survives. A short heading line without an amount passes its
 * kind and direction down to the lines below it. Afterwards the most frequent currency is chosen,
 * Check adds the user-facing checks, and Describe, Summary and DocumentLines render stored rules
 * as text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalveRo.Services;

/* Read change/cancel/no-show conditions out of a pasted fare-rules or
   penalties text.
   Condition words: CHG/CHNG/CHANGE change, CANCEL/REFUND/NONREF cancel
   or refund, NO-SHOW no-show. */
public static class FareRuleText
{
    /// <summary>
    /// Matches an amount with a three-letter code on either side, as "USD 75.00" in the cur/amt
    /// groups or "75,50 EUR" in the amt2/cur2 groups; in the first form the lookahead rejects an
    /// amount that runs straight into more digits.
    /// </summary>
    private static readonly Regex Money = new Regex(
        @"(?<cur>\b[A-Z]{3})\s?(?<amt>\d{1,7}(?:[.,]\d{1,2})?)(?!\d)|(?<amt2>\d{1,7}(?:[.,]\d{1,2})?)\s?(?<cur2>[A-Z]{3})\b",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Three-letter words that the money pattern would otherwise read as a currency, as in "PER
    /// 100" or "FEE 50". The comparison is ordinal, so it relies on the input being uppercase,
    /// which Read ensures by scanning an uppercased copy.
    /// </summary>
    private static readonly HashSet<string> NotCurrency = new(new[] {
        "FOR", "AND", "THE", "ANY", "PER", "MAX", "MIN", "FEE", "HRS", "DAY", "PCT", "TKT",
        "PAX", "ADT", "CHD", "INF", "CAT", "NUC", "ROE", "TAX", "YQ", "YR", "NOT", "ARE", "BUT",
        "OUT", "ALL", "USE", "WAS", "HAS", "VIA", "ONE", "TWO", "OWN", "JAN", "FEB", "MAR", "APR",
        "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC", "MON", "TUE", "WED", "THU", "FRI",
        "SAT", "SUN", "HOURS", "DAYS" }, StringComparer.Ordinal);
    /// <summary>
    /// None means the line itself names no rule, so the pending heading decides.
    /// </summary>
    private enum Kind { None, Change, Refund, NoShow }

    /// <summary>
    /// Never returns null: null or blank text gives empty rules, and Check then adds its single
    /// "nothing found" entry.
    /// </summary>
    public static FareRuleResult Read(string? text)
    {
        var result = new FareRuleResult();

        /* Normalise spaces but keep line breaks; each line is read on its own. */
        string t = (text ?? "").Replace("\r\n", "\n").Replace('\u00A0', ' ').Replace('\t', ' ');
        // Caps the input at 40,000 characters before it is stored or scanned, which bounds the
        // regex work per call.
        if (t.Length > 40000) t = t[..40000];
        // The stored text keeps its original case; only the copy scanned below is uppercased.
        result.Rules.Text = t.Trim();

        /* Prefer the penalties block (category 16), so the fare construction
           amounts between segments cannot be mistaken for a change fee. */
        string scan = t.ToUpperInvariant();
        // IndexOfAny decides which word wins when several occur; -1 leaves the whole text to be
        // scanned.
        int p = IndexOfAny(scan, new[] { "PE.PENALTIES", "16.PENALTIES", "16. PENALTIES",
                                         "PENALTIES", "CATEGORY 16" });
        if (p >= 0)
        {
            int end = scan.Length;
            // The search for the next heading starts ten characters past the match, so the
            // penalties heading is not taken as its own end. Math.Min keeps the slice valid near
            // the end of the text.
            int from = Math.Min(p + 10, scan.Length);
            // A following section heading is a whole line with one or two digits or two letters, a
            // dot, then an uppercase title of four or more characters, such as "17. SURCHARGES".
            // The match index is relative to the slice, hence adding from.
            var next = Regex.Match(scan[from..], @"(?m)^\s*(?:\d{1,2}|[A-Z]{2})\.\s?[A-Z][A-Z /-]{3,}$");
            if (next.Success) end = from + next.Index;
            // The block is used only when it is longer than 30 characters; a shorter one leaves
            // the whole text in scan.
            if (end - p > 30) scan = scan[p..end];
        }

        // Counts how often each currency code backs a recognised charge; the most frequent becomes
        // the rules' currency.
        var counts = new Dictionary<string, int>();
        var pending = Kind.None;                /* set by a heading line without an amount
                                                   and applying to the lines that follow it */
        bool pendingBefore = true, pendingAfter = true;

        foreach (string rawLine in scan.Split('\n'))
        {
            // Collapses runs of whitespace so the phrase patterns below can assume single spaces.
            string line = Regex.Replace(rawLine, @"\s+", " ").Trim();
            if (line.Length == 0) continue;

            bool isChange = Regex.IsMatch(line, @"\b(CHANGES?|CHNG|CHG|REISSUE|REBOOK(?:ING)?|REVALIDATION|DATE CHANGE|REROUTING)\b");
            bool isCancel = Regex.IsMatch(line, @"\b(CANCELL?ATIONS?|CANCEL|REFUNDS?|REFUNDABLE|NONREF|NON-REF|NON REF)\b");
            /* a short line with no amount and no outcome is a heading
               for the lines below it */
            bool isBare = !Money.Matches(line).Any(m => IsCurrency(m))
                && line.Length < 60 && !Regex.IsMatch(line, @"NOT PERMITTED|NOT ALLOWED|NON-?REFUNDABLE|FREE|WAIVED|NO CHARGE");
            bool isNoShow = Regex.IsMatch(line, @"\bNO[- ]?SHOW\b|FAILURE TO (?:CANCEL|SHOW)");

            // No-show wins over everything, then an explicit FOR CANCEL/REFUND or FOR CHANGE
            // phrase. Otherwise a line with only change words or only cancel words takes that
            // kind. A line naming both, as "CHANGES AND REFUNDS", stays None and falls back to the
            // pending heading.
            Kind lineKind = isNoShow ? Kind.NoShow
                    : Regex.IsMatch(line, @"FOR (?:CANCEL|REFUND)") ? Kind.Refund
                    : Regex.IsMatch(line, @"FOR (?:REISSUE|CHANGE|REBOOK|REVALIDATION)") ? Kind.Change
                    : isChange && !isCancel ? Kind.Change
                    : isCancel && !isChange ? Kind.Refund
                    : Kind.None;

            // Only a bare line starts a new heading, and it resets the direction to both, so a
            // direction set under the previous heading does not leak into this one.
            if (isBare && lineKind is Kind.Change or Kind.Refund or Kind.NoShow) { pending = lineKind; pendingBefore = pendingAfter = true; }
            // Direction phrases persist over the following lines until another direction phrase or
            // a new heading; ANY TIME restores both directions.
            if (Regex.IsMatch(line, @"BEFORE DEPARTURE|PRIOR TO DEPARTURE|BEFORE DEPT"))
            { pendingBefore = true; pendingAfter = false; }
            else if (Regex.IsMatch(line, @"AFTER DEPARTURE|AFTER DEPT"))
            { pendingBefore = false; pendingAfter = true; }
            else if (Regex.IsMatch(line, @"ANY ?TIME"))
            { pendingBefore = pendingAfter = true; }

            Kind kind = lineKind != Kind.None ? lineKind : pending;
            // The direction is read after this line's own phrase has been applied, so "CHANGE
            // BEFORE DEPARTURE USD 50" sets only ChangeBefore.
            bool before = pendingBefore, after = pendingAfter;

            /* tax refundability */
            if (Regex.IsMatch(line, @"(UNUSED |ALL )?TAXES?(?: AND FEES)? (?:ARE |IS )?(?:REFUNDABLE|REFUNDED)|REFUND OF (?:UNUSED )?TAXES"))
                result.Rules.TaxesRefundable = true;
            else if (Regex.IsMatch(line, @"TAXES?(?: AND FEES)? (?:ARE |IS )?NON-?REFUNDABLE|NO TAX REFUND"))
                result.Rules.TaxesRefundable = false;

            /* a bare NON-REF / NONREF is itself a fare rule and says so for both directions */
            if (Regex.IsMatch(line, @"\bNON-?REF\b|\bNONREF\b|\bNON REF\b"))
                Set(result.Rules, Kind.Refund, true, true, RuleCharge.No());

            /* Endorsement does not change any charge above; record it as a
               note, so the rule is not silently lost. */
            if (Regex.IsMatch(line, @"\bNONEND\b") && result.Rules.Notes.Length == 0)
                result.Rules.Notes = "Not endorsable (cannot be used on another airline).";

            /* a change charge named with its amount (CHNG FEE USD 75.00) */
            var mChg = Regex.Match(line, @"\b(?:CHNG|CHG|CHANGE|CHANGES|REISSUE|DATE CHANGE)\s*(?:FEE|PENALTY|CHARGE)?\s*(?<cur>[A-Z]{3})\s?(?<amt>\d{1,7}(?:\.\d{1,2})?)\b");
            // A named change charge is stored before the general amount scan, using the direction
            // in effect, and a zero amount counts as free. Unlike the money pattern, this one
            // accepts only a dot as the decimal separator.
            if (mChg.Success && !NotCurrency.Contains(mChg.Groups["cur"].Value)
                && decimal.TryParse(mChg.Groups["amt"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal chg))
            {
                Set(result.Rules, Kind.Change, before, after,
                    chg == 0 ? RuleCharge.Free() : RuleCharge.Fee(chg));
                // Counted here as well as in the scan below, so a change-only line counts its
                // currency twice.
                counts[mChg.Groups["cur"].Value] = counts.GetValueOrDefault(mChg.Groups["cur"].Value) + 1;
            }

            /* a separate no-show charge (NO-SHOW FEE USD 500.00) */
            var mNs = Regex.Match(line, @"\bNO[- ]?SHOW\s*(?:FEE|PENALTY|CHARGE)?\s*(?<cur>[A-Z]{3})\s?(?<amt>\d{1,7}(?:\.\d{1,2})?)\b");
            // A no-show fee covers both directions and is stored as a Fee even when it is zero,
            // unlike the change charge above.
            if (mNs.Success && !NotCurrency.Contains(mNs.Groups["cur"].Value)
                && decimal.TryParse(mNs.Groups["amt"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal ns))
                Set(result.Rules, Kind.NoShow, true, true, RuleCharge.Fee(ns));

            // On a line that also mentions cancelling, a matched change charge ends the line, so
            // its amount is not also booked as a refund charge. On a change-only line the scan
            // below still runs, and Merge keeps the higher fee.
            if (isCancel && mChg.Success) continue;     /* it was the change charge above */
            // Tax, NON-REF and named charges found above on such a line have already been
            // recorded.
            if (Regex.IsMatch(line, @"DEATH|ILLNESS|MEDICAL|BEREAVEMENT|INVOLUNTARY|SCHEDULE CHANGE|WAIVED FOR"))
                continue;                               /* exemption or WAIVER condition, not a stated charge */

            RuleCharge? c = null;
            // Applies only when the line's kind is refund or unresolved, and then ends the line so
            // its amounts are never scanned.
            if (Regex.IsMatch(line, @"NON-?REFUNDABLE|NOT REFUNDABLE|NO REFUND|REFUND(?:S)? (?:ARE |IS )?NOT PERMITTED")
                && (kind is Kind.None or Kind.Refund))
            { Set(result.Rules, Kind.Refund, before, after, RuleCharge.No()); continue; }

            // NOT PERMITTED is tested before the free wording, so a line containing both reads as
            // not allowed.
            if (Regex.IsMatch(line, @"NOT PERMITTED|NOT ALLOWED|NO CHANGES"))
                c = RuleCharge.No();
            else if (Regex.IsMatch(line, @"FREE OF CHARGE|WITHOUT (?:A )?(?:CHARGE|PENALTY|FEE)|NO CHARGE|NO PENALTY|CHARGES? WAIVED|PENALTY WAIVED|FULLY REFUNDABLE|FREE CHANGES?"))
                c = RuleCharge.Free();
            else
            {
                // Starts at -1 so an explicit zero amount still counts as found and becomes free.
                decimal best = -1;
                int seen = 0;
                foreach (Match m in Money.Matches(line))
                {
                    if (!IsCurrency(m) || !TryAmount(m, out decimal amount, out string cur)) continue;
                    // Amounts right after FARE, TOTAL or BASE are skipped and are not counted
                    // toward the currency either.
                    if (Regex.IsMatch(line[..m.Index], @"(?:FARE|TOTAL|BASE)\s*$")) continue;   /* fare construction, not a charge */
                    seen++;
                    counts[cur] = counts.GetValueOrDefault(cur) + 1;
                    if (amount > best) best = amount;
                }
                if (best >= 0) c = best == 0 ? RuleCharge.Free() : RuleCharge.Fee(best);
                // Several amounts on one line, as "USD 50 OR USD 100", keep the highest, 100, and
                // mark the charge as varying.
                if (c != null && seen > 1) c.Varies = true;
            }

            // A line with an amount but no kind of its own or from a heading adds nothing, though
            // its currency was already counted.
            if (c != null && kind != Kind.None)
                Set(result.Rules, kind, before, after, c);
        }

        // The most frequently counted code wins; with no counted amount, Currency stays "".
        if (counts.Count > 0)
            result.Rules.Currency = counts.OrderByDescending(x => x.Value).First().Key;

        // Check runs last because it reads the final merged rules and currency.
        Check(result);
        return result;
    }

    /* The stronger reading wins for each direction (not allowed, then a
       fee, then free); two fees keep the higher one. A fee is never
       overwritten by a weaker reading of the same rule. */
    private static void Set(FareRules rules, Kind kind, bool before, bool after, RuleCharge c)
    {
        // A not-allowed reading is never stored for no-show; only fees and free are merged there.
        if (kind == Kind.NoShow)
        {
            if (c.Mode != "Not allowed") rules.NoShow = Merge(rules.NoShow, c);
            return;
        }
        if (kind == Kind.Change)
        {
            if (before) rules.ChangeBefore = Merge(rules.ChangeBefore, c);
            if (after) rules.ChangeAfter = Merge(rules.ChangeAfter, c);
        }
        else if (kind == Kind.Refund)
        {
            if (before) rules.RefundBefore = Merge(rules.RefundBefore, c);
            if (after) rules.RefundAfter = Merge(rules.RefundAfter, c);
        }
    }

    /// <summary>
    /// For example, an old Fee 50 and a new Fee 75 give a new Fee 75 marked Varies. An old Fee 75
    /// and a new Free keep the old object, since Free ranks 1 below Fee's 2. An unknown old value
    /// is replaced by a copy, so the stored charge is never the caller's instance.
    /// </summary>
    private static RuleCharge Merge(RuleCharge old, RuleCharge add)
    {
        static int Rank(RuleCharge x) => x.Mode == "Not allowed" ? 3 : x.Mode == "Fee" ? 2 : x.Mode == "Free" ? 1 : 0;
        if (!old.Known) return add.Copy();
        if (old.Mode == "Fee" && add.Mode == "Fee")
            return new RuleCharge
            {
                Mode = "Fee",
                Amount = Math.Max(old.Amount, add.Amount),
                Varies = old.Varies || add.Varies || old.Amount != add.Amount
            };
        return Rank(add) > Rank(old) ? add.Copy() : old;
    }

    /// <summary>
    /// Takes whichever code group matched and rejects words listed in NotCurrency.
    /// </summary>
    private static bool IsCurrency(Match m)
    {
        string c = m.Groups["cur"].Success ? m.Groups["cur"].Value : m.Groups["cur2"].Value;
        return c.Length == 3 && !NotCurrency.Contains(c);
    }

    /// <summary>
    /// A comma is read as the decimal point, so "75,50 EUR" parses as 75.50.
    /// </summary>
    private static bool TryAmount(Match m, out decimal amount, out string currency)
    {
        currency = m.Groups["cur"].Success ? m.Groups["cur"].Value : m.Groups["cur2"].Value;
        string s = (m.Groups["amt"].Success ? m.Groups["amt"].Value : m.Groups["amt2"].Value).Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>
    /// Returns the position of the first word in list order that occurs, not the earliest position
    /// among all words. With "CATEGORY 16" early and "PENALTIES" later, the result is the position
    /// of "PENALTIES".
    /// </summary>
    private static int IndexOfAny(string s, string[] words)
    {
        foreach (string w in words)
        {
            int i = s.IndexOf(w, StringComparison.Ordinal);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>Describes the condition as shown to the user and in printed wording.</summary>
    public static string Describe(RuleCharge c, string currency = "") => c.Mode switch
    {
        "Free" => L.T("Free"),
        "Not allowed" => L.T("Not allowed"),
        "Fee" => (c.Varies ? L.T("up to") + " " : "") + (currency.Length > 0 ? currency : Fmt.Settings.Currency)
                 + " " + c.Amount.ToString("#,0.##", CultureInfo.InvariantCulture),
        _ => L.T("Not known")
    };

    /// <summary>
    /// An empty result gets one bad-level entry and nothing else. Otherwise each of the four change
    /// and refund directions gets an ok or warn entry, followed by optional entries for no-show,
    /// taxes, varying amounts and a foreign currency.
    /// </summary>
    private static void Check(FareRuleResult r)
    {
        FareRules x = r.Rules;
        if (x.IsEmpty)
        {
            r.Checks.Add(("bad", L.T("No change or refund conditions were found. Paste the penalties part of the fare rules (category 16), or fill them in yourself.")));
            return;
        }
        foreach ((string label, RuleCharge ch) in new[]
        {
            ("Change before departure", x.ChangeBefore),
            ("Change after departure", x.ChangeAfter),
            ("Refund before departure", x.RefundBefore),
            ("Refund after departure", x.RefundAfter)
        })
            r.Checks.Add(ch.Known ? ("ok", L.T(label) + ": " + Describe(ch, x.Currency))
                                  : ("warn", L.T(label) + ": " + L.T("not found in the text, check the rules.")));
        if (x.NoShow.Known)
            r.Checks.Add(("ok", L.T("No-show") + ": " + Describe(x.NoShow, x.Currency)));
        if (x.TaxesRefundable != null)
            r.Checks.Add(("ok", x.TaxesRefundable == true ? L.T("Unused taxes are refundable.")
                                                  : L.T("Taxes are not refundable.")));
        if (new[] { x.ChangeBefore, x.ChangeAfter, x.RefundBefore, x.RefundAfter, x.NoShow }.Any(c => c.Varies))
            r.Checks.Add(("warn", L.T("The rules give more than one amount for some conditions (for example by date or season). The highest is used; check the rules.")));
        // Also triggers when the rules' currency differs from the settings currency only by letter
        // case? No: SameCurrency ignores case, so only a genuinely different code warns.
        if (!x.SameCurrency)
            r.Checks.Add(("warn", L.F("The amounts are in {0}, not {1}. They are shown, but not filled in on refunds and reissues.", x.Currency, Fmt.Settings.Currency)));
    }

    /// <summary>One plain sentence for a list or a printout.</summary>
    public static string Summary(FareRules f)
    {
        // Identical before and after charges collapse into one phrase, as "Change: USD 75".
        // Otherwise each known side is labelled and the two are joined by a comma.
        string Pair(RuleCharge before, RuleCharge after)
        {
            if (!before.Known && !after.Known) return "";
            if (before.Known && after.Known && before.Mode == after.Mode && before.Amount == after.Amount)
                return Describe(before, f.Currency);
            return (before.Known ? Describe(before, f.Currency) + " " + L.T("before departure") : "")
                 + (before.Known && after.Known ? ", " : "")
                 + (after.Known ? Describe(after, f.Currency) + " " + L.T("after departure") : "");
        }
        // Empty rules give "", so callers can skip the sentence entirely.
        if (f.IsEmpty) return "";
        var parts = new List<string>();
        string ch = Pair(f.ChangeBefore, f.ChangeAfter);
        string rf = Pair(f.RefundBefore, f.RefundAfter);
        if (ch.Length > 0) parts.Add(L.T("Change") + ": " + ch);
        // The taxes note is added only when taxes are known to be refundable and at least one
        // refund direction is not allowed.
        if (rf.Length > 0) parts.Add(L.T("Refund") + ": " + rf
            + (f.TaxesRefundable == true && (f.RefundBefore.Mode == "Not allowed" || f.RefundAfter.Mode == "Not allowed")
               ? " (" + L.T("taxes refundable") + ")" : ""));
        if (f.NoShow.Known) parts.Add(L.T("No-show") + ": " + Describe(f.NoShow, f.Currency));
        if (f.Notes.Trim().Length > 0) parts.Add(f.Notes.Trim());
        return string.Join("  ·  ", parts);
    }

    /// <summary>Printable lines for the conditions, in English and Arabic.</summary>
    public static List<(string en, string ar)> DocumentLines(FareRules f)
    {
        var lines = new List<(string, string)>();
        if (f.IsEmpty) return lines;
        // Amounts fall back to the settings currency when the rules carry none.
        string cur = f.Currency.Length > 0 ? f.Currency : Fmt.Settings.Currency;

        /* the cost of CHANGING */
        (string en, string ar) Changing(RuleCharge c) => c.Mode switch
        {
            "Free" => ("free of charge", "مجانًا"),
            "Not allowed" => ("not permitted", "غير مسموح"),
            "Fee" => ((c.Varies ? "up to " : "") + cur + " " + c.Amount.ToString("#,0.##", CultureInfo.InvariantCulture) + " plus any fare difference",
                      (c.Varies ? "حتى " : "") + cur + " " + c.Amount.ToString("#,0.##", CultureInfo.InvariantCulture) + " بالإضافة إلى أي فرق في الأجرة"),
            _ => ("", "")
        };

        /* the outcome of a CANCELLATION */
        (string en, string ar) Cancelling(RuleCharge c) => c.Mode switch
        {
            "Fee" => ((c.Varies ? "up to " : "") + cur + " " + c.Amount.ToString("#,0.##", CultureInfo.InvariantCulture) + " is deducted",
                      "يُخصم " + (c.Varies ? "حتى " : "") + cur + " " + c.Amount.ToString("#,0.##", CultureInfo.InvariantCulture)),
            "Not allowed" => f.TaxesRefundable == true
                ? ("non-refundable (unused taxes only)", "غير قابلة للاسترداد (تُسترد الضرائب غير المستخدمة فقط)")
                : ("non-refundable", "غير قابلة للاسترداد"),
            _ => Changing(c)
        };

        // Unknown directions produce no line at all.
        void Add(string en, string ar, RuleCharge c, bool refund)
        {
            if (!c.Known) return;
            var (e, a) = refund ? Cancelling(c) : Changing(c);
            lines.Add((en + ": " + e, ar + ": " + a));
        }
        Add("Change before departure", "التغيير قبل المغادرة", f.ChangeBefore, false);
        Add("Change after departure", "التغيير بعد المغادرة", f.ChangeAfter, false);
        Add("Cancellation before departure", "الإلغاء قبل المغادرة", f.RefundBefore, true);
        Add("Cancellation after departure", "الإلغاء بعد المغادرة", f.RefundAfter, true);
        // No-show reuses the change wording with the fare-difference tail removed, so a Fee of 500
        // prints as "No-show: USD 500". Cancelling a Free charge falls through to the change
        // wording, "free of charge".
        if (f.NoShow.Known)
            lines.Add(("No-show: " + Changing(f.NoShow).en.Replace(" plus any fare difference", ""),
                       "عدم الحضور: " + Changing(f.NoShow).ar.Replace(" بالإضافة إلى أي فرق في الأجرة", "")));
        // Added whenever the rules are not empty, so rules holding only a note or a tax answer
        // print just this line.
        lines.Add(("Conditions are set by the airline and may change before travel.", "الشروط تحددها شركة الطيران وقد تتغير قبل السفر."));
        return lines;
    }
}

/// <summary>One condition of the fare: "" not known, "Free", "Fee" (with its amount) or "Not allowed".</summary>
public sealed class RuleCharge
{
    /// <summary>
    /// Compared as a plain string throughout; "" or any other value counts as not known.
    /// </summary>
    public string Mode { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>The rules give more than one amount; <see cref="Amount"/> is the highest.</summary>
    public bool Varies { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Known => Mode is "Free" or "Fee" or "Not allowed";

    /// <summary>
    /// Copy lets Merge store values without sharing the caller's instance.
    /// </summary>
    public RuleCharge Copy() => new() { Mode = Mode, Amount = Amount, Varies = Varies };

    /// <summary>
    /// Not allowed, free and fee are the three modes that Known accepts; a new RuleCharge() stays
    /// unknown.
    /// </summary>
    public static RuleCharge No() => new() { Mode = "Not allowed" };
    public static RuleCharge Free() => new() { Mode = "Free" };
    public static RuleCharge Fee(decimal amount) => new() { Mode = "Fee", Amount = amount };
}

/// <summary>The change and refund conditions of a booking's fare, saved with the booking.</summary>
public sealed class FareRules
{
    public string Text { get; set; } = "";
    public RuleCharge ChangeBefore { get; set; } = new();
    public RuleCharge ChangeAfter { get; set; } = new();
    public RuleCharge RefundBefore { get; set; } = new();
    public RuleCharge RefundAfter { get; set; } = new();
    public RuleCharge NoShow { get; set; } = new();
    /// <summary>
    /// Null means the text never said; Check and Summary report it only when it is set.
    /// </summary>
    public bool? TaxesRefundable { get; set; }
    /// <summary>The currency of the amounts; "" is the agency's own.</summary>
    public string Currency { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Rules with only a tax answer or a note are not empty, even with no known charge.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => !new[] { ChangeBefore, ChangeAfter, RefundBefore, RefundAfter, NoShow }.Any(c => c.Known)
                           && TaxesRefundable == null && Notes.Trim().Length == 0;

    /// <summary>
    /// An empty currency counts as the agency's own; other codes are compared ignoring case.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SameCurrency => Currency.Length == 0 || string.Equals(Currency, Fmt.Settings.Currency, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks only at the before-departure refund.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NonRefundable => RefundBefore.Mode == "Not allowed";

    /// <summary>
    /// Charges are copied, so editing the copy never changes the original's charges.
    /// </summary>
    public FareRules Copy() => new()
    {
        Text = Text, ChangeBefore = ChangeBefore.Copy(), ChangeAfter = ChangeAfter.Copy(),
        RefundBefore = RefundBefore.Copy(), RefundAfter = RefundAfter.Copy(), NoShow = NoShow.Copy(),
        TaxesRefundable = TaxesRefundable, Currency = Currency, Notes = Notes
    };
}

/// <summary>What <see cref="FareRuleText.Read"/> found, with the checks shown beside it.</summary>
public sealed class FareRuleResult
{
    public FareRules Rules { get; } = new();
    public List<(string Level, string Text)> Checks { get; } = new();
    /// <summary>
    /// True as soon as any charge, tax answer or note was found.
    /// </summary>
    public bool Found => !Rules.IsEmpty;
}
