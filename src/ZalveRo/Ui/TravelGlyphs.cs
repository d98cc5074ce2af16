/*
 * Names the icon characters the travel office screens draw, one code point each; several repeat
 * values found in Glyphs under the same names.
 */
namespace ZalveRo.Ui;

/// <summary>Segoe Fluent Icons / Segoe MDL2 Assets code points used by the travel office.</summary>
public static class TravelGlyphs
{
    public const string Plane = "\uE709";
    /// <summary>
    /// Ticket and Money hold the same code point, so the two render as the same icon.
    /// </summary>
    public const string Ticket = "\uE8C7";
    public const string People = "\uE716";
    public const string Person = "\uE77B";
    public const string Money = "\uE8C7";
    public const string Refund = "\uE7A7";
    public const string Building = "\uE731";
    public const string Globe = "\uE774";
    public const string Chart = "\uE9D2";
    public const string Settings = "\uE713";
    public const string Mail = "\uE715";
    public const string Print = "\uE749";
    /// <summary>
    /// Pdf shares its code point with Glyphs.Document.
    /// </summary>
    public const string Pdf = "\uE8A5";
    public const string Paste = "\uE77F";
    public const string Clock = "\uE823";
    public const string Warning = "\uE7BA";
    public const string Passport = "\uE8D4";
    public const string Calendar = "\uE787";
    public const string Add = "\uE710";
    public const string Receipt = "\uE8EF";
}
