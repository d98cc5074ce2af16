/*
 * Builds a clickable tile as a Button: a three-column grid holds a coloured square with a glyph, a
 * title and subtitle stack, and a chevron. The default Button look is replaced by a template built
 * in code: a white rounded border named "Chrome" around a ContentPresenter, with triggers for
 * hover and disabled states. The Tone setter maps a tone name to the square's fill, the title
 * colour and the glyph colour. Any unknown name gets the default colours. The constructor sets
 * Tone last so the tile is painted before any caller picks a tone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>
/// A rounded pill button — a solid coloured icon square on the left + title/subtitle and a
/// chevron. Colours come from <see cref="Tone"/>.
/// </summary>
public sealed class ActionTile : Button
{
    /// <summary>
    /// Kept as fields so the Glyph, Title, Subtitle and Tone setters can restyle the parts after
    /// construction.
    /// </summary>
    private readonly TextBlock _icon, _title, _subtitle;
    private readonly Border _square;

    public ActionTile()
    {
        Cursor = Cursors.Hand;
        // The right margin spaces tiles apart when they are placed side by side.
        Margin = new Thickness(0, 0, 14, 0);
        Height = 70;
        Focusable = true;

        _icon = new TextBlock { FontFamily = NxColors.IconFont, FontSize = 24, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The left corners use 9, one less than the chrome's radius of 10 with its 1-pixel border,
        // so the square sits flush in the rounded left edge. The right corners stay square where
        // the text begins.
        _square = new Border { Width = 70, CornerRadius = new CornerRadius(9, 0, 0, 9), Child = _icon };
        _title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _subtitle = new TextBlock { FontSize = 12.5, Foreground = NxColors.Muted, TextTrimming = TextTrimming.CharacterEllipsis };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
        text.Children.Add(_title); text.Children.Add(_subtitle);
        var chevron = new TextBlock { Text = Glyphs.ChevronRight, FontFamily = NxColors.IconFont, FontSize = 12, Foreground = NxColors.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };

        var grid = new Grid();
        // The middle star column takes whatever width remains, so a long title or subtitle trims
        // with an ellipsis instead of pushing the chevron out.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1); Grid.SetColumn(chevron, 2);
        grid.Children.Add(_square); grid.Children.Add(text); grid.Children.Add(chevron);

        var template = new ControlTemplate(typeof(Button));
        // The name "Chrome" lets the hover setter reach this border by target name.
        var factory = new FrameworkElementFactory(typeof(Border), "Chrome");
        factory.SetValue(Border.BackgroundProperty, Brushes.White);
        factory.SetValue(Border.BorderBrushProperty, NxColors.Border);
        factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        // Inside a ControlTemplate a ContentPresenter picks up the button's Content on its own, so
        // the grid set below appears here.
        factory.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = factory;
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, NxColors.Brush("#93C5FD"), "Chrome"));
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        // This setter has no target name, so it dims the whole button rather than just the chrome.
        disabled.Setters.Add(new Setter(OpacityProperty, 0.55));
        template.Triggers.Add(hover); template.Triggers.Add(disabled);
        Template = template;

        Content = grid;
        // The _tone field starts as "blue" but assigns no brushes, so this call is what gives the
        // square and title their first colours.
        Tone = "blue";
    }

    public string Glyph { get => _icon.Text; set => _icon.Text = value; }
    /// <summary>
    /// The setter stores L.T(value), so the getter returns that result and not the string that was
    /// assigned.
    /// </summary>
    public string Title { get => _title.Text; set => _title.Text = L.T(value); }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = L.T(value); }

    private string _tone = "blue";
    public string Tone
    {
        get => _tone;
        set
        {
            // The name is stored as given. For example, "amber" is kept as "amber" but drawn with
            // the default colours, because this switch has no case for it.
            _tone = value;
            (string fill, string titleHex, Brush glyph) = value switch
            {
                "green" => ("#16A34A", "#15803D", Brushes.White),
                "purple" => ("#7C3AED", "#6D28D9", Brushes.White),
                "gray" => ("#E2E8F0", "#0F172A", NxColors.Text),
                _ => ("#2563EB", "#1D4ED8", Brushes.White),
            };
            _square.Background = NxColors.Brush(fill);
            _title.Foreground = NxColors.Brush(titleHex);
            // Gray is the only tone whose glyph is not white.
            _icon.Foreground = glyph;
        }
    }
}
