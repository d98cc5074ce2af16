namespace ZalveRo.Services;
/// <summary>
/// User employement roles for the app
/// </summary>
public static class AppRoles
{
    /// <summary>
    /// The Agent constant holds "Travel Agent", not "Agent". Stored roles and IsValid compare
    /// against that exact text.
    /// </summary>
    public const string Administrator = "Administrator", Agent = "Travel Agent", Accountant = "Accountant", Viewer = "Viewer";
    public static readonly string[] All = [Administrator, Agent, Accountant, Viewer];
    /// <summary>
    /// Matching is exact and case-sensitive, so "viewer" or " Viewer" is not a valid role. A null
    /// role finds nothing and returns false.
    /// </summary>
    public static bool IsValid(string role) => Array.IndexOf(All, role) >= 0;
    public static string Describe(string role) => L.T(role switch
    {
        Administrator => "Full access, including users, company settings and backups.",
        Agent => "Day-to-day agency work: customers and passengers, issuing tickets, refunds, voids and reissues, payments and documents. Cannot manage users or settings.",
        Accountant => "Customers, payments, receipts, supplier payments and reports. Cannot issue or change tickets, or manage users or settings.",
        Viewer => "Read-only: can look at everything and print or export documents and reports, but cannot change anything.",
        _ => ""
    });
}
/// <summary>
/// Raised when authorisation refuses an action.
/// </summary>
public sealed class AccessDeniedException(string message) : UnauthorizedAccessException(message);
/// <summary>
/// Where an action is set to stop: a permission some roles have and others do not, which the screens
/// hide the button for anyway, and the service methods check at the point of acting.
/// </summary>
public static class AccessControl
{
    /// <summary>
    /// An Agent holds every permission except these two.
    /// </summary>
    private static readonly HashSet<Permission> AdminOnly = [Permission.ManageUsers, Permission.ManageSettings];
    /// <summary>
    /// Viewer and any unrecognised role are absent from every set, so Can gives them nothing.
    /// </summary>
    private static readonly HashSet<Permission> AccountantAllowed =
        [Permission.EditCustomers, Permission.Payments, Permission.EditSetup, Permission.DeleteRecords];

    /// <summary>
    /// ManageUsers and ManageSettings are not listed, so a read-only licence never blocks them.
    /// </summary>
    private static readonly HashSet<Permission> NeedsLicence =
    [
        Permission.EditSetup, Permission.EditCustomers, Permission.IssueTickets,
        Permission.TicketChanges, Permission.Payments, Permission.DeleteRecords
    ];

    /// <summary>Whether a read-only licence blocks this permission - the changes the trial may not make.</summary>
    public static bool BlockedByLicence(Permission permission)
        => AppLicense.Current.ReadOnly && NeedsLicence.Contains(permission);

    /// <summary>Whether the given role holds the permission. This is intentionally Viewer-safe: every
    /// permission above is one a viewer does not hold, so the same gating that hides a button from an
    /// accountant hides it from a viewer without anything new to get wrong.</summary>
    public static bool Can(string role, Permission permission) => role switch
    {
        AppRoles.Administrator => true,
        AppRoles.Agent => !AdminOnly.Contains(permission),
        AppRoles.Accountant => AccountantAllowed.Contains(permission),
        _ => false
    };

    /// <summary>Whether the signed-in user holds the permission — and, under a demo licence, whether
    /// the licence permits a change at all.</summary>
    public static bool Can(Permission permission) =>
        !BlockedByLicence(permission)
        && (AuditTrail.CurrentRole.Length == 0 || Can(AuditTrail.CurrentRole, permission));

    /// <summary>Names a permission the way a notice needs it: "change suppliers, airlines or airports".</summary>
    public static string Describe(Permission permission) => permission switch
    {
        Permission.ManageUsers => "manage users",
        Permission.ManageSettings => "change settings",
        Permission.EditSetup => "change suppliers, airlines or airports",
        Permission.EditCustomers => "change customers or passengers",
        Permission.IssueTickets => "issue or change tickets",
        Permission.TicketChanges => "refund, void or reissue tickets",
        Permission.Payments => "record payments",
        Permission.DeleteRecords => "delete records",
        _ => permission.ToString()
    };

    /// <summary>Refuses (throwing <see cref="AccessDeniedException"/>) if the signed-in user lacks the permission,
    /// and then audits the attempt — an unauthorised try is exactly the kind of thing the trail is for.
    /// Stating what was needed, not just which role was missing it: a user who sees this does not know
    /// yet which role could have done it, and a bare "denied" sends them to guess.</summary>
    public static void Demand(Permission permission, string target = "")
    {
        // The licence is checked before the role, so even an Administrator gets the licence
        // message under a read-only licence.
        if (BlockedByLicence(permission))
        {
            // The attempt is written to the trail before throwing, so the refusal is recorded even
            // though the caller only sees an exception.
            AuditTrail.Write("Blocked (read-only)", target, AppLicense.Current.ShortText, "Denied");
            throw new AccessDeniedException(AppLicense.Current.BlockedMessage);
        }
        // With no signed-in role, Can lets the permission through, so this returns without writing
        // anything to the trail.
        if (Can(permission))
            return;
        string role = AuditTrail.CurrentRole;
        // The trail entry stays in untranslated English, while the message thrown below goes
        // through L for the user.
        AuditTrail.Write("Access denied", target, $"Role {role} cannot {Describe(permission)}", "Denied");
        throw new AccessDeniedException(L.F("Your role ({0}) cannot {1}. Ask an Administrator.", L.T(role), L.T(Describe(permission))));
    }
}
