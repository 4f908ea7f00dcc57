/*
 * Bindable proxy settings that validate the address and port through IDataErrorInfo. The raw port
 * text is kept apart from the model, so unparsable input can be flagged while the model keeps its
 * last parsed number. The Test command is enabled only for a plausible enabled configuration, and
 * it reports whether the model's own IsValid check passes.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Gartenia.Tools.TachoSync;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class ProxySettingsViewModel : NotifyableBase, IDataErrorInfo
    {
        /// <summary>
        /// Accepts one or more characters with no whitespace: "proxy.local" matches, while "my
        /// proxy" and "" do not.
        /// </summary>
        private readonly static Regex AddressValidationRegex = new Regex(@"^\S+$");

        private readonly Models.ProxySettings model;
        private readonly DelegateCommand testCommand;
        /// <summary>
        /// Holds the last text typed for Port, even text that does not parse.
        /// </summary>
        private string port;

        public bool IsEnabled
        {
            get { return model.IsEnabled; }
            // Address, Port and Credentials are re-notified because their validation results
            // depend on IsEnabled.
            set
            {
                model.IsEnabled = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(Address));
                NotifyPropertyChanged(nameof(Port));
                NotifyPropertyChanged(nameof(Credentials));

                testCommand.RaiseCanExecuteChanged();
            }
        }

        public string Address
        {
            get { return model.Address; }
            set
            {
                model.Address = value;
                NotifyPropertyChanged();

                testCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The getter shows the model value, not the raw text, so after "80a" is typed the model
        /// keeps its previous port.
        /// </summary>
        public string Port
        {
            get { return model.Port.ToString(); }
            set
            {
                port = value;
                if (int.TryParse(value, out int portValue))
                    model.Port = portValue;

                testCommand.RaiseCanExecuteChanged();
                NotifyPropertyChanged();
            }
        }

        public CredentialsViewModel Credentials { get; }

        public ICommand TestCommand => testCommand;

        internal Models.ProxySettings Model => model;

        public string Error { get; private set; }

        public string this[string columnName] => Validate(columnName);

        internal ProxySettingsViewModel(Models.ProxySettings model, SettingsViewModel parent)
        {
            this.model = model;

            // The proxy credentials get no validity callback here; the Test command is re-checked
            // through Credentials_IsValidChanged instead.
            Credentials = new CredentialsViewModel(model.Credentials, null);

            // Executes only when the proxy is enabled, the address matches, and either the model
            // has a port or no port text was typed.
            testCommand = new DelegateCommand(o =>
            {
                if (model.IsValid())
                    CustomMessageBoxView.Show(Resources.MessageBoxTextProxySuccess, Resources.MessageBoxCaptionSuccess, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                else
                    CustomMessageBoxView.Show(Resources.MessageBoxTextProxyFailure, string.Empty, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }, o => IsEnabled && AddressValidationRegex.IsMatch(Address ?? string.Empty) && (model.Port != null || string.IsNullOrEmpty(port)));
        }

        /// <summary>
        /// Handler that other view models are given to refresh the Test command's enablement.
        /// </summary>
        internal void Credentials_IsValidChanged(object sender, EventArgs e) => testCommand.RaiseCanExecuteChanged();

        /// <summary>
        /// Returns "Error" or an empty string for the bound property. Example: with the proxy
        /// enabled, port text "80a" gives "Error", while "" or "8080" gives an empty string. When
        /// the proxy is disabled, both fields are always reported as valid.
        /// </summary>
        private string Validate(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(Address):
                    if (IsEnabled && !AddressValidationRegex.IsMatch(Address ?? string.Empty))
                        return "Error";
                    else
                        return string.Empty;

                case nameof(Port):
                    if (IsEnabled && !string.IsNullOrEmpty(port) && !int.TryParse(port, out int _))
                        return "Error";
                    else
                        return string.Empty;

                // Any other property name returns Error, which this class never assigns.
                default:
                    return Error;
            }
        }
    }
}
