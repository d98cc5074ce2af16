/*
 * Holds the shared palette as static brushes parsed from hex strings, plus the icon font that
 * other controls use.
 */
using System.Windows.Media;

namespace ZalveRo.Ui;

/// <summary>The program's colours, as frozen brushes, and the icon font.</summary>
public static class NxColors
{
    public static readonly SolidColorBrush Text = Make("#0F172A");
    public static readonly SolidColorBrush Muted = Make("#64748B");
    public static readonly SolidColorBrush Border = Make("#E2E8F0");
    public static readonly SolidColorBrush Primary = Make("#2563EB");
    public static readonly SolidColorBrush PrimarySoft = Make("#EFF6FF");
    public static readonly SolidColorBrush Danger = Make("#DC2626");
    public static readonly SolidColorBrush DangerSoft = Make("#FEE2E2");
    public static readonly SolidColorBrush Warning = Make("#D97706");
    public static readonly SolidColorBrush WarningSoft = Make("#FEF3C7");
    public static readonly SolidColorBrush Success = Make("#16A34A");
    public static readonly SolidColorBrush SuccessSoft = Make("#DCFCE7");
    public static readonly SolidColorBrush Neutral = Make("#475569");
    public static readonly SolidColorBrush NeutralSoft = Make("#F1F5F9");

    /// <summary>
    /// The comma-separated family list lets WPF fall back to the second font where the first is not
    /// installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static Brush Brush(string hex) => Make(hex);

    private static SolidColorBrush Make(string hex)
    {
        // ConvertFromString throws for text it cannot read as a colour, so a bad string passed to
        // Brush fails at the call.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only, which lets one instance be shared across controls and
        // threads.
        b.Freeze();
        return b;
    }
}
