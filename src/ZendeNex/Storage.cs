using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
    /// <summary>
    /// localStorage, sessionStorage and cookies; values go in as JSON and come back as they went
    /// in, and a missing key reads null.
    /// </summary>
    public static class Storage
    {
        public static object GetLocal(string key)
        {
            return Parse((string)Script.Literal("localStorage.getItem({0})", key));
        }

        public static void SetLocal(string key, object value)
        {
            Script.Literal("localStorage.setItem({0}, {1})", key, Json.Stringify(value));
        }

        public static void RemoveLocal(string key)
        {
            Script.Literal("localStorage.removeItem({0})", key);
        }

        /// <summary>
        /// Sets the key only when it is absent.
        /// </summary>
        public static void DefaultLocal(string key, object value)
        {
            if (GetLocal(key) == null)
                SetLocal(key, value);
        }

        public static object GetSession(string key)
        {
            return Parse((string)Script.Literal("sessionStorage.getItem({0})", key));
        }

        public static void SetSession(string key, object value)
        {
            Script.Literal("sessionStorage.setItem({0}, {1})", key, Json.Stringify(value));
        }

        public static void RemoveSession(string key)
        {
            Script.Literal("sessionStorage.removeItem({0})", key);
        }

        public static object GetCookie(string name)
        {
            foreach (string cookie in ((string)Script.Literal("document.cookie")).Split("; "))
            {
                if (cookie.IndexOf(name + "=") == 0)
                    return Parse((string)Script.Literal("decodeURIComponent({0})", cookie.Substr(name.Length + 1)));
            }
            return null;
        }

        public static void SetCookie(string name, object value)
        {
            WriteCookie(name + "=" + Script.Literal("encodeURIComponent({0})", Json.Stringify(value)));
        }

        public static void RemoveCookie(string name)
        {
            WriteCookie(name + "=; expires=Thu, 01 Jan 1970 00:00:00 GMT");
        }

        /// <summary>
        /// Cookies are for the whole site, and for Config.CookieDomain when the page's host lies
        /// inside that domain.
        /// </summary>
        private static void WriteCookie(string cookie)
        {
            string domain = Project.Config.CookieDomain;
            if (("." + Window.Location.Hostname).Substr(-domain.Length) == domain)
                cookie += "; domain=" + domain;
            Script.Literal("document.cookie = {0}", cookie + "; path=/");
        }

        private static object Parse(string json)
        {
            return json == null ? null : Json.Parse(json);
        }
    }
}
