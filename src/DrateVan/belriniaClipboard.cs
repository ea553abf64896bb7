/*
 * Keeps a key/value clipboard in memory and mirrors it to local storage and to a remote SQL
 * endpoint under the browser user's key. RetrieveClipboardAw must finish first. It merges the
 * remote record into the dictionary and sets the loaded flag that Get and Set check.
 * StoreClipboardAw later publishes the dictionary. It skips the round trip when the JSON matches
 * the text in _lastClipboard, which holds the last loaded or stored state. Both methods wait for
 * the session lock before reading the user key.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan {
    /// <summary>
    /// Remote record, keyed by id. utc_modified is milliseconds from Date.GetTime, and user is the
    /// master user's data, or null when that user is not found.
    /// </summary>
    public sealed class BelriniaClipboardData {
        public string id;
        public string json;
        public double utc_modified;
        public BelriniaUserData user;
    }

    [IgnoreNamespace]
    public static class BelriniaClipboard {
        public const string ClipListId = "ClipBoard";
        public static readonly string ClipboardUrl = Uri.Join(Project.Config.AppPath, "sql.clipboard.php");
        static Dictionary<string, object> _clipboard = new Dictionary<string, object>();
        /// <summary>
        /// _isLoading stays true from the start of a retrieve until its last step, so overlapping
        /// retrieves wait instead of fetching twice.
        /// </summary>
        static bool _isLoaded, _isLoading;
        public static bool IsLoaded { get { return _isLoaded; } }

        public static BelriniaUserData UserData;
        public static object Get(string key) {
            if (!IsLoaded) { var cb = (Dictionary)_clipboard; var userkey = BrowserUser.UserKey(""); Script.Literal("debugger"); }
            return _clipboard[key];
        }
        public static void Set(string key, object v) {
            if (!IsLoaded) { var cb = (Dictionary)_clipboard; var userkey = BrowserUser.UserKey(""); Script.Literal("debugger"); }
            // Keys starting with "Temp" are never kept: setting one deletes any existing entry
            // instead, so such keys never reach storage.
            if (key.Substr(0, 4) != "Temp") _clipboard[key] = v;
            else _clipboard.Remove(key);
        }
        public static void Remove(string key) { _clipboard.Remove(key); }

        static string _lastClipboard;
        public static void StoreClipboardAw(Await awp) {
            var jsonstr = Json.Stringify(_clipboard);
            // Unchanged content ends at once, without taking the session lock or calling the
            // server.
            if (_lastClipboard != null && jsonstr == _lastClipboard) { awp.Done(); return; }

            // publish local clipboard to remote
            string key = null;
            BelriniaClipboardData data = null;
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDx(delegate(Await a) {
                    key = BrowserUser.UserKey("");
                    // Serialized again here because the dictionary may change while waiting for
                    // the lock; this is the value remembered at the end.
                    jsonstr = Json.Stringify(_clipboard);
                    if (_clipboard.Count > 0) { // data to store means... store record remotely
                        data = new BelriniaClipboardData(); data.id = key; data.utc_modified = Date.Now.GetTime(); data.json = Json.Stringify(_clipboard);
                        data.user = BelriniaUser.Users[Snsb.MasterId] != null ? BelriniaUser.Users[Snsb.MasterId].User : null;
                        // An empty clipboard takes the else branch, which deletes both the local
                        // and the remote copy instead of storing an empty record.
                        Storage.SetLocal(key, _clipboard); // store local copy for when offline
                    }
                    else Storage.RemoveLocal(key);
                })
                .AddDl(delegate(Await aw) {
                    if (data != null) Sql.StoreRecordAw(aw, "none", key, data, ClipboardUrl);
                    else Sql.RemoveRecordAw(aw, "none", key, ClipboardUrl);
                })
                .AddDx(delegate(Await a) { _lastClipboard = jsonstr; }).Commit(awp);
        }
        [AlternateSignature]
        extern public static void RetrieveClipboardAw(Await awp);
        public static void RetrieveClipboardAw(Await awp, string id) {
            // get user's remote clipboard data to local
            string key = null;
            // An already loaded clipboard completes immediately. A retrieve already in progress is
            // retried later through Snsb.Defer until the loaded flag is set, so every caller
            // finishes after a single fetch.
            if (_isLoaded) awp.Done();
            else if (_isLoading) { Snsb.Defer(delegate() { BelriniaClipboard.RetrieveClipboardAw(awp, id); }, 13); }
            else {
                _isLoading = true;
                new Await()
                    .AddAw(BrowserUser.WaitSessionLockAw)
                    .AddDx(delegate(Await a) { key = id ?? BrowserUser.UserKey(""); })
                    .AddDl(delegate(Await aw) {
                        // When id was passed it replaces the user key as the record looked up.
                        Sql.GetDataAw(aw, "none", key, ClipboardUrl);
                    })
                    .AddDx(delegate(Await aw) {
                        var rec = (BelriniaClipboardData)aw.Result;
                        if (rec != null && rec.json != null) {
                            var o = Json.Parse(rec.json);
                            if (Type.GetScriptType(o) == "object") {
                                // jQuery.Extend copies the remote object's keys onto the existing
                                // dictionary. Remote values win over local ones with the same key,
                                // and local-only keys survive. Parsed JSON that is not an object
                                // is ignored.
                                _clipboard = (Dictionary<string, object>)jQuery.Extend(_clipboard, o);
                                // Marks the merged state as already published, so an immediate
                                // store is skipped.
                                _lastClipboard = Json.Stringify(_clipboard);
                            }
                            UserData = rec.user;
                        }
                        // Loaded is set even when no record exists, leaving the clipboard as it
                        // was.
                        _isLoaded = true;
                        _isLoading = false;
                    }).Commit(awp);
            }
        }
    }
}
