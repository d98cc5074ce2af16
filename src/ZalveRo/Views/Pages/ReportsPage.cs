/*
 * Builds a two-column reports screen in code: a list of report kinds on the left, and on the right
 * the controls for the selected kind and a list of recent saved reports. Choosing a kind runs
 * ShowSelected, which shows or hides the period, party and CSV controls and rebuilds the action
 * buttons. Kinds with a party produce a statement through TravelActions to view, save as PDF or
 * email. Other kinds are built and saved by TravelReports, logged to the audit trail and opened,
 * and then the recent list is reloaded. OnNavigatedTo runs ShowSelected and LoadRecent again so
 * the party choices and recent files match current data.
 */
namespace ZalveRo.Views.Pages;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

/// <summary>
/// The Reports desk: pick a report, pick what it is about (period, customer, supplier), then either
/// <b>View &amp; Print</b> (a statement opens for printing or saving to PDF) or <b>Create Report</b>
/// (every report, kept as a document in your reports folder).
/// </summary>
public sealed class ReportsPage : UserControl, INxPage
{
    private readonly TextBlock _subtitle;
    private readonly ListBox _kinds;
    private readonly PeriodPicker _period;
    /// <summary>
    /// Editable combo whose items are Pick records; Statement only goes ahead when SelectedItem is
    /// a Pick.
    /// </summary>
    private readonly ComboBox _party;
    private readonly TextBlock _partyLabel;
    /// <summary>
    /// Holds both the party label and the combo so ShowSelected can collapse them together.
    /// </summary>
    private readonly StackPanel _partyPanel;
    private readonly TextBlock _periodLabel;
    private readonly CheckBox _csv;
    private readonly TextBlock _selectedTitle;
    private readonly TextBlock _selectedText;
    private readonly TextBlock _status;
    /// <summary>
    /// Emptied and refilled on every selection, so it only holds the buttons for the current kind.
    /// </summary>
    private readonly StackPanel _buttons;
    private readonly StackPanel _recent;

