using System.Windows.Media;

namespace ZalveRo.Ui;

/// <summary>
/// One slice of a chart: a label, a value, and the colour it is drawn in.
/// </summary>
public sealed record ChartSlice(string Label, double Value, Brush Brush);
