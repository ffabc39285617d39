/*
 * Wraps the Facebook JavaScript SDK and Graph API. TryLoaded guards each SDK call. It starts a
 * one-time poll for window.FB and injects the SDK script. The caller then retries on a timer until
 * an auth signal arrives, from getLoginStatus, from the auth.authResponseChange event or from a 30
 * s bailout. GetAuthAw fills the shared _authResponse from a local-storage cache or from the login
 * status, and copies the user id into session storage and Config. GetUserAw loads Graph profile
 * data into FbData. Ids seen by callers carry an "FB" prefix that is stripped before they reach
 * Facebook.
 */
using jQueryApi;
using DrateVan;
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
namespace ZendeNex {
    [IgnoreNamespace]
    public class FbApi {

        public const string AuthChangeEv = "AuthChangeEv.FbApi";
        public const string GraphApiUrl = "https://graph.facebook.com/";

        /// <summary>
        /// Local-storage key for the cached auth response, which adds expiresAt and masterId to the
        /// SDK fields.
        /// </summary>
        private const string FbSvAuthKey = "-CacheFbAuth";

        private static bool _facebookIncluded;
        private static int _fbBailoutTmr;
        /// <summary>
        /// Gate for TryLoaded. It is set by the first login-status reply that has an authResponse
        /// field, by an auth change event or by the 30 s bailout.
        /// </summary>
        private static bool _hasAuthChange;
        private static bool _authReturnStarted;
        private static int _authLoopTmr;
        private static bool _userStatusKnown;

        public static string AuthStatus;
        private static FbAuthResponse _authResponse = new FbAuthResponse();
        private static int _authChangeIdx;
        public static FbScope Scope;
        public static bool SharingApi;

        private static FbDataResult _fbData;

        [PreserveName, PreserveCase]
        public static FbSdk FbSdk { get { return (FbSdk)Type.GetField(Window.Self, "FB"); } }
        public static readonly bool Initialized = true;

        public static FbDataResult FbData {
            get {
                return _fbData;
            }
            set {
                _fbData = value;
            }
        }

        public static bool IgnoreFacebook = true;
        public static FbAuthResponse AuthResponse {
            get {
                return _authResponse;
            }
        }

        /// <summary>
        /// Gives the session id with an "FB" prefix. Setting "FB123" stores "123", and reading then
        /// returns "FB123".
        /// </summary>
        public static string Id {
            get {
                return GetPseudoId(FbSessionId);
            }
            set {
                FbSessionId = GetTrueId(value);
            }
        }

        public static string FbSessionId {
            get {
                // Falls back to the "fbid" session-storage entry when no auth response holds an
                // id. A non-empty result is written back so both stay in step.
                var r = _authResponse.userID ?? (string)Storage.GetSession("fbid");
                if (!Snsb.IsEmpty(r)) Storage.SetSession("fbid", r);
                return r;
            }
            set {
                if (!Snsb.IsEmpty(value)) Storage.SetSession("fbid", value);
                _authResponse.userID = value;
            }
        }

        public static string AccessToken {
            get {
                return _authResponse.accessToken;
            }
        }

        public static bool UserStatusKnown {
            get { return _userStatusKnown;  }
        }
        public static bool UserKnownOrIgnored {
            get { return IgnoreFacebook || _userStatusKnown; }
        }

        public static bool IsConnected {
            get { return _authResponse.connected && !String.IsNullOrEmpty(_authResponse.userID); }
        }

        public static bool IsFbId(string id) {
            return (id ?? "").IndexOf("FB") == 0;
        }

        /// <summary>
        /// "FB42" gives "42", while "42" and null are returned unchanged.
        /// </summary>
        private static string GetTrueId(string pseudoId) {
            string id = pseudoId ?? "";
            return id.IndexOf("FB") == 0 ? id.Substr(2) : pseudoId;
        }
        private static string GetPseudoId(string trueId) {
            string id = trueId ?? "";
            // "42" gives "FB42", "FB42" is unchanged, null stays null and "" gives "FB".
            return id.IndexOf("FB") == 0 ? trueId : (trueId == null) ? null : "FB" + trueId;
        }

