/*
 * Wraps a Credentials model for the settings UI, with Username and Password writing through to the
 * model. A changed username drops the token and password, and each password change invalidates the
 * cached validity and raises IsValidChanged. CheckPassword tries a password first against the
 * file-exchange API's health endpoint, then against an OpenID Connect token endpoint. When either
 * accepts it, the password and proxy are stored on the model. GetCompaniesAsync loads companies
 * only while the credentials are valid.
 */
using Gartenia.Api.FileExchange.Client.Api;
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class CredentialsViewModel : NotifyableBase
    {
        private readonly ILogger logger;
        private bool isValid;
        /// <summary>
        /// Starts true so the first IsValid read asks the model; it is set again on every password
        /// change.
        /// </summary>
        private bool needsValidation = true;

        public event EventHandler IsValidChanged;

        public string Username
        {
            get => Model.Username;
            set
            {
                // Copes with nulls: when the stored name is null the test reduces to value !=
                // null, otherwise to a string comparison.
                if (!Model.Username?.Equals(value) ?? value != null)
                {
                    Model.Username = value;
                    // A token or password obtained for the old name is discarded.
                    Token = null;
                    if (Password != null)
                        Password = null;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Password
        {
            get => Model.Password;
            set
            {
                if (!Model.Password?.Equals(value) ?? value != null)
                {
                    needsValidation = true;
                    Model.Password = value;
                    NotifyPropertyChanged("CheckVisibility");
                    NotifyPropertyChanged();
                    // Raised with null event args after the property notifications.
                    IsValidChanged?.Invoke(this, null);
                }
            }
        }

        public Token Token
        {
            get => Model.Token;
            private set => Model.Token = value;
        }

        internal bool IsValid
        {
            get
            {
                // Model.IsValid is read once and cached until the next password change.
                if (needsValidation)
                {
                    isValid = Model.IsValid;
                    needsValidation = false;
                }

                return isValid;
            }
        }

        public Visibility CheckVisibility
        {
            get
            {
                if (!IsValid)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        internal Credentials Model { get; }

        public CredentialsViewModel(Credentials credentials, ILogger logger)
        {
            Model = credentials ?? new Credentials();
            this.logger = logger;
        }

        internal async Task<List<Company>> GetCompaniesAsync(AccountSettings settings, ProxySettings proxySettings, CancellationToken cancellationToken)
        {
            // Invalid credentials and any load failure both give null to the caller.
            if (!IsValid)
                return null;

            try
            {
                return await new CompanyLoader(cancellationToken, logger).GetCompanies(settings, proxySettings);
            }
            catch
            {
                return null;
            }
        }

        internal bool CheckPassword(string password, ProxySettings proxy)
        {
            // Short-circuits, so the identity check runs only when the API check fails.
            return IsValidTachoWebAccount(password, proxy) || IsValidGarteniaIdentity(password, proxy);
        }

        private bool IsValidTachoWebAccount(string password, ProxySettings proxy)
        {
            try
            {
                var healthApi = new HealthApi(ApiHelper.BuildConfiguration(new Credentials { Username = Username, Password = password }, proxy));
                // Only a 200 response counts; any other status or exception falls through and
                // clears the password.
                if (healthApi.VersionWithHttpInfo().StatusCode == HttpStatusCode.OK)
                {
                    Model.ProxySettings = proxy;
                    Password = password;
                    return true;
                }
            }
            catch { }
            // This clearing also happens before the second check in CheckPassword, which sets the
            // password again on success.
            Password = null;
            return false;
        }

        private bool IsValidGarteniaIdentity(string password, ProxySettings proxy)
        {
            try
            {
                RestRequest request = new RestRequest("/protocol/openid-connect/token", Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                // Password-grant form body; both values are percent-encoded, and a null becomes an
                // empty string.
                request.AddParameter(
                    "application/x-www-form-urlencoded",
                    "grant_type=password&client_id=<client-id>&password=" + Uri.EscapeDataString(password ?? "") + "&username=" + Uri.EscapeDataString(Username ?? ""),
                    ParameterType.RequestBody);

                RestClient client = new RestClient("https://auth.vendor.example/realms/vendor")
                {
                    Proxy = (WebProxy)proxy
                };
                var response = client.Execute(request);

                // The response body is deserialised into a token, and a missing access token
                // counts as rejection; any exception, such as an unparsable body, also makes the
                // check return false.
                Token = new Token(JsonConvert.DeserializeObject<TokenResponse>(response.Content));
                if (Token.AccessToken != null)
                {
                    Model.ProxySettings = proxy;
                    Password = password;
                    return true;
                }
                Token = null;
            }
            catch { }
            return false;
        }

        public void PasswordChanged(object sender, RoutedEventArgs args)
        {
            if (!(sender is PasswordBox passwordBox))
                return;

            // Every keystroke replaces the password, which resets the cached validity.
            Password = passwordBox.Password;
        }

        public void ResetPassword(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is PasswordBox passwordBox))
                return;

            // Empties the box whenever the handled property changes.
            passwordBox.Password = string.Empty;
        }
    }
}
