using System.IO;
using System.Windows;
using ZalveRo.Services;
using ZalveRo.Services.Office;

namespace ZalveRo.Ui;

/// <summary>Message boxes, and running a writer the way every screen does: warnings confirmed, errors shown.</summary>
public static class Ops
{
    public static MessageBoxResult Show(Window? owner, string message, string title,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => owner is null
            ? MessageBox.Show(L.T(message), L.T(title), button, icon, MessageBoxResult.None, Direction)
            : MessageBox.Show(owner, L.T(message), L.T(title), button, icon, MessageBoxResult.None, Direction);

    /// <summary>Right to left in Arabic, as every window is.</summary>
    private static MessageBoxOptions Direction => L.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

    public static bool Confirm(Window? owner, string message, string title)
        => Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Runs <paramref name="op"/>; its warnings are confirmed first. Null when it failed or was not confirmed.</summary>
    public static OpResult? Run(Window? owner, string title, Func<bool, OpResult> op)
    {
        try
        {
            var result = op(false);
            if (result.NeedsConfirmation)
            {
                if (!Confirm(owner, string.Join("\n\n", result.Warnings) + "\n\n" + L.T("Continue?"), title)) return null;
                result = op(true);
            }
            if (result.Ok) return result;
            Show(owner, result.Error, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        catch (Exception ex) when (ex is AccessDeniedException or OfficeException or JsonFile.DamagedException or IOException)
        {
            Show(owner, ex.Message, ex is AccessDeniedException ? "Not allowed" : title, MessageBoxButton.OK,
                ex is AccessDeniedException ? MessageBoxImage.Information : MessageBoxImage.Warning);
            return null;
        }
    }
}
