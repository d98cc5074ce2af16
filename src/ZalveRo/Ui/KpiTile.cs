/*
 * Shows one KPI as a bordered card: a coloured circle with a glyph on the left, and a large value,
 * a caption and an optional hint stacked on the right. Tone sets four colours at once: the card
 * background, its border, the circle fill and the glyph colour. Names it does not know fall back
 * to the default set. The hint line stays collapsed until Hint is given a non-empty string.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>A styled KPI tile — a coloured circle glyph + big value + caption.</summary>
public sealed class KpiTile : Border
{
    private readonly TextBlock _icon, _value, _caption, _hint;
    private readonly Border _circle;

    public KpiTile()
    {
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16, 14, 16, 14);
        Margin = new Thickness(0, 0, 14, 0);

        _icon = new TextBlock { FontFamily = NxColors.IconFont, FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A radius of 31 is half the 62-pixel width and height, which turns the border into a
        // circle.
        _circle = new Border { Width = 62, Height = 62, CornerRadius = new CornerRadius(31), Child = _icon };
        _value = new TextBlock { FontSize = 32, FontWeight = FontWeights.Bold, Foreground = NxColors.Text, LineHeight = 36 };
        _caption = new TextBlock { FontSize = 14.5, Foreground = NxColors.Text, TextWrapping = TextWrapping.Wrap };
        // The hint starts collapsed so it takes no space until Hint is set.
        _hint = new TextBlock { FontSize = 11.5, Foreground = NxColors.Muted, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var right = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_value); right.Children.Add(_caption); right.Children.Add(_hint);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The circle stays in column 0. The text stack fills the remaining star width and wraps
        // within it.
        Grid.SetColumn(right, 1); grid.Children.Add(_circle); grid.Children.Add(right);
        Child = grid;
        Tone = "blue";
    }

    public string Glyph { get => _icon.Text; set => _icon.Text = value; }
    /// <summary>
    /// Unlike Caption and Hint, Value is shown exactly as given, without passing through L.T.
    /// </summary>
    public string Value { get => _value.Text; set => _value.Text = value; }
    public string Caption { get => _caption.Text; set => _caption.Text = L.T(value); }
    /// <summary>
    /// Visibility is decided from the raw value: null or "" collapses the line, and any other
    /// string, even whitespace, shows it.
    /// </summary>
    public string Hint { get => _hint.Text; set { _hint.Text = L.T(value); _hint.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; } }

    private string _tone = "blue";
    public string Tone
    {
        get => _tone;
        set
        {
            // A name with no case here, such as "gray", is still stored but is painted with the
            // default colours.
            _tone = value;
            (string bg, string br, string circle, string fg) = value switch
            {
                "green" => ("#F0FDF4", "#BBF7D0", "#DCFCE7", "#16A34A"),
                "amber" => ("#FFFBEB", "#FDE68A", "#FEF3C7", "#F59E0B"),
                "red" => ("#FEF2F2", "#FECACA", "#FEE2E2", "#DC2626"),
                "purple" => ("#F5F3FF", "#DDD6FE", "#EDE9FE", "#7C3AED"),
                _ => ("#EFF6FF", "#BFDBFE", "#DBEAFE", "#2563EB"),
            };
            // The background and border go on the card itself; the circle and glyph are coloured
            // separately.
            Background = NxColors.Brush(bg);
            BorderBrush = NxColors.Brush(br);
            _circle.Background = NxColors.Brush(circle);
            _icon.Foreground = NxColors.Brush(fg);
        }
    }
}