        public static void GetAuthAw(Await awp) {
            // Check the cache
            var auth = (FbAuthResponse)Storage.GetLocal(FbSvAuthKey) ?? new FbAuthResponse();
            Inform.Trace("FbApi.GetAuthAw() auth.expiresAt - Now {0}, auth.masterId {1}, Snsb.MasterId {2}", auth.expiresAt - 5 * 60 * 1000 - Date.Now.GetTime(), auth.masterId, Snsb.MasterId);
            // The cache is used only while at least five minutes remain before expiresAt and it
            // was stored for the current master id. With expiresIn 3600, expiresAt is now plus
            // 3,600,000 ms, so the cache serves for about 55 minutes.
            if (auth.expiresAt - 5*60*1000 >= Date.Now.GetTime() && auth.masterId == Snsb.MasterId) {
                _authResponse=auth;
                _userStatusKnown = true;
                Project.Config.UserId = _authResponse.userID;
                Project.Config.UserName = _authResponse.name;
                awp.Done(true);
                Inform.Trace("FbApi.GetAuthAw() using cached auth response");
            }

            // Taken before the reply arrives so a change of signed-in user can be detected against
            // it.
            string lastId = Snsb.MasterId;

            GetLoginStatus(delegate(FbResponse fbr) {
                if (fbr.status == "connected") {
                    _authResponse = fbr.authResponse;
                    _authResponse.connected = true;
                    // expiresIn is in seconds, so it is turned into an absolute millisecond time
                    // that the cache check can compare with Date.Now.
                    _authResponse.expiresAt = _authResponse.expiresIn * 1000 + Date.Now.GetTime();
                    // Id is read after userID was replaced, so masterId holds the "FB"-prefixed
                    // new user id.
                    _authResponse.masterId = Id;
                    Storage.SetLocal(FbSvAuthKey, _authResponse);
                    if (!Snsb.IsEmpty(_authResponse.userID))
                        Storage.SetSession("fbid", _authResponse.userID);

                    // Raises AuthChangeEv only when a previous master id existed and differs from
                    // the new one.
                    if (!String.IsNullOrEmpty(lastId) && lastId != Id) DoAuthChanges();

                    awp.Done(true);
                    _userStatusKnown = true;
                    Inform.Trace("FbApi.GetAuthAw(true)");
                } else {
                    // We store what we know in cache, so we know who is signed in.
                    _authResponse = (FbAuthResponse)(object)new Dictionary();
                    _authResponse.connected = false;
                    _authResponse.expiresAt = Date.Now.GetTime() - 1;
                    _authResponse.masterId = Snsb.MasterId;
                    Storage.RemoveLocal(FbSvAuthKey);

                    // Losing the session raises AuthChangeEv only if the previous id was an "FB"
                    // id and Snsb.IsPxUser is false.
                    if ((IsFbId(lastId)  && !Snsb.IsPxUser)) DoAuthChanges();
                    awp.Done(false);
                    _userStatusKnown = true;
                    Inform.Trace("FbApi.GetAuthAw(false)");
                }
            });
        }

        public static void GetUserAw(Await awp, string id) {
            // Finishes at once when profile data is already held. ReGetUserAw clears FbData first
            // to force a fresh fetch.
            if (FbData != null) awp.Done();
            else {
                Inform.Event(Script.Literal("arguments"),"begin");
                new Await().AddAw<string>(GetDataAw, id)
                .AddDx(delegate(Await aw) {
                    FbDataResult r = (FbDataResult)aw.Result;
                    if (r != null) {
                        FbData = r;
                        // Every successful result sets FbData, but only the master user's data is
                        // copied into Config and the cached auth response.
                        if (id == Snsb.MasterId) {
                            Project.Config.UserId = id;
                            Project.Config.Email = r.email ?? "";
                            Project.Config.UserName = r.name;
                            // Script.Value keeps the existing name or email when the Graph result
                            // has none.
                            _authResponse.name = Script.Value<string>(r.name, _authResponse.name);
                            _authResponse.email = Script.Value<string>(r.email, _authResponse.email);
                            Storage.SetLocal(FbSvAuthKey, _authResponse);
                        }
                    }
                    else {
                        FbData = null;
                    }
                })
                .Commit(awp);
            }
        }

