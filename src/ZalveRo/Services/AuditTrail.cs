using System.Text.Json;
using System.Text.Json.Nodes;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>One audit entry. Prev/Hash link it into the chain; TimeLocal/UserText are
/// display helpers for the grid.</summary>
public sealed class AuditEntry
{
    public long Seq { get; set; }
    public DateTime TimeUtc { get; set; }
    public string User { get; set; } = "";
    public string Role { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Result { get; set; } = "";
    public string Prev { get; set; } = "";
    public string Hash { get; set; } = "";

    public string TimeLocal => TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    public string UserText =>
        User.Length == 0 ? "System" :
        Role.Length > 0 ? $"{User} ({Role})" : User;
}
