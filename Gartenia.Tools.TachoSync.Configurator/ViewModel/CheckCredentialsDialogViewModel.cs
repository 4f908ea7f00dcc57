/*
 * Backs a dialog that asks for a password and checks it against the shared CredentialsViewModel,
 * using the proxy settings supplied by the opener. The password box feeds Password, Confirm runs
 * the check, and both commands receive the dialog window as their parameter so they can close it.
 */
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class CheckCredentialsDialogViewModel : MessageBoxTemplateViewModel
    {
        private string password;
        private DelegateCommand checkCommand;
        private DelegateCommand closeCommand;

        public override string TitleText => Resources.DialogCredentialsTitle;
        public string Password
        {
            get => password;
            private set
            {
                password = value;
                // Lets the confirm button re-evaluate its can-execute rule, which only requires a
                // non-empty password.
                checkCommand.RaiseCanExecuteChanged();
            }
        }

        internal CredentialsViewModel CredentialsViewModel { get; set; }
        internal ProxySettings Proxy { get; set; }

        public ICommand Confirm
        {
            get
            {
                if (checkCommand == null)
                    checkCommand = new DelegateCommand(o =>
                    {
                        // CheckPassword makes its network calls synchronously, so the UI waits for
                        // the answer.
                        if (CredentialsViewModel.CheckPassword(Password, Proxy))
                        {
                            CredentialsViewModel.Password = Password;
                            CustomMessageBoxView.Show(Resources.MessageBoxTextCredentialsSuccess, 
                                                      Resources.MessageBoxCaptionSuccess, 
                                                      MessageBoxButton.OK,
                                                      MessageBoxImage.Information);
                            // The window closes only when the command parameter is a Window;
                            // otherwise the dialog stays open after the success message.
                            if (o is Window window)
                                window.Close();
                        }
                        else
                        {
                            // A failed check leaves no password on the shared credentials.
                            CredentialsViewModel.Password = null;
                            CustomMessageBoxView.Show(Resources.MessageBoxTextCredentialsFailure, 
                                                      Resources.MessageBoxCaptionError, 
                                                      MessageBoxButton.OK,
                                                      MessageBoxImage.Error);
                        }
                        
                    }, o => !string.IsNullOrEmpty(Password));

                return checkCommand;
            }
        }

        public ICommand Close
        {
            get
            {
                if (closeCommand == null)
                    closeCommand = new DelegateCommand(o => 
                    {
                        if (o is Window window)
                        {
                            // Closing clears the shared password, and does nothing at all when the
                            // parameter is not a Window.
                            CredentialsViewModel.Password = null;
                            window.Close(); 
                        }
                    });

                return closeCommand;
            }
        }

        public void PasswordChanged(object sender, RoutedEventArgs args)
        {
            var passwordBox = sender as PasswordBox;
            // Accepts only boxes bound to this instance.
            if (passwordBox?.DataContext is CheckCredentialsDialogViewModel viewModel && Equals(viewModel))
                Password = passwordBox.Password;
        }
    }
}
