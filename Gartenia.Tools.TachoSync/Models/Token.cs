/*
 * Holds an OpenID Connect access token, its refresh token and two expiry instants kept as absolute
 * UTC times. The public ExpiresIn and RefreshExpiration properties read and write seconds
 * remaining. Reading AccessToken renews the tokens at the login server's token endpoint once the
 * access token has expired while the refresh token is still valid. Both tokens are serialized in
 * Cryptography-protected form and the instants as DateTime values; TokenResponse maps the
 * endpoint's JSON reply.
 */
using Gartenia.Tools.TachoSync.Serialization;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public class Token : ISerializable
    {
        private DateTime tokenExpiration;
        private DateTime refreshExpiration;
        private string accessToken;

        /// <summary>
        /// Reading refreshes on demand: after access expiry but before refresh expiry it posts a
        /// refresh-token grant and, when it is granted, replaces all four values.
        /// </summary>
        public string AccessToken
        {
            get
            {
                // With both tokens expired, no request is made and the stale token is returned.
                // For example, 30 seconds past access expiry with the refresh token still valid
                // for 5 minutes, a refresh is posted.
                if (DateTime.UtcNow > tokenExpiration && DateTime.UtcNow < refreshExpiration)
                {
                    // Erstelle eine neue REST-Anfrage
                    var request = new RestRequest("/protocol/openid-connect/token", Method.POST);
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    request.AddParameter("application/x-www-form-urlencoded", $"grant_type=refresh_token&client_id=CLIENT_ID_PLACEHOLDER&refresh_token={RefreshToken}", ParameterType.RequestBody);

                    // Sende die Anfrage an den Server
                    var refreshTokenResult = JsonConvert.DeserializeObject<TokenResponse>(new RestClient("https://login.vendor.example/realms/fleet").Execute(request).Content);

                    // A failed call (no content) or an error response leaves the tokens as they
                    // were.
                    if (refreshTokenResult?.AccessToken != null)
                    {
                        // The ExpiresIn and RefreshExpiration setters below turn the reply's
                        // seconds into new absolute instants counted from now.
                        accessToken = refreshTokenResult.AccessToken;
                        ExpiresIn = refreshTokenResult.ExpiresIn;
                        RefreshToken = refreshTokenResult.RefreshToken;
                        RefreshExpiration = refreshTokenResult.RefreshExpiration;
                    }
                }
                return accessToken;
            }
            set
            {
                accessToken = value;
            }
        }
        public int ExpiresIn
        {
            get
            {
                // Seconds left, truncated toward zero and negative once expired; an expiry 90.7 s
                // ahead reads 90.
                return (int)(tokenExpiration - DateTime.UtcNow).TotalSeconds;
            }
            set
            {
                // Stores UtcNow plus the given seconds, so an immediate read returns the same
                // value or one less.
                tokenExpiration = DateTime.UtcNow.AddSeconds(value);
            }
        }
        public string RefreshToken { get; set; }
        public int RefreshExpiration
        {
            get
            {
                return (int)(refreshExpiration - DateTime.UtcNow).TotalSeconds;
            }
            set
            {
                refreshExpiration = DateTime.UtcNow.AddSeconds(value);
            }
        }

        /// <summary>
        /// Both expiries are timed from construction, not from when the server issued the reply.
        /// </summary>
        public Token(TokenResponse tokenResponse)
        {
            AccessToken = tokenResponse.AccessToken;
            RefreshToken = tokenResponse.RefreshToken;
            RefreshExpiration = tokenResponse.RefreshExpiration;
            ExpiresIn = tokenResponse.ExpiresIn;
        }

        /// <summary>
        /// The expiry instants are restored as stored, so a token loaded later may already be
        /// expired and then refreshes on its first read.
        /// </summary>
        private Token(SerializationInfo info, StreamingContext context)
        {
            this.tokenExpiration = info.GetDateTime(nameof(tokenExpiration));
            this.refreshExpiration = info.GetDateTime(nameof(refreshExpiration));
            this.accessToken = Cryptography.Decode((byte[])info.GetValue(nameof(accessToken), typeof(byte[])));
            this.RefreshToken = Cryptography.Decode((byte[])info.GetValue(nameof(RefreshToken), typeof(byte[])));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(tokenExpiration), this.tokenExpiration);
            info.AddValue(nameof(refreshExpiration), this.refreshExpiration);
            info.AddValue(nameof(accessToken), Cryptography.Encode(this.accessToken));
            info.AddValue(nameof(RefreshToken), Cryptography.Encode(this.RefreshToken));
        }
    }

    /// <summary>
    /// A missing expires_in or refresh_expires_in deserializes as 0, which makes the matching
    /// expiry equal to the moment it is set.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }
        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }
        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }
        [JsonProperty(PropertyName = "refresh_expires_in")]
        public int RefreshExpiration { get; set; }
        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }
        [JsonProperty(PropertyName = "error_description")]
        public string ErrorDescription { get; set; }
    }
}
