/*
 * Shows the signed-in Facebook user as a toolbar button and builds Facebook share and like
 * controls. Load injects the stylesheet once, reloads the page on auth changes, and calls
 * AddFbUserToPage once auth is resolved. AddFbUserToPage removes the button when disconnected;
 * otherwise it adds it and fills in the name through an ordered Await chain. FbShareBtn and
 * FbLikeBtn build markup that points at the host's pages.
 */
using jQueryApi;
using DrateVan;
using ZendeNex;
using System;
using System.Linq;
using System.Html;

namespace DrateVan {
    public static class FacebookCommon {
        /// <summary>
        /// With ignoreFb the name span is never filled, so its padding is dropped to keep the
        /// button picture-sized.
        /// </summary>
        const string Css = @"
div.FBUser { 
    height: 24px;
    min-width: 24px;
    padding: 0;
    background: #3b5998;
    border-radius: 4px;
}
img.FBPict {
    height: 24px;
    width: 24px;
    vertical-align: top;
    border-radius: 4px;
}
span.FBUserName {
    padding: 0 6px;
    font-family: 'lucida grande', tahoma, verdana, arial, sans-serif;
    font-size: 11px;
    line-height: 24px;
    vertical-align: middle;
    color: white;
}
div.FBUser.ignoreFb span.FBUserName {
    padding: 0;
}
";
        /// <summary>
        /// The same id is used for both adding and removing, so both calls reach the one toolbar
        /// button.
        /// </summary>
        public const string FbButtonId = "FbUserBtn";

        public static void Load() {
            MyCss.AddStyleOnce(typeof(FacebookCommon).FullName, Css);

            // On an auth change, unless Facebook is ignored, the cached user is cleared before
            // reloading so the page starts with fresh user state.
            jQuery.Document.On(FbApi.AuthChangeEv, delegate(jQueryEvent e) {
                if (!FbApi.IgnoreFacebook) {
                    BrowserUser.ClearUserCache();
                    BrowserUser.ReloadPage();
                }
            });

            (new Await()).AddAw(FbApi.GetAuthAw).AddFn(AddFbUserToPage).Commit();
        }

        public static void AddFbUserToPage() {
            if (!FbApi.IsConnected) {
                BelriniaToolbar.RemoveButton(FbButtonId);
                return;
            }

            // The picture URL carries the access token. The name span starts empty until the chain
            // below fills it.
            jQueryObject btn = jQuery.FromHtml("<div class='FBUser' title='logged into Facebook'><img class='FBPict' src='https://graph.facebook.com/me/picture?access_token=" + FbApi.AccessToken + "'><span class='FBUserName'></span></div>");
            if (FbApi.IgnoreFacebook) { btn.AddClass("ignoreFb"); }

            BelriniaToolbar.AddOrSetButton(FbButtonId, btn);

            // Order: session lock, then the name from the auth response, then the user fetch by
            // Id, then that name replaces the first. Nothing runs until Commit.
            var aw = (new Await()).AddAw(BrowserUser.WaitSessionLockAw);

            if (!FbApi.IgnoreFacebook) {
                aw.AddDx(delegate(Await _) {
                    btn.Find(".FBUserName").Text(FbApi.AuthResponse.name);
                    btn.Attribute("title", string.Format("logged into Facebook as {0}", FbApi.AuthResponse.name));
                });
            }

            // The user fetch runs even when Facebook is ignored; only the label updates are
            // skipped.
            aw.AddAw(FbApi.GetUserAw, FbApi.Id);

            if (!FbApi.IgnoreFacebook) {
                aw.AddDx(delegate(Await _) {
                    btn.Find(".FBUserName").Text(FbApi.FbData.name);
                    btn.Attribute("title", string.Format("logged into Facebook as {0}", FbApi.FbData.name));
                });
            }

            aw.Commit();
        }

        public static jQueryObject FbShareBtn(string id, string face) {
            // The page link plus popid=id is itself the value of the sharer's u parameter.
            string url = Uri.AddPair("https://www.facebook.com/sharer/sharer.php", "u", Uri.AddPair(Uri.Join(Project.Config.HostUrl, "/files/belrinia/App/sql.img.php"), "popid", id));

            return jQuery.FromHtml("<a href='#'/>").Html(face).Attribute("title", "Share on Facebook").Click(delegate {
                // The scroll position is captured before the popup opens and restored in a
                // deferred call.
                int scrollTop = jQuery.FromObject(Window.Self).GetScrollTop();
                Window.Open(url, "facebook-share-dialog", "width=626,height=436");
                Snsb.Defer(delegate { jQuery.FromObject(Window.Self).ScrollTop(scrollTop); });
            });
        }

        /// <summary>
        /// Returns an HTML string rather than a jQuery object, with the link placed straight into
        /// data-href.
        /// </summary>
        public static string FbLikeBtn(string id) {
            return "<div class='fb-like' data-href='" + Uri.AddPair(Uri.Join(Project.Config.HostUrl, Project.Config.AppPath, "gladheart.php"), "popid", id) +
                "' data-send='false' data-width='450' data-show-faces='false'></div>";
        }
    }
}
