/*
 * Provides the browser-side plumbing shared by the rest of the program. Await runs a chain of
 * asynchronous steps one after another and passes each step's Result to the next, forwarding a
 * failure up to the Await given to Commit. Files builds its reads and writes on that chain: each
 * first waits on BrowserUser.WaitSessionLockAw, then posts a JSONP request and finishes or fails
 * the caller's Await. The other classes are independent helpers: tracked timers, page and text
 * measuring, style injection, JSON stringify and parse that tag and rebuild script classes, ids,
 * event cancelling, polling, cookie-held user ids and fire-and-forget logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Html;
using jQueryApi;
using System.Serialization;

namespace ZendeNex
{
	#region Await Classes
	public sealed class WaitTarget
	{
		public bool AbortOnFail;
		/// <summary>
		/// The condition Poll calls on each round; the WaitDx step finishes as soon as it returns
		/// true.
		/// </summary>
		public AwaitBoolDelegate Fn;
		public int StartMs;
		public int TargetMs;
	}

	/// <summary>
	/// A chain of steps run one after another once committed. Each AddAw or AddDl step gets an
	/// Await of its own and the chain goes on at that Await's first Done; its result becomes the
	/// chain's Result. A failure stops the chain and goes to the Await handed to Commit.
	/// </summary>
	public sealed class Await
	{
		/// <summary>
		/// On a step Await this starts as the chain's Result, which Next copies in. When Done is
		/// given an argument it replaces this value and copies it back to the chain.
		/// </summary>
		public object Result;
		/// <summary>
		/// Steps run in insertion order, and _idx points at the next one. Nothing runs until
		/// Commit.
		/// </summary>
		private readonly List<AwaitDelegate> _steps = new List<AwaitDelegate>();
		private int _idx;
		/// <summary>
		/// Set only on the step Awaits that Next creates. It points back to the chain that created
		/// them.
		/// </summary>
		private Await _chain;
		/// <summary>
		/// The Await handed to Commit. It receives the final Result, or the exception when a step
		/// fails.
		/// </summary>
		private Await _parent;
		/// <summary>
		/// These flags make Done act only once and stop all work after a failure.
		/// </summary>
		private bool _done;
		private bool _failed;

		/// <summary>
		/// For an Aw method whose end nobody waits for: finishing it does nothing, a failure is
		/// reported.
		/// </summary>
		public static Await AsyncAw
		{
			// Each read returns a fresh Await with no chain and no parent. Its Done therefore only
			// sets a flag, and its ThrowEx ends in Inform.Error.
			get { return new Await(); }
		}

		public Await AddDl(AwaitDelegate fn)
		{
			_steps.Add(fn);
			return this;
		}

		/// <summary>
		/// These alternate signatures share the single AddAw body below. Arguments that a caller
		/// leaves out arrive as undefined.
		/// </summary>
		[AlternateSignature]
		public extern Await AddAw(Action<Await> fn);
		[AlternateSignature]
		public extern Await AddAw<T>(Action<T> fn);
		[AlternateSignature]
		public extern Await AddAw<T>(Action<Await, T> fn, T arg1);

		public Await AddAw<T1, T2>(Action<Await, T1, T2> fn, T1 arg1, T2 arg2)
		{
			// Wraps fn as a step with its arguments bound. fn must end with Done or ThrowEx on aw,
			// or the chain never moves on.
			return AddDl(delegate(Await aw) { fn(aw, arg1, arg2); });
		}

		/// <summary>
		/// fn gets the chain itself, so it reads the Result left by the step before.
		/// </summary>
		public Await AddDx(Action<Await> fn)
		{
			// fn changes the chain's Result directly. Done then passes that same value, so the
			// next step sees fn's change.
			return AddDl(delegate(Await aw) {
				fn(aw._chain);
				aw.Done(aw._chain.Result);
			});
		}

		public Await AddFn(Action fn)
		{
			// Done is called with no argument, so the Result from the step before passes through
			// unchanged.
			return AddDl(delegate(Await aw) {
				fn();
				aw.Done();
			});
		}

		public Await WaitDx(AwaitBoolDelegate test)
		{
			// One WaitTarget is shared by every polling round of this step.
			WaitTarget wt = new WaitTarget();
			wt.Fn = test;
			return AddDl(delegate(Await aw) { Poll(aw, wt); });
		}

		/// <summary>
		/// Tests the condition at once and retries every 13 ms until it holds. This loop has no
		/// time limit of its own.
		/// </summary>
		private static void Poll(Await aw, WaitTarget wt)
		{
			if (wt.Fn())
				aw.Done();
			else
				Window.SetTimeout(delegate { Poll(aw, wt); }, 13);
		}

		/// <summary>
		/// Without an argument awp is undefined, so the chain has no parent. Its end result goes
		/// nowhere, and a failure is reported through Inform.Error.
		/// </summary>
		[AlternateSignature]
		public extern void Commit();

		/// <summary>
		/// Starts the chain; at its end awp is finished with the chain's Result.
		/// </summary>
		public void Commit(Await awp)
		{
			// The parent must be set before Next. A chain whose steps all finish synchronously
			// reaches its end inside this call.
			_parent = awp;
			Next();
		}

		private void Next()
		{
			// After a failure no further step starts, even if an older step calls Done later.
			if (_failed)
				return;
			if (_idx >= _steps.Count)
			{
				// An empty chain ends here at once, so Commit finishes awp with whatever Result
				// already holds.
				if (_parent != null)
					_parent.Done(Result);
				return;
			}
			// A fresh Await per step gives each step its own guard against a second Done.
			Await step = new Await();
			step._chain = this;
			step.Result = Result;
			try
			{
				// _idx moves on before the call. A step that finishes synchronously re-enters
				// Next, which then runs the following step rather than the same one again.
				_steps[_idx++](step);
			}
			catch (Exception ex)
			{
				// A synchronous throw from a step is treated like ThrowEx on the chain, which
				// marks it failed and passes the exception to the parent.
				ThrowEx(ex);
			}
		}

		/// <summary>
		/// Called with no argument, the script arguments.length is 0 and Result is kept. Done(null)
		/// has a length of 1 and clears Result.
		/// </summary>
		[AlternateSignature]
		public extern void Done();

		public void Done(object result)
		{
			// Only the first Done counts.
			if (_done || _failed)
				return;
			// The flag is set before the chain continues, so a re-entrant second Done is ignored.
			_done = true;
			if (Arguments.Length > 0)
				Result = result;
			// A chain's own Awaits, and those from AsyncAw, have no _chain, so Done only marks
			// them finished.
			if (_chain != null)
			{
				_chain.Result = Result;
				_chain.Next();
			}
		}

		/// <summary>
		/// The exception climbs from step to chain to parent, and so on, to the first Await that
		/// has neither. That Await reports it with Inform.Error. Each Await on the way is marked
		/// failed, so later Done calls on them do nothing.
		/// </summary>
		public void ThrowEx(Exception ex)
		{
			if (_failed)
				return;
			_failed = true;
			Await target = _chain ?? _parent;
			if (target != null)
				target.ThrowEx(ex);
			else
				Inform.Error("Await failed: {0}", ex.Message);
		}

		public void ThrowAjax(string msg, string path, jQueryXmlHttpRequest request, string textStatus, object fnArgs)
		{
			// LocalExceptions.AjaxError wraps the request details into one exception, which is
			// then raised through ThrowEx.
			ThrowEx(LocalExceptions.AjaxError(msg, path, request, textStatus, fnArgs));
		}
	}
	#endregion

	#region StyleSheets
    /// <summary>
    /// Imported: the fields name a browser stylesheet object's own properties, and no script is
    /// emitted for this class.
    /// </summary>
    [ImportedAttribute]
	public abstract class DynamicStyleSheet
	{
		public Element[] cssRules;
		public string href;
		public int length;
		public Element[] rules;
		public string title;
	}
	#endregion

	#region Timers
	#pragma warning disable 67
	[IgnoreNamespace]
	public class AwaitTimers
	{
		/// <summary>
		/// Maps each timer id to the browser function that clears it. This is how ClearTimer knows
		/// whether to call clearTimeout or clearInterval.
		/// </summary>
		private readonly Dictionary<int, TimerClearDelegate> _timers = new Dictionary<int, TimerClearDelegate>();
		private static int _delayedSpinner;
		public int SetTimeout(Action fn, int ms)
		{
			Int32 tmr = Window.SetTimeout(fn,  ms);
			_timers[tmr] = (TimerClearDelegate) Script.Literal("clearTimeout");
			return tmr;
		}

        public int SetInterval(Action fn, int ms)
		{
			Int32 tmr = Window.SetInterval(fn, ms);
			_timers[tmr] = (TimerClearDelegate) Script.Literal("clearInterval");
			return tmr;
		}

        public int ClearTimer(int timer)
		{
			// An id not tracked here reads as no function and yields 0.
			TimerClearDelegate fn = _timers[timer];
			if (fn != null)
			{
				int r = fn(timer);
				_timers.Remove(timer);
				return r;
			}
			return 0;
		}

        /// <summary>
        /// Each tracked timer goes through ClearTimer, which also drops it from the map.
        /// </summary>
        public void ClearAll()
		{
			foreach(KeyValuePair<Int32, TimerClearDelegate> pair in _timers)
				ClearTimer(pair.Key);
		}

        public void StartDelayedSpinner()
		{
		}
        public void StopDelayedSpinner()
        {
        }
    }
    #pragma warning restore 67
	#endregion

    #region Files
    public static class Files
    {
        #region url
		/// <summary>
		/// Both URLs are joined once, when Files is first used. Project.Config.AppPath must
		/// therefore be set before that.
		/// </summary>
		public static string GetUrl = Uri.Join(Project.Config.AppPath, "sytenex.get.php");
		public static string StoreUrl = Uri.Join(Project.Config.AppPath, "sytenex.put.php");
        #endregion


        /// <summary>
        /// Wraps the whole dictionary as a JSON string under a single "Data" field. Ping uses this
        /// for its payload.
        /// </summary>
        public static Dictionary Data(Dictionary data)
        {
            return new Dictionary("Data", Json.Stringify(data));
        }

        /// <summary>
        /// This overload leaves is64Already undefined, which is falsy, so the content is
        /// Base64-encoded.
        /// </summary>
        [AlternateSignature]
        public extern static void StoreDataAw(Await awp, string path, string file, string content);

        public static void StoreDataAw(Await awp, string path, string file, string content, bool is64Already)
        {
			// A label passed into the Ajax error, naming the call that failed.
			object fnArgs = "Files.StoreDataAw";
			new Await().AddAw(BrowserUser.WaitSessionLockAw).AddDl(
			  delegate(Await aw){
					jQueryAjaxOptions op = new jQueryAjaxOptions();
					op.Url = StoreUrl;
					op.DataType = "jsonp";
					op.Type = "POST";
					op.Data = new Dictionary(
						 "password", BrowserUser.Password
						,"path", path
						,"file", file
						,"createFile", true
						,"createPath", true
					);
					if (is64Already)
						((Dictionary)op.Data)["content64"] = content;
					else
						((Dictionary)op.Data)["content64"] = Encoder.Encode64(content);
					op.Success = delegate { aw.Done(); };
					op.Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error)
					{
                        // The error goes straight to awp. The chain's own step is never finished
                        // or failed.
                        awp.ThrowAjax("Ajax Load Error", path, request, textStatus, fnArgs);
					};
					jQuery.Ajax(op);
				})
				.Commit(awp);
        }

        /// <summary>
        /// awp ends with the response's content field. It ends with null when no data came back or
        /// reading the field threw.
        /// </summary>
        public static void GetDataAw(Await awp, string path, string file)
        {
			object fnArgs = "Files.GetDataAw";
			new Await().AddAw(BrowserUser.WaitSessionLockAw).AddDl(delegate(Await aw){
				jQuery.Ajax(new jQueryAjaxOptions{
						Url = GetUrl,
						Type = "POST",
						DataType = "jsonp",
						Data = new Dictionary(
							 "password", BrowserUser.Password
							,"path", path
							,"file", file
						),
						Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request)
						{
							try
							{
								if (data != null)
								{
									aw.Done(((Dictionary) data)["content"]);
                                    return;
                                }
							} catch{}
							// Done(null) passes an argument, so the chain's Result becomes null
							// rather than keeping an older value.
							aw.Done(null);
						},
						Error = delegate(jQueryXmlHttpRequest request,string textStatus, Exception error){
							Exception ex = LocalExceptions.AjaxError("Ajax Load Error", path, request, textStatus, fnArgs);
							// As in StoreDataAw, the error goes to the caller's Await directly.
							awp.ThrowEx(ex);
						}
					});
				})
				.Commit(awp);
        }
    }
    #endregion

	#region Metrics
	public static class Metrics
	{
		/// <summary>
		/// The forms without an argument pass undefined, so the measurement falls back to the
		/// document.
		/// </summary>
		[AlternateSignature]
		public extern static int DocumentWidth();
		[AlternateSignature]
		public extern static int DocumentHeight();

		public static int DocumentWidth(jQueryObject docTag)
		{
			return jQuery.FromObject(docTag ?? jQuery.FromObject(jQuery.Document)).GetWidth();
		}

		public static int DocumentHeight(jQueryObject docTag)
		{
			return jQuery.FromObject(docTag ?? jQuery.FromObject(jQuery.Document)).GetHeight();
		}

		/// <summary>
		/// Each missing source counts as 0. FFilterResults then keeps the smallest nonzero value.
		/// </summary>
		public static int WindowWidth()
		{
			return FFilterResults(
				 Script.IsValue(Window.Self.InnerWidth) ? Window.Self.InnerWidth : 0
				,Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientWidth : 0
				,Script.IsValue(Document.Body) ? Document.Body.ClientWidth : 0);
		}

		public static int WindowHeight()
		{
			return FFilterResults(
				 Script.IsValue(Window.Self.InnerHeight) ? Window.Self.InnerHeight : 0
				,Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientHeight : 0
				,Script.IsValue(Document.Body) ? Document.Body.ClientHeight : 0);
		}

		private static int FFilterResults(int nWin, int nDocel, int nBody)
		{
			// Example: nWin 1024, nDocel 1007, nBody 0. n_result starts at 1024 and drops to 1007.
			// nBody is 0, so 1007 is returned.
			Script.Literal("var n_result = {0} ? {0} : 0; if ({1} && (!n_result || (n_result > {1}))) n_result = {1};", nWin, nDocel);
			return (int) Script.Literal("{0} && (!n_result || (n_result > {0})) ? {0} : n_result;", nBody);
		}

		/// <summary>
		/// A 50px box holds a 100px-tall child. The child's width is taken before vertical
		/// scrolling is forced, and the box's client width after. The difference is the scrollbar
		/// width, for example 50 - 33 = 17.
		/// </summary>
		private static int ScrollBarWidth()
		{
			jQueryObject outer = jQuery.FromHtml("<div style='width:50px;height:50px;overflow:hidden;position:absolute;top:200px;left:200px;'><div style='height:100px;'></div></div>").AppendTo(Document.Body);
			jQueryObject inner = outer.Find("div");
			int widthBefore = inner[0].OffsetWidth;
			outer.CSS("overflow-y", "scroll");
			int widthAfter = outer[0].ClientWidth;
			outer.Remove();
			return widthBefore - widthAfter;
		}

		/// <summary>
		/// A hidden inline-block probe copies only the host's font family, font size and line
		/// height, so the result is [width, height] of the text in that font. Under MSIE the width
		/// is raised by 1.
		/// </summary>
		public static int[] TextMetrics(jQueryObject host, string text)
		{
			jQueryObject probe = jQuery.FromHtml("<div style='display:inline-block'/>").AppendTo(Document.Body)
				.CSS(new Dictionary(
					 "font-family", host.GetCSS("font-family")
					,"font-size", host.GetCSS("font-size")
					,"line-height", host.GetCSS("line-height")))
				.Html(text);
			int[] size = new int[2];
			size[0] = probe.GetInnerWidth();
			size[1] = probe.GetInnerHeight();
			probe.Remove();
			if (jQuery.Browser.MSIE)
				size[0]++;
			return size;
		}

		public static jQueryObject OwnerWindow(jQueryObject el)
		{
			// defaultView gives the element's window, and parentWindow is the fallback where
			// defaultView is missing. Only the first element is used.
			return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument.defaultView || {0}[0].ownerDocument.parentWindow", el));
		}

		public static jQueryObject OwnerDocument(jQueryObject el)
		{
			return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument", el));
		}

		public static jQueryObject OwnerBody(jQueryObject el)
		{
			return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument.body", el));
		}
	}
	#endregion

	#region MyCss

	[IgnoreNamespace]
	public static class MyCss
	{
		/// <summary>
		/// Maps a style name to its style element. The map is created on first use by AddStyleOnce.
		/// </summary>
		private static Dictionary<string, jQueryObject> _styles;
		/// <summary>
		/// When set and the page sits in a frame, each new style is also copied into the top
		/// document's head. That copy is not tracked in _styles.
		/// </summary>
		public static bool AlsoInjectToTop;

		[AlternateSignature]
		public extern static jQueryObject AddStyleOnce(string style);
		private static jQueryObject AddStyle(string style, string name)
		{
			if (AlsoInjectToTop && (bool) Script.Literal("top !== self"))
			{
				jQuery.FromHtml("<style type='text/css'/>").Append(style).
				  AppendTo(jQuery.Select("head", (jQueryObject) Script.Literal("top.document")));
			}
			jQueryObject s = jQuery.FromHtml("<style type='text/css'/>").Append(style).AppendTo("head");
			if (name != null)
				s.Attribute("name", name);
			return s;
		}

		public static jQueryObject AddStyleOnce(string name, string style)
		{
			jQueryObject st = null;
			if (_styles == null)
				_styles = new Dictionary<string,jQueryObject>();
			// With a single argument, name holds the CSS text. That text then serves both as the
			// style and as the key.
			style = Arguments.Length > 1 ? style : name;
			style = (style ?? "").Trim();
			// Empty or whitespace-only CSS adds nothing. A key already present also adds nothing.
			// Both cases return null, not the existing element.
			if (!String.IsNullOrEmpty(style) && _styles[name] == null)
				st = _styles[name] = AddStyle(style, Arguments.Length > 1 && name.IndexOf("{") == -1 ? name : Snsb.NewId);
			return st;
		}

		public static void AddStyleTag(string url)
		{
			// break into the debugger when jQuery is missing or no longer bound to $
			if (!(bool) Script.Literal("window.jQuery") || (bool) Script.Literal("window.jQuery !== window.$"))
				Script.Literal("debugger");
			// The stylesheet URL goes through Uri.Versionize before the link is added.
			jQuery.FromHtml("<link rel='stylesheet' type='text/css' href='" + Uri.Versionize(url) + "'>").AppendTo("head");
		}

		/// <summary>
		/// Detach keeps each element and its data, so RestoreStyles can put the same elements back.
		/// Only styles added through AddStyleOnce are affected.
		/// </summary>
		public static void RemoveStyles()
		{
			if (_styles == null)
				return;
			foreach (KeyValuePair<string, jQueryObject> pair in _styles)
				pair.Value.Detach();
		}

		public static void RestoreStyles()
		{
			if (_styles == null)
				return;
			jQueryObject head = jQuery.Select("head");
			foreach (KeyValuePair<string, jQueryObject> pair in _styles)
				pair.Value.AppendTo(head);
		}
	}
	#endregion

	#region Relevant
	[IgnoreNamespace]
	public static class Rx
	{
		public const string Placeholder = "<b>&nbsp;</b>";
		/// <summary>
		/// Matches a run of non-space characters followed by whitespace at the very end of the
		/// text.
		/// </summary>
		public static readonly RegularExpression HasEndSpace = new RegularExpression(@"[^\s]+\s+$");
		public static readonly RegularExpression WhiteSpace = new RegularExpression(@"\s+");
		public static readonly RegularExpression CssFilter = new RegularExpression(@"(px|pt|em)$");
		/// <summary>
		/// Case-insensitive, with a final part of two to four letters.
		/// </summary>
		public static readonly RegularExpression EmailFilter = (RegularExpression) Script.Literal("/^[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,4}$/i");
        #region String + Json
        [AlternateSignature] public extern static string PrettyJson(object jo);
        public static string PrettyJson(object jo, string indent)
        {
            try
            {
                // The replacer returns each value unchanged, and the indent defaults to a tab. If
                // stringify throws, for example on a circular object, a warning is logged and ""
                // is returned.
                return Json.Stringify(jo, delegate(string n, object o) { return o; }, indent ?? "\t");
            }
            catch (Exception e)
            {
                Inform.Warn(e.Message);
            }
            return "";
        }

		public static string AddCommas(string num)
		{
			// Inserts a comma after each digit followed by whole groups of three digits. For
			// example, "1234567" becomes "1,234,567".
			return num.ReplaceRegex((RegularExpression) Script.Literal("/(\\d)(?=(\\d\\d\\d)+(?!\\d))/g"), "$1,");
		}

		public static object FnStringify(object item)
		{
			// Functions are written as their source text instead of being dropped.
			return Json.Stringify(item, (n, v) => Type.GetScriptType(v) == "function" ? v.ToString() : v);
		}
        #endregion
        #region Stringify.Parse.Object
		public static object ReCast(object _class, Type tp)
		{
			// Runs the constructor named by the type's full name and copies the object's fields
			// onto the new instance. That constructor must be reachable by that name.
			return jQuery.Extend(Script.Eval("new "+ tp.FullName +"()"), _class);
		}

		public static object ReClass(object _class)
		{
            // Null and non-objects come back unchanged.
            if (_class == null || Type.GetScriptType(_class) != "object")
                return _class;
            // Children are rebuilt first. Names starting with _ or $ are skipped. The lowercase
            // Rx.reClass is the emitted script name of ReClass.
            Script.Literal("for (var n in {0}) {{if (n.charAt(0) !== '_' && n.charAt(0) !== '$' && typeof({0}[n]) === 'object') {0}[n] = Rx.reClass({0}[n]);}}", _class);
            object re;
			try
            {
                if ((bool)Script.Literal("{0}.__classname__", _class))
                {
                    object ctor = ClassByName((string) Script.Literal("{0}.__classname__", _class));
                    if (ctor == null)
                        throw new Exception("Unknown class");
                    // A new instance of the tagged class gets the parsed fields, and then the tag
                    // is removed.
                    re = Script.Literal("new {0}()", ctor);
                    re = jQuery.Extend(re, _class);
                    Type.DeleteField(re, "__classname__");
                }
                else
                    re = _class;
            }
			catch
			{
				if ((bool) Script.Literal("{0}.__classname__", _class))
					Inform.Warn("Unable to reconstruct {0} class", Script.Literal("{0}.__classname__", _class));
				// If the class cannot be found or built, a warning is logged and the plain parsed
				// object is returned.
				return _class;
            }
        return re;
		}

		/// <summary>
		/// Only a dotted identifier path is accepted, and it is resolved from window. For example,
		/// "a.b.C" becomes window.a.b.C. Null is returned if any segment is missing or the end is
		/// not a function.
		/// </summary>
		private static object ClassByName(string name)
		{
			if (!(bool) Script.Literal("/^[A-Za-z_$][\\w$]*(\\.[A-Za-z_$][\\w$]*)*$/.test({0})", name))
				return null;
			object ctor = Script.Literal("window");
			foreach (string part in name.Split('.'))
			{
				if (ctor == null)
					return null;
				ctor = ((Dictionary) ctor)[part];
			}
			return Type.GetScriptType(ctor) == "function" ? ctor : null;
		}

		/// <summary>
		/// Tags every object whose type is not plain Object with its full type name in
		/// __classname__, and does so down through its children. Names starting with _ or $ are
		/// skipped.
		/// </summary>
		public static void TypeClass(object _class)
		{
			if (_class == null || Type.GetScriptType(_class) != "object")
				return;
			string tp;
			if ((tp = _class.GetType().FullName) != "Object")
				Script.Literal("{0}.__classname__ = {1}", _class, tp);
            Script.Literal("for (var n in {0}) {{if (n.charAt(0) !== '_' && n.charAt(0) !== '$' && typeof({0}[n]) === 'object') Rx.typeClass({0}[n]);}}", _class);
        }

		public static void TypeClean(object _class)
		{
			if (_class == null || Type.GetScriptType(_class) != "object")
				return;
			// Removes the tags TypeClass left, down through the same children.
			Type.DeleteField(_class, "__classname__");
			Script.Literal("for (var n in {0}) {{if (n.charAt(0) !== '_' && n.charAt(0) !== '$' && typeof({0}[n]) === 'object') Rx.typeClean({0}[n]);}}", _class);
		}

		public static string PublicStringify(object _class)
		{
            TypeClass(_class);
			// Drops functions and members whose names start with _ or $. The one exception is
			// __classname__, which is kept so PublicParse can rebuild the class.
			string ret = Json.Stringify(_class, (n, v) =>
			  ((n.CharAt(0) == '_' && n != "__classname__") || n.CharAt(0) == '$' || Type.GetScriptType(v) == "function") ? Script.Literal("undefined") : v);
			// The tags exist only during this call. The object is changed while stringify runs and
			// is cleaned afterwards.
			TypeClean(_class);
			return ret;
		}

		public static object PublicParse(string _class)
		{
			// The inverse of PublicStringify: the parsed objects are rebuilt into their tagged
			// classes.
			return ReClass(Json.Parse(_class));
        }
        #endregion
    }
	#endregion

    #region Snsb

    [IgnoreNamespace]
	public static class Snsb
	{
		public const string NextGenKey = "@NextGen";
		private const string MasterKeyName = "SytenexMasterId";
		private const string AnonKeyName = "SytenexAnonymousId";
		public static int SvCnt;
		public static jQueryEvent LastEvent;
		public static bool Halt;

		[AlternateSignature]
		public extern static void Defer(System.Action fn);

		[AlternateSignature]
		public extern static void WaitOn(Action<jQueryObject> fn, string condition);
		[AlternateSignature]
		public extern static void WaitOn(Action fn, Func<bool> condition);
		[AlternateSignature]
		public extern static void WaitOn(Action<jQueryObject> fn, string condition, int maxWait);
		[AlternateSignature]
		public extern static void NextGen(Action nextFn);
		[AlternateSignature]
		public extern static void NowGen(Action nextFn);
		[AlternateSignature]
		public extern static void Ping(string item);
		
		public static jQueryObject JQTop(jQueryObject el)
		{
			// Uses the jQuery of the window that owns the element. An element in a frame is
			// therefore wrapped by that frame's jQuery.
			return (jQueryObject) Script.Literal("({0}.defaultView || {0}.parentWindow).jQuery({1})", el[0].OwnerDocument, el[0]);
		}
		public static WindowInstance JQWin(jQueryObject el)
		{
			return (WindowInstance) Script.Literal("({0}.defaultView || {0}.parentWindow)", el[0].OwnerDocument);
		}
		private static int _idCnt;

		public static string NewId
		{
			get
			{
				// The format is a random 1–10000000, then "q", the millisecond time, "n" and a
				// counter. The counter runs 1 to 100000 and then restarts at 1.
				return RandomOf(10000000) + "q" + new Date().GetTime() + "n" + (_idCnt = _idCnt > 99999 ? 1 : ++_idCnt);
			}
		}

		public static string NewGuid
		{
			get
			{
				int d = Date.Now.GetTime();
				// Each x gets a hex digit mixed from the time and a random number, and the time is
				// divided by 16 after each character. Each y gets r & 0x3 | 0x8, which is a digit
				// from 8 to b.
				return "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx"
					.ReplaceRegex((RegularExpression)Script.Literal("/[xy]/g"), c =>
						{
							int r = (int)(d + Math.Random() * 16) % 16;
							d = (int)Math.Floor(d / 16);
							return (c == "x" ? r : (r & 0x3 | 0x8)).ToString(16);
						});
			}
		}

		public static jQueryObject SwallowAllMouseEvents(jQueryObject el)
		{
			// Calling Off first stops repeated calls from stacking handlers. The shared .swallowed
			// namespace lets one Off(".swallowed") remove them all.
			return el.Off(".swallowed")
				.On("click.swallowed", e => CancelEvent(e))
				.On("dblclick.swallowed", e => CancelEvent(e))
				.On("mousedown.swallowed", e => CancelEvent(e))
				.On("mouseup.swallowed", e => CancelEvent(e))
				.On("mouseover.swallowed", e => CancelEvent(e))
				.On("mouseenter.swallowed", e => CancelEvent(e))
				.On("mouseleave.swallowed", e => CancelEvent(e));
		}

		public static string KeyName(object fieldReference)
		{
			// Keeps the last dotted segment. "a.b.Name" gives "Name", and text without a dot is
			// returned whole.
			string[] bits = ((string) fieldReference).Split('.');
			return bits[bits.Length - 1];
		}

		public static void CancelEvent(jQueryEvent e)
		{
			if (e == null)
				return;
            // The event is recorded before being stopped, so other code can inspect the last
            // cancelled event.
            LastEvent = e;
			e.StopImmediatePropagation();
			e.StopPropagation();
			e.PreventDefault();
		}

		public static bool IsEmpty(object v)
		{
			// Every falsy value counts as empty: null, 0, "" and false. Arrays are empty when
			// their length is 0.
			if (!(bool) v)
				return true;
			if ((bool) Script.Literal("({0}) instanceof Array", v))
				return (((List<object>) v)).Count == 0;
			if (Type.GetScriptType(v) == "object")
			{
				// An object is empty only when a for-in finds no enumerable key, inherited keys
				// included. Other truthy values, such as 5, are not empty.
				Script.Literal("for (var n in {0}) return false", v);
				return true;
			}
			else
				return false;
		}

		public static int RandomOf(int max)
		{
			// Returns 1 to max inclusive. RandIdx shifts this to 0 to length-1.
			return (int)Math.Floor(Math.Random() * max) + 1;
        }
		public static int RandIdx(int length)
		{
			return RandomOf(length) - 1;
		}

		public static void Defer(Action fn, int ms)
		{
			// An ms of -1 runs fn synchronously. The one-argument form waits 1 ms.
			if (ms == -1)
				fn();
			else
                Window.SetTimeout(fn, (Arguments.Length > 1) ? ms : 1);
        }

		public static void WaitOn(Action<object> fn, Func<bool> condition, int maxWait)
		{
			// A maxWait of -1 or 0, or none given, means waiting about 900000000 ms, in effect with no
			// limit.
			maxWait = (maxWait == -1 || Arguments.Length < 3) ? 900000000 : maxWait;
			// A negative maxWait is treated as an absolute deadline. Example: 500 ms asked at time
			// T gives dt = T+500. Each retry passes -(T+500), so the deadline stays fixed across
			// the 13 ms polls.
			int dt = maxWait < 0 ? (-maxWait) : Date.Now.GetTime() + ((maxWait == 0) ? 900000000 : maxWait);
			object args = null;
			bool v = false;
			// Through the alternate signatures the condition may be a selector string. It is then
			// met when the selection is not empty.
			switch (Type.GetScriptType(condition))
			{
				case "function":
					v = condition();
					args = v;
					break;
				default:
					args = jQuery.Select((string) (object) condition);
					v = ((jQueryObject) args).Length > 0;
					break;
			}
			// At the deadline fn still runs, with the unmet result: false, or an empty selection.
			if (Date.Now.GetTime() <= dt && !v)
				Defer(() => { WaitOn(fn, condition, -dt); }, 13);
			else
				fn(args);
        }

		public static bool IsjQueryObject(object o)
		{
			return (bool) Script.Literal("{0} instanceof jQuery", o);
		}

		public static object ValueList(Dictionary db)
		{
			List<object> vals = new List<object>();
			// Returns the dictionary's values as a list, in enumeration order.
			foreach (KeyValuePair<string, object> pair in (IEnumerable) db)
				vals.Add(pair.Value);
			return vals;
		}

		public static void NextGen(Action nextFn, Action nowFn)
		{
			// Once the flag is seen, it moves from local storage into a cookie. Later checks then
			// read the cookie.
			if ((bool) (Storage.GetCookie("NextGen") ?? Storage.GetLocal(NextGenKey)))
			{
				Storage.SetCookie("NextGen", "true");
				Storage.RemoveLocal(NextGenKey);
				nextFn();
			}
			else if (nowFn != null)
				nowFn();
		}

		public static void NowGen(Action nextFn, Action nowFn)
		{
			// nextFn always runs, and nowFn is ignored.
			nextFn();
		}

		/// <summary>
		/// Ping an item, such as Error or Success, into the action log
		/// </summary>
		public static void Ping(string item, string msg)
		{
			// Fire and forget: both callbacks are empty, so a failed log post is not reported. The
			// fields travel as one JSON string through Files.Data.
			jQuery.Ajax(new jQueryAjaxOptions{
				 Url = Uri.Join(Project.Config.AppPath, "sql.log.php")
				,DataType = "jsonp"
				,Data = Files.Data(new Dictionary(
					 "UserId", MasterId
					,"Item", item
					,"Utc", new Date().GetTime()
					,"Data", msg ?? ""
				))
				,Type = "POST"
				,Success = delegate { }
				,Error = delegate { }
			});
		}

		public static bool IsPxUser
		{
			get
			{
				// An empty MasterId gives false.
				return MasterId.Substr(0, 2) == "PX";
			}
		}

		public static string MasterId
		{
			get
			{
				// The value is read from the cookie once and cached. A missing cookie is cached as
				// "", so the cookie is not read again.
				return _masterId ?? (_masterId = (string) Storage.GetCookie(MasterKeyName) ?? "");
			}
			set
			{
				_masterId = value;
				// Setting null or "" clears the cookie. Any other value is written to it.
				if (String.IsNullOrEmpty(value))
					Storage.RemoveCookie(Snsb.MasterKeyName);
				else
				{
					Storage.SetCookie(Snsb.MasterKeyName, value);
				}
			}
		}

		public static string AnonId
		{
			get
			{
				// A missing cookie caches null, so the cookie is read again on the next access.
				return _anonId ?? (_anonId = (string)Storage.GetCookie(AnonKeyName));
			}
			set
			{
				// Non-null values whose length is not 40 are ignored entirely: no cookie change
				// and no cache change.
				if (value != null && value.Length != 40)
					return;
				if (value == null)
					Storage.RemoveCookie(Snsb.AnonKeyName);
				else
				{
					Storage.SetCookie(AnonKeyName, value);
				}
				_anonId = value;
			}
		}

		static Snsb()
		{
			// Gives the local NextGenKey a default of false through Storage.DefaultLocal before
			// NextGen first reads it.
			Storage.DefaultLocal(NextGenKey, false);
		}
		private static string _masterId;
		private static string _anonId;
	}
    #endregion

    #region PingItems
    /// <summary>
    /// Holds item names to pass to Snsb.Ping.
    /// </summary>
    public abstract class PingItems
	{
		public const string Error = "Error";
    }
    #endregion
}
