/*
 * Console logging with levels controlled by local-storage flags that are read once, when the class
 * loads. Debug prints only with SytenexDebug and Trace only with Tracing, while Warn and RawError
 * always print. Error also records the last error in session storage and saves a log entry unless
 * the message carries the logged marker. Every shorter overload binds to the five-argument form,
 * with the missing values left unset.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
	[IgnoreNamespace]
	public static class Inform
	{
		/// <summary>
		/// A formatted error that contains this text has already been recorded, so Error skips it.
		/// </summary>
		public const string IsLoggedTxt = " (LOGGED=true)";
		public const string LastErrorKey = "SytenexLastError";

		public static bool Tracing;
		public static bool PassExceptions;
		public static bool LogActions;
		public static bool SytenexDebug;

		private static int _mark;
		/// <summary>
		/// Debug prefixes are milliseconds since this class was initialised.
		/// </summary>
		private static readonly int InitialTm;

		static Inform()
		{
			// Each flag is read before its default is set, and a change in storage only takes
			// effect on the next page load.
			InitialTm = new Date().GetTime();
			SytenexDebug = (bool)Storage.GetLocal("@SytenexDebug");
			Storage.DefaultLocal("@SytenexDebug", false);
			Tracing = (bool)Storage.GetLocal("@SytenexTrace");
			Storage.DefaultLocal("@SytenexTrace", false);
		}

		[AlternateSignature]
		public static extern void Debug(string msg);
		[AlternateSignature]
		public static extern void Debug(string msg, object v1);
		[AlternateSignature]
		public static extern void Debug(string msg, object v1, object v2);
		[AlternateSignature]
		public static extern void Debug(string msg, object v1, object v2, object v3);

		[AlternateSignature]
		public static extern void Trace(string msg);
		[AlternateSignature]
		public static extern void Trace(string msg, object v1);
		[AlternateSignature]
		public static extern void Trace(string msg, object v1, object v2);
		[AlternateSignature]
		public static extern void Trace(string msg, object v1, object v2, object v3);

		[AlternateSignature]
		public static extern void Warn(string msg);
		[AlternateSignature]
		public static extern void Warn(string msg, object v1);
		[AlternateSignature]
		public static extern void Warn(string msg, object v1, object v2);
		[AlternateSignature]
		public static extern void Warn(string msg, object v1, object v2, object v3);

		[AlternateSignature]
		public static extern void Error(string msg);
		[AlternateSignature]
		public static extern void Error(string msg, object v1);
		[AlternateSignature]
		public static extern void Error(string msg, object v1, object v2);
		[AlternateSignature]
		public static extern void Error(string msg, object v1, object v2, object v3);

		[AlternateSignature]
		public static extern void RawError(string msg);
		[AlternateSignature]
		public static extern void RawError(string msg, object v1);
		[AlternateSignature]
		public static extern void RawError(string msg, object v1, object v2);
		[AlternateSignature]
		public static extern void RawError(string msg, object v1, object v2, object v3);

		[AlternateSignature]
		public static extern void Dump(object item);
		[AlternateSignature]
		public static extern void Event(object args);

		public static void Debug(string msg, object v1, object v2, object v3, object v4)
		{
			if (SytenexDebug)
			{
				// Example: a call 1523 ms after start prints "D1523: " before the message.
				string text = string.Format("D" + (new Date().GetTime() - InitialTm) + ": " + msg, v1, v2, v3, v4);
				Script.Literal("if (window.console) console.warn({0})", text);
			}
		}

		public static void Trace(string msg, object v1, object v2, object v3, object v4)
		{
			if (Tracing)
				Script.Literal("if (window.console) console.log({0})", string.Format("Trace: " + msg, v1, v2, v3, v4));
		}

		public static void Warn(string msg, object v1, object v2, object v3, object v4)
		{
			Script.Literal("if (window.console) console.warn({0})", string.Format(msg, v1, v2, v3, v4));
		}

		public static void Error(string msg, object v1, object v2, object v3, object v4)
		{
			msg = string.Format(msg, v1, v2, v3, v4);
			// Marked messages are not printed or stored.
			if (msg.IndexOf(IsLoggedTxt) == -1)
			{
				Script.Literal("if (window.console) console.error({0})", msg);
				Storage.SetSession(LastErrorKey, string.Format("{0} {1}", Strings.StdDate(), msg));
				LocalExceptions.SaveLog(PingItems.Error, msg);
			}
		}

		public static void RawError(string msg, object v1, object v2, object v3, object v4)
		{
			msg = string.Format(msg, v1, v2, v3, v4);
			Script.Literal("if (window.console) console.error({0})", msg);
		}

		public static void Dump(object item, string name)
		{
			try
			{
				// The name is logged only with SytenexDebug, but the JSON below is always printed;
				// any exception, including one from PrettyJson, is swallowed.
				Debug("D" + (new Date().GetTime() - InitialTm) + ": Dump of object \"{0}\"", Script.IsValue(name) ? name : "Type=" + item.GetType());
				string json = Rx.PrettyJson(item);
				Script.Literal("if (window.console) console.log({0})", json);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reads the calling function's name from its arguments object; anonymous functions have an
		/// empty name and log nothing.
		/// </summary>
		public static void LogFn(object args)
		{
			string fnName = (string)Script.Literal("{0}.callee.name", args);
			if (!string.IsNullOrEmpty(fnName))
				Debug("Doing {0}", fnName);
		}

		/// <summary>
		/// Accepts a name string or an arguments object. ("Load", "ok") gives "[Load] ok", and a
		/// null name becomes "anonymous"; output goes through Debug, so it appears only with
		/// SytenexDebug.
		/// </summary>
		public static void Event(object args, string msg)
		{
			string fnName;
			if (args is string)
				fnName = (string)args;
			else
				fnName = (string)Script.Literal("{0}.callee.name", args);

			if (!string.IsNullOrEmpty(msg))
				msg = string.Format("[{0}] {1}", fnName ?? "anonymous", msg);
			else
				msg = string.Format("[{0}]", fnName ?? "anonymous");
			Debug(msg);
		}

		public static void MarkSt()
		{
			_mark = new Date().GetTime();
		}

		/// <summary>
		/// Logs the seconds since the last mark and restarts the timer, so 1500 ms prints 1.5.
		/// </summary>
		public static void Mark()
		{
			int now = new Date().GetTime();
			Debug("Mark {0}", (now - _mark) / 1000d);
			_mark = now;
		}
	}
}
