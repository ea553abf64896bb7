/*
 * Describes stored "things" and talks to the server script at ThingUrl to store, list and delete
 * them. Each call first waits on BrowserUser.WaitSessionLockAw, then runs a single Sql step, and
 * finally commits into the caller's Await. Storing fills in a missing record id and owner from the
 * session. It stores nothing unless the social login is connected. Listing runs one request at a
 * time: a call made while another is loading is deferred and retried later.
 */
using System;
using System.Collections.Generic;
using ZendeNex;
using jQueryApi;
using System.Runtime.CompilerServices;

namespace DrateVan {
    /// <summary>
    /// A stored record: the payload in thing plus its kind, owner, sharing flag and timestamps.
    /// StoreThingAw's full form sets utc_modified from Date.Now.GetTime().
    /// </summary>
    public sealed class BelriniaThingData {
        public string id;
        public object thing;
        public ThingType type;
        public string userId;
        public bool shared;
        public double utc_created;
        public double utc_modified;
    }
    /// <summary>
    /// In RetrieveListAw, unknown means "no type filter".
    /// </summary>
    public enum ThingType { unknown, gladheart, grid, rampage, placemat }

    public sealed class GridData {
        public string ownerId;
        public double utc_modified;
        public bool shared;
        public string userName;
        public string name;
        public string html;
        public string fileName;
    }


    [IgnoreNamespace]
    public static class BelriniaThings {
        public static readonly string ThingUrl = Uri.Join(Project.Config.AppPath, "sql.things.org.php");

        /// <summary>
        /// Maps a kind to the class NewOf creates. Only grid and rampage are registered in the
        /// static constructor.
        /// </summary>
        public static Dictionary<ThingType, Type> ThingTypes = new Dictionary<ThingType, Type>();

        static BelriniaThings() {
            ThingTypes[ThingType.grid] = typeof(GridData);
            ThingTypes[ThingType.rampage] = typeof(BelriniaListViewData);
        }

        // single item API.Store/Retrieve

        public static object NewOf(ThingType type) {
            if (ThingTypes[type] == null)
                Script.Literal("debugger");

            // The instance is created by evaluating "new " plus the full type name, so that name
            // must resolve as a global at run time.
            return Script.Eval("new " + ThingTypes[type].FullName);
        }

        [AlternateSignature]
        public static extern void StoreThingAw(Await awp, BelriniaThingData td);

        /// <summary>
        /// Called with two arguments, the second argument is already a BelriniaThingData and is passed
        /// through unchanged.
        /// </summary>
        public static void StoreThingAw(Await awp, string id, string userId, ThingType type, bool shared, object thing) {
            // In the full form, Arguments.Length is greater than 2, and a new record is built with
            // utc_modified stamped to now. utc_created is not set here.
            var td = (BelriniaThingData)(object)id;
            if (Arguments.Length > 2) {
                td = new BelriniaThingData {
                    id = id,
                    userId = userId,
                    type = type,
                    shared = shared,
                    utc_modified = Date.Now.GetTime(),
                    thing = thing
                };
            }
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDl(aw => {
                    // Without a social-login connection nothing is stored, yet aw still completes
                    // (with false) so callers continue.
                    if (!FbApi.IsConnected) {
                        Script.Literal("debugger");
                        aw.Done(false);
                        return;
                    }
                    // Id and userId defaults are filled in here, once the session gives MasterId; the
                    // record's id is its storage key.
                    td.id = td.id ?? Snsb.NewId;
                    td.userId = td.userId ?? Snsb.MasterId;
                    // The record is stored under td.id as its key.
                    Sql.StoreRecordAw(aw,
                        "none",
                        td.id,
                        td,
                        ThingUrl);
                })
                .Commit(awp);
        }

        /// <summary>
        /// Set while a list request is in flight. Other RetrieveListAw calls wait for it to clear.
        /// </summary>
        static bool _isLoading;

        public static void RetrieveListAw(Await awp, string id, string userId, ThingType type, bool shared) {
            if (_isLoading) {
                // The call is retried after a delay of 13 with the same arguments, and keeps
                // retrying until the flag clears.
                Snsb.Defer(delegate { RetrieveListAw(awp, id, userId, type, shared); }, 13);
                return;
            } else {
                _isLoading = true;
            }
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDl(aw => {
                    // All four fields are always sent, whichever query is chosen below.
                    var arg = (Dictionary) (object) new {
                        id,
                        userId,
                        type,
                        shared
                    };
                    // The query is chosen in priority order: id, then user with type, then user
                    // alone, then type alone. For example, a null id, userId "u" and an unknown
                    // type select "selectByUser". With no criteria at all the step completes with
                    // null.
                    if (id != null)
                        Sql.GetRawTransactAw(aw, arg, ThingUrl, "selectById");
                    else if (userId != null
                            && type != ThingType.unknown)
                        Sql.GetRawTransactAw(aw, arg, ThingUrl, "selectByUserType");
                    else if (userId != null)
                        Sql.GetRawTransactAw(aw, arg, ThingUrl, "selectByUser");
                    else if (type != ThingType.unknown)
                        Sql.GetRawTransactAw(aw, arg, ThingUrl, "selectByType");
                    else {
                        Script.Literal("debugger");
                        aw.Done(null);
                    }
                })
                .AddDx(delegate(Await a) { _isLoading = false; })
                .Commit(awp);
        }

        /// <summary>
        /// Deletes by id after the session lock. Unlike StoreThingAw, it does not check the
        /// social-login connection.
        /// </summary>
        public static void RemoveThingAw(Await awp, string id) {
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDl(aw => {
                    var arg = (Dictionary) (object) new {
                        id
                    };
                    Sql.GetRawTransactAw(aw, arg, ThingUrl, "deleteById");
                })
                .Commit(awp);
        }
    }
}
