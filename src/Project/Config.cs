/*
 * Holds site-wide settings as static fields: fixed selectors and paths, URLs built from the
 * current window location when the class is initialized, and user fields that FbApi fills after
 * login. The static constructor defers a host check that switches FbApi into sharing mode, and
 * AdminPop opens the admin popup.
 */
using System.Html;
using System.Runtime.CompilerServices;
using ZendeNex;
using jQueryApi;
using DrateVan;

namespace Project
{
    [IgnoreNamespace]
    public static class Config
    {
        public const string LogoAreaSelector = "#logo";

        public const string PlacematClipboardKey = "NewPlacematList";

        public static string MelneBexUrl = "http://www.site.example";
        public static string CookieDomain = ".site.example";
        public static string HostUrl = Window.Location.Protocol + "//" + Window.Location.HostnameAndPort;
        public static string PageUrl = HostUrl + Window.Location.Pathname;       
        public static string BelriniaUrl = "/files/belrinia";
        public static string ImgPath = "/files/belrinia/img";
        public static string ImgPath2 = "/files/belrinia/img2";
        public static string AppPath = "/files/belrinia/App";
        public static string UserId;
        public static string Email;
        public static string UserName;

        public static string ApplicationScope = "publish_stream, user_groups, email";

        public static string FbAppId = "YOUR_FACEBOOK_APP_ID";
        public static string FbAppScope = "publish_stream, user_groups, email";

        public static int StartTime = Date.Now.GetTime();  //used for profiling
        public static double LoadFactor = 1.0;
        public static bool AllLoaded = false;
        public static bool Debug = true;

        static Config()
        {
            DrateVan.SytenexSite.SytenexReady(delegate
            {
                Snsb.Defer(delegate
                {

                    if (Window.Location.Hostname == "blogs.site.example")
                    {
                        // When this flag is set, FbApi skips injecting its own script and calls
                        // FB.init itself, so it only takes effect if set before those paths run.
                        FbApi.SharingApi = true;
                    }

                });

            });

        }



        public static void AdminPop()
        {
            new AdminPop();
        }







    }


}
