/*
 * Shows a login or user settings page in an iframe overlay on the current page, with a
 * popup-window variant in OpenWin. Login and Settings record the page URL and a title in static
 * fields and call LoginSub. LoginSub closes any open surface, notes whether a user was logged in,
 * and opens the frame with a completion callback stored on window as LoginFn. That callback
 * removes the overlay and the window globals and reloads the session. It fires UserLoggedInEv or
 * UserLoggedOutEv only when the logged-in state changed, then reports the outcome to the caller.
 * Because _thisUrl, _title, _iFrameEl and _loginWin are static, only one login surface is tracked
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Script.Utils;
using jQueryApi;
using jQueryApi.UI.Widgets;

namespace ZendeNex
{
    public static class DalviRa
    {
        public const string UserLoggedInEv = "DalviRaLoggedIn";
        public const string UserLoggedOutEv = "DalviRaLoggedOut";

        public static string LoginWinName;
        public static string WindowFeatures;
        /// <summary>
        /// Popup handle set by OpenWin. Close closes it and resets it to null.
        /// </summary>
        private static WindowInstance _loginWin = null;

        /// <summary>
        /// Page to load, set by Login and Settings. OpenWin and OpenIFrame fall back to LoginUrl
        /// when it is null.
        /// </summary>
        private static string _thisUrl = null;

        private static jQueryObject _iFrameEl = null;
        /// <summary>
        /// Typed object because it starts as a string or a jQuery element, and OpenIFrame replaces
        /// string or empty values with a jQuery element.
        /// </summary>
        private static object _title;
        
        const string Css =
@"
.LoginDiv {
    position: fixed;
    top: 50px;
    left: 50px;
    width: 320px;
    height: 520px;
    background: black;
    border: 1px solid black;
}
.LoginIFrame {
    width: 320px;
    height: 480px;
    border: none;
}
.LoginDiv label {
    display: block;
    color: white;
    background: black;
    font-size: 18px;
    text-align: center;
}
.LoginDiv label:before {
    display: block;
    position: relative;
    float: left;
    content: ' ';
    width: 24px;
    height: 24px;
    background-size: contain;
    background-color: #000;
    background: url('sytenex/base/images/pirate-lock15.png') no-repeat center;
}
a.CloseLoginFrame {
    float: right;
    width: 20px;
    color: #FFF;
    font-family: arial;
    font-size: 18px;
    font-weight: normal;
}
";
        /// <summary>
        /// Hands the one-time setup to Snsb.WaitOn together with a test on
        /// Project.Config.SessionPath. The setup injects the overlay CSS once under this type's
        /// name and sets the popup window name and features.
        /// </summary>
        static DalviRa()
        {
            Snsb.WaitOn(delegate {
                MyCss.AddStyleOnce(typeof(DalviRa).FullName, Css);

                LoginWinName = "MelneBexLogin";
                WindowFeatures = "toolbar=no,scrollbars=yes,resizable=yes,location=no,status=no,menubar=no,width=320,height=480";

            }, delegate { return Project.Config.SessionPath != null; });     // just hoping that if one is set, they all are
        }

        /// <summary>
        /// Tests Session.userId, while LoginSub decides the outcome from Session.user.
        /// </summary>
        public static bool IsLoggedIn
        {
            get { return BrowserUser.Session.userId != null; }
        }

        public static string LoginUrl
        {
            get { return ZendeNex.Uri.Join(Project.Config.SessionPath, "login.php"); }
        }

        public static string SettingsUrl
        {
            get { return ZendeNex.Uri.Join(Project.Config.SessionPath, "user_settings.php"); }
        }

        [AlternateSignature]
        public static extern void TryLogin();

        /// <summary>
        /// A null callback becomes a no-op. With no userId in the session, the login flow runs;
        /// otherwise the callback gets true at once, without reloading the session.
        /// </summary>
        public static void TryLogin(Action<bool> fn)
        {
            fn = fn ?? delegate(bool param0){};

            if (BrowserUser.Session.userId == null)
            {
                Login(fn);
            }
            else fn(true);
        }
        
        const string LoginHtml =
@"<div class='LoginDiv AboveHider'><label></label><iframe class='LoginIFrame' frameborder='none'></iframe></div>";

        [AlternateSignature]
        public static extern void Login();

        [AlternateSignature]
        public static extern void Login(Action<bool> fn);

        [AlternateSignature]
        public static extern void Login(Action<bool> fn, jQueryObject el);

        /// <summary>
        /// This is the body that the shorter Login overloads compile to. When a jQuery element is
        /// passed as the title, OpenIFrame appends it unchanged, because its script type is not
        /// string. A null title is stored as an empty string.
        /// </summary>
        public static void Login(Action<bool> fn, string title)
        {
            _title = title ?? "";
            fn = fn ?? delegate(bool param0){};

            _thisUrl = LoginUrl;

            LoginSub(fn);
        }

        /// <summary>
        /// Runs the same flow as Login, but loads the settings page with an empty title and ignores
        /// the result.
        /// </summary>
        public static void Settings()
        {
            _thisUrl = SettingsUrl;
            _title = "";

            LoginSub(delegate(bool param0){});
        }

        private static void LoginSub(Action<bool> fn)
        {
            Close();

            // Snapshot taken before the frame opens, so the completion callback can tell whether
            // the login state changed.
            bool wasLoggedIn = BrowserUser.Session.user != null;

            // Reloads the session through an Await chain and compares the new user state with the
            // snapshot. For example, a user who was absent and is now present triggers
            // UserLoggedInEv and fn(true).
            Action lgFn = delegate()
			{
                new Await().AddAw(BrowserUser.ReloadSessionAw)
                            .AddDx(delegate
                {
                    if (BrowserUser.Session.user != null)
                    {
                        if (!wasLoggedIn) jQuery.Document.Trigger(UserLoggedInEv);
                        fn(true);
                    }
                    else
                    {
                        if (wasLoggedIn) jQuery.Document.Trigger(UserLoggedOutEv);
                        fn(false);
                    }
                }).Commit();
			};

            // Completion callback: it removes the overlay and deletes both window globals so they
            // do not outlive this attempt, then runs the session check.
            OpenIFrame(delegate() 
            {
                Close();
                Type.DeleteField(Window.Self, "LoginFn");
                Type.DeleteField(Window.Self, "LoginWin");
                lgFn();
            });

            // Starts a session reload immediately, separately from the reload that the completion
            // callback runs.
            BrowserUser.ReloadSessionAw(Await.AsyncAw);
        }

        [AlternateSignature]
        private static extern void OpenWin();

        /// <summary>
        /// Popup variant that places the window 50 px inside the browser window's screen position.
        /// For example, screenY 100 and screenX 40 give top=150,left=90.
        /// </summary>
        private static void OpenWin(Action fn)
        {
            string loginUrl = _thisUrl ?? LoginUrl;
            string win_name = LoginWinName;
            string win_features = WindowFeatures;
		
		    win_features += string.Format(",top={0},left={1}", 50+PosTop(), 50+PosLeft()  );
		
            _loginWin = Window.Open(loginUrl, win_name, win_features);

            // Publishes the popup handle and the callback as window globals, the same LoginWin and
            // LoginFn names that LoginSub's callback deletes.
            Script.Literal("window.LoginWin = {0}", _loginWin);
            if (fn != null) Script.Literal("{0}['LoginFn'] = {1}", Window.Self, fn);
            
            // Focuses the popup after a 300 ms delay.
            Snsb.Defer(delegate { Script.Literal("{0}.focus()", _loginWin); }, 300);
        }

        private static void OpenIFrame(Action fn)
        {
            // An empty title becomes a close link that calls Close. A plain string is wrapped in a
            // span so both cases can be appended as jQuery elements.
            if (Snsb.IsEmpty(_title))
            {
                var close = jQuery.FromHtml("<a class='CloseLoginFrame' title='close'>&#10005;</a>")
                                  .Click(delegate { Close(); });
	            _title = close;
            }
            else
            if (Type.GetScriptType(_title) == "string") _title = jQuery.FromHtml(string.Format("<span>{0}</span>", _title));

            // The hider is switched on before the overlay is appended. Close switches it off only
            // when an overlay element exists.
            Surface.Hider(true);
            _iFrameEl = jQuery.FromHtml(LoginHtml).AppendTo(Document.Body);
            jQuery.Select("label", _iFrameEl).Append((jQueryObject)_title);

            var iFrame = _iFrameEl.Find("iframe");
            iFrame.Attribute("src", _thisUrl ?? LoginUrl);

            // Sets the framed window's opener to this window in a deferred call, next to the
            // LoginFn global.
            var iFrameWin = (WindowInstance)Script.Literal("{0}[0].contentWindow", iFrame);
            Snsb.Defer(delegate { Type.SetField(iFrameWin, "opener", Window.Self); });
            if (fn != null) Script.Literal("{0}['LoginFn'] = {1}", Window.Self, fn);
        }

        /// <summary>
        /// Handles the popup and the overlay independently, so it does nothing for whichever of
        /// them is absent.
        /// </summary>
        public static void Close()
        {
            if (_loginWin != null) _loginWin.Close();
            _loginWin = null;

            if (_iFrameEl != null)
            {
                _iFrameEl.Remove();
                _iFrameEl = null;
                Surface.Hider(false);
            }
        }

        /// <summary>
        /// Screen position of the browser window. It tries screenY, then screenTop, and returns 0
        /// when neither is set.
        /// </summary>
        public static int PosTop()
        {
            return (int)Script.Literal("parseInt(window.screenY || window.screenTop || 0)");
        }

        public static int PosLeft()
        {
            return (int)Script.Literal("parseInt(window.screenX || window.screenLeft || 0)");
        }
    }
}
