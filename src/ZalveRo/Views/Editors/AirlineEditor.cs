using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Ui;
using ZalveRo.Services;

namespace ZalveRo.Views.Editors;

/// <summary>
/// An airline, added or edited: its code, ticket prefix, name and whether it is active.
/// The name is required.
/// </summary>
public sealed class AirlineEditor : EditorWindow
{
    readonly Airline _a;
    readonly TextBox _code, _name, _prefix;
    readonly CheckBox _active;

    /// <summary>
    /// Null means adding. The editor then works on a fresh Airline.
    /// </summary>
    public AirlineEditor(Airline a) : base(a == null ? "Add Airline" : L.T("Edit ") + a.Name, 560)
    {
        _a = a ?? new Airline();
        _code = Field<TextBox>("Code", Text(_a.Code, 2), required: false, hint: "Two characters, e.g. SV, EK, 6E");
        _prefix = Field<TextBox>("Ticket prefix", Text(_a.TicketPrefix, 3), required: false,
            hint: "The first 3 digits of its tickets, e.g. 065");
        _name = Field<TextBox>("Name", Text(_a.Name, 80), required: true);
        _active = Field<CheckBox>("Status", Check("Active", _a.Active));
        // An existing airline opens on Name, a new one on Code.
        Loaded += (_, _) => (_a.Code.Length > 0 ? (UIElement)_name : _code).Focus();
    }

    protected override void OnSave()
    {
        // An airline with an Id is edited on its stored record when one is found, otherwise on the
        // copy given. A new airline has an empty Id.
        var a = _a.Id.Length > 0 ? TravelDb.Airlines.Get(_a.Id) ?? _a : _a;
        // The fields are stored as typed, without trimming.
        a.Code = _code.Text; a.Name = _name.Text; a.TicketPrefix = _prefix.Text; a.Active = _active.IsChecked == true;
        Commit("Save airline", _ => TravelOps.SaveAirline(a));
    }
}

/// <summary>
/// An airport, added or edited. About 200 airports are built in; this is for the missing
/// ones and for changing how a city or airport name is written.
/// </summary>
public sealed class AirportEditor : EditorWindow
{
    readonly Airport _a;
    readonly TextBox _code, _city, _name, _country;

    public AirportEditor(Airport a, string code = "") : base(a == null ? "Add Airport" : L.T("Edit ") + a.Code, 560)
    {
        // The code argument pre-fills a new airport's code.
        _a = a ?? new Airport { Code = code };
        Subtitle = "About 200 airports are built in. Add an airport here when the e-ticket shows only its code, or to change how its city or name is written.";
        _code = Field<TextBox>("Code", Text(_a.Code, 3), required: false, hint: "Three letters, e.g. JED");
        _city = Field<TextBox>("City", Text(_a.City, 60), required: false);
        _name = Field<TextBox>("Airport name", Text(_a.Name, 80), required: false, hint: "e.g. King Abdulaziz International");
        _country = Field<TextBox>("Country", Text(_a.Country, 40), required: false);
        // Focuses City whenever a code is present, a pre-filled one included.
        Loaded += (_, _) => (_a.Code.Length > 0 ? (UIElement)_city : _code).Focus();
    }

    protected override void OnSave()
    {
        var a = _a.Id.Length > 0 ? TravelDb.Airports.Get(_a.Id) ?? _a : _a;
        a.Code = _code.Text; a.City = _city.Text; a.Name = _name.Text; a.Country = _country.Text;

        Commit("Save airport", _ => TravelOps.SaveAirport(a));
    }
}

/// <summary>
/// A tiny one-field dialog that is not worth a file of its own: names a new period,
/// a list, etc. The caller decides what the single text value means.
/// </summary>
public sealed class TextPrompt : EditorWindow
{
    readonly TextBox _box;
    readonly bool _required;

    /// <summary>
    /// Trimmed, so whitespace-only input counts as empty.
    /// </summary>
    public string Value => _box.Text.Trim();

    public TextPrompt(string title, string label, string subtitle, string value = "", bool required = true, string ok = "OK")
        : base(title, 520)
    {
        Subtitle = subtitle;
        _required = required;
        SaveButton.Content = L.T(ok);
        _box = Field<TextBox>(label, Text(value, 200), required: required);
        Loaded += (_, _) => _box.Focus();
    }

    protected override void OnSave()
    {
        if (_required && Value.Length == 0) { ShowError("Please fill this in."); return; }
        DialogResult = true;
    }
}

/// <summary>A one-of-many choice — e.g. the template an export should start from.</summary>
public sealed class ChoicePrompt : EditorWindow
{
    readonly ComboBox _box;
    /// <summary>
    /// Null when nothing is selected, which includes text typed into an editable list that matches
    /// no entry.
    /// </summary>
    public Pick? Value => _box.SelectedItem as Pick;

    public ChoicePrompt(string title, string label, string subtitle, IEnumerable<Pick> choices, string ok = "OK")
        : base(title, 560)
    {
        Subtitle = subtitle;
        SaveButton.Content = L.T(ok);
        var items = choices.Cast<object>().ToList();
        _box = Field<ComboBox>(label, Choice(items, items.FirstOrDefault(), false), required: true);
        // Only lists of more than 12 choices become editable.
        _box.IsEditable = items.Count > 12;    // long lists type to filter
        _box.IsTextSearchEnabled = true;
        Loaded += (_, _) => _box.Focus();
    }

    protected override void OnSave()
    {
        if (Value == null) { ShowError("Please choose one."); return; }
        DialogResult = true;
    }
}

