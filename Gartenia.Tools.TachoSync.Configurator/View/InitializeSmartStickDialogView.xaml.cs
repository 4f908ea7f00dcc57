/*
 * Connects the SmartStick initialisation dialog to its XAML-created view model. It passes the view
 * model the window, the cancellation token and the logger, and forwards both password boxes'
 * PasswordChanged events, because PasswordBox passwords cannot be bound.
 */
using Gartenia.Tools.TachoSync.Configurator.ViewModel;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class InitializeSmartStickDialogView : Window
    {
        public InitializeSmartStickDialogView(CancellationToken cancellationToken, ILogger logger)
        {
            this.InitializeComponent();

            // The cast requires the XAML to set DataContext to this view model type.
            InitializeSmartStickDialogViewModel viewModel = (InitializeSmartStickDialogViewModel)DataContext;
            viewModel.View = this;
            viewModel.CancellationToken = cancellationToken;
            viewModel.Logger = logger;
            NewPasswordBox.PasswordChanged += viewModel.NewPasswordChanged;
            ConfirmedPasswordBox.PasswordChanged += viewModel.ConfirmedPasswordChanged;

            // Input starts in the new-password box.
            NewPasswordBox.Focus();
        }
    }
}
