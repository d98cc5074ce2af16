/*
 * Draws one bar per label and value pair, scaled so the largest value fills the height left after
 * 20 pixels above for value text and 20 below for labels. SetData and each size change clear and
 * rebuild every child.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZalveRo.Ui;

/// <summary>Bars with their values above them and their labels below, drawn again when the size changes.</summary>
public sealed class BarChart : Canvas
{
    private IReadOnlyList<string> _labels = [];
    private IReadOnlyList<double> _values = [];

    public Brush BarBrush { get; set; } = NxColors.Primary;
    public string Format { get; set; } = "#,0";

    public BarChart() => SizeChanged += (_, _) => Draw();

    public void SetData(IReadOnlyList<string> labels, IReadOnlyList<double> values)
    {
        _labels = labels;
        _values = values;
        Draw();
    }

    private void Draw()
    {
        Children.Clear();
        var n = Math.Min(_labels.Count, _values.Count);
        // Extra entries in the longer list are ignored. With no pairs or too little size nothing
        // is drawn, so data set before layout first appears on a later size change.
        if (n == 0 || ActualWidth <= 0 || ActualHeight <= 40) return;
        var max = Math.Max(1, _values.Take(n).Max());
        var slot = ActualWidth / n;
        var room = ActualHeight - 40;
        for (var i = 0; i < n; i++)
        {
            // Negative values draw empty bars but keep their value text. With a height of 240,
            // room is 200, so a value of 50 against a max of 100 gives h = 100 and a bar top at
            // 120.
            var h = Math.Max(0, _values[i]) / max * room;
            var bar = new Rectangle { Width = slot * 0.56, Height = h, Fill = BarBrush, RadiusX = 4, RadiusY = 4 };
            SetLeft(bar, i * slot + slot * 0.22);
            SetTop(bar, 20 + room - h);
            Children.Add(bar);
            Children.Add(Label(_values[i].ToString(Format, CultureInfo.InvariantCulture), i * slot, 20 + room - h - 18, slot, NxColors.Text));
            Children.Add(Label(_labels[i], i * slot, ActualHeight - 18, slot, NxColors.Muted));
        }
    }

    private static TextBlock Label(string text, double left, double top, double width, Brush color)
    {
        var t = new TextBlock { Text = text, Width = width, TextAlignment = TextAlignment.Center, FontSize = 11.5, Foreground = color };
        SetLeft(t, left);
        SetTop(t, top);
        return t;
    }
}
