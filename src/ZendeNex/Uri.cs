using System;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    public static class Uri
    {
        private const string MasterVersionKey = "@MasterVersion";

        /// <summary>
        /// The site version this browser last saw; "0" until the session reports a newer one.
        /// </summary>
        public static string MasterVersion
        {
            get { return (string)(Storage.GetLocal(MasterVersionKey) ?? "0"); }
            set { Storage.SetLocal(MasterVersionKey, value); }
        }

        /// <summary>
        /// Puts exactly one slash between parts; a scheme's // and a leading slash stay.
        /// </summary>
        public static string Join(params string[] parts)
        {
            string url = "";
            foreach (string part in parts)
            {
                if (String.IsNullOrEmpty(part))
                    continue;
                if (url == "")
                    url = part;
                else
                    url = url.ReplaceRegex(new RegularExpression("/+$"), "") + "/" + part.ReplaceRegex(new RegularExpression("^/+"), "");
            }
            return url;
        }

        /// <summary>
        /// The last path segment, query and fragment left out.
        /// </summary>
        public static string End(string url)
        {
            string[] bits = url.Split("?")[0].Split("#")[0].Split("/");
            return bits[bits.Length - 1];
        }

        public static string AddPair(string url, string key, string value)
        {
            if (value == null)
                return url;
            return url + (url.IndexOf("?") >= 0 ? "&" : "?") + key + "=" + Script.Literal("encodeURIComponent({0})", value);
        }

        public static string Versionize(string url)
        {
            return AddPair(url, "v", MasterVersion);
        }
    }
}
