/*
 * Lists the payment method names a user can choose from and defines the payment record, which
 * holds its number, date, kind, method and amount, and links by id to a customer, a supplier and,
 * optionally, a booking.
 */
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>
/// Payment methods a user can pick.
/// </summary>
public static class PaymentMethods
{
    public static readonly string[] All =
    {
        "Cash", "Card", "Bank transfer", "Cheque", "Online", "Other"
    };
}

public sealed class Payment : AppRecord
{
    public string Number { get; set; } = "";
    public DateTime Date { get; set; }
    public string Kind { get; set; } = "Received from customer";
    public string CustomerId { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string BookingId { get; set; } = "";          // optional link
    public string Method { get; set; } = "Cash";
    public decimal Amount { get; set; }
    public string Reference { get; set; } = "";
    public string Notes { get; set; } = "";
    public string ReceivedBy { get; set; } = "";
}
