using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ZalveRo.Ui;

/// <summary>A date and an HH:mm time, side by side.</summary>
public sealed class DateTimeInput : StackPanel
{
    private readonly DatePicker _date = new() { Width = 138 };
    private readonly TextBox _time = new() { Width = 64, MaxLength = 5, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, Tag = "HH:mm" };
    private bool _setting;

    public event Action? Changed;

    public DateTimeInput()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(_date);
        Children.Add(_time);
        _date.SelectedDateChanged += (_, _) => Raise();
        _time.TextChanged += (_, _) => Raise();
    }

    private void Raise()
    {
        if (!_setting) Changed?.Invoke();
    }

    private TimeSpan? Time => TimeSpan.TryParseExact(_time.Text.Trim(), ["h\\:mm", "hh\\:mm", "hhmm"], CultureInfo.InvariantCulture, out var t)
                              && t < TimeSpan.FromDays(1) ? t : null;

    /// <summary>The time box reads as a time, whether or not a date is chosen.</summary>
    public bool HasValidTime => Time is not null;

    /// <summary>A date is chosen and a valid time entered.</summary>
    public bool HasTime => _date.SelectedDate is not null && Time is not null;

    /// <summary>The date and time; the date alone at midnight while no time is entered. Null without a date.</summary>
    public DateTime? Value
    {
        get => _date.SelectedDate is { } d ? d.Date + (Time ?? TimeSpan.Zero) : null;
        set
        {
            _setting = true;
            _date.SelectedDate = value?.Date;
            _time.Text = value is { } v ? v.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            _setting = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Sets the date and leaves the time as it is.</summary>
    public void SetDate(DateTime d) => _date.SelectedDate = d.Date;
}
