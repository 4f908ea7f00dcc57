/*
 * Holds login data for the API: a username with a password, or a token that ApiHelper prefers when
 * present. On serialization the password is written only in Cryptography-protected form and is
 * decoded again on load. If decoding fails, the password becomes null and the static
 * PasswordDecryptionFailed handler is raised. IsValid sets the configuration timeout to 1000 and
 * calls the health endpoint.
 */
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Serialization;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public sealed class Credentials : ISerializable
    {
        public static EventHandler PasswordDecryptionFailed { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Token Token { get; set; }
        /// <summary>
        /// Any exception, whether from building the configuration or from the health call, yields
        /// false; only a call that returns normally yields true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                try
                {
                    var configuration = ApiHelper.BuildConfiguration(this, ProxySettings);

                    configuration.Timeout = 1000;

                    var healthApi = new global::Gartenia.Api.FileExchange.Client.Api.HealthApi(configuration);
                    healthApi.Health();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Only IsValid reads it, and it is not serialized, so it has to be assigned again after
        /// loading before IsValid can use a proxy.
        /// </summary>
        public ProxySettings ProxySettings { private get; set; }

        private static int decryptionErrorCount;
        private byte[] EncodedPassword => Cryptography.Encode(Password);

        public Credentials()
        {
        }

        private Credentials(SerializationInfo info, StreamingContext context)
        {
            Username = info.GetString(nameof(Username));
            Password = Decode((byte[])info.GetValue("EncodedPassword", typeof(byte[])));
            // A missing or unreadable token entry is swallowed and leaves Token null, which makes
            // ApiHelper fall back to username and password.
            try
            {
                Token = (Token)info.GetValue(nameof(Token), typeof(Token));
            }
            catch
            {
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(Username), Username);
            info.AddValue(nameof(EncodedPassword), EncodedPassword);
            info.AddValue(nameof(Token), Token);
        }

        private string Decode(byte[] data)
        {
            try
            {
                return Cryptography.Decode(data);
            }
            catch
            {
                // The counter is static, so the handler is raised only on the first failure across
                // all instances. It is invoked without a null check, so a handler must be assigned
                // before any deserialization.
                if (decryptionErrorCount++ == 0)
                    PasswordDecryptionFailed(this, EventArgs.Empty);

                return null;
            }
        }
    }
}
