/*
 * Code-behind for the main window. It keeps the proxy PasswordBox in step with the credentials
 * view model. While the SmartStick tab is visible, it registers USB device notifications and a
 * window-message hook that feeds SmartStick connection events to the view model, and it asks the
 * view model to reload. It also fits the window's height to the current screen's working area.
 */
using Gartenia.Tools.TachoSync.Configurator.Code;
using Gartenia.Tools.TachoSync.Configurator.ViewModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class MainWindowView : Window
    {
        /// <summary>
        /// Upper limit for MaxHeight, so the window stays within 1125 units even on taller screens.
        /// </summary>
        private readonly int maxHeight = 1125;

        public MainWindowView()
        {
            this.InitializeComponent();

            // Keep password box state in sync with viewmodel
            var credentialsViewModel = ((MainWindowViewModel)this.DataContext).Settings.ProxySettings.Credentials;
            credentialsViewModel.PropertyChanged += this.ProxyPasswordChanged;
            // Copies the current password into the box once, because the box cannot be bound.
            ProxyPasswordBox.Password = credentialsViewModel.Password;
            // Toggling the box's enabled state calls ResetPassword on the credentials view model.
            ProxyPasswordBox.IsEnabledChanged += credentialsViewModel.ResetPassword;
            ProxyPasswordBox.PasswordChanged += credentialsViewModel.PasswordChanged;

            Title = $"GARTENIA TransferTool ({Assembly.GetExecutingAssembly().GetName().Version})";
        }

        /// <summary>
        /// Pushes only clearing back to the box: when the view model's Password becomes null or
        /// empty, the box is emptied, and non-empty changes are left alone.
        /// </summary>
        private void ProxyPasswordChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CredentialsViewModel.Password))
            {
                return;
            }
            if (string.IsNullOrEmpty(((CredentialsViewModel)sender).Password))
            {
                ProxyPasswordBox.Password = null;
            }
        }

        private void IsSmartStickVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool isVisible && isVisible)
            {
                var model = (MainWindowViewModel)this.DataContext;
                // If the tab is not loaded yet, the reload waits for the window's Loaded event.
                if (((FrameworkElement)sender).IsLoaded)
                {
                    model.Settings.SmartStick.ReloadRequired(this, new ReloadEventArgs(showDialogOnError: true, searchForFirmwareUpdate: true));
                }
                else
                {
                    this.Loaded += OnSmartStickLoaded;
                }

                // The cast yields null when the tab has no HwndSource yet; in that case no hook or
                // USB notification is registered.
                var source = PresentationSource.FromVisual(TachoSyncTab) as System.Windows.Interop.HwndSource;
                if (source != null)
                {
                    source.AddHook(model.Settings.SmartStick.SmartStickConnectionHandler);
                    UsbNotification.RegisterUsbDeviceNotification(source.Handle);
                }
            }
            else
            {
                // Hiding the tab stops USB device notifications and removes the hook, which the
                // next show adds again.
                UsbNotification.UnregisterUsbDeviceNotification();
                (PresentationSource.FromVisual(TachoSyncTab) as System.Windows.Interop.HwndSource)?.RemoveHook(((MainWindowViewModel)this.DataContext).Settings.SmartStick.SmartStickConnectionHandler);

            }
        }

        private void OnSmartStickLoaded(object sender, RoutedEventArgs e)
        {
            ((MainWindowViewModel)this.DataContext).Settings.SmartStick.ReloadRequired(this, new ReloadEventArgs(showDialogOnError: true, searchForFirmwareUpdate: true));
            // Unsubscribes after the first run, so later Loaded events do not reload again.
            this.Loaded -= OnSmartStickLoaded;
        }

        /// <summary>
        /// Runs on both show and hide. With a working area 1400 high at Top 0: Height is 1400,
        /// MaxHeight is 1125, and Top is (1400 - 1125) / 2 = 137.5, which centres the capped
        /// window.
        /// </summary>
        void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var workingArea = WpfScreen.GetScreenFrom(this).WorkingArea;
            Height = workingArea.Height;
            MaxHeight = System.Math.Min(Height, maxHeight);
            Top = workingArea.Top + (workingArea.Height - MaxHeight) / 2;
        }
    }
}
