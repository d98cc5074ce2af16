using System.Windows;
using System.Windows.Threading;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>The status window's other half: reading what the page says, and saving the status.</summary>
public sealed partial class FlightStatusWindow
{
    /// <summary>Reads the page's text and fills in the status it shows; a flight as on the ticket saves and closes by itself.</summary>
    private async Task ReadPage()
    {
        if (!_ready || _readingPage) return;
        _readingPage = true;
        try
        {
            string text = System.Text.Json.JsonSerializer.Deserialize<string>(
                await _web.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";
            var r = GoogleFlight.Read(text, _s);
            if (!r.Found)
            {
                _reading.Text = L.F("The page does not show {0} yet. Answer the page if it asks something, or choose the status yourself.", _s.Flight);
                _reading.Foreground = NxColors.Muted;
                return;
            }
            (r.Alert switch
            {
                "Delayed" => _delayed, "Time changed" => _changed, "Early" => _early, "Cancelled" => _cancelled, _ => _onTime
            }).IsChecked = true;
            if (r.NewTime is { } t) _newTime.Value = t;
            if (r.Terminal.Length > 0) _terminal.Text = r.Terminal;
            if (r.Gate.Length > 0) _gate.Text = r.Gate;
            _reading.Text = r.Alert switch
            {
                "" => L.T("On time, as on the ticket."),
                "Cancelled" => L.T("Cancelled."),
                _ => L.T(r.Alert) + (r.NewTime is { } n ? ": " + Fmt.Time(n) : "")
            } + (r.Terminal.Length > 0 ? "  ·  " + L.T("Terminal") + " " + r.Terminal : "") + (r.Gate.Length > 0 ? "  ·  " + L.T("Gate") + " " + r.Gate : "");
            _reading.Foreground = r.Alert.Length == 0 ? NxColors.Success : NxColors.Danger;
            if (r.Alert.Length == 0 && AutoClose && !_autoDone)
            {
                _autoDone = true;
                SaveStatus(false);
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            _reading.Text = L.T("The page could not be read. Choose the status yourself.");
        }
        finally { _readingPage = false; }
    }

    /// <summary>Saves the status chosen as this flight's check, then closes.</summary>
    private void SaveStatus(bool whatsApp)
    {
        var onTime = _onTime.IsChecked == true;
        var alert = _delayed.IsChecked == true ? "Delayed" : _changed.IsChecked == true ? "Time changed"
            : _early.IsChecked == true ? "Early" : _cancelled.IsChecked == true ? "Cancelled" : "";
        if (alert is "Delayed" or "Time changed" or "Early" && (_newTime.Value is null || !_newTime.HasTime))
        {
            _error.Text = L.T("Enter the new departure date and time.");
            _error.Foreground = NxColors.Danger;
            return;
        }
        var key = FlightWatch.KeyOf(_s);
        var existing = FlightWatch.Checks.All().FirstOrDefault(c => c.Key == key);
        var check = existing is null ? new FlightCheck { Key = key } : FlightWatch.Checks.Get(existing.Id) ?? new FlightCheck { Key = key };
        check.Airline = _s.Airline; check.FlightNumber = _s.FlightNumber; check.From = _s.From; check.To = _s.To;
        check.BookedDeparture = _s.Departure;
        check.Alert = alert;
        check.Status = alert.Length > 0 ? alert : "Expected";
        check.ScheduledDeparture = alert == "Time changed" ? _newTime.Value : _s.Departure;
        check.ExpectedDeparture = alert is "Delayed" or "Early" or "Time changed" ? _newTime.Value : _s.Departure;
        check.DepartureTerminal = _terminal.Text.Trim();
        check.Gate = _gate.Text.Trim();
        check.Error = "";
        check.CheckedUtc = DateTime.UtcNow;
        check.Source = "Google";
        FlightWatch.Checks.Save(check);
        AuditTrail.Write("Flight status saved", _s.Flight + " " + _s.Departure.ToString("dd MMM"), alert.Length > 0 ? alert : "On time");

        Saved = true;
        SameAsTicket = onTime;
        SendWhatsApp = whatsApp;
        if (!AutoClose || whatsApp) { Close(); return; }
        _error.Text = L.T("Saved. This window closes by itself.");
        _error.Foreground = NxColors.Success;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => { timer.Stop(); if (IsLoaded) Close(); };
        timer.Start();
    }
}
