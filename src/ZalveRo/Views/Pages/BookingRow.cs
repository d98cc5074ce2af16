using System;

namespace ZalveRo.Views.Pages;

/// <summary>
/// One row of the bookings grid, its text built once before it is shown.
/// </summary>
public sealed class BookingRow
{
    /// <summary>
    /// Text fields start empty rather than null, so a field left unset shows blank.
    /// </summary>
    public string Id { get; init; } = "";
    public string Number { get; init; } = "";
    /// <summary>
    /// Ordering goes by Sort, not this text.
    /// </summary>
    public string When { get; init; } = "";
    public string Pnr { get; init; } = "";
    public string Gds { get; init; } = "";
    public string Passengers { get; init; } = "";
    public string Route { get; init; } = "";
    public string Customer { get; init; } = "";
    /// <summary>
    /// Ordering goes by FliesSort, not this text.
    /// </summary>
    public string Flies { get; init; } = "";
    /// <summary>
    /// Ordering uses TotalValue, because as text "100" sorts before "9".
    /// </summary>
    public string Total { get; init; } = "";
    /// <summary>The total as a number, for ordering.</summary>
    public decimal TotalValue { get; init; }
    /// <summary>The booking date, for ordering.</summary>
    public DateTime Sort { get; init; }
    /// <summary>The travel date, for ordering.</summary>
    public DateTime FliesSort { get; init; }
    public string Pay { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>Everything the filter searches, built once.</summary>
    public string Search { get; init; } = "";
}
