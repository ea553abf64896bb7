/*
 * Builds a fixed toolbar across the top of the page and manages its buttons. Load adds the css,
 * turns button handling on, and defers building the wrapper and bar. AddOrSetButton makes a button
 * in one of three forms (link, click handler, or given element). It then waits until the wrapper
 * exists before either replacing the face inside an existing box with the same title or appending
 * a new box to Bar. Buttons holds each box by title so RemoveButton can take it out.
 */
using ZendeNex;
using System;
using jQueryApi;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DrateVan {
    [IgnoreNamespace]
    public static class BelriniaToolbar {
        const string Css = "\r\n#BelriniaToolWrapper {"
            + "\r\n    position: fixed;"
            + "\r\n    top: 0;"
            + "\r\n    left: 0;"
            + "\r\n    width: 100%;"
            + "\r\n    height: 31px;"
            + "\r\n    border: none;"
            + "\r\n    margin: 0;"
            + "\r\n    padding: 0;"
            + "\r\n    z-index: 200;"
            + "\r\n}"
            + "\r\n#BelriniaToolBack {"
            + "\r\n    width: 100%;"
            + "\r\n    height: 24px;"
            + "\r\n    margin: 0;"
            + "\r\n    padding: 3px 0;"
            + "\r\n    border-bottom: 1px solid rgba(0,0,0,.05);"
            + "\r\n    background: #F5F5F5;"
            + "\r\n    text-align: right;"
            + "\r\n    cursor: default;"
            + "\r\n}"
            + "\r\n#BelriniaToolbar {"
            + "\r\n    height: 24px;"
            + "\r\n    margin: 0;"
            + "\r\n    padding: 0 30px 0 0;"
            + "\r\n    cursor: default;"
            + "\r\n}"
            + "\r\n.BelriniaToolBtnBox {"
            + "\r\n    display: inline-block;"
            + "\r\n    height: 24px;"
            + "\r\n    padding: 0;"
            + "\r\n    margin: 0 4px;"
            + "\r\n    line-height: 24px;"
            + "\r\n    vertical-align: top;"
            + "\r\n}"
            + "\r\n.BelriniaToolFace {"
            + "\r\n    height: 24px;"
            + "\r\n    padding: 0;"
            + "\r\n    margin: 0;"
            + "\r\n}"
            + "\r\n.BelriniaToolFace img.BelriniaToolBtn {"
            + "\r\n    height: 24px;"
            + "\r\n}"
            + "\r\n.BelriniaToolFace a {"
            + "\r\n    display: inline-block;"
            + "\r\n    vertical-align: top;"
            + "\r\n    padding: 0;"
            + "\r\n    margin: 0;"
            + "\r\n    height: 100%;"
            + "\r\n    border-radius: 4px;"
            + "\r\n}"
            + "\r\n.BelriniaToolFace a:hover {"
            + "\r\n    background: #E5E5E5;"
            + "\r\n}"
            + "\r\n";
        
        public static jQueryObject Bar;
        public static jQueryObject Wrapper;

        /// <summary>
        /// The 24px back panel plus 3px top and bottom padding plus its 1px bottom border makes 31,
        /// the wrapper's css height. BelriniaSite uses this value for the body's top margin.
        /// </summary>
        public static int Height {
            get {
                return 31;
            }
        }

        /// <summary>
        /// Button boxes keyed by title or id. The values are the outer BtnBox divs, not the faces
        /// inside them.
        /// </summary>
        private static readonly Dictionary<string, jQueryObject> Buttons = new Dictionary<string, jQueryObject>();
        /// <summary>
        /// Stays true until Load runs, and AddOrSetButton ignores every call while it is true.
        /// </summary>
        private static bool _noBar = true;

        public static void Load(){
            MyCss.AddStyleOnce(typeof(BelriniaToolbar).FullName, Css);
            
            // Building the bar is deferred, but _noBar is cleared at once. Buttons requested
            // before the wrapper exists are held back by AddOrSetButton's wait.
            Snsb.Defer(delegate {
                AddToolbar();
            });
            
            _noBar = false;
        }
        
        /*
         *  USER DISPLAY
         */
        
        private static void AddToolbar() {
            // add our toolbar wrapper
            Wrapper = jQuery.FromHtml("" +
                "<div id='BelriniaToolWrapper'>" +
                    "<div id='BelriniaToolBack'>" + 
                    "</div>" +
                "</div>" + 
                "")
                .PrependTo("body");
            
            // Bar is assigned right after the wrapper is inserted. So once #BelriniaToolWrapper
            // exists, Bar is already set for the button step.
            Bar = jQuery.FromHtml("<div id='BelriniaToolbar'/>").AppendTo("#BelriniaToolBack");

            // The bar is hidden on the next deferral and shown again after a delay of 500.
            Snsb.Defer(delegate { Bar.Hide(); }); 
            Snsb.Defer(delegate { Bar.Show(); }, 500);
        }
        
        [AlternateSignature]
        public static extern void AddOrSetButton(string id, jQueryObject btn);

        [AlternateSignature]
        public static extern void AddOrSetButton(string id, jQueryObject btn, string classNames);

        [AlternateSignature]
        public static extern void AddOrSetButton(string title, string src, jQueryEventHandler fn);

        [AlternateSignature]
        public static extern void AddOrSetButton(string title, string src, string url);

        /// <summary>
        /// The form is chosen from the runtime types of the arguments. A string src and string url
        /// give a link. A string src with a function in the url slot gives a "javascript:;" link
        /// with that click handler. Otherwise src is the element itself and the url slot carries
        /// the class names. A src without "/" is joined onto ImgPath2.
        /// </summary>
        public static void AddOrSetButton(string title, string src, string url, string classNames) {
            if (_noBar) return;
            jQueryObject btn;
            if (Type.GetScriptType(src) == "string"
                && Type.GetScriptType(url) == "string") {
                src = (src.IndexOf("/") >= 0 ? src : Uri.Join(Project.Config.ImgPath2, src));
                btn = jQuery.FromHtml("<div><a href='" + url + "' title='" + title + "'>" +
                    "<img class='BelriniaToolBtn' src='" + src + "'>" +
                    "</a></div>");
            } else if (Type.GetScriptType(src) == "string") {
                src = (src.IndexOf("/") >= 0 ? src : Uri.Join(Project.Config.ImgPath2, src));
                btn = jQuery.FromHtml("<div><a href='javascript:;' title='" + title + "'>" +
                    "<img class='BelriniaToolBtn' src='" + src + "'>" +
                    "</a></div>");
                btn.Find("a").Click((jQueryEventHandler)(object)url);
            } else {
                btn = (jQueryObject)(object)src;
                classNames = url;
            }
            // This polls until the wrapper is in the page, which also guarantees Bar has been
            // created.
            new Await()
                .WaitDx(delegate { return jQuery.Select("#BelriniaToolWrapper").Length > 0; })
                .AddDx(delegate(Await a) {
                    // When the title already has a box, only the face is replaced. Any classNames
                    // passed on this call are not applied.
                    if (Buttons[title] != null) {
                        Buttons[title].Empty().Append(btn.AddClass("BelriniaToolFace"));
                    } else {
                        var btnBox = jQuery.FromHtml("<div class='BelriniaToolBtnBox'/>").AppendTo(Bar);
                        // The class names go on the box, not the face, so they can position the
                        // whole button.
                        if (classNames != null) btnBox.AddClass(classNames);
                        btn.AddClass("BelriniaToolFace").AppendTo(btnBox);
                        
                        Buttons[title] = btnBox;
                    }
                })
                .Commit();
        }

        /// <summary>
        /// Removes the box stored under the same title used in AddOrSetButton. An unknown id does
        /// nothing.
        /// </summary>
        public static void RemoveButton(string id) {
            jQueryObject btn = Buttons[id];
            if (btn != null) {
                btn.Remove();
                Buttons.Remove(id);
            }
        }
    }
}
