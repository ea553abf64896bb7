/*
 * Builds, reports and stores client-side errors. Error and AjaxError create an exception, mark it
 * as already reported, show it through Inform.RawError and store it with SaveLog, then return it
 * to the caller without throwing it. LogException reports exceptions that were made some other way
 * and marks them, so a second call on the same exception does nothing. SaveLog adds entries to a
 * list kept in local storage under the log name plus "-Log" and also pings the server;
 * GetErrorLogsAw reads that list back for the Error log. A stored flag can make reporting pause in
 * the debugger, and Snsb.Halt turns off LogException and SaveLog.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    [IgnoreNamespace]
    public static class LocalExceptions
    {
        /// <summary>
        /// These strings serve as exception types and message texts; ErrorLogName also forms the
        /// storage key "Error-Log" and is the ping item SaveLog uses.
        /// </summary>
        public const string NullReference = "Null Reference";
        public const string NotImplementedExceptionString = "Not Implimented";
        public const string ErrorLogName = "Error";
        public const string RecordNotExists = "Record doesn't exist";
        public const string AjaxLoadError = "Ajax Load Error";
        public const string SendMailError = "Send Mail Error";

        /// <summary>
        /// Local-storage key of a boolean flag; when it reads true, Error and LogException run a
        /// debugger statement, so an attached debugger pauses where the error is reported.
        /// </summary>
        const string StopOnErrorKey = "@StopOnError";

        static LocalExceptions()
        {
            Storage.DefaultLocal(StopOnErrorKey, false);
        }

        /// <summary>
        /// Reading this property always throws and never returns a value, so it can be used where
        /// an expression must raise an exception.
        /// </summary>
        public static  object NullReferenceException {
            get 
            {
                throw new Exception(NullReference);
            }
        } //get NullReferenceException
        
        public static Exception NotImplementedException() {
            return new Exception(NotImplementedExceptionString);
        } //NotImplementedException
     
        public static string Format(string ex, string msg)  {
            return ex + " : " + msg;
        } //Format

        /// <summary>
        /// Reads callee.name from a function's arguments object, which gives the name of the
        /// calling function; a null name becomes "unknown".
        /// </summary>
        public static string Fn(object args)
        {
                return (string) Script.Literal("{0}.callee.name", args) ?? "unknown";
        }
        
        public static Exception Error(string exType, string msg, object fnArgs)
        {
            if ((bool)Storage.GetLocal(StopOnErrorKey)) Script.Literal("debugger");
            // fnArgs may be a string naming the function or an arguments object whose callee name
            // is used; anything else adds no prefix. A null fnArgs has script type "object" and
            // also gives an empty prefix. For example, fnArgs "Sql.StoreRecordAw" gives the prefix
            // "Sql.StoreRecordAw() ".
            string fnName = Type.GetScriptType(fnArgs) == "string" ? (fnArgs ?? "anonymous") + "() " : (Type.GetScriptType(fnArgs) == "object" ? (fnArgs == null ? "" : ((string)Script.Literal("{0}.callee.name", fnArgs) ?? "anonymous") + "() ") : "");
            String stack = "";
            // The Inform.IsLoggedTxt marker in the message, together with the mylogged flag set
            // below, lets LogException see that this exception was already reported and skip it.
            var ex = new Exception(exType + ": " + msg + Inform.IsLoggedTxt);
            msg = fnName + ex + (!String.IsNullOrEmpty(stack) ? "\n" + stack : "");
            Script.Literal("{0}.mylogged = true", ex);                                      
            Inform.RawError(msg);
            SaveLog(ErrorLogName, msg);
            // The exception is returned, not thrown, so the caller decides whether to throw it.
            return ex;                                                                       
        }//Error
    
        public static Exception AjaxError(string exname, string msg, jQueryXmlHttpRequest request, string verboseMsg, object fnArgs)
        {
            // When the jQuery text status is just "error" or repeats the HTTP status text, it is
            // dropped; otherwise it is added on a new line. Example: msg "a/b", status 404, status
            // text "Not Found" and verboseMsg "error" give "a/b: (404) Not Found".
            return verboseMsg == "error" || verboseMsg == request.StatusText ? 
                    Error(exname, string.Format("{0}: ({1}) {2}",  msg, request.Status, request.StatusText), fnArgs) :
                    Error(exname, string.Format("{0}: ({1}) {2}\n{3}",  msg, request.Status, request.StatusText, verboseMsg), fnArgs);
        } //AjaxError

        public static void LogException(Exception ex, string msg)
        {
            if (Snsb.Halt) return;
            
            if ((bool)Storage.GetLocal(StopOnErrorKey)) Script.Literal("debugger");
            // An exception counts as logged if it has the mylogged flag or its message already
            // contains the marker, so each exception is reported at most once.
            if (!(bool) Script.Literal("{0}.mylogged", ex) &&
                ex.Message.IndexOf(Inform.IsLoggedTxt) == -1) {
                try
                    {
                        // The exception text is added only when the caller's message does not
                        // already contain it.
                        if (msg.IndexOf(ex.ToString()) == -1) msg += " : " + ex;
                        Inform.Error(msg);
                        Script.Literal("{0}.mylogged = true", ex);
                        msg += Inform.IsLoggedTxt;
                        // Writing the marked text back into the exception's own message means the
                        // marker check above also catches it later; any failure while reporting is
                        // swallowed, so logging itself never throws.
                        Type.SetField(ex, "message", msg);
                    } 
                 catch{
                      }
                }
        } //LogException

        [PreserveName]
        [PreserveCase]
        public static void SaveLog(string log, string msg)
        {
            if (Snsb.Halt) return;
            
            var dt = new Date();
            // The entry is built as a plain dictionary and cast to LogData, so these keys must
            // match that class's field names. t is the time in milliseconds, d a readable date
            // with time and zone, i the MasterId, e the configured email, u the page address, m
            // the message and b the browser's user agent.
            LogData logEntry = (LogData) (object) new Dictionary(
                                      "t", dt.GetTime(),
                                      "d", dt.ToDateString() + dt.Format(" hh:mm tt zzz"),
                                      "i", Snsb.MasterId, 
                                      "e", Project.Config.Email, 
                                      "u", Window.Location.Href,
                                      "m", msg,
                                      "b", Window.Navigator.UserAgent
                                   );
 
            var storageDataName = log + "-Log"; 
            // A missing list starts out empty; the whole list is read, extended by one entry and
            // written back.
            var list = (List<LogData>) Storage.GetLocal(storageDataName) ?? new List<LogData>();
            list.Add(logEntry);
            Storage.SetLocal(storageDataName, list);
    
            // Each saved entry is also sent to the server through Snsb.Ping under the Error item.
            Snsb.Ping(ErrorLogName, msg);
        } //SaveLog

        public static void GetErrorLogsAw(Await awp)
        {
            List<LogData> errLogs = (List<LogData>) Storage.GetLocal(ErrorLogName + "-Log");
            // A stored value that is not an array, including a missing one, is removed, so the
            // await always completes with a list, which may be empty.
            if (!jQuery.IsArray(errLogs)) {
                                     errLogs = null;
                                     Storage.RemoveLocal(ErrorLogName + "-Log");
            }

            awp.Done(errLogs ?? new List<LogData>());
        } //GetErrorLogsAw
    } //LocalExceptions
    
    /// <summary>
    /// Shape of one stored log entry; instances come from the dictionaries cast in SaveLog, so the
    /// field names match its keys.
    /// </summary>
    public abstract class LogData
    {
        public string b;
        public string d;
        public string e;
        public string i;
        public string m;
        public int t;
        public string u;
    } //LogData
}
