// Stand-in declaration for Script#'s library: jQueryApi, only the members src/ uses.
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
namespace jQueryApi {
    public delegate void jQueryEventHandler(jQueryEvent e);
    public delegate void AjaxCallback<T>(T data);
    public delegate void AjaxRequestCallback(object data, string textStatus, jQueryXmlHttpRequest request);
    public delegate void AjaxErrorCallback(jQueryXmlHttpRequest request, string textStatus, Exception error);
    /// <summary>
    /// Lists only Linear, though jQuery's core offers both linear and swing easing, so swing cannot
    /// be chosen through this enum.
    /// </summary>
    public enum EffectEasing { Linear }

    public static class jQuery {
        [ScriptTemplate("jQuery({*, })")] public static extern jQueryObject Select(string selector);
        [ScriptTemplate("jQuery({*, })")] public static extern jQueryObject Select(string selector, object context);
        [ScriptTemplate("jQuery({0})")] public static extern jQueryObject FromHtml(string html);
        [ScriptTemplate("jQuery({0})")] public static extern jQueryObject FromObject(object o);
        [ScriptTemplate("jQuery({0})")] public static extern jQueryObject FromElement(Element e);
        /// <summary>
        /// Declared void, though calling jQuery with a function also returns a jQuery object, which
        /// this declaration discards.
        /// </summary>
        [ScriptTemplate("jQuery({0})")] public static extern void OnDocumentReady(Action fn);
        [ScriptTemplate("jQuery(this)")] public static extern jQueryObject This { get; }
        [ScriptTemplate("jQuery(document)")] public static extern jQueryObject Document { get; }
        public static jQueryBrowser Browser;
        public static extern object Extend(params object[] objects);
        public static extern jQueryXmlHttpRequest Ajax(jQueryAjaxOptions options);
        [ScriptName("getJSON")] public static extern jQueryXmlHttpRequest GetJson(string url, AjaxCallback<object> callback);
        public static extern jQueryXmlHttpRequest Get(string url, AjaxCallback<object> callback);
        public static extern jQueryXmlHttpRequest Post(string url, object data, AjaxCallback<object> callback, string dataType);
        public static extern jQueryXmlHttpRequest GetScript(string url);
    }
    public sealed class jQueryBrowser { [ScriptName("msie")] public bool MSIE; }

    public sealed class jQueryObject {
        public int Length;
        public extern Element this[int i] { get; }
        public extern IEnumerator<Element> GetEnumerator();
        public extern jQueryObject AppendTo(object target);
        public extern jQueryObject PrependTo(object target);
        public extern jQueryObject Append(object content);
        public extern jQueryObject Prepend(object content);
        public extern jQueryObject Find(string selector);
        public extern jQueryObject Children(string selector);
        public extern jQueryObject OffsetParent();
        [ScriptName("css")] public extern jQueryObject CSS(string name, string value);
        [ScriptName("css")] public extern jQueryObject CSS(object nameValues);
        [ScriptName("css")] public extern string GetCSS(string name);
        public extern jQueryObject Html(string html);
        [ScriptName("text")] public extern string GetText();
        public extern jQueryObject Text(string text);
        [ScriptName("attr")] public extern jQueryObject Attribute(string name, string value);
        [ScriptName("attr")] public extern string GetAttribute(string name);
        public extern jQueryObject RemoveAttr(string name);
        public extern jQueryObject Data(string key, object value);
        [ScriptName("data")] public extern object GetDataValue(string key);
        public extern jQueryObject RemoveData(string key);
        public extern jQueryObject AddClass(string classNames);
        [ScriptName("width")] public extern int GetWidth();
        [ScriptName("height")] public extern int GetHeight();
        [ScriptName("innerWidth")] public extern int GetInnerWidth();
        [ScriptName("innerHeight")] public extern int GetInnerHeight();
        [ScriptName("outerWidth")] public extern int GetOuterWidth();
        [ScriptName("outerHeight")] public extern int GetOuterHeight();
        [ScriptName("offset")] public extern jQueryPosition GetOffset();
        [ScriptName("scrollTop")] public extern int GetScrollTop();
        public extern jQueryObject ScrollTop(int value);
        public extern jQueryObject Empty();
        public extern jQueryObject Remove();
        public extern jQueryObject Detach();
        public extern jQueryObject Hide();
        public extern jQueryObject Show();
        public extern jQueryObject FadeIn(int duration);
        public extern jQueryObject Click();
        public extern jQueryObject Click(jQueryEventHandler handler);
        public extern jQueryObject Focus();
        public extern jQueryObject On(string events, jQueryEventHandler handler);
        public extern jQueryObject Off(string events);
        public extern jQueryObject Trigger(string eventName);
        public extern jQueryObject Animate(Dictionary properties, int duration, EffectEasing easing, Action callback);
    }
    public sealed class jQueryEvent {
        public int PageX;
        public int PageY;
        public extern void PreventDefault();
        public extern void StopPropagation();
        public extern void StopImmediatePropagation();
    }
    [ScriptName("Object")]
    public sealed class jQueryAjaxOptions {
        public string Url;
        public string Type;
        public string DataType;
        public object Data;
        public AjaxRequestCallback Success;
        public AjaxErrorCallback Error;
    }
    /// <summary>
    /// Declares only Status. The request object jQuery returns also carries readyState,
    /// responseText and an abort method, none of which can be reached through this type.
    /// </summary>
    public sealed class jQueryXmlHttpRequest { public int Status; }
    public sealed class jQueryPosition { public int Top; public int Left; }
}
