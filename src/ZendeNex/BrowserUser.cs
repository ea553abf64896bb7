/*
 * Keeps this browser's session, geo info and saved user record in shared static fields. Load
 * starts the session and geo lookups and reads or creates the BuData record. The session comes
 * from a cookie cache when present and is refreshed from the server. WaitSessionLockAw then waits
 * for FbApi status and Session.key before CreateMasterId fixes Snsb.MasterId, which UserKey
 * appends to every Store, Retrieve and Remove key. Admin login posts the typed password to the
 * session endpoint and takes the admin flag the server returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Html;
using jQueryApi;

namespace ZendeNex {
    /// <summary>
    /// User account manager, database part
    /// </summary>
    [IgnoreNamespace]
    public static class BrowserUser {
        /*
         * STATICS
         */
        /// <summary>
        /// Session information
        /// </summary>
        public static SessionData Session = new SessionData();
        /// <summary>
        /// User's password
        /// </summary>
        public static String Password = "";
        /// <summary>
        /// Browser remote information
        /// </summary>
        public static GeoInfo GeoInfo = new GeoInfo();
        /// <summary>
        /// This browser user information
        /// </summary>
        public static BuData Data;
        /// <summary>
        /// Set just before each session post and read in its callback, so overlapping posts share
        /// one start time.
        /// </summary>
        private static int _startTime;
        /// <summary>
        /// Time in milliseconds to load session
        /// </summary>
        public static int LoadTime;
        private const string BuKey = "BrowserUser";
        private const string AdminPasswordKey = "AdminPassword";
        private const string SessionCacheKey = "BelriniaSession";
		private static readonly String GetSessionUrl = Uri.Join(Project.Config.AppPath, "file.session.php");
        /*
         * PROPERTIES
         */
        public static string AdminPassword {
            get { 
                // The admin password is kept in session storage, and assigning null removes the
                // entry.
                return (string)Storage.GetSession(AdminPasswordKey); 
            }
            set { 
                if (value == null) Storage.RemoveSession(AdminPasswordKey);
                else Storage.SetSession(AdminPasswordKey, value);
            }
        }
        /*
         * PROCS
         */
        //
        public static void Load() {
            Storage.RemoveCookie("BelriniaMasterId");
            Storage.RemoveCookie("BelriniaAnonymousId");
        	// The session and geo results arrive later into Session and GeoInfo, so code that
        	// needs them waits through WaitSessionLockAw or WaitGeoInfoAw.
        	GetSessionAw(Await.AsyncAw);
            Data = (BuData)Storage.GetLocal(BuKey);
            if (Data == null) {
                Data = new BuData() {
                    id = Snsb.NewId,
                    dateCreated = (new Date()).GetTime()
                };
			} else {
                // Saved geo info is dropped, and Data.geoInfo is set again only when GetGeoInfoAw
                // gets a response.
                Data.geoInfo = null;
			};
        	GetGeoInfoAw(Await.AsyncAw);
		} // method Load
		//
        public static string UserKey(string prefix) {
            // An empty MasterId means the session lock has not finished; execution breaks into the
            // debugger and then continues with the key ending in "." only.
            if (string.IsNullOrEmpty(Snsb.MasterId)) {
                Script.Literal("debugger");
            }
            // With prefix "cart" and MasterId "abc" this gives "cart.abc", and an empty prefix
            // gives "abc".
            return ((string.IsNullOrEmpty(prefix)) ? "" : prefix + ".") + Snsb.MasterId;
		} // method UserKey
		//
		public static void Store(String k, object v) {
			Storage.SetLocal(BrowserUser.UserKey(k), v);
		} // method Store
		//
		public static object Retrieve(string k) {
			return Storage.GetLocal(BrowserUser.UserKey(k));
		} // method Retrieve
		//
		public static void Remove(string k) {
			Storage.RemoveLocal(BrowserUser.UserKey(k));
		} // method Remove
		//
	    public static void WaitSessionLockAw(Await awp) {
		    // When the id and session are ready it completes at once; otherwise it polls until
		    // both are known, then runs CreateMasterId before completing awp.
		    if (!string.IsNullOrEmpty(Snsb.MasterId) && FbApi.UserStatusKnown && Session.key != null) {
			    awp.Done();
		    } else new Await().WaitDx(delegate {
			    return FbApi.UserStatusKnown && Session.key != null;
			}).AddFn(CreateMasterId).Commit(awp);
	    } //method WaitSessionLockAw
		//
		private static void CreateMasterId() {
		    string anonId = Snsb.AnonId ?? "";
			// Takes the first usable value in this order: FbApi.Id, the current MasterId, AnonId
			// unless it passes IsFbId, Session.key, then an empty string.
			Snsb.MasterId = 
			    Script.Value(
					FbApi.Id,
					Snsb.MasterId, 
					!FbApi.IsFbId(anonId) ? anonId : null,
					Session.key,
					"");
		    // An id that does not pass IsFbId is kept as AnonId for reuse, and the session is
		    // cached in a cookie so the next Load can restore it.
		    if (!FbApi.IsFbId(Snsb.MasterId)) Snsb.AnonId = Snsb.MasterId;
			Storage.SetCookie(SessionCacheKey, Session);			
		} // method CreateMasterId
		//
		public static void ClearUserCache() {
			// The next WaitSessionLockAw then rebuilds the master id and refetches the session.
			Snsb.MasterId = null;
		    Storage.RemoveCookie(SessionCacheKey);
			FbApi.ClearCache();
		} // method ClearUserCache
		//
		public static void Save() { //store local
            Data.dateSaved = Date.Now.GetTime();
			Storage.SetLocal(BuKey, Data);
		} // func Save
		//
		public static void LoginAw(Await awp) {
			// A session that is already admin skips the password prompt.
			if (Session.admin) {
                AdminPop();
                awp.Done();
            } else new Pop().AddAw(
					Pop.OkCancelAw, 
					po => {
						po.Msg = "password <input id='BrowserUserPw' type='password'>";
						if (Session.admin) po.Msg = "<h3 style='text-align:center'>you are currently admin</h3>" + po.Msg;
						po.OkFn = delegate(jQueryEvent a) {
							string val = jQuery.Select("#BrowserUserPw").GetValue().Trim();
							// The admin popup appears only if the server granted admin during
							// AdminLoginAw.
							new Await().AddAw(AdminLoginAw, val).AddDx(delegate(Await c) {
								if (Session.admin) {
									AdminPop();
								}
							}).Commit();
						};
						po.FocusTo = "#BrowserUserPw";
					})
            .Commit(awp);
		} // func LoginAw
		//
		public static void Logout(jQueryEvent e) {
		    // The session is cached after clearing admin so the cookie restore after reload does
		    // not bring admin back.
		    AdminPassword = null;
            Session.admin = false;
			CacheSession();
            ReloadPage();
		} // method Logout
	    //
	    public static void ReloadPage() {
            Snsb.Halt = true;
            Window.Location.Reload(true);		    
	    } // method ReloadPage
		//
		public static void GetGeoInfoAw(Await awp) {
			// A known ip returns the cached GeoInfo; otherwise the JSON reply is stored in both
			// GeoInfo and Data.geoInfo.
			if (GeoInfo.ip != null) {
				awp.Done(GeoInfo);
			} else jQuery.GetJson("//freegeoip.net/json/", delegate(object data) {
				BrowserUser.GeoInfo = BrowserUser.Data.geoInfo = (GeoInfo)data;
				awp.Done(BrowserUser.GeoInfo);
			}); // call	
		} // method GetGeoInfo
		//
		public static void WaitGeoInfoAw(Await awp) {
            // Only polls for the ip and never starts a request itself.
            new Await().WaitDx(delegate { return GeoInfo.ip != null; })
            .Commit(awp);
        } // method WaitGeoInfo
		//
		private static void GetSessionAw(Await awp) {
			SessionData _session;
		    bool preDone = false;
			// On a cookie hit, awp completes at once (preDone) and the server fetch below still
			// runs to refresh Session.
			_session = (SessionData)Storage.GetCookie(SessionCacheKey);
			if (_session != null) {
				Inform.Trace("BrowserUser.GetSessionAw() loaded from cache");
                Session = _session;
                Session.key = Script.Value(Snsb.AnonId, Session.key);
				Password = Session.passkey;
				if (!Session.admin) AdminPassword = null;
                preDone = true;
                awp.Done();	
		    } else if (Session.key != null) {
                awp.Done();
                return;
            } //if Session cached; call RetrieveSession()
			RetrieveSession(delegate(object data) {
				Session = (SessionData)data;
				Session.key = Script.Value(Snsb.MasterId, Session.key);
				Password = Session.passkey;
				if (!Session.admin) AdminPassword = null;
				// preDone stops awp from being completed twice.
				if (!preDone) awp.Done();	
				// A server reload flag caches the session and reloads after a 500 ms deferral.
				if (Session.reload) Snsb.Defer(CopyAndReload, 500);
                if ((bool)Script.Literal("window.hasOwnProperty('localStorage')")
                    && Session.version > Number.ParseInt(Uri.MasterVersion)) {
                    Uri.MasterVersion = Session.version.ToString();
                    ReloadPage();
                } //if new version; update local reference
			}); //call RetrieveSession()
		} // method GetSessionAw
		//
		private static void CopyAndReload() {
			CacheSession();
			ReloadPage();
		} // method CopyAndReload
		//
		public static void RetrieveSession(Action<object> fn) {
            _startTime = Date.Now.GetTime();
            jQuery.Post(BrowserUser.GetSessionUrl, new Dictionary("adminPassword", BrowserUser.AdminPassword),
				delegate(object data) {
				    LoadTime = Date.Now.GetTime() - _startTime;
                    // Integer division: 1000 ms gives a factor of 3, and anything under 333 ms
                    // gives 0.
                    Project.Config.LoadFactor = LoadTime / 333;
					Inform.Trace("Session load time {0}, factor {1}", LoadTime, Project.Config.LoadFactor);
					fn(data);
				}, "json");
		} // method RetrieveSession
		//
		public static void AdminLoginAw(Await awp, string password) {
            AdminPassword = password;
			RetrieveSession(delegate(object data) {
				SessionData _session = (SessionData)data;
				// A refused login clears the stored password so later session posts stop sending
				// it.
				if (_session.admin) Session.admin = true;
				else {
                    AdminPassword = null;
                    Session.admin = false;
				};
				awp.Done();
			});
		} // method AdminLoginAw
		//
		public static void CacheSession() {
			Storage.SetCookie(SessionCacheKey, Session);
		} // method CacheSession
		//
	    public static void AdminPop() {
		    // Uses Project.AdminPop when the page defines it, otherwise shows a plain popup.
		    if ((bool)Script.Literal("Project.AdminPop")) Script.Literal("new Project.AdminPop()");
		    else Pop.Ok("<h3 style='text-align: center'>you are now admin!</h3>");
		} // method AdminPop
	} // static BrowserUser
} // ZendeNex