/// <summary>
/// Asks for a date range, e.g. when a report is exported. Starts at this year.
/// </summary>
public sealed class PeriodPrompt : EditorWindow
{
    readonly PeriodPicker _period;
    public DateTime From { get; private set; }
    public DateTime To { get; private set; }

    public PeriodPrompt(string title, string subtitle) : base(title, 560)
    {
        Subtitle = subtitle;
        SaveButton.Content = L.T("OK");
        // The change callback is empty because the range is read only at save.
        _period = Field<PeriodPicker>("Period", new PeriodPicker("This year", () => { }), required: true);
    }

    protected override void OnSave()
    {
        (From, To) = _period.Range;
        // Equal dates are rejected as well, not only an end before the start.
        if (To <= From) { ShowError("The end date is before the start date."); return; }
        DialogResult = true;
    }
}

/// <summary>
/// Composes a WhatsApp message and opens it in WhatsApp with the text pre-filled.
/// There is no server to send from: the operator presses Send (which is where they check
/// the message anyway), and the audit trail records that it was opened, to which number
/// and the start of what it said. The number defaults to the first of the given phones.
/// </summary>
public sealed class WhatsAppWindow : EditorWindow
{
    readonly ComboBox _to;
    readonly TextBox _text;
    readonly TextBlock _number = new()
    {
        FontSize = 12, Foreground = NxColors.Muted, Margin = new Thickness(0, -6, 0, 10),
    };

    public WhatsAppWindow(string title, IEnumerable<(string Name, string Phone)> phones, string message, string note = "")
        : base(title, 640)
    {
        Subtitle = note.Length > 0 ? note
            : "Check the message, then click Open WhatsApp. WhatsApp opens with the text ready; press Send there.";
        SaveButton.Content = L.T("Open WhatsApp");

        // The Pick's Id is the bare phone. Its text is "Name  ·  Phone", the form Phone compares
        // against.
        var items = phones.Select(p => new Pick(p.Phone, $"{p.Name}  ·  {p.Phone}")).Cast<object>().ToList();
        _to = Field<ComboBox>("Send to", Choice(items, items.FirstOrDefault(), true),
            required: true, hint: "Choose a number, or type one (with the country code, e.g. +966 5…)");
        if (items.Count == 0) _to.Text = "";   // a Pick whose Id is empty would block the typed number
        AddElement(_number, true);

        _text = Field<TextBox>("Message", new TextBox
        {
            Text = message, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 260, MaxHeight = 420, VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FlowDirection = Fmt.Settings.DocumentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        }, required: true);

        // Deferred because SelectionChanged fires before the combo's Text takes the new item, and
        // ShowNumber reads Text through Phone.
        _to.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ShowNumber));
        // Typing raises TextChanged in the combo's inner text box. It reaches the combo because
        // the event bubbles.
        _to.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => ShowNumber()));
        // Shows the status for the preselected number before any event fires.
        ShowNumber();
        // With a number preselected the cursor goes to the message, otherwise to the number box.
        Loaded += (_, _) => (items.Count > 0 ? (UIElement)_text : _to).Focus();
    }

    string Phone
    {
        get
        {
            // A ComboBox keeps the TEXT you typed in its editable box and the Pick's value
            // (the DISPLAY string) separately; reading .SelectedValue would lose anything typed.
            if (_to.SelectedItem is Pick p && _to.Text == p.Text) return p.Id;
            // Typed or edited text comes back raw; WhatsApp.Number works it into the number.
            return _to.Text;
        }
    }

    void ShowNumber()
    {
        // An empty result is treated as not a usable number, here and in OnSave.
        var wa = WhatsApp.Number(Phone, Fmt.Settings.PhoneCountryCode);
        _number.Text = wa.Length > 0
            ? L.T("WhatsApp number: ") + "+" + wa
            : Phone.Trim().Length == 0 ? L.T("No number yet.")
            : L.T("This is not a full international number. Add the country code, or set it in Settings › Documents › WhatsApp.");
        _number.Foreground = wa.Length > 0 ? NxColors.Muted : NxColors.Danger;
    }

    protected override void OnSave()
    {
        // Recomputed from the current text rather than relying on the status line.
        var wa = WhatsApp.Number(Phone, Fmt.Settings.PhoneCountryCode);
        if (wa.Length == 0) { ShowError("Enter the customer's WhatsApp number with the country code, for example +966 5X XXX XXXX."); return; }
        if (_text.Text.Trim().Length == 0) { ShowError("Write the message."); return; }
        // The trimmed text is what is sent and what the audit preview is cut from.
        var text = _text.Text.Trim();

        try
        {
            // UseShellExecute must be true for a link to open in its registered handler; without
            // it Process.Start tries to run the link as a file.
            Process.Start(new ProcessStartInfo(WhatsApp.AppLink(wa, text)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The app link could not be opened: open the web link instead.
            try { Process.Start(new ProcessStartInfo(WhatsApp.WebLink(wa, text)) { UseShellExecute = true }); }
            catch (Exception webError) when (webError is System.ComponentModel.Win32Exception or InvalidOperationException)
            { ShowError(L.T("Could not open WhatsApp: ") + webError.Message); return; }
        }
        // Written only after one of the links opened, since a failure returns above. The preview
        // keeps the first 80 characters plus "…".
        AuditTrail.Write("WhatsApp message opened", "+" + wa,
            text.Length > 80 ? text[..80] + "…" : text, AuditResult.Ok);
        DialogResult = true;
    }
}
