namespace ZalveRo.Services;

// What a row in the audit list says. These spellings come from exactly one place: a second spelling
// is a filter that never matches.
public static class AuditResult
{
    public const string Ok = "OK";
    public const string Failed = "Failed";          // a login that did not work
    public const string Denied = "Denied";          // somebody tried something they are not allowed
    public const string Declined = "Declined";      // a machine that asked to sign in and was answered no
}

public enum LicenseMode { Unchecked, Trial, Licensed, Expired, ClockProblem, Blocked }

// The states a ticket can be in.
public static class PayStates
{
    public const string Paid = "Paid", PartPaid = "Part paid", Unpaid = "Unpaid", Credit = "Credit", Deposit = "Deposit", None = "";
}

// What one button in the office needs.
public enum Permission
{
    ManageUsers,     // who signs in
    ManageSettings,  // the settings of the office, licences, backup
    EditSetup,       // the lists behind the comboboxes
    EditCustomers,   // add and change customers
    IssueTickets,    // write and change tickets and invoices
    TicketChanges,   // take a payment off, set a ticket unpaid again
    Payments,        // receive payments
    DeleteRecords    // delete
}

public enum OnlineBlock
{
    None,
    Blocked,       // the office does not want this program used from outside
    TooManyPcs,    // all seats in use
    Invalid,       // key unknown or not valid here
    Overdue        // away too long: sign in again first
}