    public ReportsPage()
    {
        _subtitle = new TextBlock
        {
            Text = L.T("Sales and profit, balances, statements, the ticket register, VAT, voids and refunds, departures and passports. They open in your browser, where you can print them or save them as PDF.")
        };

        _kinds = new ListBox { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
        foreach (ReportKind kind in TravelReports.All)
        {
            var item = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
            item.Children.Add(new TextBlock { Text = L.T(kind.Title), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text });
            item.Children.Add(new TextBlock { Text = L.T(kind.Description), FontSize = 12, Foreground = NxColors.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 });
            // The Tag carries the kind's Id, which Selected uses to find the kind again.
            _kinds.Items.Add(new ListBoxItem { Content = item, Tag = kind.Id, Padding = new Thickness(8, 4, 8, 4) });
        }
        // Hooked up before SelectedIndex is set at the end of the constructor, so that first
        // selection already fills the right-hand card.
        _kinds.SelectionChanged += (_, _) => ShowSelected();

        // The change callback does nothing; the range is read only when a button runs.
        _period = new PeriodPicker("This month", () => { });
        _party = new ComboBox { Width = 340, HorizontalAlignment = HorizontalAlignment.Left, IsEditable = true, IsTextSearchEnabled = true };
        _partyLabel = Label("Customer");
        _partyPanel = new StackPanel();
        _periodLabel = Label("Period");
        _csv = new CheckBox { Content = L.T("Also save a CSV copy for Excel"), IsChecked = false, Margin = new Thickness(0, 12, 0, 0) };
        _selectedTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text };
        _selectedText = PageKit.Muted("", 13);
        _status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        _recent = new StackPanel();

        var root = new Grid { Margin = new Thickness(28, 22, 28, 22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(PageKit.Header("Reports", _subtitle,
            PageKit.Plain("Open Reports Folder", () => Shell.OpenFolder(TravelReports.DefaultFolder))));

        var body = new Grid();
        // The list gets a fixed 440 column and a 16 gutter, and the detail card takes the rest.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var choice = new DockPanel();
        var chooseTitle = PageKit.CardTitle("Choose a report");
        DockPanel.SetDock(chooseTitle, Dock.Top);
        choice.Children.Add(chooseTitle);
        // As the last child of the DockPanel, the scroll viewer fills the space under the docked
        // title.
        choice.Children.Add(new ScrollViewer { Content = _kinds, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(PageKit.Card(choice));

        var configure = new StackPanel();
        configure.Children.Add(_selectedTitle);
        configure.Children.Add(_selectedText);
        _partyPanel.Children.Add(_partyLabel);
        _partyPanel.Children.Add(_party);
        configure.Children.Add(_partyPanel);
        configure.Children.Add(_periodLabel);
        configure.Children.Add(_period);
        configure.Children.Add(_csv);
        configure.Children.Add(_buttons);
        configure.Children.Add(_status);
        configure.Children.Add(Detail.Heading("Recent reports"));
        configure.Children.Add(_recent);
        var scroll = new ScrollViewer { Content = configure, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var detail = PageKit.Card(scroll);
        Grid.SetColumn(detail, 2);
        body.Children.Add(detail);

        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;

        // Raises SelectionChanged, which runs ShowSelected once during construction.
        _kinds.SelectedIndex = 0;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = L.T(text),
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = NxColors.Muted,
        Margin = new Thickness(0, 16, 0, 4)
    };

    public void OnNavigatedTo()
    {
        ShowSelected();
        LoadRecent();
    }

    /// <summary>
    /// Falls back to the first kind when nothing is selected or no Id matches. For example, a null
    /// SelectedItem gives a null tag, nothing matches, and All[0] is returned.
    /// </summary>
    private ReportKind Selected =>
        TravelReports.All.FirstOrDefault(x => x.Id == (_kinds.SelectedItem as ListBoxItem)?.Tag as string) ?? TravelReports.All[0];

    private void ShowSelected()
    {
        ReportKind kind = Selected;
        _selectedTitle.Text = L.T(kind.Title);
        _selectedText.Text = L.T(kind.Description)
            + (kind.UsesPeriod ? "" : L.T(" (shows today's position; the period is not used)."));
        // The chained assignment gives the picker and its label the same visibility.
        _period.Visibility = _periodLabel.Visibility = kind.UsesPeriod ? Visibility.Visible : Visibility.Collapsed;
        // The CSV option only applies to kinds without a party, because only Create passes it to
        // TravelReports.Save.
        _csv.Visibility = kind.Party.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (kind.Party.Length > 0)
        {
            _partyPanel.Visibility = Visibility.Visible;
            _partyLabel.Text = L.T(kind.Party == "supplier" ? "Supplier" : "Customer");
            // Remembers the current party's Id so the same party stays selected after the list is
            // rebuilt. When no new item has that Id, the selection clears.
            string keep = (_party.SelectedItem as Pick)?.Id ?? "";
            var choices = kind.Party == "supplier"
                ? TravelDb.Suppliers.All().OrderBy(s => s.Name).Select(s => new Pick(s.Id, s.Name)).ToList()
                : TravelDb.Customers.All().OrderBy(c => c.Name).Select(c => new Pick(c.Id, c.Name + (c.Active ? "" : "  (" + L.T("inactive") + ")"))).ToList();
            _party.ItemsSource = choices;
            _party.SelectedItem = choices.FirstOrDefault(p => p.Id == keep);
        }
        else
        {
            _partyPanel.Visibility = Visibility.Collapsed;
        }

        // Clearing first stops buttons from piling up when the selection changes again.
        _buttons.Children.Clear();
        if (kind.Party.Length > 0)
        {
            _buttons.Children.Add(PageKit.Primary("View & Print", () => Statement("view")));
            _buttons.Children.Add(PageKit.Plain("Save as PDF", () => Statement("pdf")));
            _buttons.Children.Add(PageKit.Plain("Email PDF", () => Statement("email")));
        }
        else
        {
            _buttons.Children.Add(PageKit.Primary("Create Report", Create));
        }
        // Wipes any message left by the previous kind.
        _status.Text = "";
    }

    private void Statement(string how)
    {
        ReportKind kind = Selected;
        // With no Pick chosen, a red prompt is shown and no document is made.
        if (_party.SelectedItem is not Pick chosen)
        {
            _status.Text = L.T(kind.Party == "supplier" ? "Choose the supplier." : "Choose the customer.");
            _status.Foreground = NxColors.Danger;
            return;
        }
        (DateTime from, DateTime to) = _period.Range;
        TravelActions.Doc doc = TravelActions.StatementDoc(kind.Party == "supplier", chosen.Id, from, to);
        // Any value other than "pdf" or "email" falls through to View.
        switch (how)
        {
            case "pdf":
                TravelActions.Pdf(doc);
                break;
            case "email":
                TravelActions.Email(doc);
                break;
            default:
                TravelActions.View(doc);
                break;
        }
        // Clears the text but leaves whatever colour was set before.
        _status.Text = "";
    }

    private void Create()
    {
        ReportKind kind = Selected;
        (DateTime from, DateTime to) = _period.Range;
        try
        {
            // The finally block turns the busy state off again, even for exceptions this method
            // does not catch.
            Shell.Busy(true);
            // The period description and the logo go into the built report along with the range.
            ReportHtml report = TravelReports.Build(kind.Id, from, to, _period.Describe(), Shell.Logo());
            // IsChecked is nullable, so comparing with true treats an unset box as unticked.
            string path = TravelReports.Save(report, L.T(kind.Title), TravelReports.DefaultFolder, _csv.IsChecked == true);
            // Only kinds that use a period record the period description in the audit entry.
            AuditTrail.Write("Report created", kind.Title, kind.UsesPeriod ? _period.Describe() : "", AuditResult.Ok);
            _status.Text = L.T("Saved ") + Path.GetFileName(path) + L.T(" in Documents › Lordanex-IT Travel Reports.");
            _status.Foreground = NxColors.Success;
            // Opens the saved file straight away, with this page's window as owner.
            Shell.Open(Window.GetWindow(this), path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = L.T("Could not save the report: ") + ex.Message;
            _status.Foreground = NxColors.Danger;
        }
        finally
        {
            Shell.Busy(false);
        }
        // Runs after both success and a caught failure, so the list always shows what is on disk.
        LoadRecent();
    }

    private void LoadRecent()
    {
        _recent.Children.Clear();
        try
        {
            // A missing folder gives an empty list instead of an exception. Otherwise the newest
            // eight .html files by last write time are kept.
            var files = !Directory.Exists(TravelReports.DefaultFolder)
                ? new List<FileInfo>()
                : new DirectoryInfo(TravelReports.DefaultFolder).GetFiles("*.html").OrderByDescending(f => f.LastWriteTime).Take(8).ToList();
            if (files.Count == 0)
                _recent.Children.Add(PageKit.Muted("No reports yet.", 12.5));
            foreach (var file in files)
            {
                // Copied into a local so each link's lambda opens its own file.
                string path = file.FullName;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = Fmt.When(file.LastWriteTime), FontSize = 12, Foreground = NxColors.Muted, VerticalAlignment = VerticalAlignment.Center });
                // The timestamp docks right, and the link added next fills the rest of the row.
                DockPanel.SetDock(row.Children[0], Dock.Right);
                var open = PageKit.LinkButton(Path.GetFileNameWithoutExtension(file.Name), () => Shell.Open(Window.GetWindow(this), path));
                open.HorizontalAlignment = HorizontalAlignment.Left;
                row.Children.Add(open);
                _recent.Children.Add(row);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Listing recent reports is a convenience; ignore a folder we cannot read.
        }
    }
}
