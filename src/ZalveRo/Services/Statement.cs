using ZalveRo.Models;

namespace ZalveRo.Services;

/// <summary>
/// One row of a balance statement: the date, what kind of document it is, its number
/// and description, the amounts, the running balance, and the id of its booking.
/// </summary>
public sealed record StatementLine(DateTime Date,
                                   string Type,
                                   string Number,
                                   string Description,
                                   decimal Debit,
                                   decimal Credit,
                                   decimal Balance,
                                   string BookingId);

/// <summary>
/// A balance statement: the opening balance, the lines, and the closing balance.
/// </summary>
public sealed record Statement(decimal Opening, IReadOnlyList<StatementLine> Lines, decimal Closing);

/// <summary>
/// One report a user can open: its id, title and description, whether it uses a
/// period, and the party it is for, empty by default.
/// </summary>
public sealed record ReportKind(string Id,
                                string Title,
                                string Description,
                                bool UsesPeriod = true,
                                string Party = "");
