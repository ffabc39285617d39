// Stand-in declaration for Script#'s library (its corlib): only what src/ uses; bodies are empty.
using System.Collections;
using System.Runtime.CompilerServices;
namespace System {
    public class Object {
        public Object() { }
        public virtual extern string ToString();
        [ScriptTemplate("{this}.constructor")] public extern Type GetType();
    }
    public abstract class ValueType { }
    public abstract class Enum : ValueType { }
    public struct Void { }
    public struct Boolean { }
    public struct Char { }
    public struct IntPtr { }
    public struct Int32 { public extern string ToString(int radix); }
    public struct Double { }
    public abstract class Delegate { }
    public abstract class MulticastDelegate : Delegate { }
    public abstract class Attribute { }
    public sealed class ParamArrayAttribute : Attribute { }
    public abstract class Array { public int Length; }
    public delegate void Action();
    public delegate void Action<T>(T a);
    public delegate void Action<T1, T2>(T1 a, T2 b);
    public delegate void Action<T1, T2, T3>(T1 a, T2 b, T3 c);
    public delegate R Func<R>();
    public delegate R Func<T, R>(T a);
    public delegate R Func<T1, T2, R>(T1 a, T2 b);

    public sealed class String {
        public int Length;
        [ScriptTemplate("ss.format({*, })")] public static extern string Format(string format, params object[] args);
        /// <summary>
        /// The template is a bare negation, so it is true for undefined and any other falsy value
        /// as well as for null and the empty string.
        /// </summary>
        [ScriptTemplate("!{0}")] public static extern bool IsNullOrEmpty(string s);
        public extern char CharAt(int i);
        public extern int IndexOf(string s);
        public extern string[] Split(string sep);
        public extern string[] Split(char sep);
        public extern string Substr(int start);
        public extern string Substr(int start, int length);
        public extern string Trim();
        /// <summary>
        /// Splitting and joining replaces every occurrence, unlike the script's own replace called
        /// with a string pattern, which changes only the first match.
        /// </summary>
        [ScriptTemplate("{this}.split({0}).join({1})")] public extern string Replace(string find, string with);
        [ScriptName("replace")] public extern string ReplaceRegex(RegularExpression re, string with);
        [ScriptName("replace")] public extern string ReplaceRegex(RegularExpression re, Func<string, string> fn);
    }

    [ScriptName("Error")]
    public class Exception {
        public extern Exception(string message);
        public string Message;
    }

    public sealed class Type {
        [ScriptTemplate("ss.typeName({this})")] public extern string FullName { get; }
        [ScriptTemplate("typeof({0})")] public static extern string GetScriptType(object o);
        [ScriptTemplate("{0}[{1}]")] public static extern object GetField(object o, string name);
        [ScriptTemplate("{0}[{1}] = {2}")] public static extern void SetField(object o, string name, object value);
        [ScriptTemplate("({1} in {0})")] public static extern bool HasField(object o, string name);
        [ScriptTemplate("(typeof({0}[{1}]) === 'function')")] public static extern bool HasMethod(object o, string name);
        [ScriptTemplate("delete {0}[{1}]")] public static extern void DeleteField(object o, string name);
    }

    public sealed class Date {
        public extern Date();
        [ScriptTemplate("new Date()")] public static extern Date Now { get; }
        /// <summary>
        /// Declared as int, though the script getTime returns milliseconds since 1970, a value far
        /// beyond the int range.
        /// </summary>
        public extern int GetTime();
    }

    public static class Math {
        public static extern double Random();
        public static extern double Floor(double d);
        public static extern double Max(double a, double b);
        public static extern double Min(double a, double b);
    }

    public static class Number {
        /// <summary>
        /// Declared to return int, yet the script parseInt yields NaN for text that does not begin
        /// with a number, which no C# int can hold.
        /// </summary>
        [ScriptTemplate("parseInt({0})")] public static extern int ParseInt(string s);
        [ScriptTemplate("parseFloat({0})")] public static extern double ParseDouble(string s);
    }

    [ScriptName("RegExp")]
    public sealed class RegularExpression {
        public extern RegularExpression(string pattern);
        public extern RegularExpression(string pattern, string flags);
    }

    public static class Arguments {
        [ScriptTemplate("arguments.length")] public static extern int Length { get; }
    }

    /// <summary>A plain script object used as a name/value map.</summary>
    [ScriptName("Object")]
    public class Dictionary {
        public extern Dictionary(params object[] nameValuePairs);
        public extern object this[string key] { get; set; }
        public extern IEnumerator GetEnumerator();
    }
    public static class Script {
        public static extern object Literal(string script, params object[] args);
        [ScriptTemplate("({0} != null)")] public static extern bool IsValue(object o);
        [ScriptTemplate("({* || })")] public static extern T Value<T>(params T[] values);
        [ScriptTemplate("eval({0})")] public static extern object Eval(string s);
    }
}
namespace System.Collections {
    public interface IEnumerable { IEnumerator GetEnumerator(); }
    public interface IEnumerator { object Current { get; } bool MoveNext(); }
}
namespace System.Collections.Generic {
    public interface IEnumerator<T> { T Current { get; } bool MoveNext(); }

    [ScriptName("Array")]
    public sealed class List<T> {
        public extern List();
        [ScriptTemplate("{0}.concat()")] public extern List(T[] items);
        [ScriptName("length")] public int Count;
        public extern T this[int i] { get; set; }
        [ScriptName("push")] public extern void Add(T item);
        [ScriptTemplate("({this}.indexOf({0}) >= 0)")] public extern bool Contains(T item);
        public extern IEnumerator<T> GetEnumerator();
    }

    [ScriptName("Object")]
    public sealed class Dictionary<K, V> {
        public extern Dictionary();
        public extern V this[K key] { get; set; }
        [ScriptTemplate("delete {this}[{0}]")] public extern void Remove(K key);
        public extern IEnumerator<KeyValuePair<K, V>> GetEnumerator();
        public static extern explicit operator Dictionary(Dictionary<K, V> d);
    }

    public sealed class KeyValuePair<K, V> {
        public K Key;
        public V Value;
    }
}
namespace System.Reflection {
    public sealed class DefaultMemberAttribute : Attribute { public DefaultMemberAttribute(string name) { } }
}
namespace System.Linq { }
namespace System.Text { }

