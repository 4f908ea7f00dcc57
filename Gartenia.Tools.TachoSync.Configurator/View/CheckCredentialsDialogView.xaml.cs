/*
 * Connects the credentials-check dialog to its XAML-created view model by passing it the
 * credentials and proxy settings and forwarding password edits from the box, which cannot be
 * bound.
 */
using Gartenia.Tools.TachoSync.Configurator.ViewModel;
using Gartenia.Tools.TachoSync.Models;
using System.Windows;
using System.Windows.Controls;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class CheckCredentialsDialogView : Window
    {
        public CheckCredentialsDialogView(CredentialsViewModel credentials, ProxySettings proxy)
        {
            this.InitializeComponent();

            // The cast requires the XAML's DataContext to be this view model type.
            CheckCredentialsDialogViewModel viewModel = (CheckCredentialsDialogViewModel)DataContext;
            viewModel.CredentialsViewModel = credentials;
            viewModel.Proxy = proxy;
            PasswordBox.PasswordChanged += viewModel.PasswordChanged;

            PasswordBox.Focus();
        }
    }
}
