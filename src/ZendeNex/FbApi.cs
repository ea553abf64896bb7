using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
	[IgnoreNamespace]
	public class FbApi
	{
		public const string GraphApiUrl = "https://graph.facebook.com/";

		private const string FbSvAuthKey = "-CacheFbAuth";		// Local storage key name

		private static bool _facebookIncluded;			// Set when loading Facebook API
		private static int  _fbBailoutTmr;				// Timeout for facebook api
		
		private static bool _hasAuthChange;				// Set when Fb responds that there's a status change with data in the Fb cookie
		private static bool _authReturnStarted;
		private static int  _authLoopTmr;                // Loop for continued testing for true status (not pending) when we are expecting new status cookie
		private static bool _userStatusKnown;           // Set when Facebook herself responds that there's a currently known status

		public static string      AuthStatus;						 // Last auth response status		
		private static FbAuthResponse _authResponse = new FbAuthResponse();				 // Last saved auth response after logging in		
		private static int        _authChangeIdx;

		public static FbScope     Scope;               // Person's Facebook account-level settings

		public static bool        SharingApi = false;

		private static FbDataResult   _fbData;				 // Facebook user's data

		// Client may register a callback to perform in the case where Person logs in
		private static readonly Dictionary<string, Action> AuthChangeDelegates = new Dictionary<string, Action>();
		public static readonly bool Initialized = true;		// Indicates the code image is loaded

		[AlternateSignature]
		public extern static void ParseXFBML();
		
		// Provides for an asynchronous call to leverage AJAX when the Facebook API is available
		[AlternateSignature]
		public extern static void ForLogin(Action<FbAuthResponse> fnLoggedIn);		


		#region public properties

		// Reference to FB sdk
		[PreserveCase, PreserveName]
		public static FbSdk FbSdk
		{
		 	get { return (FbSdk) Type.GetField(Window.Self, "FB"); }
		}

		// User's data
		public static FbDataResult FbData {
			get { return _fbData;    }  
			set { _fbData = value;   }
		}

		public static FbAuthResponse AuthResponse
		{
			get
			{
				return _authResponse;
			}
		}

		public static string Id 
		{
			get
			{
				// Always the FB-prefixed form of userID, or null when there is no userID.
				return GetLorneraId(_authResponse.userID);
			}
		}

		public static string AccessToken {
			get { return _authResponse.accessToken; }
		}

		public static bool UserStatusKnown {
			get { return _userStatusKnown;  }
		}

		// Answers true if person is logged in to both lornera and fb. This means
		// that we know Id is really the Person's facebook ID. Also verify that
		// we actually got a facebook id from the login status invocation
		public static bool IsConnected {
			get { return _authResponse.connected && !string.IsNullOrEmpty(_authResponse.userID); }  
		}

		#endregion

		public static bool IsFbId(string id)
		{
			// Only a prefix at position 0 counts. Null is treated as empty and answers false.
			return (id ?? "").IndexOf("FB") == 0;
		}

		// Answers the true facebook id in the case where id is prefaced by FB
		static string GetTrueId(string lorneraId)
		{
			string s = lorneraId ?? "";
			// "FB123" becomes "123". Ids without the prefix, including null, come back unchanged.
			return s.IndexOf("FB") == 0 ? s.Substr(2) : lorneraId;
		}

		static string GetLorneraId(string trueId)
		{
			string s = trueId ?? "";
			// "123" becomes "FB123", "FB123" stays as it is and null stays null, so the prefix is
			// never doubled.
			return s.IndexOf("FB") == 0 ? trueId : trueId == null ? null : "FB" + trueId;
		}




		/// <summary>
		/// Determines if connected to facebook, using the cached auth response while it is still valid
		/// and then asking Facebook for the current login status.
		/// Signals true through awp when connected; false otherwise. Registered clients are
		/// notified when the master person changes.
		/// </summary>
		public static void GetAuthAw(Await awp)
		{
			var lastId = Snsb.MasterId;						// Get current master person id
			var auth   = (FbAuthResponse) Storage.GetLocal(FbSvAuthKey) ?? 
				new FbAuthResponse();							// Get cached auth response

			Inform.Trace("FbApi.GetAuthAw() auth.expresAt - Now {0}, auth.masterId {1}, Snsb.MasterId {2}",
				auth.expiresAt - 300000 - Date.Now.GetTime(), auth.masterId, Snsb.MasterId);

			// The cache is reused only if it stays valid for at least 300000 ms more and belongs
			// to the current master person. With expiresAt = now + 400000 it passes; with now +
			// 200000 it fails.
			if (auth.expiresAt - 300000 >= Date.Now.GetTime() && auth.masterId == Snsb.MasterId) {
				_authResponse = auth;						// Cache still in good standing
				_userStatusKnown = true;                    // All good
				Project.Config.UserId = _authResponse.userID;
				Project.Config.UserName = _authResponse.name;
				awp.Done(true);
				Inform.Trace("FbApi.GetAuthAw() using cached auth response");

			}

			// Facebook is asked for login status in either case, and its answer overwrites the
			// cache.
			lastId = Snsb.MasterId;
			GetLoginStatus(fbr =>
				{
					if (fbr.status == "connected")
					{
						_authResponse = fbr.authResponse;
						_authResponse.connected = true;
						// expiresIn is in seconds. For example, 3600 gives now + 3600000 ms.
						_authResponse.expiresAt = _authResponse.expiresIn * 1000 + Date.Now.GetTime();
						Snsb.MasterId = Id;
						// Stored so the cache check above reuses this response only for the same
						// master person.
						_authResponse.masterId = Id;	// For cache validation
						Storage.SetLocal(FbSvAuthKey, _authResponse);
						// Listeners fire only when a previous non-empty master id is replaced by a
						// different one. A first sign-in from an empty id notifies nobody.
						if (!string.IsNullOrEmpty(lastId) && lastId != Id)
							DoAuthChanges();
						awp.Done(true);         // Master Person stays
						_userStatusKnown    = true;
						Inform.Trace("FbApi.GetAuthAw(true)");
						return;
					}

					_authResponse = new FbAuthResponse();					
					_authResponse.connected = false;
					_authResponse.expiresAt = Date.Now.GetTime() - 1;
					_authResponse.masterId = Snsb.MasterId;
					Storage.RemoveLocal(FbSvAuthKey);
					// Only a Facebook-derived master id is cleared and announced. A master id of
					// any other kind stays as it is.
					if (IsFbId(lastId))
					{
						Snsb.MasterId = null;
						DoAuthChanges();
					}
					awp.Done(false);						 // We tried, that's it
					_userStatusKnown = true;
					Inform.Trace("FbApi.GetAuthAw(false)");
				});
		}



		
		// Loads the fb data object if not yet available
		public static void GetUserAw(Await awp, string id)
		{
			if (FbData == null)
			{
				Inform.Event(Script.Literal("arguments"), "begin");
				new Await().AddAw(GetDataAw, id)          
					.AddDx(delegate(Await aw)
					{
						FbDataResult fbd = (FbDataResult) aw.Result;
						if (fbd != null)
						{
							FbData = fbd;
							// Site settings and the cached auth are updated only for the master
							// person. Loading someone else's data sets only FbData.
							if (id == Snsb.MasterId)
							{
								Project.Config.UserId = id;
								Project.Config.Email = fbd.email ?? "";
								Project.Config.UserName = fbd.name;
								// Keeps the earlier name or email when Facebook returns none.
								_authResponse.name = Script.Value(fbd.name, _authResponse.name);
								_authResponse.email = Script.Value(fbd.email, _authResponse.email);
								Storage.SetLocal(FbSvAuthKey, _authResponse);
							}
						} 
						else
						{
							FbData = null;
							Project.Config.UserId = Project.Config.Email = "";
						}
					})
					.Commit(awp);
			}
			else
				awp.Done();
		}


		// Use to "log out" of Facebook.  In fact, we can only remove cached data because we can't obtain logout status from Fb
		public static void ClearCache()
		{
			Storage.RemoveLocal(FbSvAuthKey);
		}


		// Client may register callbacks to perform when there's an auth change
		public static void OnAuthChange(Action fn)
		{
			if (AuthChangeDelegates == null)                
			{
				Script.Literal("debugger");                                               // Fb api must be compiled before client modules
				Inform.Error("FbApi must be compiled before classes that use FbApi.OnAuthChange");
			}
			else
				AuthChangeDelegates[(_authChangeIdx++).ToString()] = fn;
		}


		// Perform each Client function when there's an auth change
		static void DoAuthChanges()
		{
			// Callbacks run synchronously in registration order. An exception in one stops the
			// rest.
			foreach (var d in AuthChangeDelegates)
			{
				d.Value();
			}
		}


		// Reloads the fb data object
		public static void ReGetUserAw(Await awp, string id)
		{

			// Clearing FbData makes GetUserAw fetch again instead of finishing at once.
			FbData = null;
			GetUserAw(awp, id);

		}

		// Answers url of picture
		public static string PictureUrl(string id)
		{
			return Uri.Join(GraphApiUrl, GetTrueId(id), "picture");
		}

		public static void GetLoginStatus(Action<FbResponse> fn)
		{
			// When not ready, TryLoaded schedules this same call again, so this one must stop
			// here.
			if (!TryLoaded(() => GetLoginStatus(fn))) return;
			FbSdk.getLoginStatus(fn);

		}


		// Answers true when the Facebook API is loaded and has reported auth status;
		// otherwise loads the API and retries fn shortly
		public static bool TryLoaded(Action fn)
		{           
			WaitAuthReturnLoop();

			// Both the global FB object and an auth response (or the 30-second bailout) are
			// needed. Until then the call retries every 59 ms with no limit.
			if (!Type.HasField(Window.Self, "FB") || !_hasAuthChange)
			{
				IncludeFacebookApi();
				Window.SetTimeout(fn, 59);
				return false;
			}

			return true;
		}



		//  Wait for the FB api to be present, then ask for the login status and note
		//  when a response with auth data arrives
		static void WaitAuthReturnLoop()
		{
			if (_authReturnStarted)
				return;
			_authReturnStarted = true;
			// Polls every 13 ms until the SDK global exists, then stops polling.
			_authLoopTmr = Window.SetInterval(delegate
				{
					if (!Type.HasField(Window.Self, "FB")) 
						return;
					Window.ClearInterval(_authLoopTmr);
					if (SharingApi)
					{
						Script.Literal("FB.init({{appId: {0}, status: true, cookie: true, oauth:true, xfbml: true}})", Project.Config.FbAppId);
					}
					Snsb.Defer(delegate
					{
						FbSdk.getLoginStatus(delegate(FbResponse rsp)
						{
							// Only a response carrying authResponse marks readiness here.
							// Otherwise it comes from the auth event or the bailout timer.
							if (rsp != null && Type.HasField(rsp, "authResponse"))
							{
								_hasAuthChange = true;
							}

						}, SharingApi);
					});

				}, 13);
		}






		public static void IncludeFacebookApi()
		{
			if (!_facebookIncluded)
			{
				// Set before the SharingApi check, so later calls do nothing in either mode.
				_facebookIncluded = true;                       // Once, only                      
				if (SharingApi) return;
				// If fb-root already exists, this code neither injects the script nor installs
				// fbAsyncInit.
				if (jQuery.Select("div#fb-root").Length == 0)
				{
					jQuery.FromElement(Document.Body).Prepend("<div id='fb-root'/>");
					// A page-defined fbAsyncInit is left in place, and FbAsyncInit is then not
					// installed here.
					if (!Type.HasMethod(Window.Self, "fbAsyncInit"))
						Type.SetField(Window.Self, "fbAsyncInit", (Action) FbAsyncInit);
					Script.Literal(@"
(function(d, s, id) {{
    var js, fjs = d.getElementsByTagName(s)[0];
    if (d.getElementById(id)) return;
    js = d.createElement(s); js.id = id;
    js.src = '//connect.facebook.net/en_US/all.js#xfbml=1&appId=' + {0};
    fjs.parentNode.insertBefore(js, fjs);
}}(document, 'script', 'facebook-jssdk'));",
						Project.Config.FbAppId);
				}    
			}
		}
		

		// Hook auth changes once the Facebook script has loaded
		static void FbAsyncInit()
		{
			FbSdk.Event.subscribe("auth.authResponseChange", FbAuthResponseChange);

			// In case there's no response within 30 seconds we force proceeding
			_fbBailoutTmr = Window.SetTimeout(delegate 
					{
						_hasAuthChange = true;
					}, 30000);
		}


		// Cancel the bailout timer and indicate so status can be tested
		static void FbAuthResponseChange(FbResponse rsp)
		{
			Window.ClearTimeout(_fbBailoutTmr);
			_hasAuthChange = true;
		}


		public static void RegisterOnLogin(Action fn)
		{
			if (!TryLoaded(() => RegisterOnLogin(fn))) return;
			Script.Literal("FB.Event.subscribe('auth.login', {0})", fn);
		}



		public static void ParseXFBML(jQueryObject el)
		{
			if (!TryLoaded(() => ParseXFBML(el))) return;
			if (el == null)
				Script.Literal("FB.XFBML.parse()");
			else
				Script.Literal("FB.XFBML.parse({0})", el[0]);
		}


	

		// Log in to Facebook with the given scope, then load the granted permissions before calling back
		public static void Login(Action<FbResponse> fn, string scope)
		{
			if (!TryLoaded(() => Login(fn, scope))) return;
			FbSdk.login(delegate(FbResponse rsp)
			{
				AuthStatus = rsp.status;
				// Shallow copy of the SDK's response into a new object.
				_authResponse = (FbAuthResponse) jQuery.Extend(new Dictionary(), rsp.authResponse);
				Inform.Debug("Login authResponse {0}", Rx.PrettyJson(_authResponse));
				// fn is called only after the permissions request has answered.
				GetScope(() => fn(rsp));
			}, new Dictionary("scope", scope));
		}



		// Get the user's granted permissions
		public static void GetScope(Action fn)
		{
			Scope = null;
			FbSdk.api("/me/permissions", delegate(FbDataResult d1)
				{
					if (d1 != null && d1.data != null)
						Scope = (FbScope) d1.data[0];
					Inform.Debug("Login scope {0}", Rx.PrettyJson(Scope));
					if (fn != null)
						fn();
				});
		}



		// Once the Fb api is loaded, wait a second and then call back depending on whether an auth response is available
		public static void ForLogin(Action<FbAuthResponse> fnLoggedIn, Action fnNotLoggedIn)
		{
			if (!TryLoaded(() => ForLogin(fnLoggedIn, fnNotLoggedIn))) return;
			Window.SetTimeout(delegate
			{
				FbAuthResponse r = FbSdk.getAuthResponse();
				if (r == null)
				{
					if (fnNotLoggedIn != null)
						fnNotLoggedIn();
				}
				else
				{
					if (fnLoggedIn != null)
						fnLoggedIn(r);
				}
			}, 1000);
		}




		public static void GetDataAw(Await awp, string id)
		{
			var ao = new jQueryAjaxOptions();            
			ao.Url = Uri.Join(GraphApiUrl, GetTrueId(id));
			// Without a known token, the Graph request goes out without one.
			if (_authResponse.accessToken != null)
				ao.Url += "?access_token=" + _authResponse.accessToken;
			ao.Type = "GET";
			ao.DataType = "jsonp";
			ao.Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request)
			{
				var fbd = (FbDataResult) data;
				// With jsonp, a Graph error arrives as a successful payload carrying an error
				// field.
				if (fbd != null && fbd.error == null) {
					awp.Result = fbd;
					awp.Done();
				}
				else if (fbd != null && fbd.error != null) {
					awp.Result = fbd;
					awp.ThrowEx(new Exception(LocalExceptions.RecordNotExists));
				} 
				else ao.Error(request, textStatus, null);
			};
			ao.Error = (request, textStatus, error) => awp.ThrowAjax(LocalExceptions.AjaxLoadError, String.Format("fbid {0}", id), request, textStatus, "FbApi.GetDataAw");
			jQuery.Ajax(ao);
		}
	}

}
