/*
 * One row of changes prepared for display: text fields ready to show, with a typed date and
 * decimal kept beside the formatted When and Amount strings. Every string property defaults to
 * empty rather than null.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Pages;

public sealed class ChangeRow
{
    public string Id { get; init; } = "";
    public string Number { get; init; } = "";
    public string When { get; init; } = "";
    public DateTime Sort { get; init; }
    public string Kind { get; init; } = "";
    public string Ticket { get; init; } = "";
    public string Passenger { get; init; } = "";
    public string Booking { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Amount { get; init; } = "";
    public decimal AmountValue { get; init; }
    public string Search { get; init; } = "";
}
