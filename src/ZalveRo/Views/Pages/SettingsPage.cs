/*
 * Shows one settings section at a time: the tab bar picks a section, and Build clears the body
 * panel and redraws that section from settings loaded fresh from storage. Each section adds its
 * fields in screen order through Field and Heading and keeps the returned controls, which only its
 * Save lambda reads. Save loads the settings again, applies that lambda, stores them, refreshes
 * the shared Fmt.Settings, writes an audit entry and rebuilds, so the form always shows what was
 * stored. Changes check a permission first, and the licence, backup and office sections call their
 * own services directly, some of them ending in a restart of the program.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalveRo.Services;
using ZalveRo.Services.Office;
using ZalveRo.Ui;
using ZalveRo.Views.Editors;

namespace ZalveRo.Views.Pages;

/// <summary>
/// Settings, one section at a time: the company, the documents, flight status, users, the licence,
/// backups, the office network and the audit log. Changing them is for an Administrator.
/// </summary>
public sealed class SettingsPage : UserControl, INxPage
{
    /// <summary>
    /// Keys must match the cases in Build; the tabs are built from this list and ShowSection checks
    /// against it.
    /// </summary>
    private static readonly (string Key, string Text)[] Sections =
    [
        ("general", "General"), ("documents", "Documents"), ("flights", "Flight Status"), ("users", "Users"),
        ("license", "License"), ("backups", "Backups"), ("office", "Office network"), ("audit", "Audit log")
    ];

    private readonly UnderlineTabs _tabs;
    /// <summary>
    /// Every section writes into this panel; Build clears it and puts back the 900 limit that Audit
    /// lifts.
    /// </summary>
    private readonly StackPanel _body = new() { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _subtitle = new();
    /// <summary>
    /// The open section's key; it is kept across visits, so returning to the page redraws the same
    /// section.
    /// </summary>
    private string _section = "general";
    /// <summary>
    /// Settings as loaded by the latest Build; sections take their starting values from it, while
    /// Save loads its own copy.
    /// </summary>
    private AppSettings _s = new();

    public SettingsPage()
    {
        // Choosing a tab records its key and redraws.
        _tabs = PageKit.Tabs(k => { _section = k; Build(); }, Sections);
        _subtitle.Text = L.T("The company, the documents and how this program works.");
        Content = Layout.Page(PageKit.Header("Settings", _subtitle), _tabs,
            new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _tabs.Select(_section);
        // Redraws on a licence change only while the licence section is open and the page is
        // loaded, posted to this page's dispatcher so the event can come from any thread.
        AppLicense.Changed += () => Dispatcher.BeginInvoke(() => { if (_section == "license" && IsLoaded) Build(); });
    }

    /// <summary>
    /// Each visit redraws from stored settings, so values changed elsewhere show.
    /// </summary>
    public void OnNavigatedTo() => Build();

    /// <summary>Opens a section: general, documents, flights, users, license, backups, office or audit.</summary>
    public void ShowSection(string section)
    {
        // An unknown section opens General. Build is called directly after the tab is selected, so
        // the section is drawn even when that tab was already selected.
        if (Sections.All(x => x.Key != section)) section = "general";
        _tabs.Select(section);
        _section = section;
        Build();
    }

    private void Build()
    {
        // Reloads settings so every redraw starts from what is stored.
        _s = AppSettings.Load();
        _body.Children.Clear();
        // Restores the width limit that the audit section lifts.
        _body.MaxWidth = 900;
        switch (_section)
        {
            case "documents": Documents(); break;
            case "flights": Flights(); break;
            case "users": Users(); break;
            case "license": License(); break;
            case "backups": Backups(); break;
            case "office": Office(); break;
            case "audit": Audit(); break;
            default: General(); break;
        }
    }

    // ---------- Building blocks ----------

    private T Field<T>(string label, T control, string hint = "") where T : FrameworkElement
    {
        // Stacks the translated label, the control and an optional muted hint into a row added to
        // the body at once, so the order of Field calls is the order on screen; the control is
        // returned for the Save lambda to read. An empty label still adds an empty label line.
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        row.Children.Add(new TextBlock { Text = L.T(label), FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text, Margin = new Thickness(0, 0, 0, 4) });
        row.Children.Add(control);
        if (hint.Length > 0) row.Children.Add(PageKit.Muted(hint, 11.5));
        _body.Children.Add(row);
        return control;
    }

    /// <summary>
    /// Multiline boxes are taller, wrap, accept Enter and start text at the top; single-line ones
    /// centre their text and don't wrap.
    /// </summary>
    private static TextBox Box(string value, double width = 420, bool multiline = false) => new()
    {
        Text = value, Width = width, MinHeight = multiline ? 70 : 32, HorizontalAlignment = HorizontalAlignment.Left,
        AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center
    };

    private static ComboBox Choice(IEnumerable<Pick> items, string selected)
    {
        // Selects the pick whose Id matches, else the first one; the items must hold at least one
        // pick.
        var list = items.ToList();
        return new ComboBox { ItemsSource = list, SelectedItem = list.FirstOrDefault(p => p.Id == selected) ?? list[0], Width = 260, MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Left };
    }

    private static CheckBox Check(string text, bool value) => new() { Content = L.T(text), IsChecked = value, Margin = new Thickness(0, 4, 0, 0) };

    private void Heading(string text, string note = "")
    {
        _body.Children.Add(Detail.Heading(text));
        if (note.Length > 0) _body.Children.Add(PageKit.Muted(note));
    }

    /// <summary>
    /// Puts the buttons in one row with a gap after each and adds the row to the body.
    /// </summary>
    private void Buttons(params Button[] buttons)
    {
        var row = Layout.Row(buttons);
        row.Margin = new Thickness(0, 8, 0, 12);
        foreach (var b in buttons) b.Margin = new Thickness(0, 0, 8, 0);
        _body.Children.Add(row);
    }

    /// <summary>
    /// Parses the trimmed text as a whole number in invariant culture; anything else keeps the
    /// fallback. With fallback 15, "20" gives 20, while "twenty" or "2.5" gives 15.
    /// </summary>
    private static int Whole(TextBox box, int fallback) => int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>Saves the settings, the office's for an Administrator and this PC's for anyone; the screens follow at once.</summary>
    private bool Save(Action<AppSettings> change, string what, bool office = true)
    {
        // Office-wide changes need ManageSettings; office: false skips the check for this PC's own
        // settings. Returns false when refused or when storing fails.
        if (office && !TravelActions.Allowed(Permission.ManageSettings)) return false;
        // Loads a fresh copy instead of using _s, so only what the lambda sets changes and values
        // stored since the page was drawn are kept.
        var s = AppSettings.Load();
        change(s);
        // These storage errors are shown and the page is not redrawn, so the user's edits stay in
        // the boxes.
        try { s.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OfficeException)
        {
            Ops.Show(Window.GetWindow(this), ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Reloads the shared settings so other screens use the new values at once, then records
        // what changed and redraws.
        Fmt.Settings = AppSettings.Load();
        AuditTrail.Write("Settings changed", what);
        Build();
        return true;
    }

    // ---------- Sections ----------

    private void General()
    {
        Heading("Company", "Printed on every e-ticket, invoice and statement.");
        var name = Field("Company name", Box(_s.CompanyName));
        var address = Field("Address", Box(_s.CompanyAddress));
        var city = Field("City", Box(_s.CompanyCity));
        var phone = Field("Phone", Box(_s.CompanyPhone));
        var email = Field("Email", Box(_s.CompanyEmail));
        var web = Field("Website", Box(_s.CompanyWebsite));
        var cr = Field("Commercial registration", Box(_s.CommercialRegistration));
        var vatNo = Field("VAT number", Box(_s.VatNumber));
        var agency = Field("Agency code (IATA)", Box(_s.AgencyCode));
        Heading("Money and dates");
        var currency = Field("Currency", Box(_s.Currency, 80), "Three letters, e.g. SAR");
        // Each choice shows its format next to today's date written in it; the stored value is the
        // format string itself.
        var format = Field("Date format", Choice(new[] { "dd MMM yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "MM/dd/yyyy" }.Select(f => new Pick(f, f + "  ·  " + AppClock.Now().ToString(f, CultureInfo.InvariantCulture))), _s.DateFormat));
        // Written in invariant culture with at most two decimals, e.g. 15 shows as 15 and 7.5 as
        // 7.5.
        var vat = Field("VAT %", Box(_s.VatPercent.ToString("0.##", CultureInfo.InvariantCulture), 80), "0 adds no VAT. A ticket keeps the rate of the day it was issued.");
        var vatOn = Field("VAT is on", Choice(VatModes.All.Select(v => new Pick(v, L.T(VatModes.Describe(v)))), _s.VatOn));
        var passport = Field("Passport warning (months)", Box(_s.PassportWarnMonths.ToString(CultureInfo.InvariantCulture), 80), "Warn when a passport expires within this many months of the return. 0 turns it off.");
        var autoLock = Field("Lock after (minutes without use)", Box(_s.AutoLockMinutes.ToString(CultureInfo.InvariantCulture), 80), "0 never locks.");
        Buttons(PageKit.Primary("Save", () =>
        {
            // A bad VAT % stops the whole save, while the whole-number boxes below never stop it
            // and keep the stored value instead.
            if (!Num.TryDecimal(vat.Text, out var percent)) { Ops.Show(Window.GetWindow(this), "Enter a valid VAT %.", "Settings"); return; }
            Save(s =>
            {
                s.CompanyName = name.Text.Trim(); s.CompanyAddress = address.Text.Trim(); s.CompanyCity = city.Text.Trim();
                s.CompanyPhone = phone.Text.Trim(); s.CompanyEmail = email.Text.Trim(); s.CompanyWebsite = web.Text.Trim();
                s.CommercialRegistration = cr.Text.Trim(); s.VatNumber = vatNo.Text.Trim(); s.AgencyCode = agency.Text.Trim();
                // Currency is stored upper-case, e.g. sar becomes SAR.
                s.Currency = currency.Text.Trim().ToUpperInvariant(); s.DateFormat = Lists.Id(format); s.VatPercent = percent; s.VatOn = Lists.Id(vatOn);
                // The fallbacks are the values in the copy Save has just loaded.
                s.PassportWarnMonths = Whole(passport, s.PassportWarnMonths); s.AutoLockMinutes = Whole(autoLock, s.AutoLockMinutes);
            }, "General");
        }));
        // This PC's own settings, for anyone signed in.
        Heading("This PC");
        var language = Field("Language", Choice([new Pick("en", "English"), new Pick("ar", "العربية")], _s.Language), "The program starts again in the language chosen.");
        // The starting state comes from AppSettings.IsRegisteredForStartup rather than from _s.
        var startup = Field("", Check("Start with Windows", AppSettings.IsRegisteredForStartup()));
        Buttons(PageKit.Primary("Save", () =>
        {
            // Values are read before Save, which redraws the page with new controls.
            var start = startup.IsChecked == true;
            var code = Lists.Id(language);
            // Saved without the permission check; if storing fails, neither the start-up
            // registration nor the language changes.
            if (!Save(s => s.StartWithWindows = start, "This PC", office: false)) return;
            // A failure here is shown, but the value Save already stored is not rolled back.
            try { AppSettings.ApplyStartup(start); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                Ops.Show(Window.GetWindow(this), ex.Message, "Start with Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Changes language only when it differs from the one in use.
            if (code != L.Code) App.ChangeLanguage(code);
        }));
    }

    private void Documents()
    {
        Heading("Logo and language");
        // Shows just the file name of the stored logo path, or a note that the built-in logo is
        // used when none is set.
        var logo = new TextBlock { Text = _s.LogoFile.Length > 0 ? Path.GetFileName(_s.LogoFile) : L.T("The built-in logo"), Foreground = NxColors.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        Field("Logo", Layout.Row(logo, PageKit.Plain("Choose...", () =>
        {
            var pick = new OpenFileDialog { Filter = L.T("Pictures") + "|*.png;*.jpg;*.jpeg" };
            if (pick.ShowDialog() != true) return;
            try
            {
                // Permission is checked only after a file is picked; the path AppFiles.Import
                // returns is what Save stores.
                if (!TravelActions.Allowed(Permission.ManageSettings)) return;
                var relative = AppFiles.Import(pick.FileName, "logo", "logo", AppFiles.ImageExtensions);
                Save(s => s.LogoFile = relative, "Logo");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or OfficeException)
            {
                Ops.Show(Window.GetWindow(this), ex.Message, "Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        })), "PNG or JPG, shown at the top of every document.");
        var language = Field("Documents in", Choice([new Pick("en", "English"), new Pick("ar", "العربية"), new Pick("both", L.T("English and Arabic"))], _s.DocumentLanguage));
        Heading("Wording");
        var ticket = Field("Ticket notes (English)", Box(_s.TicketNotes, 640, true));
        var ticketAr = Field("Ticket notes (Arabic)", Box(_s.TicketNotesAr, 640, true));
        var invoice = Field("Invoice notes (English)", Box(_s.InvoiceNotes, 640, true));
        var invoiceAr = Field("Invoice notes (Arabic)", Box(_s.InvoiceNotesAr, 640, true));
        var fare = Field("", Check("Show the fare on the e-ticket", _s.ShowFareOnTicket));
        var rules = Field("", Check("Print the fare rules on the e-ticket", _s.ShowRulesOnTicket));
        Heading("WhatsApp and email");
        var country = Field("Country code for phones", Box(_s.PhoneCountryCode, 80), "Digits without the +, e.g. 966. A phone written 05... gets it.");
        var signature = Field("Email signature", Box(_s.EmailSignature, 640, true));
        var cc = Field("Copy every email to", Box(_s.EmailCc, 640), "Comma-separated addresses.");
        // Note texts are stored untrimmed so their line breaks and spacing stay as typed; the
        // other boxes are trimmed.
        Buttons(PageKit.Primary("Save", () => Save(s =>
        {
            s.DocumentLanguage = Lists.Id(language); s.TicketNotes = ticket.Text; s.TicketNotesAr = ticketAr.Text;
            s.InvoiceNotes = invoice.Text; s.InvoiceNotesAr = invoiceAr.Text;
            s.ShowFareOnTicket = fare.IsChecked == true; s.ShowRulesOnTicket = rules.IsChecked == true;
            s.PhoneCountryCode = country.Text.Trim(); s.EmailSignature = signature.Text.Trim(); s.EmailCc = cc.Text.Trim();
        }, "Documents")));
    }

    private void Flights()
    {
        Heading("Flight status", "Flights of issued tickets are checked with AeroDataBox before they leave, and the dashboard shows what changed.");
        var key = Field("AeroDataBox key", Box(_s.FlightStatusKey, 520));
        var on = Field("", Check("Check flights automatically", _s.FlightChecks));
        var hours = Field("Watch flights leaving within (hours)", Box(_s.FlightCheckHours.ToString(CultureInfo.InvariantCulture), 80));
        var units = Field("Units a month", Box(_s.FlightUnitsPerMonth.ToString(CultureInfo.InvariantCulture), 100), "The allowance of your plan; checks stop before it is used up.");
        // The usage figures are read when the section is drawn and don't update while it stays
        // open.
        _body.Children.Add(PageKit.Muted(L.F("Used this month: {0} of {1} units.", Usage.Used, Usage.Limit)));
        Buttons(PageKit.Primary("Save", () => Save(s =>
        {
            s.FlightStatusKey = key.Text.Trim(); s.FlightChecks = on.IsChecked == true;
            // Hours and units that don't parse keep their stored values.
            s.FlightCheckHours = Whole(hours, s.FlightCheckHours); s.FlightUnitsPerMonth = Whole(units, s.FlightUnitsPerMonth);
        }, "Flight status")));
    }

    private void Users()
    {
        Heading("Users", "Who signs in, and what each role may do.");
        var grid = PageKit.Grid();
        grid.Columns.Add(PageKit.Text("Username", nameof(AppUserInfo.Username), 160, true));
        grid.Columns.Add(PageKit.Text("Name", nameof(AppUserInfo.DisplayName), star: true));
        grid.Columns.Add(PageKit.Text("Role", nameof(AppUserInfo.Role), 150));
        grid.Columns.Add(PageKit.Text("Disabled", nameof(AppUserInfo.Disabled), 90));
        // Each row's buttons pass that row's AppUserInfo to Edit in the chosen mode; Add below
        // passes no user.
        grid.Columns.Add(PageKit.Actions("", 230,
            ("Edit", o => Edit(UserEditorWindow.EditorMode.Edit, (AppUserInfo)o), null),
            ("Reset password", o => Edit(UserEditorWindow.EditorMode.ResetPassword, (AppUserInfo)o), null)));
        // If the users can't be read, the message is shown and the grid is still added, empty.
        try { grid.ItemsSource = AppAuth.GetUsers(); }
        catch (InvalidOperationException ex) { _body.Children.Add(Detail.Box(ex.Message, NxColors.WarningSoft)); }
        grid.MaxHeight = 420;
        _body.Children.Add(PageKit.Card(grid, new Thickness(0)));
        Buttons(PageKit.Primary("+ Add User", () => Edit(UserEditorWindow.EditorMode.Add, null)));
        foreach (var role in AppRoles.All)
            _body.Children.Add(PageKit.Muted(L.T(role) + ": " + AppRoles.Describe(role), 12));
    }

    private void Edit(UserEditorWindow.EditorMode mode, AppUserInfo? user)
    {
        // Needs ManageUsers; the page redraws only when the editor returns true.
        if (!TravelActions.Allowed(Permission.ManageUsers)) return;
        if (new UserEditorWindow(mode, user) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Build();
    }

    private void License()
    {
        var status = AppLicense.Current;
        Heading("License");
        // Red for a read-only licence, amber when it warns, green otherwise.
        _body.Children.Add(Detail.Box(status.Text, status.ReadOnly ? NxColors.DangerSoft : status.ShowWarning ? NxColors.WarningSoft : NxColors.SuccessSoft));
        if (status.Note.Length > 0) _body.Children.Add(PageKit.Muted(status.Note));
        Field("This PC's code", new TextBox { Text = AppLicense.PcCode, IsReadOnly = true, Width = 260, FontFamily = new System.Windows.Media.FontFamily("Consolas") },
            "Send this code when you ask for a licence key for this PC.");
        var key = Field("Licence key", Box(AppLicense.CurrentKey, 640, true));
        var result = PageKit.Muted();
        Buttons(PageKit.Primary("Activate", () =>
        {
            // Activate returns null on success or an error text, which is translated and shown in
            // red under the buttons; this handler does not redraw the section.
            var error = AppLicense.Activate(key.Text, DateTime.UtcNow);
            result.Text = error is null ? L.T("The licence key is active.") : L.T(error);
            result.Foreground = error is null ? NxColors.Success : NxColors.Danger;
        }));
        _body.Children.Add(result);
    }

    private void Backups()
    {
        Heading("Backups", "The whole data folder, users and settings included, zipped into the backup folder.");
        var auto = Field("", Check("Back up automatically once a day", _s.AutoBackup));
        // The hint names the folder used when this box is left blank.
        var folder = Field("Backup folder", Box(_s.BackupFolder, 520), L.T("Blank: ") + AppPaths.DefaultBackupFolder);
        var extra = Field("Second copy to", Box(_s.ExtraBackupFolder, 520), "Another drive or a network folder. Blank: no second copy.");
        var keep = Field("Backups to keep", Box(_s.BackupsToKeep.ToString(CultureInfo.InvariantCulture), 80));
        // The stored last-result text goes through L.T like the other fixed texts.
        _body.Children.Add(PageKit.Muted(_s.LastBackupUtc is { } last
            ? L.F("Last backup: {0}  ·  {1}", Fmt.DateTime(last.ToLocalTime()), L.T(_s.LastBackupResult)) : L.T("No backup has been made yet.")));
        var list = PageKit.Grid();
        list.Columns.Add(PageKit.Text("Made", nameof(BackupInfo.CreatedLocal), 170));
        list.Columns.Add(PageKit.Text("File", nameof(BackupInfo.Path), star: true));
        list.Columns.Add(PageKit.Text("Size (bytes)", nameof(BackupInfo.Size), 120, right: true));
        list.ItemsSource = AppBackup.List(_s);
        list.MaxHeight = 300;
        // The list is made before the buttons so Restore can read its selected row at click time,
        // but its card is added after them, so the buttons sit above the list.
        Buttons(
            PageKit.Primary("Save", () => Save(s =>
            {
                s.AutoBackup = auto.IsChecked == true; s.BackupFolder = folder.Text.Trim(); s.ExtraBackupFolder = extra.Text.Trim();
                s.BackupsToKeep = Whole(keep, s.BackupsToKeep);
            }, "Backups")),
            PageKit.Plain("Back up now", () =>
            {
                // Backs up with freshly loaded settings; a null file from Record means no backup
                // was made, and the result text held in those settings is shown instead. The page
                // is redrawn either way so the list and the last-backup line update.
                if (!TravelActions.Allowed(Permission.ManageSettings)) return;
                var s = AppSettings.Load();
                var file = AppBackup.Record(s, () => AppBackup.Create(s, "Made by hand"), DateTime.UtcNow);
                Ops.Show(Window.GetWindow(this), file is null ? s.LastBackupResult : L.T("Backup saved: ") + file, "Backups");
                Build();
            }),
            PageKit.Plain("Restore the chosen backup", () => Restore(list.SelectedItem as BackupInfo)));
        _body.Children.Add(PageKit.Card(list, new Thickness(0)));
    }

    private void Restore(BackupInfo? backup)
    {
        var owner = Window.GetWindow(this);
        // With nothing selected, a hint is shown before any permission check.
        if (backup is null) { Ops.Show(owner, "Choose a backup in the list first.", "Restore"); return; }
        if (!TravelActions.Allowed(Permission.ManageSettings)) return;
        try
        {
            // The manifest is read before asking, so the question names when and on which computer
            // the backup was made; an unreadable backup ends in the warning below.
            var manifest = AppBackup.ReadManifest(backup.Path);
            if (!Ops.Confirm(owner, L.F("Restore the backup made {0} on {1}?\n\nEverything entered since then is replaced. The current data is kept aside, and the program starts again.",
                    Fmt.DateTime(manifest.CreatedUtc.ToLocalTime()), manifest.Computer), "Restore")) return;
            // Restore returns where the data from before was put aside; that path goes into the
            // audit entry and the message before the program restarts.
            var previous = AppBackup.Restore(backup.Path, AppSettings.Load());
            AuditTrail.Write("Backup restored", Path.GetFileName(backup.Path), previous);
            Ops.Show(owner, L.T("The backup is restored. The data from before is kept in ") + previous, "Restore");
            (Application.Current as App)?.Restart();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Ops.Show(owner, ex.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Office()
    {
        var owner = Window.GetWindow(this);
        var office = OfficeClient.Current;
        Heading("This PC", "One PC in the office keeps the data; the others work on it over the network.");
        _body.Children.Add(PageKit.Muted(office is null ? L.T("This PC works on its own data.")
            : L.F("This PC works on the office server {0} ({1}).", office.Config.ServerName, office.Config.Host)));
        Buttons(
            PageKit.Primary("Connect to an office server", () =>
            {
                if (!TravelActions.Allowed(Permission.ManageSettings)) return;
                var connect = new OfficeConnectWindow { Owner = owner };
                if (connect.ShowDialog() != true) return;
                // The chosen connection is saved and made the current office client, with this
                // page's dispatcher as its UI context; then it is recorded and the program
                // restarts so the user signs in there.
                connect.Result.Save();
                OfficeClient.Use(connect.Result).Ui = new DispatcherSynchronizationContext(Dispatcher);
                AuditTrail.Write("Office server connected", connect.Result.ServerName, connect.Result.Host);
                Ops.Show(owner, "This PC now works on the office server. Sign in there: the program starts again.", "Office network");
                (Application.Current as App)?.Restart();
            }),
            PageKit.Plain("Leave the office server", () =>
            {
                // Does nothing when this PC has no office client.
                if (office is null || !TravelActions.Allowed(Permission.ManageSettings)) return;
                if (!Ops.Confirm(owner, "Work on this PC's own data again? The program starts again.", "Office network")) return;
                // Marks the stored connection disabled, so after the restart this PC works on its
                // own data.
                var config = OfficeConfig.Load();
                config.Enabled = false;
                config.Save();
                AuditTrail.Write("Office server left", config.ServerName);
                OfficeClient.Leave();
                (Application.Current as App)?.Restart();
            }));

        Heading("The office server", "Make this PC the one that keeps the office's data. It must stay on while the others work.");
        // The server box appears only when the server's task exists and its info can be read.
        if (OfficeSetup.TaskExists() && OfficeSetup.ReadInfo() is { } info)
            _body.Children.Add(Detail.Box(L.F("This PC is the office server {0}. Its code is {1}: each PC that connects shows the same code.", info.Name, info.Code), NxColors.SuccessSoft));
        Buttons(
            PageKit.Plain("Make this PC the office server", () =>
            {
                if (!TravelActions.Allowed(Permission.ManageSettings)) return;
                try
                {
                    // An unknown process path is passed as an empty string. Build runs whether the
                    // install worked or not, so the box above shows the outcome.
                    var made = OfficeSetup.Install(Environment.ProcessPath ?? "", AppPaths.LocalFolder);
                    AuditTrail.Write("Office server installed", made.Name, made.Code);
                    Ops.Show(owner, L.F("This PC is the office server. Its code is {0}.", made.Code), "Office network");
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    Ops.Show(owner, ex.Message, "Office network", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Build();
            }),
            PageKit.Plain("Stop being the office server", () =>
            {
                if (!TravelActions.Allowed(Permission.ManageSettings) || !Ops.Confirm(owner, "Stop the office server on this PC? The other PCs can no longer reach the office's data.", "Office network")) return;
                // The removal is recorded only when Uninstall returns without an exception.
                try { OfficeSetup.Uninstall(); AuditTrail.Write("Office server removed"); }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
                {
                    Ops.Show(owner, ex.Message, "Office network", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Build();
            }));
    }

    private void Audit()
    {
        Heading("Audit log", "Who did what, and when. Each entry is linked to the one before it, so a changed entry shows.");
        // Unlike the other sections, this one hides the log itself without the permission, not
        // only the changes.
        if (!AccessControl.Can(Permission.ManageSettings))
        {
            _body.Children.Add(PageKit.Muted(L.T("Only an Administrator can see the audit log.")));
            return;
        }
        List<AuditEntry> all;
        bool intact;
        // A read failure shows its message and ends the section; intact tells whether the chain of
        // entries checked out.
        try { all = AuditTrail.Read(out intact); }
        catch (InvalidOperationException ex) { _body.Children.Add(Detail.Box(ex.Message, NxColors.WarningSoft)); return; }
        if (!intact) _body.Children.Add(Detail.Box("The audit log has been changed outside the program: an entry is missing or altered.", NxColors.DangerSoft));
        var grid = PageKit.Grid();
        grid.Columns.Add(PageKit.Text("Time", nameof(AuditEntry.TimeLocal), 150));
        grid.Columns.Add(PageKit.Text("User", nameof(AuditEntry.UserText), 170));
        grid.Columns.Add(PageKit.Text("Action", nameof(AuditEntry.Action), 180, true));
        grid.Columns.Add(PageKit.Text("Target", nameof(AuditEntry.Target), 160));
        grid.Columns.Add(PageKit.Text("Detail", nameof(AuditEntry.Detail), star: true));
        grid.Columns.Add(PageKit.Badge("Result", nameof(AuditEntry.Result), 90));
        grid.MaxHeight = 560;
        // An empty Id means every result; the combo's own callback does nothing, because Fill is
        // wired to SelectionChanged below.
        var show = Layout.Combo(200, new[] { new Pick("", L.T("All")), new Pick(AuditResult.Ok, L.T(AuditResult.Ok)), new Pick(AuditResult.Failed, L.T(AuditResult.Failed)),
            new Pick(AuditResult.Denied, L.T(AuditResult.Denied)), new Pick(AuditResult.Declined, L.T(AuditResult.Declined)) }, () => { });
        void Fill()
        {
            var only = (show.SelectedItem as Pick)?.Id ?? "";
            // Shows the newest 2000 matching entries by sequence number, newest first; with 3000
            // Ok entries and the Ok filter, the oldest 1000 are left out.
            grid.ItemsSource = all.Where(e => only.Length == 0 || e.Result == only).OrderByDescending(e => e.Seq).Take(2000).ToList();
        }
        show.SelectionChanged += (_, _) => Fill();
        Fill();
        // The wide grid lifts the body's width limit; the next Build sets it back.
        _body.MaxWidth = double.PositiveInfinity;
        _body.Children.Add(Layout.Filters(show));
        _body.Children.Add(PageKit.Card(grid, new Thickness(0)));
    }
}
