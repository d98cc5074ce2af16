/*
 * Shows an agency dashboard: a header with date and time, an alert strip, a getting-started
 * checklist, four figure tiles, four action tiles, and cards for flights leaving soon, a six-month
 * sales chart, reservations to issue and unpaid invoices. The constructor builds the layout once
 * and keeps references to every part that changes. Refresh reads bookings, changes, customers,
 * settings, FlightWatch and FlightMonitor, then rewrites those parts in place. It runs on
 * navigation, after a row action reports success, and through the throttle when the database
 * changes or a flight run finishes. Loaded and Unloaded start and stop the clock and attach and
 * detach those event handlers as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

public sealed class DashboardPage : UserControl, INxPage
{
    private readonly TextBlock _subtitle, _date, _time;
    private readonly StackPanel _alerts;
    private readonly Border _gettingStarted;
    private readonly StackPanel _checklist;
    /// <summary>
    /// Figure tiles; Refresh rewrites their Value and Hint each time it runs.
    /// </summary>
    private readonly KpiTile _today, _month, _owed, _reserved;
    /// <summary>
    /// Action tiles; their click handlers are wired once in the constructor, while IsEnabled is
    /// recomputed from permissions on each Refresh.
    /// </summary>
    private readonly ActionTile _issue, _paste, _pay, _refund;
    /// <summary>
    /// Hosts for the three tables; each Refresh replaces their Content with a new Table or a
    /// message TextBlock, so no row elements survive between refreshes.
    /// </summary>
    private readonly ContentControl _flying, _limits, _unpaid;
    /// <summary>
    /// Written by Refresh, then overwritten again by CheckNow after its own call to Refresh.
    /// </summary>
    private readonly TextBlock _flyingNote;
    private readonly BarChart _chart;
    private readonly TextBlock _chartTitle;
    /// <summary>
    /// Runs only between Loaded and Unloaded, and updates only the date and time texts.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Its Request is the handler given to TravelDb.Changed and FlightMonitor.Finished, so those
    /// events reach Refresh through it on this page's Dispatcher.
    /// </summary>
    private readonly UiThrottle _refresh;

    /// <summary>
    /// Builds the whole visual tree top to bottom in the order it appears on the page. All data is
    /// filled later by Refresh; nothing here reads the database.
    /// </summary>
    public DashboardPage()
    {
        _subtitle = new TextBlock();
        _date = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 14.5, Foreground = NxColors.Text }; 
        _time = new TextBlock { FontSize = 13.5, Foreground = NxColors.Brush("#334155") };
        _alerts = new StackPanel();
        _checklist = new StackPanel();
        _today = new KpiTile { Tone = "blue", Glyph = TravelGlyphs.Plane, Caption = L.T("Tickets Today") };
        _month = new KpiTile { Tone = "green", Glyph = TravelGlyphs.Chart, Caption = L.T("Sales This Month") };
        _owed = new KpiTile { Tone = "red", Glyph = TravelGlyphs.Money, Caption = L.T("Customers Owe") };
        _reserved = new KpiTile { Tone = "amber", Glyph = TravelGlyphs.Clock, Caption = L.T("Reservations Waiting"), Margin = new Thickness(0) };
        _issue = new ActionTile { Tone = "blue", Glyph = TravelGlyphs.Ticket, Title = L.T("Issue Tickets"), Subtitle = L.T("Enter a new booking") };
        _paste = new ActionTile { Tone = "purple", Glyph = TravelGlyphs.Paste, Title = L.T("Paste from GDS"), Subtitle = L.T("Sabre, Amadeus, Galileo") };
        _pay = new ActionTile { Tone = "green", Glyph = TravelGlyphs.Money, Title = L.T("Receive Payment"), Subtitle = L.T("Cash, card or transfer") };
        _refund = new ActionTile { Tone = "gray", Glyph = TravelGlyphs.Refund, Title = L.T("Refund / Void"), Subtitle = L.T("By ticket number"), Margin = new Thickness(0) };
        _flying = new ContentControl(); _limits = new ContentControl(); _unpaid = new ContentControl();
        _flyingNote = new TextBlock { FontSize = 12, Foreground = NxColors.Muted, Margin = new Thickness(2, -6, 0, 8), TextWrapping = TextWrapping.Wrap };
        _chart = new BarChart { BarBrush = NxColors.Brush("#3B82F6"), Format = "#,0" };
        _chartTitle = new TextBlock();
        // With a clock showing only hours and minutes, a 30 second tick keeps the shown time at
        // most 30 seconds behind.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _refresh = new UiThrottle(Dispatcher, Refresh);

        // A null id from the action means nothing was created, so no booking is opened.
        _issue.Click += (_, _) => { var id = TravelActions.NewBooking(); if (id != null) MainWindow.Current?.OpenBooking(id); };
        _paste.Click += (_, _) => { var id = TravelActions.NewFromGds(); if (id != null) MainWindow.Current?.OpenBooking(id); };
        _pay.Click += (_, _) => { var id = TravelActions.ReceivePayment(); if (id != null) MainWindow.Current?.OpenPayment(id); };
        // ChangeByNumber returns a bool; only on true does the page move to the changes list.
        _refund.Click += (_, _) => { if (TravelActions.ChangeByNumber(ChangeKinds.Refund)) MainWindow.Current?.NavigateTo("changes"); };

        var page = new StackPanel { Margin = new Thickness(28, 22, 28, 28) };

        var datePill = new Border
        {
            Background = Brushes.White, BorderBrush = NxColors.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10),
            Child = Layout.Row(
                new TextBlock { Text = TravelGlyphs.Calendar, FontFamily = NxColors.IconFont, FontSize = 24, Foreground = NxColors.Brush("#334155"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) },
                Layout.Stack(_date, _time))
        };
        // Only _subtitle is filled later; the date pill holds the _date and _time texts that
        // UpdateClock sets.
        page.Children.Add(PageKit.Header("Dashboard", _subtitle, datePill));
        page.Children.Add(_alerts);

        // Shown only until the agency is set up.
        var starter = new StackPanel();
        starter.Children.Add(PageKit.CardTitle("Getting Started"));
        starter.Children.Add(_checklist);
        // Assigned here rather than at declaration because it wraps the starter panel;
        // BuildChecklist later collapses or shows it.
        _gettingStarted = PageKit.Card(starter);
        _gettingStarted.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(_gettingStarted);

        // Each call makes one row of four equal columns: figures first, then actions.
        page.Children.Add(Four(_today, _month, _owed, _reserved));
        page.Children.Add(Four(_issue, _paste, _pay, _refund));

        _chart.Height = 210;
        // The flying card's "Check all" link runs CheckNow; the chart card's link goes to reports.
        page.Children.Add(Two(
            Card(new TextBlock { Text = L.T("Flying Soon · Flight Status") }, "Check all", CheckNow, Layout.Stack(_flyingNote, _flying)),
            Card(_chartTitle, "Reports", () => MainWindow.Current?.NavigateTo("reports"), _chart)));

        page.Children.Add(Two(
            Card(new TextBlock { Text = L.T("Reservations to Issue") }, "View all", () => MainWindow.Current?.OpenBookings("reserved"), _limits),
            Card(new TextBlock { Text = L.T("Not Paid Yet") }, "View all", () => MainWindow.Current?.OpenBookings("unpaid"), _unpaid)));

        // The page sits in a ScrollViewer, so a long alert strip or tall tables scroll rather than
        // clip.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
        // Throttled: changes can arrive many at a time (e.g. importing tickets).
        _clock.Tick += (_, _) => UpdateClock();
        // UpdateClock runs at once so the date shows without waiting for the first 30 second tick.
        // Loaded does not call Refresh; data comes from OnNavigatedTo or from the events
        // subscribed here.
        Loaded += (_, _) => { UpdateClock(); _clock.Start(); TravelDb.Changed += _refresh.Request; FlightMonitor.Finished += _refresh.Request; };
        // Mirrors Loaded exactly, so unloading and loading again never leaves two subscriptions
        // that would refresh twice per change.
        Unloaded += (_, _) => { _clock.Stop(); TravelDb.Changed -= _refresh.Request; FlightMonitor.Finished -= _refresh.Request; };
    }

    /// <summary>
    /// The grid is fixed at four columns whatever the count: three children leave an empty cell,
    /// and a fifth would start a second row.
    /// </summary>
    private static UniformGrid Four(params UIElement[] children)
    {
        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 16) };
        foreach (var child in children)
            grid.Children.Add(child);
        return grid;
    }

    /// <summary>
    /// Three columns with a 16 pixel gutter in the middle; the left element stays in the default
    /// column 0 and the right one goes to column 2.
    /// </summary>
    private static Grid Two(UIElement left, UIElement right)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(left);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// Styles the given title TextBlock in place, so callers can keep a reference to it and change
    /// its text later, as _chartTitle does.
    /// </summary>
    private static Border Card(TextBlock title, string? link, Action? onLink, UIElement body)
    {
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var btn = PageKit.LinkButton(link, onLink);
        DockPanel.SetDock(btn, Dock.Right);
        // The link button is added before the title and docked right, so the title, as the last
        // child, takes the remaining width of the DockPanel.
        head.Children.Add(btn);
        title.FontSize = 17;
        title.FontWeight = FontWeights.SemiBold;
        title.Foreground = NxColors.Text;
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);

        return PageKit.Card(Layout.Stack(head, body));
    }

    // A small grid with a soft header and one row per item. clicking anywhere opens that item
    private static UIElement Table(string[] headers, double[] widths, IEnumerable<(UIElement[] cells, Action? click)> rows, string empty)
    {
        // The rows are read once into a list so the emptiness test and the loop below see the same
        // items.
        var items = rows.ToList();
        if (items.Count == 0)
        {
            // An empty source gives a muted message instead of a grid; the text passes through L.T
            // here.
            return new TextBlock { Text = L.T(empty), FontSize = 13, Foreground = NxColors.Muted,
                Margin = new Thickness(2, 6, 0, 6), TextWrapping = TextWrapping.Wrap };
        }

        var grid = new Grid();
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        // Row 0 holds the header; each data row adds its own Auto row below.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var head = new Border
        {
            Background = NxColors.Brush("#F8FAFC"), BorderBrush = NxColors.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6, 6, 0, 0)
        };
        // The header background spans every column and is added before the header texts, so the
        // texts draw on top of it.
        Grid.SetColumnSpan(head, widths.Length);
        grid.Children.Add(head);
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = new TextBlock
            {
                Text = L.T(headers[i]), FontWeight = FontWeights.SemiBold, FontSize = 12.5,
                Foreground = NxColors.Text, Margin = new Thickness(10, 8, 6, 8)
            };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        // Data rows start at 1 because the header uses row 0.
        var row = 1;
        foreach (var (cells, click) in items)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // One Border per row spans all columns behind the cells; it carries the row click and
            // the side and bottom lines that join rows into one table.
            var back = new Border
            {
                BorderBrush = NxColors.Border, BorderThickness = new Thickness(1, 0, 1, 1),
                Background = Brushes.White
            };
            // Rows without a click action get neither the hand cursor nor a handler.
            if (click != null)
            {
                back.Cursor = Cursors.Hand;
                back.MouseLeftButtonUp += (_, _) => click();
            }
            Grid.SetRow(back, row);
            Grid.SetColumnSpan(back, widths.Length);
            grid.Children.Add(back);

            for (var i = 0; i < cells.Length; i++)
            {
                // Only FrameworkElement cells get the padding, centring and hit-test rule; other
                // elements are placed as they are.
                if (cells[i] is FrameworkElement element)
                {
                    // Text cells come padded and centred; a badge, a button or a widget
                    // set their own size — stretching those across the row looks broken.
                    element.Margin = new Thickness(10, 7, 6, 7);
                    element.VerticalAlignment = VerticalAlignment.Center;
                    // A plain widget would swallow the click meant for the row, but an
                    // action button has to keep working. A panel may wrap one (the flight
                    // row puts its buttons in a stack panel), so look inside one level
                    // before deciding.
                    element.IsHitTestVisible = element is Button || (element is Panel panel && panel.Children.Count > 0 && panel.Children[0] is Button);
                }
                Grid.SetRow(cells[i], row);
                Grid.SetColumn(cells[i], i);
                grid.Children.Add(cells[i]);
            }
            row++;
        }
        return grid;
    }

    private static TextBlock T(string text, bool bold = false, Brush? color = null, bool right = false)
        => new() { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, FontSize = 13,
            Foreground = color ?? NxColors.Text, TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };

    /// <summary>
    /// A bold main line over a smaller muted line; an empty sub string leaves out the second line.
    /// </summary>
    private static StackPanel TwoLines(string main, string sub)
    {
        var panel = new StackPanel();
        panel.Children.Add(T(main, bold: true));
        if (sub.Length > 0)
            panel.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = NxColors.Muted,
                TextTrimming = TextTrimming.CharacterEllipsis });
        return panel;
    }

    /// <summary>
    /// Navigation rebuilds the whole page at once, without going through the throttle.
    /// </summary>
    public void OnNavigatedTo() => Refresh();

    /// <summary>
    /// Both texts use L.Culture, so day and month names follow the app language rather than the
    /// system language.
    /// </summary>
    private void UpdateClock()
    {
        var now = AppClock.Now();
        _date.Text = now.ToString("dddd, d MMMM yyyy", L.Culture);
        _time.Text = now.ToString("h:mm tt", L.Culture);
    }

    // The date a sale belongs to: the invoice date when there is one.
    private static DateTime Day(Booking b) => b.InvoiceDate ?? b.IssueDate;

    /// <summary>
    /// Rebuilds every data-driven part of the page from the current state. The data is read once
    /// near the top and shared by the tiles, the tables and the chart.
    /// </summary>
    private void Refresh()
    {
        var now = AppClock.Now();
        var today = now.Date;
        // The first day of the current month; month windows are half-open, from this date up to
        // but not including the first of the next month.
        var month = new DateTime(today.Year, today.Month, 1);
        UpdateClock();

        var settings = Fmt.Settings;
        // The company name is shown only when it is not blank after trimming.
        _subtitle.Text = L.T("Tickets, customers and payments")
            + (settings.CompanyName.Trim().Length > 0 ? "  ·  " + settings.CompanyName.Trim() : "");

        var bookings = TravelDb.Bookings.All();
        // Issued bookings feed the sales figures, the chart and the unpaid table; reserved ones
        // are picked from the full list further down.
        var issued = bookings.Where(b => b.IsIssued).ToList();
        var changes = TravelDb.Changes.All();

        // Today — only new tickets count
        var todays = issued.Where(b => b.IssueDate.Date == today).ToList();
        // The value counts tickets, not bookings. Two bookings issued today with 3 and 1 tickets
        // show 4, with the hint "2 bookings". Today uses IssueDate, while the month figures use
        // Day.
        _today.Value = todays.Sum(b => b.Tickets.Count).ToString();
        _today.Hint = todays.Count > 0
            ? L.F("{0} bookings · {1}", todays.Count, Fmt.MoneyShort(todays.Sum(b => b.SalesTotal())))
            : L.T("none issued yet today");

        // This month — tickets issued and refunds/changes made this month
        var thisMonth = issued.Where(b => Day(b) >= month && Day(b) < month.AddMonths(1)).ToList();
        var thisMonthChanges = changes.Where(c => c.Date >= month && c.Date < month.AddMonths(1)).ToList();
        // Sales for the month add booking net sales to the change amounts dated in the same
        // window.
        var totalSales = thisMonth.Sum(b => b.SalesNet()) + thisMonthChanges.Sum(c => c.SalesAmount);
        var profit = thisMonth.Sum(b => b.Profit()) + thisMonthChanges.Sum(c => c.ProfitAmount);
        _month.Value = Fmt.MoneyShort(totalSales);
        _month.Hint = L.F("profit {0} · {1} tickets",
            Fmt.MoneyShort(profit), thisMonth.Sum(b => b.Tickets.Count));

        // Customers owe — the balance of each customer
        var owing = TravelDb.Customers.All()
            .Select(c => (customer: c, balance: TravelOps.Balance(c.Id)))
            .Where(x => x.balance > 0.005m).ToList();
        // Only balances above 0.005 count, so a balance of 0.004 reads as paid and adds to neither
        // the total nor the customer count.
        _owed.Value = Fmt.MoneyShort(owing.Sum(x => x.balance));
        _owed.Hint = owing.Count > 0 ? L.F("{0} customers", owing.Count) : L.T("everything is paid");

        var reserved = bookings.Where(b => b.Status == BookingStatus.Reserved).ToList();
        _reserved.Value = reserved.Count.ToString();
        // A null TimeLimit compares as false, so those reservations never count as urgent; limits
        // already passed are below now plus 24 hours and do count.
        var urgent = reserved.Count(b => b.TimeLimit < now.AddHours(24));
        _reserved.Hint = urgent > 0 ? L.F("{0} time limits within 24 hours", urgent) : L.T("no time limit is close");

        // Permissions are read again on every Refresh, so a change in access shows on the next
        // refresh.
        foreach (var tile in new[] { _issue, _paste })
            tile.IsEnabled = AccessControl.Can(Permission.IssueTickets);
        _pay.IsEnabled = AccessControl.Can(Permission.Payments);
        _refund.IsEnabled = AccessControl.Can(Permission.TicketChanges);

        // Gets the same reserved list the tile used, so the alert and the tile agree.
        BuildAlerts(now, reserved);

        BuildChecklist();

        // ---- Flying soon, with the live status when automatic checks are on ----
        var checks = FlightMonitor.Enabled;
        // The window is at least 72 hours: a setting of 48 gives 72, a setting of 96 gives 96.
        var hours = Math.Max(Fmt.Settings.FlightCheckHours, 72);
        // Bookings that are not cancelled and have at least one active ticket give their first
        // segment departing from three hours ago to the end of the window. Take(1) lists each
        // booking once. Flights needing action come first, then the earliest departure; at most
        // ten rows.
        var flying = bookings
            .Where(b => b.Status != BookingStatus.Cancelled && b.Tickets.Any(t => TicketStatus.IsActive(t.Status)))
            .SelectMany(b => b.Segments.Where(seg => seg.Departure >= now.AddHours(-3) && seg.Departure < now.AddHours(hours))
                .Take(1).Select(seg => (b, seg)))
            .OrderBy(x => FlightWatch.For(x.seg)?.NeedsAction == true ? 0 : 1)
            .ThenBy(x => x.seg.Departure)
            .Take(10).ToList();

        // With automatic checks on, the note shows the last error, or else the last run time and
        // the usage count. With checks off it explains the manual Google check.
        _flyingNote.Text = (checks
            ? (FlightMonitor.Last is { Error.Length: > 0 } failed
                ? "⚠ " + failed.Error
                : (FlightMonitor.LastRunUtc is { } lastRun
                    ? L.F("Checked {0}. Flights in the next {1} hours are checked automatically.",
                        lastRun.ToLocalTime().ToString("HH:mm"),
                        Fmt.Settings.FlightCheckHours)
                    : L.F("Flights in the next {0} hours are checked automatically.", Fmt.Settings.FlightCheckHours))
                    + "  " + L.F("{0} of {1} units used this month.", Usage.Used, Usage.Limit))
            : L.T("Check all opens Google for each flight leaving soon: flights as on the ticket close by themselves, changed ones stay open. Or click Check status on one flight."));
        // Red only when checks are on and the last run has an error; every other case is muted.
        _flyingNote.Foreground = checks && FlightMonitor.Last is { Error.Length: > 0 } ? NxColors.Danger : NxColors.Muted;

        // The fifth header is blank because that column holds the buttons; the Passengers column
        // has width 0 and so takes the spare width.
        _flying.Content = Table([ "Departs", "Passengers", "Flight", "Status", ""], [ 100, 0, 110, 140, 190],
            flying.Select(x =>
            {
                // Captured per row so each click handler acts on its own booking and flight key.
                var id = x.b.Id;
                var key = FlightWatch.KeyOf(x.seg);
                var c = FlightWatch.For(x.seg);
                var badge = new StatusBadge { HorizontalAlignment = HorizontalAlignment.Left };
                // With a stored check, the badge shows its description and colour: grey for an
                // error or "Not found", red for cancelled or diverted, amber for time changes,
                // green for the rest.
                if (c != null)
                {
                    badge.Text = FlightWatch.Describe(c);
                    if (c.Error.Length > 0 || c.Alert == "Not found")
                        badge.Paint(NxColors.Neutral, NxColors.NeutralSoft);
                    else if (c.Alert is "Cancelled" or "Diverted")
                        badge.Paint(NxColors.Danger, NxColors.DangerSoft);
                    else if (c.Alert is "Delayed" or "Time changed" or "Early")
                        badge.Paint(NxColors.Warning, NxColors.WarningSoft);
                    else
                        badge.Paint(NxColors.Success, NxColors.SuccessSoft);
                    // Terminal, gate and the notified time appear only when present; empty parts
                    // are filtered out before the join, so no stray separators appear.
                    badge.ToolTip = string.Join("  ·  ",
                        new[] { c.DepartureTerminal.Length > 0 ? L.T("Terminal") + " " + c.DepartureTerminal : "",
                                c.Gate.Length > 0 ? L.T("Gate") + " " + c.Gate : "",
                                L.F("checked {0}", c.CheckedUtc.ToLocalTime().ToString("dd MMM HH:mm")),
                                c.NotifiedUtc == null ? "" : L.F("customer told {0}", c.NotifiedUtc.Value.ToLocalTime().ToString("dd MMM HH:mm")) }.Where(t => t.Length > 0));
                }
                else
                    badge.Text = checks ? "Not checked"
                        : x.b.Status == BookingStatus.Reserved ? "Not issued"
                        : TravelOps.PayState(x.b) == "Paid" ? "Paid"
                        : TravelOps.PayState(x.b);

                // Tell the customer without opening their booking: the flight update when
                // the flight was checked, otherwise the trip details.
                var send = new Button
                {
                    Content = "WhatsApp", Padding = new Thickness(8, 3, 8, 3), MinHeight = 28, FontSize = 12,
                    ToolTip = L.T(c != null ? "Send the flight update to the customer on WhatsApp"
                        : "Send the trip details to the customer on WhatsApp"),
                };
                // A flight that needs action gets a filled green WhatsApp button.
                if (c?.NeedsAction == true)
                {
                    send.Background = NxColors.Brush("#25D366");
                    send.Foreground = Brushes.White;
                    send.FontWeight = FontWeights.SemiBold;
                }
                // Marks the event handled. After a flight update, the page refreshes only when the
                // action returns true; sending an itinerary does not refresh.
                send.Click += (_, e) =>
                {
                    e.Handled = true;
                    if (c != null)
                    {
                        if (TravelActions.WhatsAppFlight(id, key))
                            Refresh();
                    }
                    else
                        TravelActions.WhatsAppItinerary(id);
                };

                // Asks TravelActions to check this one flight and refreshes only when it reports
                // success.
                var check = new Button
                {
                    Content = L.T("Check status"), Padding = new Thickness(8, 3, 8, 3), MinHeight = 28, FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0), ToolTip = L.T("Search Google for this flight and read the new time"),
                };
                check.Click += (_, e) =>
                {
                    e.Handled = true;
                    if (TravelActions.CheckStatus(id, key))
                        Refresh();
                };
                // Keep a Button as the first child: Table leaves a panel clickable only when its
                // first child is a Button.
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                actions.Children.Add(check);
                actions.Children.Add(send);
                // The departure shows "Today" or "Tomorrow" for those dates, otherwise the
                // formatted date, with the time on the second line.
                return (new UIElement[]
                {
                    TwoLines(x.seg.Departure.Date == today ? L.T("Today") : x.seg.Departure.Date == today.AddDays(1) ? L.T("Tomorrow") : Fmt.Date(x.seg.Departure), Fmt.Time(x.seg.Departure)),
                    TwoLines(x.b.LeadName, TravelDb.CustomerName(x.b.CustomerId)),
                    TwoLines(x.seg.Flight, x.seg.From + " → " + x.seg.To),
                    badge,
                    actions
                }, (Action)(() => MainWindow.Current?.OpenBooking(id)));
            }), L.F("Nobody is flying in the next {0} hours.", hours)!);

        // ---- Sales: last 6 months ----
        var labels = new List<string>();
        // Six buckets, oldest first: in March, i from 5 to 0 gives October through March.
        var values = new List<double>();
        for (var i = 5; i >= 0; i--)
        {
            var m = month.AddMonths(-i);
            var next = m.AddMonths(1);
            labels.Add(m.ToString("MMM", L.Culture));
            // Each bucket uses the same half-open window and the same sales rule as the month
            // tile, converted to double for the chart.
            values.Add((double)(issued.Where(b => Day(b) >= m && Day(b) < next).Sum(b => b.SalesNet())
                + changes.Where(c => c.Date >= m && c.Date < next).Sum(c => c.SalesAmount)));
        }
        // The currency in the title comes from Fmt.Currency, so the chart values carry no unit of
        // their own.
        _chartTitle.Text = L.F("Sales · last 6 months ({0})", Fmt.Currency);
        _chart.SetData(labels, values);

        // ---- Reservations close to their time limit ----
        _limits.Content = Table(["PNR", "Passengers", "Time limit"], [ 100, 0, 150],
            reserved.OrderBy(b => b.TimeLimit == null ? DateTime.MaxValue : b.TimeLimit.Value).Take(6).Select(b =>
            {
                // Reservations without a limit sort last through DateTime.MaxValue; the six
                // closest limits are shown.
                var id = b.Id;
                // Same urgency rule as the tile: null is not urgent, and a limit already past is.
                var urgentTime = b.TimeLimit < now.AddHours(24);
                return (new UIElement[]
                {
                    T(b.Pnr.Length > 0 ? b.Pnr : b.Number, bold: true),
                    TwoLines(b.LeadName, b.Route),
                    T(b.TimeLimit != null ? Fmt.DateTime(b.TimeLimit) : "—", bold: urgentTime, color: urgentTime ? NxColors.Danger : null)
                }, (Action)(() => MainWindow.Current?.OpenBooking(id)));
            }), "No reservations are waiting to be issued.");

        // ---- Not paid yet ----
        var unpaid = issued.Select(b => (b, due: TravelOps.Due(b)))
            .Where(x => x.due > 0.005m).OrderBy(x => Day(x.b)).Take(6).ToList();
        // Invoices still owing more than 0.005, oldest Day first, at most six.
        _unpaid.Content = Table(["Invoice", "Customer", "Still to pay"], [ 110, 0, 130],
            unpaid.Select(x =>
            {
                var id = x.b.Id;
                // Whole days since the sale date: invoiced ten days ago shows "10 days". Zero or a
                // future date shows "today".
                var days = (today - Day(x.b).Date).Days;
                return (new UIElement[]
                {
                    TwoLines(x.b.InvoiceNumber, Fmt.Date(Day(x.b))),
                    TwoLines(TravelDb.CustomerName(x.b.CustomerId), x.b.LeadName),
                    TwoLines(Fmt.Amount(x.due), days > 0 ? L.F("{0} days", days) : L.T("today"))
                }, (Action)(() => MainWindow.Current?.OpenBooking(id)));
            }), "All invoices are paid.");
    }

    // Without a flight status key the flights are opened on Google; with one, the automatic check runs now.
    private async void CheckNow()
    {
        // A blank key, after trimming, sends the flights to Google with a window of at least 24
        // hours. The flying table itself uses at least 72.
        if (Fmt.Settings.FlightStatusKey.Trim().Length == 0)
        {
            // Open Google for every flight leaving soon. The flights as on the ticket
            // close by themselves; only the changed ones remain open.
            var (opened, confirmed, changed) = TravelActions.CheckAllOnGoogle(Math.Max(Fmt.Settings.FlightCheckHours, 24));
            // Refresh rewrites the note, so the summary has to be set after it.
            Refresh();
            _flyingNote.Text = opened == 0
                ? L.T("All flights leaving soon were checked in the last hour.")
                : L.F("{0} flight(s) checked on Google: {1} as on the ticket, {2} changed.", opened, confirmed, changed);
            return;
        }

        // Set before the await so the message shows while the run is in progress.
        _flyingNote.Text = L.T("Checking flights…");
        // The busy state is cleared in finally, so a failed run does not leave the shell marked
        // busy.
        Shell.Busy(true);
        FlightRun? run;
        try
        {
            run = await FlightMonitor.RunAsync(true);
        }
        finally
        {
            Shell.Busy(false);
        }
        // Refresh rewrites the note from FlightMonitor; only a successful run that checked nothing
        // replaces it afterwards.
        Refresh();
        // The Error pattern needs a non-null, empty string, so any run error keeps the message
        // Refresh wrote.
        if (run != null && run.Checked == 0 && run.Error is { Length: 0 })
            _flyingNote.Text = L.T("All flights were checked recently. Nothing new to check now.");
    }

    /// <summary>
    /// Rebuilds the alert strip from scratch on each call. Flight alerts come first, then time
    /// limits, passports, unassigned supplier costs and the licence.
    /// </summary>
    private void BuildAlerts(DateTime now, List<Booking> reserved)
    {
        _alerts.Children.Clear();

        // Each alert is a rounded band; without a link text no button is added.
        void Warn(string text, Brush bg, Brush fg, string? link, Action? click)
        {
            var line = new DockPanel();
            if (link != null)
            {
                var btn = PageKit.LinkButton(link, click);
                DockPanel.SetDock(btn, Dock.Right);
                line.Children.Add(btn);
            }
            line.Children.Add(new TextBlock { Text = "⚠  " + text, Foreground = fg, FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            _alerts.Children.Add(new Border { Background = bg, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 10, 12, 10), Margin = new Thickness(0, 0, 0, 12), Child = line });
        }

        // Flights that need telling the customer, by departure.
        foreach (var c in FlightWatch.Checks.All()
                     .Where(c => c.NeedsAction && c.BookedDeparture >= now.AddHours(-3))
                     .OrderBy(c => c.BookedDeparture))
        {
            // Bookings are matched to this check by comparing the flight key of each segment.
            var key = c.Key;
            var affected = TravelDb.Bookings.All()
                .Where(b => b.Status != BookingStatus.Cancelled && b.Segments.Any(s => FlightWatch.KeyOf(s) == key)).ToList();
            // The existing comment covers the skip; with no matching booking, no alert is shown
            // for that check.
            if (affected.Count == 0)
                continue;            // the booking was removed, or its flight was edited
            // Captured before the closure so the WhatsApp link acts on the single affected
            // booking.
            var first = affected[0].Id;
            // Only the first three lead names are listed, but the count shows all of them.
            Warn(L.F("{0} on {1}: {2}. {3} booking(s): {4}.",
                    c.Flight, Fmt.Date(c.BookedDeparture), FlightWatch.Describe(c),
                    affected.Count, string.Join(", ", affected.Take(3).Select(b => b.LeadName))),
                c.Alert is "Cancelled" or "Diverted" ? NxColors.DangerSoft : NxColors.WarningSoft, NxColors.Brush(c.Alert is "Cancelled" or "Diverted" ? "#991B1B" : "#92400E"),
                affected.Count == 1 ? "WhatsApp the customer →" : "Open the bookings →",
                () =>
                {
                    // One booking lets the link message that customer directly; several open the
                    // list of bookings that are flying.
                    if (affected.Count == 1)
                    {
                        if (TravelActions.WhatsAppFlight(first, key))
                            Refresh();
                    }
                    else
                        MainWindow.Current?.OpenBookings("flying");
                });
        }

        // Ticketing time limits nearly reached — the GDS expires the reservation after this.
        var limits = reserved.Where(b => b.TimeLimit < now.AddHours(24)).OrderBy(b => b.TimeLimit).ToList();
        // One alert lists up to five reservations, soonest first, including limits that have
        // already passed.
        if (limits.Count > 0)
            Warn(L.F("Ticketing time limit within 24 hours: {0}.",
                    string.Join(", ", limits.Take(5).Select(b => (b.Pnr.Length > 0 ? b.Pnr : b.Number) + " " + Fmt.DateTime(b.TimeLimit)))),
                NxColors.DangerSoft, NxColors.Brush("#991B1B"), "Reservations →",
                () => MainWindow.Current?.OpenBookings("reserved"));

        // Passports close to expiry, for trips leaving in the next 30 days.
        var today = now.Date;
        // A passenger is flagged when the passport expires before the return date plus this many
        // months. With a return on 10 June and 6 months, expiry before 10 December is flagged.
        var months = Fmt.Settings.PassportWarnMonths;
        // Only trips with a first departure from now up to 30 days ahead count. Tickets whose
        // booking has no LastArrival, or whose passenger has no expiry, are skipped; names are
        // made distinct.
        var expiring = TravelDb.Bookings.All()
            .Where(b => b.Status != BookingStatus.Cancelled && b.FirstDeparture is { } d && d >= now && d < today.AddDays(30))
            .SelectMany(b => b.Tickets.Where(t => TicketStatus.IsActive(t.Status)
                && TravelDb.Passenger(t.PassengerId)?.PassportExpiry is { } exp && b.LastArrival is { } back && exp < back.Date.AddMonths(months))
                .Select(t => t.Name))
            .Distinct().ToList();
        // Up to five names are shown, with an ellipsis when more remain.
        if (expiring.Count > 0)
            Warn(L.F("Passport expires less than {0} months after the trip: {1}.", months, string.Join(", ", expiring.Take(5))) + (expiring.Count > 5 ? " …" : ""),
                NxColors.WarningSoft, NxColors.Brush("#92400E"), "Passengers →",
                () => MainWindow.Current?.OpenPassengers("passport"));

        // Costs with no supplier are invisible to every supplier balance — flag them
        // only when it actually matters, i.e. when suppliers are used at all.
        var unassigned = TravelDb.Bookings.All().Count(b => b.IsIssued && b.SupplierId.Length == 0 && b.Cost() > 0);
        // Counts issued bookings with a cost but a blank supplier id; the alert has no link
        // button.
        if (unassigned > 0 && TravelDb.Suppliers.Count > 0)
            Warn(L.F("{0} issued bookings have no supplier, so their cost is not in any supplier balance.", unassigned),
                NxColors.NeutralSoft, NxColors.Text, null, null);

        // Licence warnings, or the read-only block.
        if (AppLicense.Current.ShowWarning || AppLicense.Current.ReadOnly)
            Warn(AppLicense.Current.ReadOnly ? AppLicense.Current.BlockedMessage : AppLicense.Current.ShortText,
                NxColors.DangerSoft, NxColors.Brush("#991B1B"), "License →", () => MainWindow.Current?.OpenSettings("license"));
    }

    /// <summary>
    /// An InvalidOperationException from reading the accounts counts as one user, which leaves the
    /// agents step unticked.
    /// </summary>
    private static int Users()
    {
        try { return AppAuth.GetUsers().Length; } catch (InvalidOperationException) { return 1; }
    }

    // Progress is read from the data itself — the agency details, the logo, the
    // suppliers, a booking and the agents' accounts.
    private void BuildChecklist()
    {
        // Finished steps get a green tick and no button; open steps get a circle and a link to the
        // place that completes them.
        void Step(bool done, string text, string button, Action click)
        {
            var line = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            if (!done)
            {
                var go = PageKit.LinkButton(button, click);
                DockPanel.SetDock(go, Dock.Right);
                line.Children.Add(go);
            }
            line.Children.Add(new TextBlock
            {
                Text = (done ? "✓  " : "○  ") + L.T(text), FontSize = 13.5,
                Foreground = done ? NxColors.Success : NxColors.Text,
                VerticalAlignment = VerticalAlignment.Center
            });
            _checklist.Children.Add(line);
        }

        var settings = Fmt.Settings;
        var company = settings.CompanyName.Trim().Length > 0;
        // The logo step checks only that a file name is set.
        var logo = settings.LogoFile.Length > 0;
        var suppliers = TravelDb.Suppliers.Count > 0;
        var bookings = TravelDb.Bookings.Count > 0;
        var agents = Users() > 1;                       // only one account → everything is one person

        // The agents step is not part of this test, so the card hides once the other four are
        // done, even with a single account.
        _gettingStarted.Visibility = company && logo && suppliers && bookings
            ? Visibility.Collapsed : Visibility.Visible;
        // Cleared first because this runs on every Refresh; otherwise the steps would pile up.
        _checklist.Children.Clear();
        Step(company, "Enter your agency's name, address, phone and VAT number (printed on tickets and invoices)", "Settings →", () => MainWindow.Current?.OpenSettings("general"));
        Step(logo, "Add your logo and choose the document language (English, Arabic or both)", "Documents →", () => MainWindow.Current?.OpenSettings("documents"));
        Step(suppliers, "Add where you buy tickets: BSP, a consolidator or an airline", "Suppliers →", () => MainWindow.Current?.NavigateTo("suppliers"));
        Step(agents, "Give each agent their own account, so their name is on every ticket", "Users →", () => MainWindow.Current?.OpenSettings("users"));
        Step(bookings, "Issue your first tickets: enter them, or paste the PNR from the GDS", "Issue Tickets →", () =>
        {
            var id = TravelActions.NewBooking();
            if (id != null)
                MainWindow.Current?.OpenBooking(id);
        });
    }
}
