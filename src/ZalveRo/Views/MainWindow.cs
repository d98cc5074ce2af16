/*
 * Builds the main window in code: a side menu whose radio buttons each show one cached page in the
 * central host, and a status bar for the licence and the office connection. Menu clicks,
 * NavigateTo and the Open helpers all go through the checked radio button, so Show runs once per
 * visit and tells the page it was shown. RecordSignIn must run after each sign-in: it sets the
 * audit user, loads settings, runs a due backup, hooks the office client and starts the flight and
 * idle timers. SignOut and CloseForUpdate stop those timers, and Lock and SignOut both act on the
 * result of a modal LoginWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalveRo.Services;
using ZalveRo.Services.Office;
using ZalveRo.Ui;
using ZalveRo.Views.Pages;

namespace ZalveRo.Views;

/// <summary>
/// The shell: the menu of pages on the left, the open page, and the status bar with the licence
/// and the office connection. It keeps one instance of each page and tells a page each time it is
/// shown. After sign-in it starts the daily backup, the office sync, the flight checks and the
/// auto-lock.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set by the constructor and cleared when this window closes, so other code can reach the open
    /// shell; it is null before one is built and after it closes.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>
    /// Each key is what Page, NavigateTo and the Open helpers switch on; the text goes through L.T
    /// before it is shown, and the order here is the order of the menu.
    /// </summary>
    private static readonly (string Key, string Glyph, string Text)[] Menu =
    [
        ("dashboard", Glyphs.Home, "Dashboard"),
        ("bookings", TravelGlyphs.Plane, "Bookings & Tickets"),
        ("customers", Glyphs.People, "Customers & Passengers"),
        ("payments", TravelGlyphs.Money, "Payments"),
        ("changes", TravelGlyphs.Refund, "Refunds & Changes"),
        ("suppliers", TravelGlyphs.Building, "Suppliers"),
        ("reports", Glyphs.Chart, "Reports"),
        ("settings", Glyphs.Settings, "Settings"),
    ];

    /// <summary>
    /// One page per key, made on first use and then kept, so a page holds its state between visits.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    /// <summary>
    /// The radio button of each menu key; NavigateTo also uses this to decide whether a key is
    /// known.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _menu = new();
    private readonly ContentControl _host = new();
    private readonly TextBlock _user = new() { Foreground = NxColors.Text, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _role = new() { Foreground = NxColors.Muted, FontSize = 12 };
    private readonly TextBlock _licence = new() { Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _office = new() { Foreground = NxColors.Muted, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Rechecks flights every ten minutes while someone is signed in; RecordSignIn starts it, and
    /// SignOut, CloseForUpdate and Closed stop it.
    /// </summary>
    private readonly DispatcherTimer _flights = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// How often the idle check runs, so auto-lock fires up to 30 seconds after the limit is
    /// passed.
    /// </summary>
    private readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// UTC time of the latest mouse move, key press or activation, compared with the auto-lock
    /// limit.
    /// </summary>
    private DateTime _lastInput = DateTime.UtcNow;
    /// <summary>
    /// _locked keeps a second Lock from opening another unlock dialog while one is up;
    /// _closingForUpdate stops the Closing handler from writing a sign-out entry.
    /// </summary>
    private bool _locked, _closingForUpdate;

    public MainWindow()
    {
        Current = this;
        Title = AppInfo.ProductName;
        Width = 1400;
        Height = 880;
        MinWidth = 1024;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("NxBackground");
        // A missing or unreadable icon is ignored so the window still opens.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/lordanex-it-travel.ico")); } catch { }

        var nav = new StackPanel { Margin = new Thickness(12, 16, 12, 16) };
        nav.Children.Add(new TextBlock { Text = AppInfo.ProductName, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = NxColors.Primary, Margin = new Thickness(10, 0, 0, 18) });
        foreach (var (key, glyph, text) in Menu)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new TextBlock { Text = glyph, FontFamily = NxColors.IconFont, FontSize = 16, Width = 28, VerticalAlignment = VerticalAlignment.Center });
            label.Children.Add(new TextBlock { Text = L.T(text), VerticalAlignment = VerticalAlignment.Center });
            var item = new RadioButton { Content = label, GroupName = "menu", Style = PageKit.Style("NxPill"), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(10, 8, 10, 8) };
            // Checking a button unchecks the rest of the group and shows its page; checking one
            // that is already checked raises nothing, which NavigateTo works around.
            item.Checked += (_, _) => Show(key);
            _menu[key] = item;
            nav.Children.Add(item);
        }
        var who = new StackPanel { Margin = new Thickness(22, 0, 12, 16) };
        who.Children.Add(_user);
        who.Children.Add(_role);
        who.Children.Add(Layout.Row(PageKit.LinkButton("Lock", Lock), PageKit.LinkButton("Sign out", SignOut)));
        var side = new DockPanel { Width = 250, Background = System.Windows.Media.Brushes.White };
        // The user block is docked to the bottom and added first, so the menu takes the rest of
        // the side panel above it.
        DockPanel.SetDock(who, Dock.Bottom);
        side.Children.Add(who);
        side.Children.Add(nav);

        var bar = new DockPanel { Background = System.Windows.Media.Brushes.White };
        var barRow = Layout.Row(_licence, _office);
        barRow.Margin = new Thickness(16, 6, 16, 6);
        bar.Children.Add(barRow);

        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(side);
        root.Children.Add(bar);
        _host.Margin = new Thickness(28, 22, 28, 16);
        // Added last, the host fills the space left between the side panel and the status bar.
        root.Children.Add(_host);
        Content = root;
        XamlText.Direction(this);

        // AppLicense.Changed is static, so Closed removes this handler again.
        AppLicense.Changed += LicenceChanged;
        PreviewMouseMove += (_, _) => _lastInput = DateTime.UtcNow;
        PreviewKeyDown += (_, _) => _lastInput = DateTime.UtcNow;
        Activated += (_, _) => _lastInput = DateTime.UtcNow;     // back from one of the program's own dialogs
        _idle.Tick += (_, _) => LockIfIdle();
        _flights.Tick += async (_, _) => await FlightMonitor.RunAsync(false);
        // Writes the sign-out entry for a plain close of the window; SignOut and CloseForUpdate
        // set the flag first, so nothing is written twice or for an update.
        Closing += (_, e) =>
        {
            if (_closingForUpdate) return;
            AuditTrail.Write("Sign out", AuditTrail.CurrentUser);
        };
        Closed += (_, _) =>
        {
            _idle.Stop();
            _flights.Stop();
            AppLicense.Changed -= LicenceChanged;
            // Clears Current only if no newer window has taken its place.
            if (Current == this) Current = null;
        };
        ShowStatus();
    }

    // ---------- Pages ----------

    private UserControl Page(string key)
    {
        // A cached page is returned as is; any key not listed, dashboard included, falls to the
        // default arm and gets a DashboardPage.
        if (_pages.TryGetValue(key, out var page)) return page;
        page = key switch
        {
            "bookings" => new BookingsPage(),
            "customers" => new CustomersPage(),
            "payments" => new PaymentsPage(),
            "changes" => new ChangesPage(),
            "suppliers" => new SuppliersPage(),
            "reports" => new ReportsPage(),
            "settings" => new SettingsPage(),
            _ => new DashboardPage(),
        };
        return _pages[key] = page;
    }

    private void Show(string key)
    {
        // Puts the page in the host, then calls OnNavigatedTo when the page implements INxPage, so
        // a page can refresh each time it is shown and not only when it is made.
        var page = Page(key);
        _host.Content = page;
        (page as INxPage)?.OnNavigatedTo();
    }

    /// <summary>Shows the page under this key: dashboard, bookings, customers, payments, changes, suppliers, reports, settings.</summary>
    public void NavigateTo(string key)
    {
        // An unknown key falls back to the dashboard. Setting IsChecked on a button that is
        // already checked raises no Checked event, so that case calls Show directly to still
        // refresh the page; otherwise the Checked handler calls Show.
        if (!_menu.ContainsKey(key)) key = "dashboard";
        if (_menu[key].IsChecked == true) Show(key);
        else _menu[key].IsChecked = true;
    }

    private T Open<T>(string key) where T : UserControl
    {
        // Navigates first so the page is made and shown, then casts the cached instance; the cast
        // holds only while T is the type Page makes for that key, e.g. BookingsPage for bookings.
        NavigateTo(key);
        return (T)Page(key);
    }

    /// <summary>
    /// Each helper shows its page, then hands the id, filter or section to that page's own method.
    /// </summary>
    public void OpenBooking(string id) => Open<BookingsPage>("bookings").Focus(id);
    public void OpenBookings(string filter) => Open<BookingsPage>("bookings").ShowOnly(filter);
    public void OpenCustomerBookings(string customerId) => Open<BookingsPage>("bookings").ShowCustomer(customerId);
    public void OpenCustomer(string id) => Open<CustomersPage>("customers").FocusCustomer(id);
    public void OpenPassengers(string filter) => Open<CustomersPage>("customers").ShowTab("passengers", filter);
    public void OpenPayment(string id) => Open<PaymentsPage>("payments").Focus(id);
    public void OpenChange(string id) => Open<ChangesPage>("changes").Focus(id);
    public void OpenSettings(string section) => Open<SettingsPage>("settings").ShowSection(section);

    // ---------- Signing in and out ----------

    /// <summary>The user is in: the audit identity, the chrome, and what runs while someone is signed in.</summary>
    public void RecordSignIn(AppUserInfo user)
    {
        AuditTrail.SignIn(user);
        // Shows the display name, or the username when the display name is empty.
        _user.Text = user.DisplayName.Length > 0 ? user.DisplayName : user.Username;
        _role.Text = L.T(user.Role);
        // Settings are reloaded for this sign-in before the backup check uses them and before
        // LockIfIdle reads the auto-lock limit.
        Fmt.Settings = AppSettings.Load();
        // A backup failing with one of these I/O errors is dropped so sign-in goes on; other
        // exceptions still propagate.
        try { AppBackup.RunDailyIfDue(Fmt.Settings, DateTime.UtcNow); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        if (OfficeClient.Current is { } office)
        {
            // Removing each handler before adding it keeps exactly one subscription when
            // RecordSignIn runs again after SignOut.
            office.StatusChanged -= OfficeStatus;
            office.StatusChanged += OfficeStatus;
            office.SessionLost -= SessionLost;
            office.SessionLost += SessionLost;
            office.DocumentChanged -= DocumentChanged;
            office.DocumentChanged += DocumentChanged;
            office.StartSync();
        }
        // The online licence check runs only when due and is not awaited; its continuation runs
        // whether the check succeeded or failed and posts AppLicense.Refresh back to the window's
        // thread.
        if (OnlineLicense.Due(DateTime.UtcNow))
            _ = OnlineLicense.CheckAsync(DateTime.UtcNow).ContinueWith(_ => Dispatcher.BeginInvoke(() => AppLicense.Refresh()));
        // The timer's first tick comes only after ten minutes, so one check also runs now, its
        // task not awaited.
        _flights.Start();
        _ = FlightMonitor.RunAsync(false);
        // Resets the idle clock so time spent on the login screen does not lock the window at
        // once.
        _lastInput = DateTime.UtcNow;
        _idle.Start();
        ShowStatus();
        NavigateTo("dashboard");
    }

    private void Lock()
    {
        if (_locked) return;
        _locked = true;
        // The page is hidden while the unlock dialog is up, so its data can't be read behind it.
        _host.Visibility = Visibility.Hidden;
        AuditTrail.Write("Locked", AuditTrail.CurrentUser);
        var login = new LoginWindow(LoginMode.Unlock) { Owner = this };
        // Unlock counts only when the dialog returns true with a Result; anything else, such as
        // closing it, signs out.
        var ok = login.ShowDialog() == true && login.Result is not null;
        _locked = false;
        _host.Visibility = Visibility.Visible;
        _lastInput = DateTime.UtcNow;
        if (!ok) SignOut();
    }

    private void LockIfIdle()
    {
        var minutes = Fmt.Settings.AutoLockMinutes;
        // Locks only when auto-lock is on (minutes above zero), this window is the active one and
        // the last input is older than the limit. With 5 minutes and the last input 5 min 20 s
        // ago, the next tick locks; while an owned dialog or another program is in front, IsActive
        // is false and nothing locks.
        if (minutes > 0 && IsActive && DateTime.UtcNow - _lastInput > TimeSpan.FromMinutes(minutes)) Lock();
    }

    private void SignOut()
    {
        // The entry is written and the audit user cleared before the timers stop and the window
        // hides.
        AuditTrail.Write("Sign out", AuditTrail.CurrentUser);
        AuditTrail.SignOut();
        _idle.Stop();
        _flights.Stop();
        Hide();
        // The login window has no owner because this window is hidden; on success the same window
        // is shown again and RecordSignIn restarts the timers.
        var login = new LoginWindow(LoginMode.SignIn);
        if (login.ShowDialog() == true && login.Result is { } user)
        {
            Show();
            RecordSignIn(user);
            return;
        }
        // Setting the flag before Close keeps the Closing handler from writing a second sign-out
        // entry.
        _closingForUpdate = true;
        Close();
    }

    /// <summary>Closes without asking anything, before an update or a restart.</summary>
    public void CloseForUpdate()
    {
        // Stops the timers and sets the flag so the Closing handler writes no sign-out entry.
        _closingForUpdate = true;
        _idle.Stop();
        _flights.Stop();
        Close();
    }

    // ---------- The status bar ----------

    private void LicenceChanged() => Dispatcher.BeginInvoke(ShowStatus);

    /// <summary>
    /// Like LicenceChanged, posts ShowStatus to the window's dispatcher, so the event can be raised
    /// from any thread.
    /// </summary>
    private void OfficeStatus() => Dispatcher.BeginInvoke(ShowStatus);

    private void DocumentChanged(string name)
    {
        // Only a change to settings.json matters here: it reloads the shared settings, so a new
        // auto-lock limit or format applies without signing in again.
        if (name == "settings.json") Fmt.Settings = AppSettings.Load();
    }

    /// <summary>
    /// Shows the server's message and then signs out, both on the window's thread.
    /// </summary>
    private void SessionLost(string message) => Dispatcher.BeginInvoke(() =>
    {
        Ops.Show(this, message, "Office server", MessageBoxButton.OK, MessageBoxImage.Information);
        SignOut();
    });

    private void ShowStatus()
    {
        var licence = AppLicense.Current;
        // The licence text appears only while it carries a warning; red when the licence is
        // read-only, amber otherwise.
        _licence.Text = licence.ShowWarning ? licence.ShortText : "";
        _licence.Foreground = licence.ReadOnly ? NxColors.Danger : NxColors.Warning;
        var office = OfficeClient.Current;
        // No office client means local data; when connected, the server name is shown, or the host
        // if the name is empty; otherwise the last error.
        _office.Text = office is null ? L.T("This PC's own data")
            : office.Connected ? L.F("Office server {0}", office.Config.ServerName.Length > 0 ? office.Config.ServerName : office.Config.Host)
            : L.F("Office server not reached: {0}", office.LastError);
        // Red only for an office client that exists but is not connected.
        _office.Foreground = office is { Connected: false } ? NxColors.Danger : NxColors.Muted;
    }
}
