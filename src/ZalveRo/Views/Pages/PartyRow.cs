namespace ZalveRo.Views.Pages;

/// <summary>One row of the customers' or passengers' grid, its text built once before it is shown.</summary>
public sealed class PartyRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Sub { get; set; } = "";
    public string Contact { get; set; } = "";
    public string ContactSub { get; set; } = "";
    /// <summary>
    /// Display text only. CountValue, LastSort and BalanceValue carry the same figures for
    /// ordering, so set each text together with its number or the two will disagree.
    /// </summary>
    public string Count { get; set; } = "";
    /// <summary>The count as a number, for ordering.</summary>
    public int CountValue { get; set; }
    public string Last { get; set; } = "";
    /// <summary>The last date, for ordering.</summary>
    public DateTime LastSort { get; set; }
    public string Balance { get; set; } = "";
    /// <summary>The balance as a number, for ordering.</summary>
    public decimal BalanceValue { get; set; }
    public string State { get; set; } = "";
    /// <summary>Everything the filter searches, built once.</summary>
    public string Search { get; set; } = "";
}
