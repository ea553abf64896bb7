/*
 * Boots the site's page chrome and modules. Load calls LoadToolbar first and then waits for two
 * ready callbacks in turn: the Sytenex ready callback, then the document ready event. Only then
 * does it load config, point the logo link at the configured home URL, and load the footer,
 * social-login, user, list-view and connect modules in that order. LoadToolbar adds the css with
 * its image path filled in, reserves the toolbar's height as a top margin, and on non-admin hosts
 * builds the toolbar buttons. The remaining members are small helpers: a host rewrite, a regex
 * escape, and two ready-made pieces of HTML.
 */
using ZendeNex;
using System;
using jQueryApi;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;

namespace DrateVan {
    [IgnoreNamespace]
    public static class BelriniaSite {
        /// <summary>
        /// The %ImgPath2% placeholder is replaced with Project.Config.ImgPath2 in LoadToolbar
        /// before the style is added, so the delete button's background comes from the configured
        /// image folder.
        /// </summary>
        public const string Css = "\r\n.BelriniaHomeTool {"
            + "\r\n    position: absolute;"
            + "\r\n    top: 4px; "
            + "\r\n    left: 20px; "
            + "\r\n}"
            + "\r\n.BelriniaDeleteBtn {"
            + "\r\n    position: absolute;"
            + "\r\n    width: 16px !important;"
            + "\r\n    height: 16px !important;"
            + "\r\n    margin: 0;"
            + "\r\n    padding: 0;"
            + "\r\n    cursor: pointer;"
            + "\r\n    background: url('%ImgPath2%/closebtn16.png');"
            + "\r\n}"
            + "\r\n";
        
        public static void Load() {
            LoadToolbar();  // first, so the toolbar takes buttons before the modules below add theirs
            SytenexSite.SytenexReady(() => {
                jQuery.OnDocumentReady(() => {

                    // load our config
                    ConfigCommon.Load();

                    // This runs inside the document-ready callback, so the #logo anchor is already
                    // in the DOM when its href is set.
                    jQuery.Select("#logo a").Attribute("href", Project.Config.MelneBexUrl);
                    BelriniaFooter.Load();

                    FacebookCommon.Load(); 

                    // No id is passed here, so LoadUserAw falls back to Snsb.MasterId for the user
                    // id.
                    BelriniaUser.LoadUserAw(Await.AsyncAw);
                    BrowserUser.Load();
                    BelriniaListView.Load();
                    BelriniaConnectShow.Load();
                    
                }); // doc ready
            }); // sytenex ready
        }

        /// <summary>
        /// The site css, the top margin and the toolbar with the site's buttons.
        /// </summary>
        public static void LoadToolbar() {
            SytenexSite.SytenexReady(() => {
                // load our css
                MyCss.AddStyleOnce(typeof(BelriniaSite).FullName, Css.Replace("%ImgPath2%", Project.Config.ImgPath2));

                    // reserve a 31px top margin for the toolbar
                    jQuery.FromObject(Document.Body).CSS(new System.Collections.Dictionary("margin-top", BelriniaToolbar.Height + "px"));
                    // Hostnames on which the toolbar is not built. On these hosts the body still
                    // gets the top margin.
                    var sytenexAdmin = new List<string> { 
                        "admin.gamesite.example" };
                    // The check compares Hostname exactly, so any other host, including another
                    // subdomain, gets the toolbar.
                    if (!sytenexAdmin.Contains(Window.Location.Hostname)) {
                        BelriniaToolbar.Load();
                        // With a string image and a string url this makes a plain link button. A
                        // bare file name such as "grid48.png" is joined onto ImgPath2.
                        BelriniaToolbar.AddOrSetButton("access your grids", "grid48.png", "http://grids.gamesite.example/");
                        BelriniaToolbar.AddOrSetButton("glad hearts game", "HeartIcon65.png", "http://hearts.gamesite.example/");
                    
                        Snsb.NextGen(delegate {
                            TinyMce.Preload();
                            // The third argument is a handler rather than a url, so the toolbar
                            // builds a "javascript:;" link and binds the handler to its click.
                            BelriniaToolbar.AddOrSetButton(BelriniaListView.WriteListBtnTitle1, "addlist65.png", BelriniaListView.PopUsrList);
                        });
                    
                        // The "BelriniaHomeTool" class goes on the button's box, which the Css
                        // above positions absolutely at top 4px, left 20px.
                        BelriniaToolbar.AddOrSetButton("play nexus home", "PNLogoWithText.png", Project.Config.MelneBexUrl, "BelriniaHomeTool");
                        
                        // This reserves a slot keyed by FbButtonId that holds an empty div. A
                        // later AddOrSetButton call with the same id replaces the slot's contents
                        // instead of adding another box.
                        BelriniaToolbar.AddOrSetButton(FacebookCommon.FbButtonId, jQuery.FromHtml("<div></div>"));
                    }
            }); // sytenex ready
        }

        private static string ReWrite(string url, string from, string to) {
            if (!String.IsNullOrEmpty(url)) {
                var exp = new RegularExpression(@"^(https?:\/\/)(" + RegExpEscape(from) + ")(.*)$", "i");
                url = url.ReplaceRegex(exp, "$1" + to + "$3");
            }
            return(url);
        }

        /// <summary>
        /// Puts a backslash before each regex metacharacter so the host matches literally. For
        /// example, "a.b" becomes "a\.b".
        /// </summary>
        private static string RegExpEscape(string txt) {
            return txt.ReplaceRegex((RegularExpression)Script.Literal("/[-[\\]{}()*+?.,\\\\^$|#\\s]/g"), "\\$&");
        }

        /// <summary>
        /// This is built when the class is initialized, so it uses the ImgPath2 value in effect at
        /// that moment.
        /// </summary>
        public static readonly string Construction = "<img style='float:right' src='"
            + Uri.Join(Project.Config.ImgPath2, "BlueConstruction100.png")
            + "'>Feature in development"
            + "<br>coming soon!";

        // close button element
        public static jQueryObject DeleteBtn() {
            // Each call returns a new element. Its size and close image come from the
            // .BelriniaDeleteBtn rule, which only applies once LoadToolbar has added the css.
            return jQuery.FromHtml("<div class='BelriniaDeleteBtn'/>");
        }

    }
}