        public static void ClearCache() {
            Storage.RemoveLocal(FbSvAuthKey);
        }

        private static void DoAuthChanges() {
            jQuery.Document.Trigger(AuthChangeEv);
        }

        public static void ReGetUserAw(Await awp, string id) {
            FbData = null;
            GetUserAw(awp, id);
        }
        public static string PictureUrl(string id) {
            return Uri.Join(GraphApiUrl, GetTrueId(id), "picture");
        }

        public static void GetLoginStatus(Action<FbResponse> fn) {
            // If the SDK is not ready, TryLoaded schedules this same call again and this call
            // returns.
            if (!TryLoaded(() => GetLoginStatus(fn))) return;

            FbSdk.getLoginStatus(fn);
        }

        public static bool TryLoaded(Action fn) {
            WaitAuthReturnLoop();
            if (!Type.HasField(Window.Self, "FB") || !_hasAuthChange) {
                IncludeFacebookApi();
                // Retries after 59 ms, so callers loop until window.FB exists and an auth signal
                // has been seen.
                Window.SetTimeout(fn, 59);
                return false;
            }
            return true;
        }

        private static void WaitAuthReturnLoop() {
            if (_authReturnStarted) return;
            _authReturnStarted = true;
            // Polls every 13 ms until window.FB appears, then stops. With SharingApi set, it first
            // initialises the SDK with the app id, then asks for the login status.
            _authLoopTmr = Window.SetInterval(delegate {
                if (!Type.HasField(Window.Self, "FB")) return;
                Window.ClearInterval(_authLoopTmr);
                if (SharingApi) {
                    Script.Literal("FB.init({{appId: {0}, status: true, cookie: true, oauth: true, xfbml: true}})", Project.Config.FbAppId);
                }
                Snsb.Defer(delegate {
                    FbSdk.getLoginStatus(delegate(FbResponse rsp) {
                        // Any reply that has an authResponse field opens the TryLoaded gate.
                        if (rsp != null && Type.HasField(rsp, "authResponse")) {
                            _hasAuthChange = true;
                        }
                    },SharingApi);
                });
            }, 13);
        }

