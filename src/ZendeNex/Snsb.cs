/*
 * Browser-side helpers shared across the application: identifier generation, suppression of mouse
 * events, deferred and polling callbacks, a switch between two code paths, pings sent to the
 * server log without waiting for a reply, and user identifiers kept in cookies. The members mostly
 * stand alone; Ping reads MasterId, and LocalExceptions reads Halt and calls Ping when it saves
 * logs. MasterId and AnonId cache their cookie values in static fields, so a cookie changed
 * elsewhere is not seen once a value is cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    [IgnoreNamespace]
    public static class Snsb
    {
        /// <summary>
        /// Local-storage key for the NextGen switch; NextGen reads it when no cookie named NextGen
        /// is present.
        /// </summary>
        public const string NextGenKey = "@NextGen";
        
        const string MasterKeyName = "SytenexMasterId";
        const string AnonKeyName = "SytenexAnonymousId";
        
        public static int SvCnt = 0;
        /// <summary>
        /// Set by CancelEvent to the most recent event it cancelled.
        /// </summary>
        public static jQueryEvent LastEvent;

        static int _idCnt = 0;
        /// <summary>
        /// When true, LocalExceptions.LogException and SaveLog return without doing anything.
        /// </summary>
        public static bool Halt = false;

        static Snsb()
        {
            Storage.DefaultLocal(NextGenKey, false);
        }

        public static string NewId
        {
            // Joins a random number from 0 to 10000000, the current time in milliseconds and a
            // counter, separated by q and n. The counter runs from 1 to 100000 and then wraps, for
            // example 99999, 100000, 1, which keeps ids made in the same millisecond apart even
            // when their random parts match.
            get { return RandomOf(10000000) + "q" + new Date().GetTime() + "n" + (_idCnt = _idCnt > 99999 ? 1 : _idCnt + 1); }
        } //NewId

        public static string NewGuid
        {
            get
            {
                // Each character mixes a random 0 to 15 into the timestamp, which is shifted
                // right by four bits for each character produced.
                int d = Date.Now.GetTime();
                // The template fixes the 4 that marks a version-4 identifier; each x becomes any
                // hex digit.
                string uuid = "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx".ReplaceRegex((RegularExpression) Script.Literal("/[xy]/g"), 
                                                                                  c => {
                                                                                    // RandomOf(15) adds 0 to 15, so r is between 0 and
                                                                                    // 15 for a non-negative timestamp.
                                                                                    var r = (d + RandomOf(15))%16;
                        d = (int) Math.Floor(d/16);
                        // The "y" position is forced to 8, 9, a or b by keeping the low two bits
                        // and setting bit 3, as the version-4 layout requires.
                        return (c == "x" ? r : ((r & 3) | 8)).ToString(16);
                                                                                        }
                                                                                     );
                return uuid;
            } //get NewGuid
        } //NewGuid

        public static jQueryObject SwallowAllMouseEvents(jQueryObject el)
        {
            // Every handler is bound under the swallowed namespace, so all seven can be removed
            // together with el.unbind(".swallowed") without touching other handlers; el is
            // returned for chaining.
            return el.Bind("click.swallowed", e => CancelEvent(e))
                     .Bind("dblclick.swallowed", e => CancelEvent(e))
                     .Bind("mousedown.swallowed", e => CancelEvent(e))
                     .Bind("mouseup.swallowed", e => CancelEvent(e))
                     .Bind("mouseover.swallowed", e => CancelEvent(e))
                     .Bind("mouseenter.swallowed", e => CancelEvent(e))
                     .Bind("mouseleave.swallowed", e => CancelEvent(e));
        } //SwallowAllMouseEvents

        public static void CancelEvent(jQueryEvent e)
        {
            if (e == null) return;
            LastEvent = e;
            // Together these stop other handlers on the same element, bubbling to ancestors and
            // the browser's default action.
            e.StopImmediatePropagation();
            e.StopPropagation();
            e.PreventDefault();
        } //CancelEvent

        public static int RandomOf(int max)
        {
            // Returns an integer from 0 to max inclusive; for example, max 15 multiplies a value
            // below 1 by 16 and floors it, giving 0 to 15.
            return (int) Math.Floor(Math.Random()*(max + 1));
        } //RandomOf

        [AlternateSignature]
        public extern static void Defer(Action fn);

        public static void Defer(Action fn, int ms)
        {
            // An ms of -1 runs fn at once, synchronously. Through the one-argument form,
            // Arguments.Length is 1 and the delay becomes 1 ms, so fn runs after the current
            // script finishes.
            if (ms == -1) fn();
            else Window.SetTimeout(fn, Arguments.Length > 1 ? ms : 1);
        } //Defer

        [AlternateSignature]
        public extern static void WaitOn(Action<jQueryObject> fn, string condition);

        [AlternateSignature]
        public extern static void WaitOn(Action fn, Func<bool> condition);

        [AlternateSignature]
        public extern static void WaitOn(Action fn, Func<bool> condition, int maxWait);

        [AlternateSignature]
        public extern static void WaitOn(Action<jQueryObject> fn, string condition, int maxWait);
 
        public static void WaitOn(Action<object> fn, Func<bool> condition, int maxWait)
        {
            // dt is an absolute deadline in milliseconds. A positive maxWait is added to now, zero
            // means 5000 ms, and a negative value is an existing deadline passed back in by the
            // retry below. Example: at time T with maxWait 2000 the deadline is T+2000, and each
            // retry passes -(T+2000), so the deadline is kept rather than reset.
            int dt = maxWait < 0 ? -maxWait : Date.Now.GetTime() + ( maxWait == 0 ? 5000 : maxWait);
            bool ok;
            var waitObj = (jQueryObject) null;
            // A function condition is called. Anything else is taken as a jQuery selector string,
            // which is met once it matches at least one element, and the matched set is what fn
            // receives; with a function condition fn receives null.
            switch (Type.GetScriptType(condition))
            {
                case "function": ok = condition(); break;
                default:         waitObj = jQuery.Select((string) (object) condition); ok = waitObj.Length > 0; break;
            }
            // fn runs once the condition holds or the deadline has passed, whichever comes first;
            // after a timeout, a selector result may be empty.
            if (Date.Now.GetTime() > dt || ok)  fn(waitObj);
            else
            {
                Action waitFn = () => WaitOn(fn, condition, -dt);
                // Checks again every 13 ms through Defer.
                Defer(waitFn, 13);
            }
        } //WaitOn

        public static bool IsjQueryObject(object o)
        {
            return (bool) Script.Literal("{0} instanceof jQuery", o);
        } //IsjQueryObject

        /// <summary>
        /// The window whose document holds el; inside an iframe, the iframe's window.
        /// </summary>
        public static WindowInstance JQWin(jQueryObject el)
        {
            return (WindowInstance) Script.Literal("{0}[0].ownerDocument.defaultView", el);
        } //JQWin

        public static object ValueList(Dictionary db)
        {
            var vals = new List<object>();
            // Treats the dictionary as a sequence of key/value pairs and collects only the values,
            // in enumeration order; an empty dictionary gives an empty list.
            foreach (KeyValuePair<string, object> kvp in (IEnumerable) db)
            {
                vals.Add(kvp.Value);
            }
            return vals;
        } //ValueList

        [AlternateSignature]
        public extern static void NextGen(Action nextFn);

        public static void NextGen(Action nextFn, Action nowFn)
        {
            // A NextGen cookie takes precedence, and the local-storage flag is read only when that
            // cookie is absent.
            bool cookie = (bool) (Storage.GetCookie("NextGen") ?? Storage.GetLocal(NextGenKey));
            if (cookie)
                {
                    // Moves the switch from local storage into a cookie and removes the local
                    // entry, so later checks read the cookie.
                    Storage.SetCookie("NextGen", "true");
                    Storage.RemoveLocal(NextGenKey);
                    nextFn();
                }
            else if (nowFn != null) nowFn();
        } //NextGen

        [AlternateSignature]
        public extern static void NowGen(Action nextFn);
        
        public static void NowGen(Action nextFn, Action nowFn)
        {
            nextFn();
        } //NowGen

        [AlternateSignature]
        public extern static void Ping(string item);

        /// <summary>
        /// Posts the item, MasterId, the current time and the message (a null message is sent as
        /// empty) to sql.log.php as JSONP. Both callbacks are empty, so the caller gets no result
        /// and failures are ignored.
        /// </summary>
        public static void Ping(string item, string msg)
        {
            jQuery.Ajax(new jQueryAjaxOptions
                            {
                                    Url = Uri.Join(Project.Config.AppPath, "sql.log.php"),
                                    DataType = "jsonp", 
                                    Data = Files.Data(new Dictionary("UserId", MasterId, "Item", item, "Utc", new Date().GetTime(), "Data", msg ?? "")), 
                                    Type = "POST",
                                    Success = (a, b, c) => {
                                                           }, 
                                    Error = (a, b, c) => {
                                                         }
                                    
                            }); 
            } //Ping
        
        public static string MasterId
        {
            // The cookie is read on first use and cached; while the cookie is absent, the cache
            // stays null and each read checks the cookie again.
            get { return _masterId ?? (_masterId = (string) Storage.GetCookie(MasterKeyName)); }
            set
                {
                    _masterId = value;
                    // Assigning null clears both the cache and the cookie.
                    if (value == null) Storage.RemoveCookie(MasterKeyName);
                    else {
                        Storage.SetCookie(MasterKeyName, value);
                    }
                }
        } //MasterId
        static string _masterId;
        
        public static string AnonId
        {
            get { return _anonId ?? (_anonId = (string) Storage.GetCookie(AnonKeyName)); }
            set
                {
                    // A non-null value is accepted only when it is exactly 40 characters long; any
                    // other value leaves both the cookie and the cache unchanged. Null clears
                    // both.
                    if (value != null && value.Length != 40) return;
                    if (value == null) Storage.RemoveCookie(AnonKeyName);
                    else {
                        Storage.SetCookie(AnonKeyName, value);
                    }
                    _anonId = value;
                }
        } //AnonId
        static string _anonId;
    } //Snsb

} //namespace
