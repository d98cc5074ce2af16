/*
 * Five login modes, where CreateFirst and Setup share one value.
 */
namespace ZalveRo.Views;

public enum LoginMode
{
    Setup,
    /// <summary>
    /// Equal to Setup, so a switch cannot list both as cases.
    /// </summary>
    CreateFirst = Setup,
    SignIn,
    Unlock,
    NewPassword
}
