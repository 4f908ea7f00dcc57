/*
 * Replaces the standard message box with a styled modal window. Show runs entirely through the
 * application dispatcher, so it may be called from a non-UI thread. It fills the view model, beeps
 * and blocks in ShowDialog. When the window closes it returns the view model's Result. The window
 * closes itself when the view model raises PropertyChanged for Result.
 */
using Gartenia.Tools.TachoSync.Configurator.ViewModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class CustomMessageBoxView : Window
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool MessageBeep(uint type);
        /// <summary>
        /// Private, so instances are created only through Show.
        /// </summary>
        private CustomMessageBoxView()
        {
            InitializeComponent();
        }

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage? image = null)
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    var messageBoxView = new CustomMessageBoxView();
                    var viewModel = (CustomMessageBoxViewModel)messageBoxView.DataContext;
                    
                    viewModel.Init(message, caption, buttons, image);
                    // Subscribed before ShowDialog so that setting Result closes the modal window
                    // and lets Show return.
                    viewModel.PropertyChanged += messageBoxView.OnPropertyChanged;
                    MessageBeep(0);

                    messageBoxView.ShowDialog();

                    return viewModel.Result;
                }
            );
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores change notifications from other senders and for every property other than
            // Result.
            if (!(sender is CustomMessageBoxViewModel) || e.PropertyName != nameof(CustomMessageBoxViewModel.Result))
            {
                return;
            }

            Close();
        }
    }
}
