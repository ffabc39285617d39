/*
 * Tracks the current browser user across page loads. Load clears two cookies, starts fetching the
 * session, restores or creates the persistent Data record, and starts the geolocation request. A
 * session comes from the cookie cache, from an already-set key, or from a POST to the server. Each
 * session applied from the server runs PxSessionChange, which rebuilds the master id from several
 * candidates and triggers the known or unknown document event. Store, Retrieve and Remove suffix
 * their keys with that master id, so they should run only after WaitSessionLockAw completes.
 */
using System;
using System.Html;
using jQueryApi;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
    // Source for GeoInfo is http://freegeoip.net/static/index.html
    [IgnoreNamespace]
    public static class BrowserUser
    {
        /// <summary>
        /// Event names triggered on the document by PxSessionChange, so other code can bind
        /// handlers to these strings.
        /// </summary>
        public const string PxUserKnownEv = "PxUserKnownEv";
        public const string PxUserUnknownEv = "PxUserUnknownEv";
        /// <summary>
        /// Local-storage key for the whole Data record; unlike Store and Retrieve keys, it carries
        /// no master id, so it is shared by every user of the browser.
        /// </summary>
        private const string BuKey = "BrowserUser";
        private const string AdminPasswordKey = "AdminPassword";
        private const string SessionCacheKey = "BelriniaSession";

        /// <summary>
        /// Persistent record set up in Load and written back only by Save; GetGeoInfoAw writes into
        /// it, so it must exist before that call.
        /// </summary>
        public static BuData Data;
        /// <summary>
        /// Set when RetrieveSession starts and read in its callback, so overlapping retrievals all
        /// measure from the latest start.
        /// </summary>
        private static int _startTime;
        public static int LoadTime;

        [PreserveName]
        [PreserveCase]
        public static SessionData Session = new SessionData();

        /// <summary>
        /// Copied from Session.passkey each time a session is applied.
        /// </summary>
        public static string Password = "";
        /// <summary>
        /// Starts empty, so a null ip means no geolocation result has arrived yet.
        /// </summary>
        public static GeoInfo GeoInfo = new GeoInfo();

        /// <summary>
        /// Shorter overloads bound to the two-argument methods below; a null window there means the
        /// current window.
        /// </summary>
        [AlternateSignature]
        public extern static void ReloadPage();
        [AlternateSignature]
        public extern static void Relink(string url);

        /// <summary>
        /// Kept in session storage and posted with every session request; setting null removes the
        /// entry, and every applied session whose admin flag is false clears it.
        /// </summary>
        public static string AdminPassword
        {
            get { return (string)Storage.GetSession(AdminPasswordKey); }
            set
            {
                if (value == null)
                    Storage.RemoveSession(AdminPasswordKey);
                else
                    Storage.SetSession(AdminPasswordKey, value);
            }
        }

        public static string GetSessionUrl
        {
            get { return Uri.Join(Project.Config.AppPath, "file.session.php"); }
        }

        public static void Load()
        {
            Storage.RemoveCookie("BelriniaMasterId");
            Storage.RemoveCookie("BelriniaAnonymousId");
            // Gives the flag read by ReloadPage a default of false.
            Storage.DefaultLocal("@StopOnReloadPage", false);
            // The session request starts before Data is read; neither this call nor GetGeoInfoAw
            // makes Load wait for its result.
            GetSessionAw(Await.AsyncAw);
            Data = (BuData)Storage.GetLocal(BuKey);
            if (Data == null)
            {
                Data = new BuData();
                Data.id = Snsb.NewId;
                Data.dateCreated = Date.Now.GetTime();
            }
            else
            {
                // A stored location is dropped on every load, so Data.geoInfo only holds the
                // result fetched during this page.
                Data.geoInfo = null;
            }
            GetGeoInfoAw(Await.AsyncAw);
        }

        /// <summary>
        /// Returns "prefix.masterId", or the master id alone when prefix is empty: prefix "cart"
        /// with master id "a7" gives "cart.a7". With no master id it pauses in the debugger and
        /// builds a key without one, so values stored that early land under a different key.
        /// </summary>
        public static string UserKey(string prefix)
        {
            if (string.IsNullOrEmpty(Snsb.MasterId))
                Script.Literal("debugger");
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + Snsb.MasterId;
        }

        public static void Store(string k, object v)
        {
            Storage.SetLocal(UserKey(k), v);
        }

        public static object Retrieve(string k)
        {
            return Storage.GetLocal(UserKey(k));
        }

        public static void Remove(string k)
        {
            Storage.RemoveLocal(UserKey(k));
        }

        /// <summary>
        /// Completes at once only when a master id, FbApi.UserKnownOrIgnored and a session key are
        /// all present. Otherwise it waits on a condition that leaves out the master id, then runs
        /// PxSessionChange to derive that id before completing the caller's await.
        /// </summary>
        public static void WaitSessionLockAw(Await awp)
        {
            // Passing the script arguments object lets Inform.Event log this function's own name.
            Inform.Event(Script.Literal("arguments"), string.Format("MasterId = {0}", Snsb.MasterId));
            if (!string.IsNullOrEmpty(Snsb.MasterId) && FbApi.UserKnownOrIgnored && Session.key != null)
                awp.Done();
            else
                new Await()
                    .WaitDx(delegate { return FbApi.UserKnownOrIgnored && Session.key != null; })
                    .AddFn(PxSessionChange)
                    .Commit(awp);
        }

        /// <summary>
        /// Takes the first value that is set among the server user id, FbApi.Id, the current master
        /// id, the anonymous id unless it is an Fb id, the session key, and an empty string. A
        /// result that is not an Fb id also becomes the anonymous id. The session is then cached in
        /// the cookie.
        /// </summary>
        private static void CreateMasterId()
        {
            string anonId = Snsb.AnonId ?? "";
            // Example: with no user id, no FbApi.Id, no master id and anonymous id "x1", the
            // master id becomes "x1".
            Snsb.MasterId = Script.Value<string>(Session.userId, FbApi.Id, Snsb.MasterId, !FbApi.IsFbId(anonId) ? anonId : null, Session.key, "");
            if (!FbApi.IsFbId(Snsb.MasterId))
                Snsb.AnonId = Snsb.MasterId;
            Storage.SetCookie(SessionCacheKey, Session);
        }

        /// <summary>
        /// Adopts the top window's session and FbApi id when that session is not empty; any
        /// exception while reading them is logged and the local session stays as it was.
        /// </summary>
        public static void GetTopSession()
        {
            try
            {
                SessionData topSession = (SessionData)Script.Literal("top.BrowserUser.Session");
                if (!Snsb.IsEmpty(topSession))
                {
                    Session = topSession;
                    // Seeds the master id with the top window's user id, so CreateMasterId keeps
                    // it unless the user id is missing.
                    Snsb.MasterId = topSession.userId;
                    FbApi.Id = (string)Script.Literal("top.FbApi.get_id()");
                    CreateMasterId();
                }
            }
            catch (Exception ex)
            {
                Inform.Error("Error doing BrowserUser.GetTopSession {0}", ex.Message);
            }
        }

        /// <summary>
        /// Forgets the master id and the cookie cache; Session and Data stay in memory.
        /// </summary>
        public static void ClearUserCache()
        {
            Snsb.MasterId = null;
            Storage.RemoveCookie(SessionCacheKey);
            FbApi.ClearCache();
        }

        public static void Save()
        {
            // The save time is stamped in milliseconds on every call, and the whole record,
            // geoInfo included, is written.
            Data.dateSaved = Date.Now.GetTime();
            Storage.SetLocal(BuKey, Data);
        }

        public static void Logout(jQueryEvent e)
        {
            // Clears admin state and writes it to the cookie before reloading, so the reloaded
            // page's cached session is not admin.
            AdminPassword = null;
            Session.admin = false;
            CacheSession();
            ReloadPage();
        }

        public static void ReloadPage(WindowInstance win)
        {
            if ((bool)Storage.GetLocal("@StopOnReloadPage"))
                Script.Literal("debugger");
            // Snsb.Halt is set before navigation starts; Relink does the same.
            Snsb.Halt = true;
            win = win ?? Window.Self;
            win.Location.Reload(true);
        }

        public static void Relink(string url, WindowInstance win)
        {
            Snsb.Halt = true;
            win = win ?? Window.Self;
            win.Location.Assign(url);
        }

        /// <summary>
        /// Answers from GeoInfo once it has an ip; otherwise it makes one JSON GET and stores the
        /// result in both GeoInfo and Data.geoInfo before completing.
        /// </summary>
        public static void GetGeoInfoAw(Await awp)
        {
            if (GeoInfo.ip != null)
            {
                awp.Done(GeoInfo);
            }
            else
            {
                jQuery.GetJson("http://freegeoip.net/json/", new AjaxCallback<object>(delegate(object data)
                {
                    GeoInfo = Data.geoInfo = (GeoInfo)data;
                    awp.Done(GeoInfo);
                }));
            }
        }

        /// <summary>
        /// Sends no request; it only waits until another call has filled GeoInfo.ip.
        /// </summary>
        public static void WaitGeoInfoAw(Await awp)
        {
            new Await()
                .WaitDx(delegate { return GeoInfo.ip != null; })
                .Commit(awp);
        }

        /// <summary>
        /// There are three paths. With a cookie cache it applies the cache, completes at once and
        /// still refreshes from the server. With no cache but a key already set, it completes with
        /// no request. Otherwise it completes when the server answers. preDone keeps awp from being
        /// completed twice.
        /// </summary>
        private static void GetSessionAw(Await awp)
        {
            bool preDone = false;
            SessionData cached = (SessionData)Storage.GetCookie(SessionCacheKey);
            if (cached != null)
            {
                Inform.Trace("BrowserUser.GetSessionAw() loaded from cache");
                Session = cached;
                // The anonymous id takes priority over the cached key here, while the server path
                // below prefers the master id.
                Session.key = Script.Value<string>(Snsb.AnonId, Session.key);
                Password = Session.passkey;
                if (!Session.admin)
                    AdminPassword = null;
                preDone = true;
                awp.Done();
            }
            else if (Session.key != null)
            {
                awp.Done();
                return;
            }

            RetrieveSession(delegate(object data)
            {
                Session = (SessionData)data;
                // PxSessionChange runs before the key is reassigned, so CreateMasterId still sees
                // the key the server sent.
                PxSessionChange();
                Session.key = Script.Value<string>(Snsb.MasterId, Session.key);
                Password = Session.passkey;
                if (!Session.admin)
                    AdminPassword = null;
                if (!preDone)
                    awp.Done();
                // Reload is delayed 500 ms and goes through CopyAndReload, which writes the cookie
                // first so the new page takes the cache path.
                if (Session.reload)
                    Snsb.Defer(CopyAndReload, 500);
                // Example: stored version "3" and server version 4 store "4" and reload; on the
                // next load 4 > 4 is false, so it does not loop.
                if ((bool)Script.Literal("window.hasOwnProperty('localStorage')") && Session.version > Number.ParseInt(Uri.MasterVersion))
                {
                    Uri.MasterVersion = Session.version.ToString();
                    ReloadPage();
                }
            });
        }

        private static void CopyAndReload()
        {
            CacheSession();
            ReloadPage();
        }

        /// <summary>
        /// When userId is set, Session.user is read and must not be null.
        /// </summary>
        public static void PxSessionChange()
        {
            CreateMasterId();
            if (Session.userId != null)
            {
                Project.Config.Email = Session.user.email;
                Project.Config.UserName = Session.user.displayname;
                Project.Config.UserId = Session.userId;
                jQuery.Document.Trigger(PxUserKnownEv);
            }
            else
            {
                jQuery.Document.Trigger(PxUserUnknownEv);
            }
        }

        /// <summary>
        /// Times the POST and passes the parsed JSON to fn. LoadFactor expresses the load time in
        /// steps of 333 ms, so about 666 ms gives 2. There is no error callback, so fn runs only on
        /// success.
        /// </summary>
        public static void RetrieveSession(Action<object> fn)
        {
            _startTime = Date.Now.GetTime();
            jQuery.Post(GetSessionUrl, new { adminPassword = AdminPassword }, new AjaxCallback<object>(delegate(object data)
            {
                LoadTime = Date.Now.GetTime() - _startTime;
                Project.Config.LoadFactor = LoadTime / 333;
                Inform.Trace("Session load time {0}, factor {1}", LoadTime, Project.Config.LoadFactor);
                fn(data);
            }), "json");
        }

        /// <summary>
        /// Keeps the current session when the response is null. It applies the fields before
        /// PxSessionChange and ignores the reload and version fields that GetSessionAw acts on.
        /// </summary>
        public static void ReloadSessionAw(Await awp)
        {
            RetrieveSession(delegate(object data)
            {
                Session = (SessionData)data ?? Session;
                Session.key = Script.Value<string>(Snsb.MasterId, Session.key);
                Password = Session.passkey;
                if (!Session.admin)
                    AdminPassword = null;
                PxSessionChange();
                awp.Done();
            });
        }

        public static void CacheSession()
        {
            Storage.SetCookie(SessionCacheKey, Session);
        }
    }
}
