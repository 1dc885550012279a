/*
 * Shows whether the shell document association points at this executable, at another one, or at
 * nothing, and lets the user register or unregister it. The constructor and both buttons finish in
 * RefreshStatus, which rereads the registration from ShellIntegration instead of tracking it
 * locally. The text shown therefore matches what the last call really left behind, even after a
 * failure.
 */
using System;
using System.Windows;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Shell;

namespace GuitarTabBuilder.App.Dialogs
{
    /// <summary>
    /// Shell file-association dialog: shows whether this executable is registered as the
    /// document handler, and offers Register / Unregister buttons.
    /// Purely a UI over <see cref="ShellIntegration"/> - all persistence lives there.
    /// </summary>
    public partial class FileAssociationDialog : Window
    {
        public FileAssociationDialog()
        {
            InitializeComponent();
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            string? registered = ShellIntegration.RegisteredExecutablePath();
            bool thisBuild = ShellIntegration.IsRegisteredForThisExecutable();
            // Three outcomes: no registered path means not registered; a path that is not this
            // executable means registered elsewhere. thisBuild matters only when a path exists.
            StatusText.Text = registered is null
                ? Strings.Get("Dialog.FileAssoc.NotRegistered")
                : thisBuild
                    ? Strings.Get("Dialog.FileAssoc.Registered")
                    : Strings.Get("Dialog.FileAssoc.RegisteredElsewhere");
            // The path row is hidden when nothing is registered.
            PathPanel.Visibility = registered is null ? Visibility.Collapsed : Visibility.Visible;
            PathText.Text = registered ?? string.Empty;
        }

        private void OnRegisterClick(object sender, RoutedEventArgs e) => RunAndRefresh(ShellIntegration.Register);

        private void OnUnregisterClick(object sender, RoutedEventArgs e) => RunAndRefresh(ShellIntegration.Unregister);

        private void RunAndRefresh(Action action)
        {
            // A failed call is logged, and the user sees a warning with the exception message
            // appended to the localized prefix.
            try { action(); }
            catch (Exception ex)
            {
                Log.Error(nameof(FileAssociationDialog), ex);
                MessageBox.Show(
                    this,
                    Strings.Get("Dialog.FileAssoc.Failed") + ex.Message,
                    Strings.Get("Dialog.FileAssoc.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            // This runs after success and after failure, so any partial change is shown.
            RefreshStatus();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
