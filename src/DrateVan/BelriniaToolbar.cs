/*
 * Draws a fixed bar across the top of the page and manages buttons on it, keyed by id. Load adds
 * the styles, clears _noBar, and defers AddToolbar, which prepends the wrapper and creates Bar.
 * AddOrSetButton returns at once until Load has run. After that it builds the button from whatever
 * argument shapes it got. It waits until the wrapper exists, then either swaps the contents of the
 * box already stored under that id or appends a new box to Bar and records it in Buttons. Btn
 * builds a standalone clickable button without placing it. RemoveButton drops a box, and Spinner
 * reuses one slot for a busy indicator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;


namespace DrateVan
{
  [IgnoreNamespace]
  public static class BelriniaToolbar
  {
    const string Css = @"
#BelriniaToolWrapper {
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 31px;
    border: none;
    margin: 0;
    padding: 0;
    z-index: 200;
}
#BelriniaToolBack {
    box-sizing: border-box;
    width: 100%;
    height: 31px;
    margin: 0;
    padding: 3px 0;
    border-bottom: 1px solid rgba(0,0,0,.05);
    background: #F5F5F5;
    text-align: right;
    cursor: default;
}
#BelriniaToolbar {
    height: 24px;
    margin: 0;
    padding: 0 30px 0 0;
    cursor: default;
}
.BelriniaToolBtnBox {
    display: inline-block;
    height: 24px;
    padding: 0;
    margin: 0 4px;
    line-height: 24px;
    vertical-align: top;
}
.BelriniaToolFace {
    height: 24px;
    padding: 0;
    margin: 0;
}
.BelriniaToolFace img.BelriniaToolBtn {
    height: 24px;
}
.BelriniaToolFace a {
    display: inline-block;
    vertical-align: top;
    padding: 0;
    margin: 0;
    height: 100%;
    border-radius: 4px;
}
.BelriniaToolFace a:hover {
    background: #E5E5E5;
}
.ToolBarBtn {
    display: block;
    padding: 0 10px;
    border-radius: 4px;
    margin: 0;
    height: 24px;
    font-size: 12px;
    font-family: arial, sans-serif;
    color: #FFF;
    background: #808080;
    border: none;
    box-sizing: border-box;
    line-height: 24px;
}
.ToolBarSpinner {
    width: 24px;
    height: 24px;
}
";

    /// <summary>
    /// Must stay in step with the 31px heights in Css; BelriniaSite.ConfigPage sets the body margin
    /// from it.
    /// </summary>
    public static int Height { get { return 31; } }
    /// <summary>
    /// Set by AddToolbar; every new button box is appended here.
    /// </summary>
    public static jQueryObject Bar;
    public static jQueryObject Wrapper;
    public static void Load()
    {
      MyCss.AddStyleOnce(typeof(BelriniaToolbar).FullName, Css);
      Snsb.Defer(delegate() {
        AddToolbar();
      });
      // Cleared right away even though the bar is built later in a deferred step, which is why
      // AddOrSetButton waits for the wrapper before touching Bar.
      _noBar = false;
    }

    static void AddToolbar()
    {
      BelriniaToolbar.Wrapper = jQuery.FromHtml(@"<div id='BelriniaToolWrapper'><div id='BelriniaToolBack'></div></div>")
                .PrependTo("body");
      BelriniaToolbar.Bar = jQuery.FromHtml(@"<div id='BelriniaToolbar'/>")
                .AppendTo("#BelriniaToolBack");
      // Hides the new bar in one deferred step and shows it again in a second deferred step, which
      // is passed 500.
      Snsb.Defer(delegate() { BelriniaToolbar.Bar.Hide();});
      Snsb.Defer(delegate() { BelriniaToolbar.Bar.Show(); }, 500);
    }
      
    /// <summary>
    /// Maps each button id to its BelriniaToolBtnBox div. AddOrSetButton adds entries and
    /// RemoveButton deletes them.
    /// </summary>
    static readonly Dictionary<string, jQueryObject> Buttons =
      new Dictionary<string, jQueryObject>();

    /// <summary>
    /// Stays true until Load runs, so buttons requested before then are dropped, not queued.
    /// </summary>
    static bool _noBar = true;

    /// <summary>
    /// These Script# alternate signatures add overload shapes; all of them compile to calls on the
    /// four-argument Btn below.
    /// </summary>
    [AlternateSignature]
    public static extern jQueryObject Btn(string title, jQueryObject btn, jQueryEventHandler fn);

    [AlternateSignature]
    public static extern jQueryObject Btn(string title, string src, jQueryEventHandler fn);

    public static jQueryObject Btn(string title,
        string src,
        jQueryEventHandler fn,
        string classNames
    )
    {
      // A missing classNames becomes "", so AddClass gets a string.
      classNames = classNames ?? "";

      // Checks the runtime type. A string src becomes an img: a bare name such as "user24.png" is
      // joined to ImgPath2, and a value containing "/" is used as is. Anything else is an element
      // passed through the jQueryObject overload.
      jQueryObject btn = Type.GetScriptType(src) == "string" ?
          jQuery.FromHtml("<img class='BelriniaToolBtn' src='" + (src.IndexOf("/") >= 0 ? src : Uri.Join(Project.Config.ImgPath2, src)) + "'>")
          : (jQueryObject)(object)src;

      // The javascript:; href makes the link do nothing on its own, so a click only runs fn.
      jQueryObject button = jQuery.FromHtml(
          "<div><a href='javascript:;'></a></div>")
          .AddClass(classNames);
      button.Find("a").Attribute("title", title).Click(fn).Append(btn);
      return button;
    }
  
    [AlternateSignature]
    public static extern void AddOrSetButton(string id, jQueryObject btn);

    [AlternateSignature]
    public static extern void AddOrSetButton(string id, jQueryObject btn, string classNames);

    [AlternateSignature]
    public static extern void AddOrSetButton(string title, string src, jQueryEventHandler fn);

    [AlternateSignature]
    public static extern void AddOrSetButton(string title, string src, string url);

    /// <summary>
    /// Parameter roles follow runtime types: title is the button id, and src and url change meaning
    /// per branch below.
    /// </summary>
    public static void AddOrSetButton(string title, string src, string url, string classNames)
    {
      if (_noBar)
        return;

      jQueryObject btn;
      string cns;
      // Three cases. With two strings, the button is a plain link to url. With only src a string,
      // url actually holds the click handler. Otherwise src is a ready element and url holds the
      // box class names.
      if (Type.GetScriptType(src) == "string" && Type.GetScriptType(url) == "string")
      {
        cns = classNames;
        src = src.IndexOf("/") >= 0 ? src : Uri.Join(Project.Config.ImgPath2, src);
        btn = jQuery.FromHtml("<div><a>"
            + "<img class='BelriniaToolBtn'>"
            + "</a></div>");
        btn.Find("a").Attribute("href", url).Attribute("title", title);
        btn.Find("img").Attribute("src", src);
      }
      else if (Type.GetScriptType(src) == "string")
      {
        cns = classNames;
        src = src.IndexOf("/") >= 0 ? src : Uri.Join(Project.Config.ImgPath2, src);
        btn = jQuery.FromHtml("<div><a href='javascript:;'>"
            + "<img class='BelriniaToolBtn'>"
            + "</a></div>");
        btn.Find("a").Attribute("title", title);
        btn.Find("img").Attribute("src", src);
        btn.Find("a").Click((jQueryEventHandler)(object)url);
      }
      else
      {
        btn = (jQueryObject)(object)src;
        // For AddOrSetButton(id, btn, classNames) the class names arrive in url's slot, so that
        // value is taken here.
        cns = url;
      }

      // Waits until the wrapper is in the DOM, so a call made before the deferred AddToolbar has
      // run still lands on the bar.
      new Await()
        .WaitDx(delegate() {
          return jQuery.Select("#BelriniaToolWrapper").Length > 0;
        })
        .AddDx(delegate(Await awp) {
          // An existing id keeps its box and position; only the contents are swapped, and the new
          // box classes are not applied.
          if (Buttons[title] != null) {
            Buttons[title].Empty().Append(btn.AddClass("BelriniaToolFace"));
          }
          else {
            jQueryObject box = jQuery.FromHtml(
                "<div class='BelriniaToolBtnBox'/>").AppendTo(BelriniaToolbar.Bar);
            // cns is null when no class names were given, and then the box keeps only its base
            // class.
            if (cns != null)
              box.AddClass(cns);
            btn.AddClass("BelriniaToolFace").AppendTo(box);
            Buttons[title] = box;
          }
        })
        .Commit();
    }

    public static void RemoveButton(string id)
    {
      // A missing id finds no element and nothing is removed.
      jQueryObject el = Buttons[id];
      if (el != null) {
        el.Remove();
        Buttons.Remove(id);
      }
    }

    /// <summary>
    /// Both states use the id "spinner": stopping replaces the animated image with an empty div of
    /// the same size, so the slot and neighbouring buttons stay put.
    /// </summary>
    public static void Spinner(bool start)
    {
      if (start)
        AddOrSetButton("spinner", jQuery.FromHtml("<img class='ToolBarSpinner' src='sytenex/base/images/BubbleSpinner32.gif'/>"));
      else
        AddOrSetButton("spinner", jQuery.FromHtml("<div class='ToolBarSpinner'/>"));
    }
  }
}
