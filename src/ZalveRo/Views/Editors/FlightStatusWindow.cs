/*
 * Shows a flight's status search page inside the window next to a side panel where the agent picks
 * the status to save for one booking segment. Construction only builds the layout. The browser is
 * set up once the window has loaded: Start prepares WebView2 and marks it ready, and Go then
 * navigates inside the window. Until that succeeds, or if setup fails, pages open in the system
 * browser instead. Each successful navigation triggers a page read. The radio choices drive
 * whether a new departure time can be entered.
 */
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>
/// Check a flight's status: Google's page is opened inside the window and
/// the app reads what it says (the flight's status card), then the travel
/// agent confirms or adjusts the status before saving. WebView2 needs the
/// Edge WebView2 runtime (present on Windows 10/11); the page opens in a
/// browser when it cannot be shown.
/// </summary>
public sealed partial class FlightStatusWindow : Window
{
    private readonly Booking _b;
    private readonly Segment _s;
    private readonly WebView2 _web = new();
    private readonly TextBlock _reading = new(), _pageNote = new();
    private readonly RadioButton _onTime, _delayed, _changed, _early, _cancelled;
    private readonly DateTimeInput _newTime = new();
    private readonly TextBox _terminal = new(), _gate = new();
    private readonly TextBlock _error = new();
    private bool _ready, _readingPage, _autoDone;

    public bool Saved { get; private set; }
    public bool SameAsTicket { get; private set; }
    /// <summary>Close by itself a few seconds after saving.</summary>
    public bool AutoClose { get; set; } = true;
    public bool SendWhatsApp { get; private set; }

