/*
 * Base account data shared by the TachoSync and SmartStick account types: a credentials object, a
 * string-to-string company map and a fallback company identifier. The class does not implement
 * ISerializable itself. Its subclasses chain to the protected constructor and call the protected
 * GetObjectData, so these three entries come before the subclass entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Gartenia.Tools.TachoSync.Models
{
    [Serializable]
    public class AccountSettings
    {
        /// <summary>
        /// Null when Credentials is null.
        /// </summary>
        internal string Name => Credentials?.Username;

        public Credentials Credentials { get; }
        public Dictionary<string, string> Companies { get; set; }
        public string FallbackCompanyIdent { get; set; }

        public AccountSettings(Credentials credentials)
        {
            Credentials = credentials;
            Companies = new Dictionary<string, string>();
        }

        protected AccountSettings(SerializationInfo info, StreamingContext context)
        {
            Credentials = (Credentials)info.GetValue(nameof(Credentials), typeof(Credentials));
            FallbackCompanyIdent = (string)info.GetValue(nameof(FallbackCompanyIdent), typeof(string));
            Companies = (Dictionary<string, string>)info.GetValue(nameof(Companies), typeof(Dictionary<string, string>));
        }

        /// <summary>
        /// Entry names must stay identical to the ones read in the constructor above, or existing
        /// files stop loading.
        /// </summary>
        protected void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(nameof(Credentials), Credentials);
            info.AddValue(nameof(FallbackCompanyIdent), FallbackCompanyIdent);
            info.AddValue(nameof(Companies), Companies);
        }
    }

    public class Company
    {
        public string Ident { get; private set; }
        public string Token { get; private set; }

        internal Company(string ident, string token)
        {
            Ident = ident;
            Token = token;
        }
    }
}
