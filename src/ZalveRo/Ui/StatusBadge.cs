/*
 * Shows a rounded pill whose text comes from the Text dependency property. Every change of Text
 * runs Update, which hides the badge when the text is empty, translates the word and picks a
 * colour pair from it. Once Paint is called, Update still translates the text but no longer
 * recolours the badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>A small coloured pill with a state word. Its colours follow the word unless painted.</summary>
public sealed class StatusBadge : Border
{
    /// <summary>
    /// The change callback makes both bound and direct sets refresh the badge.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(StatusBadge), new PropertyMetadata("", (d, _) => ((StatusBadge)d).Update()));

    private readonly TextBlock _text = new() { FontSize = 12, FontWeight = FontWeights.SemiBold };
    private bool _painted;

    public StatusBadge()
    {
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(9, 2, 9, 3);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Child = _text;
        Update();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public void Paint(Brush strong, Brush soft)
    {
        _painted = true;
        _text.Foreground = strong;
        Background = soft;
    }

    private void Update()
    {
        var word = Text ?? "";
        // Null or empty text collapses the badge so it takes no space.
        Visibility = word.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _text.Text = L.T(word);
        if (_painted) return;
        // Matching uses the untranslated word as exact strings; only the Expires case compares
        // against the translated prefix, and any other word falls back to neutral grey.
        var (strong, soft) = word switch
        {
            "Paid" or "Issued" or "Valid" or "Received from customer" or "Received from supplier" => (NxColors.Success, NxColors.SuccessSoft),
            "Unpaid" or "Over limit" or "Expired" or "No passport" or "Cancelled" or "Void" or "Refunded" or "Not issued" => (NxColors.Danger, NxColors.DangerSoft),
            "Part paid" or "Owes" or "Reserved" or "Deposit" or "Not checked" or "Refund" => (NxColors.Warning, NxColors.WarningSoft),
            "Credit" or "Changed" or "Reissued" or "Reissue" or "Paid to supplier" or "Paid back to customer" => (NxColors.Primary, NxColors.PrimarySoft),
            _ when word.StartsWith(L.T("Expires"), StringComparison.Ordinal) => (NxColors.Warning, NxColors.WarningSoft),
            _ => (NxColors.Neutral, NxColors.NeutralSoft)
        };
        _text.Foreground = strong;
        Background = soft;
    }
}