        public static void IncludeFacebookApi() {
            if (_facebookIncluded) {
                return;
            }
            _facebookIncluded = true;
            // The flag is set before this check, so with SharingApi on, no script is injected on
            // this or any later call.
            if (SharingApi) return;
            // The fb-root container, the fbAsyncInit hook and the script tag are added only when
            // no fb-root div exists. An existing fbAsyncInit is left in place.
            if (jQuery.Select("div#fb-root").Length == 0) {
                jQuery.FromElement(Document.Body).Prepend("<div id='fb-root'/>");
                if (!Type.HasMethod(Window.Self, "fbAsyncInit")) Type.SetField(Window.Self, "fbAsyncInit", new Action(FbAsyncInit));

                Script.Literal(@"
(function(d, s, id) {{
    var js, fjs = d.getElementsByTagName(s)[0];
    if (d.getElementById(id)) return;
    js = d.createElement(s); js.id = id;
    js.src = '//connect.facebook.net/en_US/all.js#xfbml=1&appId=' + {0};
    fjs.parentNode.insertBefore(js, fjs);
}}(document, 'script', 'facebook-jssdk'));", Project.Config.FbAppId);
            }
        }

        /// <summary>
        /// Called by the SDK once it loads. It subscribes to auth changes and starts a 30 s timer
        /// that opens the TryLoaded gate anyway; the first change event cancels the timer.
        /// </summary>
        private static void FbAsyncInit() {
            FbSdk.Event.subscribe("auth.authResponseChange", FbAuthResponseChange);

            _fbBailoutTmr = Window.SetTimeout(delegate {
                _hasAuthChange = true;
            }, 30000); // in case fb is down
        }

        private static void FbAuthResponseChange(FbResponse rsp) {
            Window.ClearTimeout(_fbBailoutTmr);
            _hasAuthChange = true;
        }

        public static void RegisterOnLogin(Action fn) {
            if (!TryLoaded(() => RegisterOnLogin(fn))) return;

            Script.Literal("FB.Event.subscribe('auth.login', {0})", fn);
        }

        [AlternateSignature]
        public static extern void ParseXFBML();

        public static void ParseXFBML(jQueryObject el) {
            if (!TryLoaded(() => ParseXFBML(el))) return;
            if (el == null) Script.Literal("FB.XFBML.parse()");
            else Script.Literal("FB.XFBML.parse({0})", el[0]);
        }

        public static void Login(Action<FbResponse> fn, string scope) {
            if (!TryLoaded(() => Login(fn, scope))) return;
            Action<FbResponse> fnn = rsp => {
                AuthStatus = rsp.status;
                // Copies the SDK's authResponse into a new object, then loads the permissions
                // before calling fn.
                FbApi._authResponse = (FbAuthResponse)jQuery.Extend(new Dictionary(), rsp.authResponse);
                Inform.Debug("Login authResponse {0}", Rx.PrettyJson(FbApi._authResponse));

                FbApi.GetScope(()=> fn(rsp));

            };
            FbSdk.login(fnn, new Dictionary("scope", scope));
        }

        public static void GetScope(Action fn) {
            Scope = null;
            FbSdk.api("/me/permissions",delegate(FbDataResult d1) {
                // Takes only the first permissions entry. Scope stays null when the reply has no
                // data.
                if (d1 != null && d1.data != null) Scope = (FbScope)d1.data[0]; 
                Inform.Debug("Login scope {0}", Rx.PrettyJson(Scope));
                if (fn != null) fn();
            });
        }

        [AlternateSignature]
        public static extern void ForLogin(Action<FbAuthResponse> fnLoggedIn);

        public static void ForLogin(Action<FbAuthResponse> fnLoggedIn, Action fnNotLoggedIn) {
            if (!TryLoaded(() => ForLogin(fnLoggedIn, fnNotLoggedIn))) return;

            // Waits 1000 ms before reading the SDK's auth response, then calls the matching
            // callback. A null callback is skipped.
            Window.SetTimeout(delegate {
                FbAuthResponse authResp = FbSdk.getAuthResponse();
                if (authResp == null) {
                    if (fnNotLoggedIn != null) fnNotLoggedIn();
                } else {
                    if (fnLoggedIn != null) fnLoggedIn(authResp);
                }
            }, 1000);
        }

        public static void GetDataAw(Await awp, string id) {
            var ao = new jQueryAjaxOptions();
            ao.Url = Uri.Join(GraphApiUrl ,GetTrueId(id));
            // The access token is appended as a query parameter only when one is held, and the
            // request uses JSONP.
            if (_authResponse.accessToken != null)
                ao.Url += "?access_token=" + _authResponse.accessToken;
            ao.Type = "GET";
            ao.DataType = "jsonp";
            ao.Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request) {
                FbDataResult r =(FbDataResult)data;
                // A reply with an error field fails the await with "Record doesn't exist" but
                // still sets Result. A null reply goes to the Error handler.
                if (r !=null && r.error == null) {
                    awp.Result = r;
                    awp.Done();
                } else if (r !=null && r.error != null){
                    awp.Result = r;
                    awp.ThrowEx(new Exception("Record doesn't exist"));
                } else 	ao.Error(request, textStatus, null);
            };
            ao.Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error) {
                awp.ThrowAjax("Ajax Load Error", String.Format("fbid {0}", id),request ,textStatus, "FbApi.GetDataAw");
            };
            jQuery.Ajax(ao);
        }
    }
}
