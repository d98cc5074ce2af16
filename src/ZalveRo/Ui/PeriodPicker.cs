/*
 * Lets the user pick a time window. A combo box offers the fixed period names, and two date
 * pickers appear only when "Custom" is chosen. Each item pairs the English name as its Id with L.T
 * of that name, and Choice returns the Id, so Resolve always switches on the English names. Range
 * passes the choice, AppClock.Now and both picker dates to Resolve, which returns a half-open
 * [from, to) window. Describe formats that window.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>
/// Time-window selector. A dropdown of periods (default "This month") plus From–To date
/// pickers that only show for "Custom".
/// Fires `changed` whenever the selection changes so the host window can recompute.
/// </summary>
public sealed class PeriodPicker : StackPanel
{
    /// <summary>
    /// These strings are the ids that Resolve switches on. "This month" has no case of its own and
    /// is handled by the default branch.
    /// </summary>
    public static readonly string[] Names = ["Today", "This week", "This month", "Last month", "Last 3 months", "This year", "Last year", "All time", "Custom"];

    private readonly ComboBox _choice;
    private readonly DatePicker _from, _to;

    public PeriodPicker(string initial, Action changed)
    {
        _choice = new ComboBox { ItemsSource = Names.Select(n => new Pick(n, L.T(n))).ToList(), Width = 170 };
        _from = new DatePicker { Width = 130, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _to = new DatePicker { Width = 130, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        Orientation = Orientation.Horizontal;
        Children.Add(_choice); Children.Add(_from); Children.Add(_to);

        // If initial matches no name, nothing is selected and Choice reports "This month".
        _choice.SelectedItem = ((List<Pick>)_choice.ItemsSource).FirstOrDefault(p => p.Id == initial);
        var now = AppClock.Now().Date;
        // The pickers start at the first of this month through today, so switching to Custom
        // begins as month-to-date.
        _from.SelectedDate = new DateTime(now.Year, now.Month, 1);
        _to.SelectedDate = now;

        // The handlers are attached only after the initial values are set, so building the picker
        // never calls changed.
        _choice.SelectionChanged += (_, _) =>
        {
            var custom = Choice == "Custom";
            _from.Visibility = _to.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            changed();
        };
        // Date edits call changed even when Custom is not selected, although Range then ignores
        // the dates.
        _from.SelectedDateChanged += (_, _) => changed();
        _to.SelectedDateChanged += (_, _) => changed();
    }

    public string Choice => (_choice.SelectedItem as Pick)?.Id ?? "This month";

    /// <summary>The current [from, to) window.</summary>
    public (DateTime From, DateTime To) Range => Resolve(Choice, AppClock.Now(), _from.SelectedDate, _to.SelectedDate);

    public static (DateTime From, DateTime To) Resolve(string name, DateTime now, DateTime? customFrom = null, DateTime? customTo = null)
    {
        var d = now.Date;
        var monthStart = new DateTime(d.Year, d.Month, 1);
        // Weeks start on Sunday. For a Wednesday (dow 3), the week runs from three days back to
        // four days ahead, exclusive.
        int dow = (int)d.DayOfWeek;               // 0 = Sunday
        switch (name)
        {
            case "Today":        return (d, d.AddDays(1));
            case "This week":    return (d.AddDays(-dow), d.AddDays(-dow + 7));
            case "Last month":   return (monthStart.AddMonths(-1), monthStart);
            // The window covers the two previous months plus the current one, ending at the start
            // of next month.
            case "Last 3 months":return (monthStart.AddMonths(-2), monthStart.AddMonths(1));
            case "This year":    return (new DateTime(d.Year, 1, 1), new DateTime(d.Year + 1, 1, 1));
            case "Last year":    return (new DateTime(d.Year - 1, 1, 1), new DateTime(d.Year, 1, 1));
            // "All time" uses a fixed start and an end five years past today.
            case "All time":     return (new DateTime(2000, 1, 1), d.AddYears(5));
            // The picked end day is inclusive, so one day is added to make the bound exclusive. A
            // missing from or to date falls back to the month start or to today.
            case "Custom":       { var a = (customFrom ?? monthStart).Date; var b = (customTo ?? d).Date; return (a, b.AddDays(1)); }
            default:             return (monthStart, monthStart.AddMonths(1));   // "This month"
        }
    }

    /// <summary>Human-readable span for the current selection (the "All time" label for All time).</summary>
    public string Describe()
    {
        // One day is taken off the exclusive end so the text shows the last included day. "Today"
        // therefore shows the same date twice.
        var (f, t) = Range;
        return Choice == "All time" ? L.T("All time")
            : $"{Fmt.Date(f)} – {Fmt.Date(t.AddDays(-1))}";
    }
}
