/*
 * Builds a centred placeholder that stacks a grey round badge holding an icon-font glyph, a bold
 * title and a wrapped muted message; callers only set the three text properties.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>What an empty list shows: a glyph in a circle, a title and a message.</summary>
public sealed class EmptyState : StackPanel
{
    private readonly TextBlock _glyph = new() { FontFamily = NxColors.IconFont, FontSize = 26, Foreground = NxColors.Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4) };
    private readonly TextBlock _message = new() { FontSize = 13, Foreground = NxColors.Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 420 };

    public EmptyState()
    {
        Margin = new Thickness(24, 40, 24, 40);
        HorizontalAlignment = HorizontalAlignment.Center;
        // A corner radius of half the 64-pixel side turns the border into a circle.
        Children.Add(new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), Background = NxColors.NeutralSoft, Child = _glyph });
        Children.Add(_title);
        Children.Add(_message);
    }

    public string Glyph { get => _glyph.Text; set => _glyph.Text = value; }
    /// <summary>
    /// Title and Message pass their text through L.T, so the getters return the translated text
    /// rather than what was set; Glyph is shown as given.
    /// </summary>
    public string Title { get => _title.Text; set => _title.Text = L.T(value); }
    public string Message { get => _message.Text; set => _message.Text = L.T(value); }
}
