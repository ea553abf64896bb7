// Stand-in declarations for Script#'s mscorlib (never emitted): the core types Roslyn needs and
// the Script# members src/ calls, each marked with how it maps to JavaScript.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System {
    public class Object {
        public extern virtual string ToString();
        [ScriptTemplate("ss.getType({this})")] public extern Type GetType();
    }
    public abstract class ValueType { }
    public abstract class Enum : ValueType { }
    public struct Void { }
    public struct Boolean { }
    public struct Char { }
    public struct Int32 {
        [ScriptTemplate("{this}.toString({0})")] public extern string ToString(int radix);
    }
    public struct Int64 { }
    public struct IntPtr { }
    public struct Double {
        [ScriptAlias("parseFloat")] public extern static double Parse(string s);
    }
    public abstract class Array {
        public extern int Length { get; }
    }
    public abstract class Delegate { }
    public abstract class MulticastDelegate : Delegate { }
    public abstract class Attribute { }
    /// <summary>
    /// Unlike .NET's AttributeTargets, this enum leaves out Assembly, Module, Field, Property,
    /// Event, ReturnValue and GenericParameter, although All keeps .NET's value 32767, which still
    /// covers their bits.
    /// </summary>
    public enum AttributeTargets {
        Class = 4, Struct = 8, Enum = 16, Constructor = 32, Method = 64, Interface = 1024, Parameter = 2048, Delegate = 4096,
        All = 32767
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AttributeUsageAttribute : Attribute {
        /// <summary>
        /// .NET's AttributeUsageAttribute also has settable AllowMultiple and Inherited properties;
        /// this stub declares only the constructor, so a usage that sets either of them does not
        /// compile against it.
        /// </summary>
        public extern AttributeUsageAttribute(AttributeTargets validOn);
    }
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ParamArrayAttribute : Attribute { }

    public sealed class String {
        public extern int Length { get; }
        [ScriptTemplate("!({0})")] public extern static bool IsNullOrEmpty(string s);
        [ScriptTemplate("ss.format({*})")] public extern static string Format(string format, params object[] args);
        public extern int IndexOf(string s);
        public extern int IndexOf(string s, int start);
        public extern string Substr(int start);
        public extern string Substr(int start, int length);
        public extern string Substring(int start, int end);
        public extern string[] Split(string separator);
        public extern string Trim();
        public extern string ToLowerCase();
        public extern string ToUpperCase();
        [ScriptTemplate("{this}.split({0}).join({1})")] public extern string Replace(string oldText, string newText);
        [ScriptName("replace")] public extern string ReplaceRegex(RegularExpression regex, string replacement);
        [ScriptName("replace")] public extern string ReplaceRegex(RegularExpression regex, Func<string, string> callback);
        [ScriptTemplate("encodeURIComponent({this})")] public extern string EncodeUriComponent();
        [ScriptTemplate("decodeURIComponent({this})")] public extern string DecodeUriComponent();
        [ScriptTemplate("escape({this})")] public extern string Escape();
        [ScriptTemplate("unescape({this})")] public extern string Unescape();
    }

    public class Exception {
        [ScriptTemplate("new Error({0})")] public extern Exception(string message);
        public extern string Message { get; }
    }

    [ScriptName("Function")]
    public sealed class Type {
        [ScriptTemplate("ss.typeName({this})")] public extern string FullName { get; }
        [ScriptTemplate("typeof({0})")] public extern static string GetScriptType(object o);
        [ScriptTemplate("{0}[{1}]")] public extern static object GetField(object o, string name);
        [ScriptTemplate("{0}[{1}] = {2}")] public extern static void SetField(object o, string name, object value);
        [ScriptTemplate("({1} in {0})")] public extern static bool HasField(object o, string name);
        [ScriptTemplate("(typeof({0}[{1}]) === 'function')")] public extern static bool HasMethod(object o, string name);
    }

    public static class Arguments {
        [ScriptAlias("arguments.length")] public extern static int Length { get; }
    }

    public static class Number {
        [ScriptAlias("parseInt")] public extern static int ParseInt(object s);
    }

    public static class Math {
        [ScriptName("PI")] public extern static double PI { get; }
        public extern static double Abs(double x);
        public extern static double Acos(double x);
        public extern static double Cos(double x);
        public extern static double Sin(double x);
        public extern static double Floor(double x);
        public extern static double Round(double x);
        public extern static int Max(int a, int b);
        public extern static int Min(int a, int b);
        public extern static double Random();
    }

    [ScriptName("RegExp")]
    public sealed class RegularExpression {
        public extern RegularExpression(string pattern);
        public extern RegularExpression(string pattern, string flags);
        public extern int LastIndex { get; set; }
        public extern bool Test(string s);
        public extern string[] Exec(string s);
    }

    public delegate void Action();
    public delegate void Action<T>(T a);
    public delegate void Action<T1, T2>(T1 a, T2 b);
    public delegate void Action<T1, T2, T3>(T1 a, T2 b, T3 c);
    public delegate void Action<T1, T2, T3, T4, T5>(T1 a, T2 b, T3 c, T4 d, T5 e);
    public delegate TResult Func<TResult>();
    public delegate TResult Func<T, TResult>(T a);
    public delegate TResult Func<T1, T2, TResult>(T1 a, T2 b);
}

