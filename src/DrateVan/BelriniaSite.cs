/*
 * Sets up the shared site chrome. LoadToolbar waits for SytenexSite to be ready, then for the DOM.
 * It adds the stylesheet with the image path filled in and runs ConfigPage. Unless the host is
 * excluded, it loads the toolbar with a home button and a Facebook slot, then loads Facebook and
 * the browser user. ConfigPage waits for config, then adjusts overflow, the body margin, the logo
 * link and the footer text. InstallUserEvents listens for the known-user and unknown-user events
 * and swaps one toolbar "login" button between the two states. ReWrite and RegExpEscape are URL
 * and regex helpers.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using ZendeNex;
using jQueryApi;


namespace DrateVan
{
  [IgnoreNamespace]
  public static class BelriniaSite
  {
    public const string Css = @"
#footer-wrap {
    background-color: transparent !important;
    border: none !important;
}
.wcustomhtml { overflow: visible !important; }
.BelriniaHomeTool {
    position: absolute;
    top: 4px; 
    left: 20px; 
}
.BelriniaDeleteBtn {
    position: absolute;
    width: 16px !important;
    height: 16px !important;
    margin: 0;
    padding: 0;
    cursor: pointer;
    background: url('%ImgPath2%/closebtn16.png');
}
";

    [PreserveCase]
    [PreserveName]
    public static void LoadToolbar()
    {
      SytenexSite.SytenexReady(delegate() {
        // Uses the same style key and substitution as ConfigPage, so both paths register one
        // stylesheet under the type's full name.
        MyCss.AddStyleOnce(typeof(BelriniaSite).FullName, Css.Replace("%ImgPath2%", Project.Config.ImgPath2));
        jQuery.OnDocumentReady(delegate() {
          ConfigPage();

          // Hosts in this list get no toolbar or toolbar buttons, but Facebook and the browser
          // user are still loaded below.
          List<string> noBarHosts = new List<string>(new string[]{"admin.melnebex.com"});
          if (!noBarHosts.Contains(Window.Location.Hostname)) {
            BelriniaToolbar.Load();
            BelriniaToolbar.AddOrSetButton("melnebex home", "PNLogoWithText.png", 
                Project.Config.MelneBexUrl, "BelriniaHomeTool");
            // Registers an empty div under the Facebook id, so a later AddOrSetButton with that id
            // swaps its contents in place rather than adding a new box.
            BelriniaToolbar.AddOrSetButton(FacebookCommon.FbButtonId, jQuery.FromHtml("<div></div>"));
          }
          FacebookCommon.Load();
          BrowserUser.Load();
        });
      });
    }

    [PreserveName]
    [PreserveCase]
    public static void ConfigPage()
    {
      Project.Config.AfterConfig(delegate() {
        MyCss.AddStyleOnce(typeof(BelriniaSite).FullName, Css.Replace("%ImgPath2%", Project.Config.ImgPath2));
        jQuery.Select("div.wcustomhtml").CSS("overflow-y", "visible");
        // The top margin is BelriniaToolbar.Height, so the fixed bar does not cover page content.
        jQuery.FromObject(Document.Body).CSS("margin-top", BelriniaToolbar.Height + "px");
        jQuery.Select("#logo a").Attribute("href", Project.Config.MelneBexUrl);
        jQuery.Select("div#footer-wrap>div>div>div.paragraph")
            .Html("<a href='http://www.melnebex.com/'>www.melnebex.com</a> | <a href='http://taltenix.com/'>www.taltenix.com</a>");
      });
    }
    
    [PreserveCase]
    [PreserveName]
    public static void LoadUser()
    {
      Project.Config.AfterConfig(delegate() {
        FbApi.GetAuthAw(Await.AsyncAw);
        BrowserUser.Load();
      });
    }

    [PreserveCase]
    [PreserveName]
    public static void InstallUserEvents()
    {
      jQuery.Document.On(BrowserUser.PxUserKnownEv, delegate(jQueryEvent ev) {
        Snsb.Defer(delegate() {
          const string id = "login";
          // The display name is read when the deferred callback runs, not when the event fires.
          string title = String.Format("logged into melnebex as {0}", BrowserUser.Session.user.displayname);
          // Both handlers use the id "login", so whichever event comes last decides what that
          // single toolbar slot shows.
          BelriniaToolbar.AddOrSetButton(id,
              BelriniaToolbar.Btn(title, "sytenex/base/images/user24.png", delegate(jQueryEvent e) {
                PxUser.Settings();
              }));
        });
      });

      jQuery.Document.On(BrowserUser.PxUserUnknownEv, delegate(jQueryEvent ev) {
        BelriniaToolbar.AddOrSetButton("login",
            BelriniaToolbar.Btn("login to melnebex",
                jQuery.FromHtml("<span class='ToolBarBtn'>login</span>"),
                delegate(jQueryEvent e) {
                  PxUser.Settings();
                }
            )
        );
        // Falls back to Snsb.AnonId when FbApi.Id is null.
        Snsb.MasterId = FbApi.Id ?? Snsb.AnonId;
      });
    }

    static string ReWrite(string url, string from, string to)
    {
      if (!String.IsNullOrEmpty(url)) {
        RegularExpression re = new RegularExpression("^(https?://)(" + RegExpEscape(from)+ ")(.*)$", "i");
        url = url.ReplaceRegex(re, "$1" + to + "$3");
      }
      return url;
    }

    static string RegExpEscape(string txt)
    {
       // Prefixes every regex metacharacter and whitespace character with a backslash, so "a.b"
       // becomes "a\.b" and matches only a literal dot.
       return txt.ReplaceRegex(
                 (RegularExpression)Script.Literal("/[-[\\]{}()*+?.,\\\\^$|#\\s]/g"),
                 "\\$&");
    }

    public static jQueryObject DeleteBtn()
    {
      // Returns a new element each call, sized and given its close image by the BelriniaDeleteBtn
      // rule in Css.
      return jQuery.FromHtml("<div class='BelriniaDeleteBtn'/>");
    }

    /// <summary>
    /// Static readonly, so the image URL is built once when the class is initialized and keeps
    /// whatever ImgPath2 held at that moment.
    /// </summary>
    public static readonly string Construction =
      @"<img style='float:right' src='" + Uri.Join(Project.Config.ImgPath2, "BlueConstruction100.png") + @"'>" +
      @"Feature in development<br>coming soon!";
  }
}
