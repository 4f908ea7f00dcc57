/*
 * Backs the dialog that sets a new BLE password on the SmartStick. Two password boxes feed
 * NewPassword and ConfirmedPassword through their change handlers, and each change asks the view
 * to reread ErrorText. That getter builds the validation message and also sets CanSaveChanges,
 * which enables or disables the save command. Saving asks for confirmation, resets and then sets
 * the password on the device, reports the outcome and closes the window on success. IsSaving keeps
 * saving off while a run is in progress, and the opener has to assign View, Logger and
 * CancellationToken before the commands run.
 */
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    using SmartStick = Gartenia.Tools.TachoSync.SmartStick.SmartStick;

    internal class ChangePasswordDialogViewModel : MessageBoxTemplateViewModel
    {
        private string newPassword;
        private string confirmedPassword;
        private bool canSaveChanges;
        private AsyncCommand saveChangesCommand;
        private DelegateCommand closeCommand;

        public override string TitleText => Resources.DialogSmartStickPasswordTitle;
        public string NewPassword
        {
            get => newPassword;
            private set
            {
                newPassword = value;
                // Only ErrorText is announced, because rereading it revalidates both entries and
                // updates CanSaveChanges and ErrorTextVisibility.
                NotifyPropertyChanged("ErrorText");
            }
        }
        public string ConfirmedPassword
        {
            get => confirmedPassword;
            private set
            {
                confirmedPassword = value;
                NotifyPropertyChanged("ErrorText");
            }
        }
        public bool CanSaveChanges
        {
            get => canSaveChanges;
            protected set
            {
                canSaveChanges = value;
                // Notifying the command lets the bound save button react at once, since the
                // command's can-execute check reads this property.
                saveChangesCommand.RaiseCanExecuteChanged();
                NotifyPropertyChanged();
            }
        }

        public Visibility ErrorTextVisibility
        {
            get
            {
                // The error area appears only when both boxes hold text and saving is off (failed
                // validation or a save in progress), so an empty form shows no error area.
                if (!CanSaveChanges && !string.IsNullOrEmpty(newPassword) && !string.IsNullOrEmpty(confirmedPassword))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        public string ErrorText
        {
            get
            {
                // Nothing is reported until both boxes hold text.
                if (string.IsNullOrEmpty(newPassword) || string.IsNullOrEmpty(confirmedPassword))
                    return string.Empty;

                string errorText = string.Empty;

                // The length must be 8 to 12 inclusive, with at least one digit, one upper-case
                // and one lower-case letter; "Garten12" passes, while "garten12" fails for lack of
                // an upper-case letter.
                if (newPassword.Length > 12 || newPassword.Length < 8 ||
                    !newPassword.Any(char.IsDigit) || !newPassword.Any(char.IsUpper) || !newPassword.Any(char.IsLower))
                    errorText += Resources.DialogSmartStickPasswordRequiredCharsError;

                // Allowed characters are the printable ASCII range '!' to '~', so a space or a
                // letter such as 'é' adds the invalid-characters message.
                if (newPassword.Any(c => c < '!' || c > '~'))
                {
                    if (errorText.Length > 0)
                        errorText += '\n';

                    errorText += Resources.DialogSmartStickPasswordInvalidCharsError;
                }

                // Messages accumulate, joined by line breaks: "abc" against "abd" yields the
                // required-chars message, a newline, then the mismatch message.
                if (!newPassword.Equals(confirmedPassword))
                {
                    if (errorText.Length > 0)
                        errorText += '\n';

                    errorText += Resources.DialogSmartStickPasswordDuplicateError;
                }

                // Setting this from a getter also raises CanExecuteChanged on the save command, so
                // the button follows whatever was last rendered; it stays off while a save runs.
                CanSaveChanges = string.IsNullOrEmpty(errorText) && !IsSaving;
                // Visibility depends on the CanSaveChanges value just set, so it is announced
                // after it.
                NotifyPropertyChanged("ErrorTextVisibility");
                return errorText;
            }
        }

        public ICommand SaveChangesCommand
        {
            get
            {
                if (saveChangesCommand == null)
                    saveChangesCommand = new AsyncCommand(async () => await SaveChangesAsync(), () => CanSaveChanges);

                return saveChangesCommand;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                if (closeCommand == null)
                    closeCommand = new DelegateCommand(_ => View.Close());

                return closeCommand;
            }
        }

        /// <summary>
        /// Assigned by the opener and passed to both SmartStick calls.
        /// </summary>
        internal CancellationToken CancellationToken { get; set; }
        internal ILogger Logger { get; set; }
        internal Window View { get; set; }
        /// <summary>
        /// True from the start of SaveChangesAsync until its finally block; ErrorText folds it into
        /// CanSaveChanges.
        /// </summary>
        protected bool IsSaving { get; set; }

        public void NewPasswordChanged(object sender, RoutedEventArgs args)
        {
            var passwordBox = sender as PasswordBox;
            // Ignores boxes whose DataContext is another instance, so only the view model a box is
            // bound to takes its text.
            if (passwordBox?.DataContext is ChangePasswordDialogViewModel viewModel && Equals(viewModel))
                NewPassword = passwordBox.Password;
        }
        public void ConfirmedPasswordChanged(object sender, RoutedEventArgs args)
        {
            var passwordBox = sender as PasswordBox;
            if (passwordBox?.DataContext is ChangePasswordDialogViewModel viewModel && Equals(viewModel))
                ConfirmedPassword = passwordBox.Password;
        }

        protected virtual async System.Threading.Tasks.Task SaveChangesAsync()
        {
            // Kept so the previous cursor can be put back on every exit path.
            var oldCursor = Mouse.OverrideCursor;
            try
            {
                // Disabled during the confirmation and the device calls so a second click cannot
                // start another run; validated again in finally. The password is taken now, as
                // validated, so typing during the device calls does not change it.
                IsSaving = true;
                CanSaveChanges = false;
                var password = newPassword;
                if (CustomMessageBoxView.Show(Resources.MessageBoxTextChangePasswordConfirmation,
                                              Resources.MessageBoxCaptionAreYouSure,
                                              MessageBoxButton.YesNo,
                                              MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Choosing No skips straight to finally, which restores the button state.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // The reset is awaited before the new password is written; a failure in either
                    // call skips the rest and lands in the catch.
                    await SmartStick.ResetBlePasswordAsync(CancellationToken, Logger);
                    await SmartStick.SetBlePasswordAsync(CancellationToken, Logger, password);

                    // The cursor is restored before the success message so the message box does
                    // not show the wait cursor.
                    Mouse.OverrideCursor = oldCursor;
                    CustomMessageBoxView.Show(Resources.MessageBoxTextChangePasswordSuccess,
                                              Resources.MessageBoxCaptionSuccess,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Information);
                    View.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown, and the dialog stays open so the user can try
                // again.
                Logger.LogError(ex, "unexpected error setting BLE-password:");
                CustomMessageBoxView.Show(Resources.MessageBoxTextChangePasswordFailed,
                                          Resources.MessageBoxCaptionError,
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
            }
            finally
            {
                // Restores the cursor for the error and No paths as well; on success it was
                // already restored.
                Mouse.OverrideCursor = oldCursor;
                IsSaving = false;
                // The view reads ErrorText again, which sets CanSaveChanges from the entries.
                NotifyPropertyChanged("ErrorText");
            }
        }
    }
}