// Script#'s System.Script, System.Date and System.Collections.Dictionary live in the global namespace
// here: some src/ files use them without `using System;` (or with both System and System.Collections),
// and src/ imports a namespace System.Script.Utils.
public static class Script {
    public extern static object Literal(string script, params object[] args);
    [ScriptAlias("eval")] public extern static object Eval(string s);
    [ScriptTemplate("(({0}) != null)")] public extern static bool IsValue(object o);
    [ScriptTemplate("(({0}) === null)")] public extern static bool IsNull(object o);
    [ScriptTemplate("(({0}) == null)")] public extern static bool IsNullOrUndefined(object o);
    public extern static T Value<T>(T value, params T[] alternates);
}

public sealed class Date {
    public extern Date();
    public extern Date(int milliseconds);
    public extern Date(string text);
    [ScriptAlias("(new Date())")] public extern static Date Now { get; }
    public extern int GetTime();
    public extern int GetMonth();
    public extern void SetMonth(int month);
    public extern string ToDateString();
    [ScriptTemplate("ss.formatDate({this}, {0})")] public extern string Format(string format);
}

// A plain JavaScript object.
[ScriptName("Object")]
public class Dictionary : IEnumerable {
    public extern Dictionary();
    [ScriptTemplate("ss.dict({*})")] public extern Dictionary(params object[] nameValuePairs);
    public extern object this[string key] { get; set; }
    public extern IEnumerator<KeyValuePair<string, object>> GetEnumerator();
    extern IEnumerator IEnumerable.GetEnumerator();
}

namespace System.Serialization {
    [ScriptName("JSON")]
    public static class Json {
        public extern static object Parse(string json);
        public extern static string Stringify(object o);
        public extern static string Stringify(object o, Func<string, object, object> replacer);
    }
}

namespace System.Collections {
    public interface IEnumerable { IEnumerator GetEnumerator(); }
    public interface IEnumerator {
        object Current { get; }
        bool MoveNext();
    }

    [ScriptName("Object")]
    public sealed class Dictionary : global::Dictionary {
        [ScriptTemplate("ss.dict({*})")] public extern Dictionary(params object[] nameValuePairs);
    }
}

namespace System.Collections.Generic {
    public interface IEnumerator<T> : IEnumerator { new T Current { get; } }

    public struct KeyValuePair<TKey, TValue> {
        public extern TKey Key { get; }
        public extern TValue Value { get; }
    }

    // A JavaScript array.
    [ScriptName("Array")]
    public sealed class List<T> : IEnumerable {
        public extern List();
        [ScriptTemplate("[].concat({*})")] public extern List(params T[] items);
        public extern T this[int index] { get; set; }
        [ScriptName("length")] public extern int Count { get; }
        [ScriptName("push")] public extern void Add(T item);
        [ScriptTemplate("({this}.indexOf({0}) >= 0)")] public extern bool Contains(T item);
        public extern void Reverse();
        public extern IEnumerator<T> GetEnumerator();
        extern IEnumerator IEnumerable.GetEnumerator();
    }

    // A plain JavaScript object.
    [ScriptName("Object")]
    public sealed class Dictionary<TKey, TValue> : global::Dictionary {
        public extern TValue this[TKey key] { get; set; }
        [ScriptTemplate("ss.count({this})")] public extern int Count { get; }
        [ScriptTemplate("{this}[{0}] = {1}")] public extern void Add(TKey key, TValue value);
        [ScriptTemplate("delete {this}[{0}]")] public extern void Remove(TKey key);
        [ScriptTemplate("ss.clearKeys({this})")] public extern void Clear();
        public extern new IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator();
    }
}

namespace System.Script.Utils {
    // src/ imports this namespace but uses nothing from it.
}

namespace System.Reflection {
    public sealed class DefaultMemberAttribute : Attribute {
        public extern DefaultMemberAttribute(string memberName);
    }
}
