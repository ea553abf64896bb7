using System;
using System.Runtime.CompilerServices;
using System.Html;
using jQueryApi;

namespace ZendeNex {
    /// <summary>
    /// Debugging, log, and error handling
    /// </summary>
    [IgnoreNamespace]
    public static class Inform {
        /*
         * STATICS
         */
        public const string IsLoggedTxt = " (LOGGED=true)";
        /// <summary>
        /// True to provide active tracing
        /// </summary>
        public static bool Tracing;
        /// <summary>
        /// True to pass Javascript exceptions on to caller
        /// </summary>
        public static bool PassExceptions;
        /// <summary>
        /// True to log actions initiated by user
        /// </summary>
        public static bool LogActions;
        /// <summary>
        /// True to log debug output
        /// </summary>
        public static bool SytenexDebug;
        /// <summary>
        /// Used in Mark() and MarkSt()
        /// </summary>
		private static int _mark;
        private static readonly int InitialTm;
		/// <summary>
		/// Runs once, on first use of Inform. InitialTm becomes time zero for every Debug
		/// timestamp.
		/// </summary>
		static Inform() {
			InitialTm = new Date().GetTime();
			// The stored flag is read before DefaultLocal is called for the same key.
			SytenexDebug = (bool)Storage.GetLocal("@SytenexDebug");
			Storage.DefaultLocal("@SytenexDebug", false);
		    Inform.Tracing = (bool)Storage.GetLocal("@SytenexTrace");
		    Storage.DefaultLocal("@SytenexTrace", false);
		}
        /*
         * PROCS
         */
        //
        /// <summary>
        /// Output debug information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        [AlternateSignature]
        public extern static void Debug(String msg);
        /// <summary>
        /// Output debug information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        [AlternateSignature]
        public extern static void Debug(String msg, object v1);
        /// <summary>
        /// Output debug information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        [AlternateSignature]
        public extern static void Debug(String msg, object v1, object v2);
        /// <summary>
        /// Output debug information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        [AlternateSignature]
        public extern static void Debug(String msg, object v1, object v2, object v3);
        /// <summary>
        /// Output debug information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        /// <param name="v4">Parameter 4</param>
		public static void Debug(String msg, object v1, object v2, object v3, object v4) {
			// Debug output appears only when SytenexDebug is on; the extern overloads share this
			// one body, so missing arguments arrive unset.
			if (SytenexDebug) {
				Script.Literal("if (window.console) console.warn({0})", 
                    String.Format("D" + (new Date().GetTime() - InitialTm) + ": " + msg, v1, v2, v3, v4));
			} //if Debugging
		} // method void Debug(string,...)
		//
        /// <summary>
        /// Output tracing information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        [AlternateSignature]
        public extern static void Trace(String msg);
        /// <summary>
        /// Output tracing information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        [AlternateSignature]
        public extern static void Trace(String msg, object v1);
        /// <summary>
        /// Output tracing information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        [AlternateSignature]
        public extern static void Trace(String msg, object v1, object v2);
        /// <summary>
        /// Output tracing information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        [AlternateSignature]
        public extern static void Trace(String msg, object v1, object v2, object v3);
        /// <summary>
        /// Output tracing information (can be disabled)
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        /// <param name="v4">Parameter 4</param>
		public static void Trace(String msg, object v1, object v2, object v3, object v4) {
            // Gated by Tracing and prefixed "Trace: "; it uses console.log, unlike Debug's
            // console.warn.
            if (ZendeNex.Inform.Tracing) Script.Literal("if (window.console) console.log({0})", String.Format("Trace: " + msg, v1, v2, v3, v4));
		} // method void Trace(string,...)
		//
        /// <summary>
        /// Output warning
        /// </summary>
        /// <param name="msg">Format string</param>
        [AlternateSignature]
        public extern static void Warn(String msg);
        /// <summary>
        /// Output warning
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        [AlternateSignature]
        public extern static void Warn(String msg, object v1);
        /// <summary>
        /// Output warning
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        [AlternateSignature]
        public extern static void Warn(String msg, object v1, object v2);
        /// <summary>
        /// Output warning
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        [AlternateSignature]
        public extern static void Warn(String msg, object v1, object v2, object v3);
        /// <summary>
        /// Output warning
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        /// <param name="v4">Parameter 4</param>
		public static void Warn(String msg, object v1, object v2, object v3, object v4) {
			// Warn is never gated by a flag and adds no prefix.
			Script.Literal("if (window.console) console.warn({0})", 
                String.Format(msg, v1, v2, v3, v4));
		} // method void Warn(string,...)
		//
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        [AlternateSignature]
        public extern static void Error(String msg);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        [AlternateSignature]
        public extern static void Error(String msg, object v1);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        [AlternateSignature]
        public extern static void Error(String msg, object v1, object v2);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        [AlternateSignature]
        public extern static void Error(String msg, object v1, object v2, object v3);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        /// <param name="v4">Parameter 4</param>
		public static void Error(String msg, object v1, object v2, object v3, object v4) {
			msg = String.Format(msg, v1, v2, v3, v4);
			// Messages carrying IsLoggedTxt were already logged, so they skip both the console and
			// the saved error log; this avoids double entries.
			if (msg.IndexOf(ZendeNex.Inform.IsLoggedTxt) == -1) { //if not already logged
				Script.Literal("if (window.console) console.error({0})", msg);
				// Only Error writes to the saved log; RawError, Warn and the others write to the
				// console only.
				LocalExceptions.SaveLog(LocalExceptions.ErrorLogName, msg);
			};
		} // method void Error(string,...)
		//
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        [AlternateSignature]
        public extern static void RawError(String msg);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        [AlternateSignature]
        public extern static void RawError(String msg, object v1);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        [AlternateSignature]
        public extern static void RawError(String msg, object v1, object v2);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        [AlternateSignature]
        public extern static void RawError(String msg, object v1, object v2, object v3);
        /// <summary>
        /// Output error
        /// </summary>
        /// <param name="msg">Format string</param>
        /// <param name="v1">Parameter 1</param>
        /// <param name="v2">Parameter 2</param>
        /// <param name="v3">Parameter 3</param>
        /// <param name="v4">Parameter 4</param>
		public static void RawError(String msg, object v1, object v2, object v3, object v4) {
			// Same formatting as Error, but with no IsLoggedTxt check and nothing saved to the
			// log.
			msg = String.Format(msg, v1, v2, v3, v4);
            Script.Literal("if (window.console) console.error({0})", msg);
		} // method void RawError(string,...)
		//
        /// <summary>
        /// Dump an object as Json to the console (with name)
        /// </summary>
        /// <param name="item"></param>
        [AlternateSignature]
        public extern static void Dump(object item);
        /// <summary>
        /// Dump an object as Json to the console (with name)
        /// </summary>
        /// <param name="item"></param>
        /// <param name="name">Name to give object</param>
        public static void Dump(object item, string name) {
			// Any failure while dumping is swallowed, for example an object that cannot be turned
			// into JSON, so dumping never breaks the caller.
			try {
                // Without a name the header shows the object's type; item must not be null here,
                // or the exception is swallowed.
                Debug("Dump of object \"{0}\"", (Script.IsValue(name)) ? name : "Type=" + item.GetType());
                String s = Rx.PrettyJson(item);
                Script.Literal("if (window.console) console.log({0})", s);
			} catch (Exception) {
            }; //try
		} // method void Dump(object, string)
		//
        /// <summary>
        /// Output name of calling function (can be disabled)
        /// </summary>
        /// <param name="args">Always "arguments" of calling function</param>
        public static void LogFn(object args) {
            // callee.name is empty for anonymous functions, and then nothing is logged.
            string fn = (string)Script.Literal("{0}.callee.name", args);
            if (!String.IsNullOrEmpty(fn)) Debug("Doing {0}", fn);
        } // method void LogFn(arguments)
		//
        /// <summary>
        /// Output arguments.callee.name (can be disabled)
        /// </summary>
        /// <param name="args">Always "arguments" of calling function</param>
        [AlternateSignature]
        public extern static void Event(object args);
        /// <summary>
        /// Output arguments.callee.name (can be disabled)
        /// </summary>
        /// <param name="args">Always "arguments" of calling function</param>
        /// <param name="msg">Optional message</param>
		public static void Event(object args, string msg) {
			string fn;
			// A string argument is used as the name directly instead of reading callee.name.
			if (args is string) fn = (String)args; else fn = (string)Script.Literal("{0}.callee.name", args);
			// With fn "Load" and msg "start" the output is "[Load] start"; a missing name shows as
			// "[anonymous]".
			string txt = "[" + (fn ?? "anonymous") + "]";
			if (!String.IsNullOrEmpty(msg)) txt = txt + " " + msg;
            Debug(txt);
		} // method void Event(arguments, string)
		//
        /// <summary>
        /// Mark start of time interval 
        /// </summary>
		public static void MarkSt() {
			// Mark() prints nothing unless Debug output is enabled.
			_mark = new Date().GetTime();
		} // method void MarkSt()
		//
        /// <summary>
        /// Mark end of time interval (link to MarkSt())
        /// </summary>
		public static void Mark() {
			int Tm = new Date().GetTime();
            // Shown in seconds: 1500 ms prints as 1.5.
            Debug("Mark {0}", (Tm - _mark) / 1000d);
			// Resets the mark, so each call measures the time since the previous Mark or MarkSt.
			_mark = Tm;
		} // method void Mark()
		//
    } // static Inform		
} // ZendeNex
