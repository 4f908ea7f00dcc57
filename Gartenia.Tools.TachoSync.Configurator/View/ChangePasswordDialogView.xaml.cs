/*
 * Connects the password-change dialog to the view model that its XAML supplies as DataContext. It
 * passes that view model the window, the cancellation token and the logger, and forwards both
 * password boxes' PasswordChanged events to it, because PasswordBox.Password cannot be data-bound.
 */
using Gartenia.Tools.TachoSync.Configurator.ViewModel;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class ChangePasswordDialogView : Window
    {
        public ChangePasswordDialogView(CancellationToken cancellationToken, ILogger logger)
        {
            this.InitializeComponent();

            // The cast requires the XAML to set DataContext to this type; any other type throws
            // InvalidCastException here.
            ChangePasswordDialogViewModel viewModel = (ChangePasswordDialogViewModel)DataContext;
            viewModel.View = this;
            viewModel.CancellationToken = cancellationToken;
            viewModel.Logger = logger;
            NewPasswordBox.PasswordChanged += viewModel.NewPasswordChanged;
            ConfirmedPasswordBox.PasswordChanged += viewModel.ConfirmedPasswordChanged;

            // Focus starts in the new-password box.
            NewPasswordBox.Focus();
        }
    }
}
