/*
 * Connects the page to the user's Facebook login state and builds Facebook share and like
 * controls. Load adds the CSS once, registers a handler for auth changes, then waits for the auth
 * status before calling AddFbUserToPage. That method removes the toolbar button when not
 * connected; otherwise it shows the profile picture and fills in the name in two passes.
 * FbShareBtn and FbLikeBtn build links to host pages keyed by a popid.
 */
using System;
using System.Html;
using jQueryApi;
using ZendeNex;
using Project;

namespace DrateVan {
    public static class FacebookCommon {
        public static void Load() {
            MyCss.AddStyleOnce(
                typeof(FacebookCommon).FullName,
                Css);

            // On any auth change, the cached user data is cleared before the reload, so the
            // reloaded page does not reuse the previous user.
            FbApi.OnAuthChange(() => {
                Snsb.Halt = true;
                BrowserUser.ClearUserCache();
                BrowserUser.ReloadPage();
            });

            // AddFbUserToPage runs only after the auth step, so IsConnected reflects the fetched
            // status.
            new Await()
                .AddAw(FbApi.GetAuthAw)
                .AddFn(AddFbUserToPage)
                .Commit()
                ;
        }

        const string Css = @"
div.FBUser { 
    height: 24px;
    min-width: 32px;
    padding: 0;
    background: #3b5998;
    border-radius: 4px;
}
img.FBPict {
    height: 24px;
    width: 24px;
    vertical-align: top;
    border-radius: 4px;
}
span.FBUserName {
    padding: 0 6px;
    font-family: 'lucida grande', tahoma, verdana, arial, sans-serif;
    font-size: 11px;
    line-height: 24px;
    vertical-align: middle;
    color: white;
}
";
        public const string FbButtonId = "FbUserBtn";

        public static void AddFbUserToPage() {
            if (!FbApi.IsConnected) {
                BelriniaToolbar.RemoveButton(FbButtonId);
                return;
            }

            var btn = jQuery.FromHtml(@"<div class='FBUser' title='logged into Facebook'><img class='FBPict' src='https://graph.facebook.com/me/picture?access_token=" + FbApi.AccessToken + @"'><span class='FBUserName'></span></div>");
            BelriniaToolbar.AddOrSetButton(FbButtonId, btn);

            // The name is set first from the auth response after the session lock. It is then
            // replaced by the fetched user data for FbApi.Id.
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDx((Await a) => {
                    btn.Find(@".FBUserName").Text(FbApi.AuthResponse.name);
                    btn.Attribute(@"title", String.Format(@"logged into Facebook as {0}", FbApi.AuthResponse.name));
                })
                .AddAw(FbApi.GetUserAw, FbApi.Id)
                .AddDx((Await a) => {
                    btn.Find(@".FBUserName").Text(FbApi.FbData.name);
                    btn.Attribute(@"title", String.Format(@"logged into Facebook as {0}", FbApi.FbData.name));
                })
                .Commit()
                ;
        }

        public static jQueryObject FbShareBtn(string id, string face) {
            // The inner URL carries popid and becomes the value of the sharer's u parameter; for
            // id "7" that is sql.img.php with popid 7.
            var url = Uri.AddPair(
                @"https://www.facebook.com/sharer/sharer.php",
                @"u",
                Uri.AddPair(
                    Uri.Join(Config.HostUrl, @"/files/belrinia/App/sql.img.php"),
                    @"popid",
                    id));

            return jQuery
                .FromHtml(@"<a href='#'/>")
                .Html(face)
                .Attribute(@"title", @"Share on Facebook")
                .Click((v) => {
                    // The scroll position is saved before the popup opens and restored in a
                    // deferred call.
                    var scrollTop = jQuery.Window.GetScrollTop();
                    Window.Open(url, @"facebook-share-dialog", @"width=626,height=436");
                    Snsb.Defer(() => jQuery.Window.ScrollTop(scrollTop));
                });
        }

        /// <summary>
        /// Returns raw markup rather than a jQuery object; data-href points at gladheart.php under
        /// Config.AppPath with the popid.
        /// </summary>
        public static String FbLikeBtn(string id) {
            return @"<div class='fb-like' data-href='" +
                Uri.AddPair(
                    Uri.Join(Config.HostUrl, Config.AppPath, @"gladheart.php"),
                    @"popid",
                    id) +
                @"' data-send='false' data-width='450' data-show-faces='false'></div>";
        }
    }
}
