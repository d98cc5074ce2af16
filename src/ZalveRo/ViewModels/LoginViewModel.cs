namespace ZalveRo.Views;

public enum LoginMode
{
    Setup,
    SignIn,
    Unlock,
    NewPassword
}