    public FlightStatusWindow(Booking b, Segment s)
    {
        _b = b;
        _s = s;
        // With a flight of "AB123" departing 5 March, the title reads "Check status · AB123 · 05
        // Mar - …", using invariant month names whatever the UI language.
        Title = L.T("Check status") + " · " + s.Flight + " · " + s.Departure.ToString("dd MMM", CultureInfo.InvariantCulture) + " - Lordanex-IT Travel";
        FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The window keeps a 40-pixel margin inside the work area: a 1366-wide work area gives
        // 1280, while a 1024-wide one gives 984.
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(820, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("NxBackground");
        // A missing or unreadable icon resource leaves the default icon instead of stopping the
        // window from opening.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/lordanex-it-travel.ico")); } catch { }

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(PageKit.Plain("Google", () => Go(GoogleFlight.SearchUrl(_s))));
        bar.Children.Add(PageKit.Plain("Flightradar24", () => Go(GoogleFlight.Flightradar24Url(_s))));
        bar.Children.Add(PageKit.Plain("Read the page again", () => ReadPage()));
        bar.Children.Add(PageKit.LinkButton("Copy page text", () => CopyText()));
        // Opens the page currently shown if there is one, and falls back to the Google search when
        // the view has no source or is still on about:blank.
        bar.Children.Add(PageKit.LinkButton("Open in my browser", () => Shell.Open(this, _web.Source?.ToString() is { Length: > 0 } u && u != "about:blank" ? u : GoogleFlight.SearchUrl(_s))));
        foreach (UIElement x in bar.Children) if (x is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 0);
        var browser = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        browser.Children.Add(bar);
        DockPanel.SetDock(_pageNote, Dock.Top);
        browser.Children.Add(_pageNote);
        // The page keeps left-to-right layout even when the window is right-to-left, so web
        // content is not mirrored.
        _web.FlowDirection = FlowDirection.LeftToRight;
        // Added last so the DockPanel's fill behaviour gives the browser all space left under the
        // bar and the note.
        browser.Children.Add(new Border { BorderBrush = NxColors.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _web, Background = System.Windows.Media.Brushes.White });

        var right = new StackPanel();
        right.Children.Add(new TextBlock { Text = s.Flight + "   " + s.From + " → " + s.To, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = NxColors.Text });
        right.Children.Add(PageKit.Muted(L.F("Booked: departs {0} {1}, arrives {2}", s.Departure.ToString("ddd dd MMM", CultureInfo.InvariantCulture), Fmt.Time(s.Departure), Fmt.Time(s.Arrival)) + "  ·  " + b.LeadName + (b.Pnr.Length > 0 ? "  ·  PNR " + b.Pnr : ""), 12.5));
        right.Children.Add(Detail.Heading("What the page says"));
        _reading.Text = L.T("Opening Google…");
        right.Children.Add(_reading);
        right.Children.Add(Detail.Heading("Status to save"));
        // A fresh GUID gives these five radio buttons a group name that no other group can share.
        string group = "st-" + Guid.NewGuid().ToString("N");

        RadioButton Choice(string text)
        {
            var r = new RadioButton { Content = L.T(text), GroupName = group, Margin = new Thickness(0, 3, 0, 3), FontSize = 13 };
            // Every choice re-runs Arrange when it becomes checked, so the time field follows the
            // current selection.
            r.Checked += (_, _) => Arrange();
            right.Children.Add(r);
            return r;
        }

        _onTime = Choice("On time");
        _delayed = Choice("Delayed");
        _changed = Choice("New time (the airline changed the schedule)");
        _early = Choice("Leaves earlier");
        _cancelled = Choice("Cancelled");
        right.Children.Add(Label("New departure time"));
        right.Children.Add(_newTime);
        var gates = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        gates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        gates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var terminal = Layout.Stack(Label("Terminal"), _terminal);
        var gate = Layout.Stack(Label("Gate"), _gate);
        // The terminal stays in column 0 by default, and column 1 is the 12-pixel gap.
        Grid.SetColumn(gate, 2);
        gates.Children.Add(terminal);
        gates.Children.Add(gate);
        right.Children.Add(gates);
        right.Children.Add(_error);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var whatsApp = PageKit.Primary("Save & WhatsApp", () => SaveStatus(true));
        whatsApp.Background = NxColors.Brush("#25D366");
        actions.Children.Add(whatsApp);
        actions.Children.Add(PageKit.Plain("Save", () => SaveStatus(false)));
        actions.Children.Add(PageKit.Plain("Close", Close));
        foreach (UIElement x in actions.Children) if (x is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 8);
        right.Children.Add(actions);
        right.Children.Add(PageKit.Muted("The app reads Google's page to fill in the status. Look at the page too: if Google shows something else, change the choice before saving.", 11.5));
        // Checking this fires Arrange, so the time field starts disabled, and it already holds the
        // booked departure.
        _onTime.IsChecked = true;
        _newTime.Value = s.Departure;

        var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var side = PageKit.Card(scroll);
        var body = new Grid { Margin = new Thickness(14) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        body.Children.Add(browser);
        Grid.SetColumn(side, 2);
        body.Children.Add(side);
        Content = body;
        // Browser setup waits for Loaded so the WebView2 control is part of a shown window when it
        // is initialised.
        Loaded += async (_, _) => await Start();
        // Releases the browser control when the window closes, and any error during disposal is
        // ignored.
        Closed += (_, _) => { try { _web.Dispose(); } catch { } };
    }

    private static TextBlock Label(string text) => new()
    {
        Text = L.T(text),
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = NxColors.Muted,
        Margin = new Thickness(0, 8, 0, 4)
    };

    private void Arrange()
    {
        // Guards against a Checked event arriving before the time input exists.
        if (_newTime == null) return;
        // Only Delayed, New time and Leaves earlier need a new departure time. On time and
        // Cancelled disable the field.
        bool changed = _delayed.IsChecked == true || _changed.IsChecked == true || _early.IsChecked == true;
        _newTime.IsEnabled = changed;
    }

    private async Task Start()
    {
        try
        {
            // Browser profile data goes in a fixed per-user folder under local application data,
            // so it is reused across openings.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordanex-IT", "TravelBrowser");
            // A null browser folder means the installed WebView2 runtime is used.
            var env = await CoreWebView2Environment.CreateAsync(null, folder);
            await _web.EnsureCoreWebView2Async(env);
            _web.NavigationCompleted += async (_, e) =>
            {
                // Once the search page is showing, read what it says.
                if (e.IsSuccess) { await Task.Delay(900); await ReadPage(); }
            };
            // Set only after setup succeeds. Go checks it before navigating inside the window.
            _ready = true;
            Go(GoogleFlight.SearchUrl(_s));
        }
        catch (Exception ex)
        {
            // The exception message is appended so the reason stays visible beside the fallback
            // notice.
            _reading.Text = L.T("The page cannot be shown inside the app on this PC, so it opened in your browser. Choose the status yourself.") + "\n" + ex.Message;
            _reading.Foreground = NxColors.Warning;
            Shell.Open(this, GoogleFlight.SearchUrl(_s));
        }
    }

    private void Go(string url)
    {
        // Before setup finishes, or after it fails, any button press opens the address in the
        // system browser.
        if (!_ready || _web.CoreWebView2 == null) { Shell.Open(this, url); return; }
        // Any address containing "google." gets the Google hint. Everything else is treated as the
        // Flightradar24 second look.
        _pageNote.Text = url.Contains("google.")
            ? L.T("Google, searched as you would: if it asks about cookies or \"I'm not a robot\", answer it in the page; the app reads the page again when it loads.")
            : L.T("Flightradar24: for a second look. The app reads the status from Google.");
        _web.CoreWebView2.Navigate(url);
    }

    private async Task CopyText()
    {
        // Without a ready browser there is no page to read, so nothing is copied.
        if (!_ready) return;
        try
        {
            // ExecuteScriptAsync returns its result as JSON, so deserialising to a string removes
            // the quotes and escapes. A JSON null becomes an empty string.
            string? text = System.Text.Json.JsonSerializer.Deserialize<string>(
                await _web.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";
            // An empty page is copied as a single space.
            Clipboard.SetText(text.Length > 0 ? text : " ");
            _pageNote.Text = L.T("The page text is copied. Paste it into an email or message to Lordanex-IT support.");
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.Runtime.InteropServices.ExternalException or InvalidOperationException) { }
    }
}
