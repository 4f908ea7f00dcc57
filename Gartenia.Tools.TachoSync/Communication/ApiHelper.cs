/*
 * Builds the file-exchange REST client configuration from account credentials and optional proxy
 * settings. When the credentials carry a token, it is sent as a bearer Authorization header;
 * otherwise the username and password are set on the configuration. The proxy is produced by the
 * explicit ProxySettings cast.
 */
using Gartenia.Tools.TachoSync.Models;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Gartenia.Tools.TachoSync.Communication
{
    public static class ApiHelper
    {
        private static readonly string UserAgent = Assembly.GetEntryAssembly().GetName().Name;

        public static Api.FileExchange.Client.Client.Configuration BuildConfiguration(Credentials tachowebCredentials, ProxySettings proxySettings = null)
        {
            var config = new Api.FileExchange.Client.Client.Configuration()
            {
                BasePath = "https://api.fileexchange.example/FileExchange.rest/v2/",
                UserAgent = UserAgent,
                DefaultHeaders = new Dictionary<string, string> { { "X-ClientId", "CLIENT_ID_PLACEHOLDER" } },
            };

            if (tachowebCredentials.Token == null)
            {
                config.Username = tachowebCredentials.Username;
                config.Password = tachowebCredentials.Password;
            }
            else
            {
                // Reading AccessToken can first post a refresh request when the access token has
                // expired but the refresh token has not.
                config.DefaultHeaders.Add(HttpRequestHeader.Authorization.ToString(), "Bearer " + tachowebCredentials.Token.AccessToken);
            }

            // The cast returns null for a null or disabled proxy, which leaves the client without
            // a proxy.
            config.Proxy = (WebProxy)proxySettings;

            return config;
        }
    }
}
