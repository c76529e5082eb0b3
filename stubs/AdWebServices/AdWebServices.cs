// Stand-in for the sign-in SDK that the storage client signs its requests through. It signs in
// the local user only; nothing goes over the network. Only the members the parts call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit
{
    public enum HttpMethod { Get, Post, Put, Delete, Head }

    public enum ParsingMode { Url, Body }

    public class RequestParam
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public RequestParam() { }

        public RequestParam(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>Session state of the signed-in user.</summary>
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase instance = new AdWebServicesBase();
        internal string UserName;
        internal DateTime LoginTime;

        public static AdWebServicesBase GetInstance() { return instance; }

        public bool IsLoggedIn() { return UserName != null; }

        /// <summary>A session lasts a day; an expired one is signed out.</summary>
        public bool IsLoginExpired()
        {
            if (IsLoggedIn() && DateTime.UtcNow - LoginTime > TimeSpan.FromDays(1))
                UserName = null;
            return !IsLoggedIn();
        }
    }

    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance() { return instance; }

        /// <summary>Signs in the user running the process.</summary>
        public bool Login()
        {
            AdWebServicesBase session = AdWebServicesBase.GetInstance();
            if (!session.IsLoggedIn() || session.IsLoginExpired())
            {
                session.UserName = Environment.UserName;
                session.LoginTime = DateTime.UtcNow;
            }
            return true;
        }

        /// <summary>
        /// Returns an OAuth-style Authorization value: an HMAC-SHA1, keyed with the secret, over the
        /// method, the url and the sorted parameters with the consumer key, user, timestamp and nonce.
        /// </summary>
        public string SignRequest(string url, List<RequestParam> param, HttpMethod method, ParsingMode mode, string key, string secret)
        {
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            string nonce = Guid.NewGuid().ToString("N");
            var all = new List<RequestParam>(param ?? new List<RequestParam>())
            {
                new RequestParam("oauth_consumer_key", key),
                new RequestParam("oauth_token", AdWebServicesBase.GetInstance().UserName ?? ""),
                new RequestParam("oauth_signature_method", "HMAC-SHA1"),
                new RequestParam("oauth_timestamp", timestamp),
                new RequestParam("oauth_nonce", nonce),
            };
            string parameters = string.Join("&", all.OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            string baseString = method.ToString().ToUpperInvariant() + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(parameters);
            string signature;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(Uri.EscapeDataString(secret ?? "") + "&")))
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString)));
            return "OAuth " + string.Join(", ", all.Where(p => p.Name.StartsWith("oauth_"))
                .Select(p => p.Name + "=\"" + Uri.EscapeDataString(p.Value) + "\""))
                + ", oauth_signature=\"" + Uri.EscapeDataString(signature) + "\"";
        }
    }
}
