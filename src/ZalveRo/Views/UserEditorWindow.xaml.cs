/*
 * Lets an administrator add a user, edit one, or reset a user's password, all from one dialog
 * whose mode is fixed at construction. The constructor fills the role list with localized labels
 * and shows or hides sections for the chosen mode. Save_Click validates the input, then calls the
 * matching AppAuth method and closes the dialog only when that call returns no error. Changing the
 * role refreshes the hint text under the role box.
 */
using System.Linq;
using System.Windows;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views;

/// <summary>
/// Create or edit a user, or reset a user's password. The role box explains the chosen role.
/// </summary>
public partial class UserEditorWindow : Window
{
    public enum EditorMode { Add, Edit, ResetPassword }
    private readonly EditorMode _mode;
    private readonly AppUserInfo? _user;

    /// <summary>
    /// Edit and ResetPassword dereference user without a check, so a user must be passed for those
    /// modes.
    /// </summary>
    public UserEditorWindow(EditorMode mode, AppUserInfo? user = null)
    {
        InitializeComponent();
        XamlText.Direction(this);
        XamlText.Apply(this);
        _mode = mode;
        _user = user;

        var roles = AppRoles.All.Select(r => new Pick(r, L.T(r))).ToList();
        RoleBox.ItemsSource = roles;
        // A new user starts as Agent; if the user's role matches no listed role, nothing is
        // selected and Save sends an empty role.
        RoleBox.SelectedItem = roles.FirstOrDefault(p => p.Id == (user?.Role ?? AppRoles.Agent));

        switch (mode)
        {
            case EditorMode.Add:
                TitleText.Text = L.T("Add User");
                SaveButton.Content = L.T("Add User");
                break;
            case EditorMode.Edit:
                TitleText.Text = L.T("Edit ") + user!.Username;
                UsernameBox.Text = user.Username;
                UsernameBox.IsEnabled = false;   // usernames never change
                DisplayNameBox.Text = user.DisplayName;
                DisabledBox.Visibility = Visibility.Visible;
                DisabledBox.IsChecked = user.Disabled;
                PasswordSection.Visibility = Visibility.Collapsed;
                break;
            case EditorMode.ResetPassword:
                TitleText.Text = L.T("Reset password for ") + user!.Username;
                IdentitySection.Visibility = Visibility.Collapsed;
                PasswordLabel.Text = L.T("New temporary password");
                SaveButton.Content = L.T("Reset Password");
                break;
        }

        // Focus waits for Loaded because controls cannot take focus before the window is shown.
        Loaded += (_, _) => (mode == EditorMode.Add ? UsernameBox
            : mode == EditorMode.Edit ? (UIElement)DisplayNameBox : NewPasswordBox).Focus();
    }

    private void Role_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        RoleHint.Text = AppRoles.Describe((RoleBox.SelectedItem as Pick)?.Id ?? "");

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var role = (RoleBox.SelectedItem as Pick)?.Id ?? "";
        // Outside Add the username comes from the stored user, since the box is disabled or
        // hidden.
        var username = _mode == EditorMode.Add ? UsernameBox.Text.Trim() : _user!.Username;

        if (_mode != EditorMode.Edit)
        {
            // The username check runs only in Add, and the password check runs only when it
            // passes; Edit skips both because its password section is hidden.
            var why = (_mode == EditorMode.Add ? AppAuth.ValidateUsername(username) : null)
                      ?? AppAuth.ValidateNewPassword(NewPasswordBox.Password, ConfirmPasswordBox.Password, username);
            if (why is not null) { Show(why); return; }
        }

        // Each AppAuth call returns null on success or an error text, which Show localizes.
        var error = _mode switch
        {
            EditorMode.Add => AppAuth.CreateUser(username, DisplayNameBox.Text, role,
                                                 NewPasswordBox.Password, MustChangeBox.IsChecked == true),
            EditorMode.Edit => AppAuth.UpdateUser(username, DisplayNameBox.Text, role,
                                                  DisabledBox.IsChecked == true),
            _ => AppAuth.ResetPassword(username, NewPasswordBox.Password, MustChangeBox.IsChecked == true)
        };
        if (error is not null) { Show(error); return; }

        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void Show(string error) { ErrorText.Text = L.T(error); ErrorText.Visibility = Visibility.Visible; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
