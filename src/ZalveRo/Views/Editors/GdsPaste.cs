/*
 * Lets the user paste a GDS screen and previews the passengers, segments, ticketing state, fares,
 * notes and checks that GdsReader parses from it, parsing again on every edit. Every parse uses
 * one reference date fixed when the window is built from the booking. Read rebuilds the found line
 * and the preview each time and sets Result only when the parse found anything. OnSave refuses to
 * close without a Result, and when any check is bad it asks for confirmation before setting
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>Paste the text of a GDS screen; the form is filled from what it says.</summary>
public sealed class GdsPasteWindow : EditorWindow
{
    private readonly TextBox _text;
    private readonly TextBlock _found = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    private readonly StackPanel _preview = new();
    public GdsResult? Result { get; private set; }
    /// <summary>
    /// The raw text as it stands, available even when nothing could be parsed.
    /// </summary>
    public string PastedText => _text.Text;
    private readonly DateTime _reference;

    public GdsPasteWindow(Booking b) : base("Paste from GDS", 860)
    {
        Subtitle = "In the GDS, display the PNR (*R in Sabre, RT in Amadeus, *R or *I in Galileo) and, after issue, the ticket list (*T, TWD, *TE). Select the text, copy it (Ctrl+C) and paste it below (Ctrl+V).";
        SaveButton.Content = L.T("Use This");
        // Uses the booking's issue date when it is set, otherwise the AppClock time read once
        // here; the clipboard check and every Read pass this same value to GdsReader.Parse.
        _reference = b.IssueDate != default
            ? b.IssueDate
            : AppClock.Now();

        _text = new TextBox
        {
            AcceptsReturn = true, AcceptsTab = false, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"), FontSize = 13, Height = 300,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 60000,
        };
        Field("GDS screen", _text, true);
        AddElement(_found, true);
        AddElement(_preview, true);

        _text.TextChanged += (_, _) => Read();
        // Fills the box only when it is empty and the clipboard parses with FoundAnything true;
        // assigning Text triggers Read through TextChanged. An ExternalException from the
        // clipboard is ignored, so a busy clipboard just leaves the box empty.
        Loaded += (_, _) =>
        {
            _text.Focus();
            // A run of display text already on the clipboard is almost always what was meant
            try { if (Clipboard.ContainsText() && _text.Text.Length == 0)
            {
                var clipboard = Clipboard.GetText();
                if (GdsReader.Parse(clipboard, _reference).FoundAnything) _text.Text = clipboard;
            } } catch (System.Runtime.InteropServices.ExternalException) { }
        };
        Read();
    }

    private void Read()
    {
        _preview.Children.Clear();
        // Blank or whitespace-only text clears Result, so OnSave will refuse.
        if (_text.Text.Trim().Length == 0)
        {
            Result = null;
            _found.Text = L.T("Nothing pasted yet.");
            _found.Foreground = NxColors.Muted;
            return;
        }
        var r = GdsReader.Parse(_text.Text, _reference);
        Result = r.FoundAnything ? r : null;
        // The GDS name is appended after a separator only when the parser reported one; an empty
        // Gds leaves just the summary.
        _found.Text = r.FoundAnything
            ? L.T("Found: ") + r.Summary + (r.Gds != "" ? "  ·  " + r.Gds : "")
            : L.T("Nothing could be read. Check that you copied the PNR display (with the names and flights).");
        _found.Foreground = r.FoundAnything ? NxColors.Success : NxColors.Danger;

        // Each passenger line joins only its non-empty parts with three spaces: the ticket number,
        // then base plus taxes when a base is known. Missing taxes are shown as 0, so a base of
        // 500 with no taxes reads as 500 + 0.
        foreach (var p in r.Passengers)
            _preview.Children.Add(Detail.Line(p.TicketName + "  ·  " + L.T(PaxTypes.Describe(p.PaxType)),
                string.Join("   ", new[] { p.TicketNumber != "" ? L.T("Ticket") + " " + TicketNumbers.Show(p.TicketNumber) : "",
                    p.Base != null ? Fmt.Amount(p.Base.Value) + " + " + Fmt.Amount(p.Taxes ?? 0) : "" }.Where(x => x != ""))));
        // ArrivalDayOffset is shown as " +1" for an arrival the next day and left out when it is
        // 0.
        foreach (var s in r.Segments)
            _preview.Children.Add(Detail.Line($"{s.Flight}  {s.BookingClass}   {s.From} → {s.To}"
                + (s.AirlinePnr != "" ? "   " + L.T("Airline reference") + " " + s.AirlinePnr : ""),
                $"{Fmt.DateTime(s.Departure)} – {Fmt.Time(s.Arrival)}{(s.ArrivalDayOffset > 0 ? " +" + s.ArrivalDayOffset : "")}  {s.Status}"));
        // A ticketing time limit is shown only for an unticketed parse; a ticketed one shows its
        // issue date instead, when there is one.
        if (r.Ticketed)
            _preview.Children.Add(Detail.Line(L.T("Ticketed") + (r.IssueDate != null ? " " + Fmt.Date(r.IssueDate) : ""), ""));
        else if (r.TimeLimit != null)
            _preview.Children.Add(Detail.Line(L.T("Ticketing time limit") + " " + Fmt.DateTime(r.TimeLimit), ""));
        foreach (var (who, f) in r.Fares)
            _preview.Children.Add(Detail.Line(L.F("Fare {0}", L.T(PaxTypes.Describe(who))),
                $"{(r.Currency != "" ? r.Currency + " " : "")}{Fmt.Amount(f.Base)} + {Fmt.Amount(f.Taxes)} = {Fmt.Amount(f.Total)}"));
        // Shown only when the parse has a currency and it differs from Fmt.Currency.
        if (r.Currency != "" && r.Currency != Fmt.Currency)
            _preview.Children.Add(Detail.Box(L.F("The fare is in {0}; your currency is {1}. Fares are not filled in: enter them in {1}.", r.Currency, Fmt.Currency), NxColors.WarningSoft));
        foreach (var n in r.Notes)
            _preview.Children.Add(Detail.Box(n, NxColors.WarningSoft));

        // The header appears only when there is at least one check, and its wording and colour
        // depend on r.Problems rather than on the levels listed below it.
        if (r.Checks.Count > 0)
        {
            _preview.Children.Add(new TextBlock
            {
                Text = r.Problems == 0
                    ? "✓  " + L.T("All details look correct.")
                    : "⚠  " + L.F("{0} thing(s) to check before you issue or send the ticket:", r.Problems),
                FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4),
                Foreground = r.Problems == 0 ? NxColors.Success : NxColors.Warning,
            });
            // Same ordering and colouring as the fare-rules window: bad first, then warn, then the
            // rest, with only bad text in red.
            foreach (var (level, text) in r.Checks.OrderBy(c => c.Level == "bad" ? 0 : c.Level == "warn" ? 1 : 2))
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 2) };
                line.Inlines.Add(new System.Windows.Documents.Run(level == "ok" ? "✓  " : level == "warn" ? "⚠  " : "✗  ")
                { Foreground = level == "ok" ? NxColors.Success : level == "warn" ? NxColors.Warning : NxColors.Danger, FontWeight = FontWeights.Bold });
                line.Inlines.Add(new System.Windows.Documents.Run(text)
                { Foreground = level == "bad" ? NxColors.Danger : NxColors.Text });
                _preview.Children.Add(line);
            }
        }
    }

    protected override void OnSave()
    {
        if (Result == null) { ShowError("Nothing could be read from the text."); return; }
        // Bad checks do not block saving: their texts are listed in a confirmation, and declining
        // returns with the window still open. Warnings never prompt.
        if (Result.Checks.Any(c => c.Level == "bad") && !Ops.Confirm(this,
            L.T("Some details need to be corrected:") + "\n\n• "
                + string.Join("\n• ", Result.Checks.Where(c => c.Level == "bad").Select(c => c.Text))
                + "\n\n" + L.T("Use them anyway and correct them in the booking?"), "Paste from GDS"))
            return;
        DialogResult = true;
    }
}
