/*
 * Holds optional HTTP proxy settings, converts them to a WebProxy and checks that the proxy works.
 * Disabling clears the address, port and proxy credentials. The port is serialized as -1 when
 * unset and mapped back to null on load.
 */
using RestSharp;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public class ProxySettings : ISerializable
    {
        private bool isEnabled;
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                // In the deserialization constructor this runs before the stored address, port and
                // credentials are assigned. A stored false therefore clears only the default
                // values, and the stored ones are read afterwards.
                if (!value)
                {
                    Address = null;
                    Port = null;
                    Credentials.Username = null;
                    Credentials.Password = null;
                }
                isEnabled = value;
            }
        }
        public string Address { get; set; }
        public int? Port { get; set; }
        public Credentials Credentials { get; } = new Credentials();

        public ProxySettings()
        {
        }

        private ProxySettings(SerializationInfo info, StreamingContext context)
        {
            IsEnabled = info.GetBoolean(nameof(IsEnabled));
            Address = info.GetString(nameof(Address));
            Credentials = (Credentials)info.GetValue("Credentials", typeof(Credentials));
            // The port is always written as an int so that GetInt32 finds a number; -1 stands for
            // no port.
            Port = info.GetInt32(nameof(Port));

            if (Port == -1)
                Port = null;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(IsEnabled), IsEnabled);
            info.AddValue(nameof(Address), Address);
            info.AddValue(nameof(Port), Port ?? -1);
            info.AddValue(nameof(Credentials), Credentials);
        }

        /// <summary>
        /// A disabled proxy counts as valid. An enabled one is tested by requesting the API version
        /// endpoint through it with no API credentials, so only a 401 Unauthorized answer counts as
        /// success; any other status or any exception gives false.
        /// </summary>
        public bool IsValid()
        {
            if (!IsEnabled)
                return true;

            try
            {
                var httpClientHandler = new HttpClientHandler
                {
                    Proxy = (WebProxy)this
                };
                using (HttpClient client = new HttpClient(httpClientHandler))
                {
                    var result = client.GetAsync("https://api.fileexchange.example/FileExchange.rest/v2/version").GetAwaiter().GetResult();

                    return result.StatusCode == HttpStatusCode.Unauthorized;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null or disabled settings object. Otherwise ":port" is appended when
        /// set, e.g. Address "proxy.local" with Port 8080 gives "proxy.local:8080", with no local
        /// bypass and the proxy credentials attached.
        /// </summary>
        public static explicit operator WebProxy(ProxySettings proxySettings)
        {
            if (proxySettings?.IsEnabled != true)
                return null;

            return new WebProxy(
                proxySettings.Address + (proxySettings.Port.HasValue ? ":" + proxySettings.Port : string.Empty),
                false,
                new string[0],
                new NetworkCredential(proxySettings.Credentials.Username, proxySettings.Credentials.Password));
        }
    }
}
