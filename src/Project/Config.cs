/*
 * Holds site-wide settings as static fields. These are URLs built from the current window
 * location, storage paths, details of the signed-in user that FbApi fills in, and Facebook app
 * settings. The static constructor switches the session and app paths for one listed host. Once
 * jQuery is ready, it also defers turning on FbApi.SharingApi for another host. AfterConfig runs a
 * callback as soon as its two flags allow it.
 */
using jQueryApi;
using DrateVan;
using ZendeNex;
using System;
using System.Html;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace Project {
    [IgnoreNamespace]
    public static class Config {
        public const string LogoAreaSelector = "#logo";
        public const string PlacematClipboardKey = "NewPlacematList";

        public static string MelneBexUrl = "http://www.gamehub.example";
        public static string CookieDomain = ".gamehub.example";
        public static string HostUrl = Window.Location.Protocol + "//" + Window.Location.HostnameAndPort;
        public static string PageUrl = HostUrl + Window.Location.Pathname;
        public static string BelriniaUrl = "/files/belrinia";
        public static string ImgPath = "/files/belrinia/img";
        public static string ImgPath2 = "/files/belrinia/img2";

        private static string _appPath = "sytenex/base/App";
        public static string AppPath { get { return _appPath; } set { _appPath = value; } }
        public static string SessionPath = "sytenex/users";

        /// <summary>
        /// Set by FbApi from the cached auth response or from Graph API data, and null until then.
        /// </summary>
        public static string UserId;
        public static string Email;
        public static string UserName;

        public static string ApplicationScope = "publish_stream, user_groups, email";

        public static string FbAppId = "000000000000000";
        public static string FbAppScope = "publish_stream, user_groups, email";
        public static int StartTime = Date.Now.GetTime();
        
        public static double LoadFactor = 1d;

        /// <summary>
        /// True only when the page was opened from the local file system.
        /// </summary>
        public static bool Offline = Window.Location.Href.IndexOf("file://") == 0;
        public static bool AllLoaded;
        private static bool AfterConfigFlag = true;
        private static readonly bool AfterConfigStaticFlag = true;
        public static bool Debug = true;

        static Config() {
            var special = new List<string>(new string[] { "toolbox.gamehub.example" });
            if (special.Contains(Window.Location.Hostname)) {
                SessionPath = "focuswheel/sytenex/users";
                AppPath = "focuswheel/sytenex/base/App";
            }

            DrateVan.SytenexSite.SytenexReady(delegate {
                Snsb.Defer(delegate {
                    if (Window.Location.Hostname == "blogs.gamehub.example") FbApi.SharingApi = true;
                });
            });
        }

        public static void AfterConfig(Action fn) {
            // Runs fn at once while both flags are true, and otherwise retries every 13 ms.
            if (AfterConfigFlag && AfterConfigStaticFlag)  fn();
            else Window.SetTimeout( () => AfterConfig(fn) , 13);
        }
    }
}
