/*
 * Lets the user pick an office server, either from those answering a network search or by probing
 * a typed address. It then asks them to confirm a short code derived from the server's
 * fingerprint. Both routes end in Choose, which stores name, host, port and normalized fingerprint
 * in the window's fields and clears the confirmation tick, so every new choice needs a fresh
 * comparison. OnSave requires a 64-character fingerprint and the tick, tests the connection, and
 * only then sets Result and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Services.Office;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>The server to work against — chosen by searching the network, or by its address (for the VPN).</summary>
public sealed class OfficeConnectWindow : EditorWindow
{
    /// <summary>
    /// Stays null until OnSave succeeds; read it only after the dialog returned true.
    /// </summary>
    public OfficeConfig Result { get; private set; } = null!;

    private readonly ListBox _found = new() { MinHeight = 90, MaxHeight = 180, Margin = new Thickness(0, 6, 0, 6) };
    private readonly TextBox _address, _port;
    private readonly CheckBox _matches;
    private readonly TextBlock _searchNote = new() { FontSize = 12, Foreground = NxColors.Muted, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _code = new()
    {
        FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text, Margin = new Thickness(0, 4, 0, 4),
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
    };

    /// <summary>
    /// An empty fingerprint means no server is chosen yet. ShowCode and OnSave both treat any
    /// length other than 64 as not chosen.
    /// </summary>
    private string _fingerprint = "", _name = "", _host = "";
    private int _portNumber = OfficeWire.Port;

    public OfficeConnectWindow()
        : base("Connect to an office server", 680)
    {
        Subtitle = "This PC will then work on the office's data on the server. Its own data is kept and used again if you disconnect.";
        SaveButton.Content = L.T("Connect");

        Section("1. Find the server", "Office servers on this network answer by themselves.");
        var search = PageKit.Plain("Search the Network", () => _ = SearchAsync());
        AddElement(Layout.Row(search, _searchNote), stretch: true);
        AddElement(_found, stretch: true);
        _found.SelectionChanged += (_, _) =>
        {
            // Only items whose Tag is a FoundServer call Choose. Clearing the list leaves
            // SelectedItem null, so the previous choice stays.
            if (_found.SelectedItem is ListBoxItem { Tag: FoundServer s }) Choose(s.Name, s.Address, s.Port, s.Fingerprint);
        };

        Section("Or type its address", "For example from home over the VPN: the server's office address.");
        _address = Field("Address (IP or computer name)", Text("", 120));
        _port = Field("Port", Text(OfficeWire.Port.ToString(), 5));
        AddElement(Layout.Row(PageKit.Plain("Check This Address", () => _ = ProbeAsync())), stretch: true);

        Section("2. Compare the code", "Open Settings › Office network on the server PC: it shows the same code. If it is different, do not connect.");
        AddElement(_code, stretch: true);
        _matches = Check("The code is the same as on the server PC");
        AddElement(_matches, stretch: true);

        ShowCode();
        // A search starts as soon as the window loads, as a fire-and-forget task.
        Loaded += (_, _) => _ = SearchAsync();
    }

    private void Choose(string name, string host, int port, string fingerprint)
    {
        // Unticking here means a tick given for one server never carries over to another.
        _name = name; _host = host; _portNumber = port; _fingerprint = OfficeWire.Normalize(fingerprint);
        _matches.IsChecked = false;
        ShowCode();
    }

    private void ShowCode()
    {
        // The probe route passes an empty name, so only the host appears in brackets after the
        // short code.
        _code.Text = _fingerprint.Length == 64
            ? OfficeWire.ShortCode(_fingerprint) + "   (" + (_name.Length > 0 ? _name + ", " : "") + _host + ")"
            : "—";
        _matches.IsEnabled = _fingerprint.Length == 64;
    }

    private async Task SearchAsync()
    {
        _searchNote.Text = L.T("Searching…");
        _found.Items.Clear();
        // Discovery runs on a pool thread. After the await, execution is back on the UI thread, so
        // the list items can be added here.
        var found = await Task.Run(() => OfficeClient.Discover(1500, null));
        foreach (var s in found)
            _found.Items.Add(new ListBoxItem
            {
                Content = s.Name + "   ·   " + s.Address + "   ·   " + L.T("code") + " " + s.Code
                          + (s.Version != AppInfo.Version ? "   ·   " + L.F("version {0}", s.Version) : ""),
                Tag = s,
            });
        _searchNote.Text = found.Count == 0
            ? L.T("No server answered. Check that the server PC is on, or type its address below (over a VPN, searching does not work).")
            : L.F("{0} server(s) found. Click one.", found.Count);
        // A single result is selected automatically, which fires SelectionChanged and so calls
        // Choose.
        if (found.Count == 1) _found.SelectedIndex = 0;
    }

    private async Task ProbeAsync()
    {
        string host = _address.Text.Trim();
        if (host.Length == 0) { ShowError("Type the server's address."); return; }
        if (!int.TryParse(_port.Text.Trim(), out int port) || port is < 1 or > 65535)
        { ShowError("The port must be a number (normally 45830)."); return; }

        try
        {
            // On any of the caught failure kinds the message is shown and the earlier choice is
            // kept; for an AggregateException the inner message is shown. Other exceptions are not
            // caught.
            string fingerprint = await Task.Run(() => OfficeClient.ProbeFingerprint(host, port));
            Choose("", host, port, fingerprint);
        }
        catch (Exception ex) when (ex is OfficeException or System.Security.Authentication.AuthenticationException or IOException or System.Net.Sockets.SocketException or AggregateException)
        {
            ShowError(L.T("No office server answered at this address: ") + (ex is AggregateException a ? a.InnerException?.Message : ex.Message));
        }
    }

    protected override void OnSave()
    {
        if (_fingerprint.Length != 64) { ShowError("Find the server first, or type its address and click Check This Address."); return; }
        if (_matches.IsChecked != true) { ShowError("Compare the code with the one on the server PC, then tick the box."); return; }

        var config = new OfficeConfig { Enabled = true, Host = _host, Port = _portNumber, Fingerprint = _fingerprint, ServerName = _name };

        // Test once over the connection before anyone starts working on it.
        try
        {
            // The test runs synchronously, and only OfficeException is caught. A server that is
            // not ready stops the connection, and a version mismatch needs the user's consent. The
            // name the server reports replaces the one from the search, or the empty one from the
            // probe.
            var (name, version, ready) = OfficeClient.Test(config);
            if (!ready) { ShowError("The server has no accounts yet. Set it up first on the server PC."); return; }
            if (version != AppInfo.Version
                && !Ops.Confirm(this, L.F("The server runs version {0}, this PC {1}. Install the same version everywhere. Connect anyway?", version, AppInfo.Version), "Office server"))
                return;
            config.ServerName = name;
        }
        catch (OfficeException ex) { ShowError(ex.Message); return; }

        // Result is set before DialogResult, because setting DialogResult closes the window.
        Result = config;
        DialogResult = true;
    }
}
