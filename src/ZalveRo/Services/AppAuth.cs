namespace ZalveRo.Services;

/// <summary>A user as the screens see it: never the password or its hash.</summary>
public class AppUserInfo
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime CreatedUtc { get; set; }
}
