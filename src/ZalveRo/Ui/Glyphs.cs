/*
 * Gathers the icon characters the main screens draw, each a one-character string from the icon
 * fonts, so code picks an icon by name rather than repeating an escape sequence.
 */
namespace ZalveRo.Ui;

/// <summary>
/// Segoe Fluent Icons / Segoe MDL2 Assets code points used across the app.
/// </summary>
public static class Glyphs
{
    /// <summary>
    /// Being const, each value is copied into every assembly that uses it, so changing one means
    /// rebuilding those callers too.
    /// </summary>
    public const string Home = "\uE80F";
    public const string Car = "\uE804";
    public const string People = "\uE716";
    public const string Person = "\uE77B";
    public const string Switch = "\uE8AB";
    public const string Calendar = "\uE787";
    public const string MapPin = "\uE707";
    public const string Repair = "\uE90F";
    /// <summary>
    /// Same code point as TravelGlyphs.Ticket and TravelGlyphs.Money, so all three draw one icon.
    /// </summary>
    public const string Card = "\uE8C7";
    public const string Document = "\uE8A5";
    public const string Chart = "\uE9D2";
    public const string Settings = "\uE713";
    public const string Check = "\uE73E";
    public const string Lock = "\uE72E";
    public const string Work = "\uE821";
    public const string Save = "\uE74E";
    public const string ChevronRight = "\uE76C";
    public const string ChevronDown = "\uE70D";
    public const string Add = "\uE710";
    public const string Warning = "\uE7BA";
    public const string Info = "\uE946";
    public const string Clock = "\uE823";
    public const string Folder = "\uE8B7";
    public const string SignOut = "\uF3B1";
    public const string History = "\uE81C";
}
