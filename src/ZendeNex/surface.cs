/*
 * Manages full-page overlays: a dimming hider, a transparent click-catching glass, and a loading
 * spinner drawn over the hider. Hider and spinner are reference counted, so nested on/off pairs
 * from different callers share one element and only the last off removes it. Overlays take the
 * document size when created, and ReSurface resizes them afterwards. The z-index classes in
 * AboveStyles stack them in order: hider, glass, then elements meant to sit above each.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using jQueryApi.UI;
using DrateVan;

namespace ZendeNex {
    [IgnoreNamespace]
    public static class Surface {
        public const string AboveStyles = ".HiderZee {z-index: 2000;} .GlassZee {z-index: 2100;} .AboveHider {z-index: 2200;} .AboveGlass {z-index: 2300;}";
        
        static int _hiderCount;
        static jQueryObject HiderElement;
        static int _spinnerCnt;
        /// <summary>
        /// Initializing this field runs AddSpinner once when the class loads, which hooks the
        /// document's "Spinner" event.
        /// </summary>
        static readonly bool SpinnerTgB = AddSpinner();

        #region Hider
        [AlternateSignature]
        extern public static void HiderAw(Await awp, bool hiderOn);
        public static void HiderAw(Await awp, bool hiderOn, double opacity) {
            Hider(hiderOn, opacity);
            awp.Done();
        }

        [AlternateSignature]
        extern public static jQueryObject Hider(bool hiderOn);
        [AlternateSignature]
        extern public static jQueryObject Hider(bool hiderOn, double opacity);
        public static jQueryObject Hider(bool hiderOn, double opacity, string background) {
            MyCss.AddStyleOnce(AboveStyles);
            // Falls back to 0.75 when opacity is not supplied.
            opacity = Script.Value(opacity, 0.75);

            if (hiderOn) {
                // Only the first on creates the overlay; later ons return the existing one. For
                // example, on, on, off leaves the count at 1 and the overlay shown.
                if (_hiderCount++ > 0) return jQuery.Select("#HiderSurface");
                HiderElement = jQuery.FromHtml("<div id='HiderSurface'/>").AppendTo(Document.Body)
                                      .CSS(GlassCss(background ?? "#000")).CSS(new Dictionary("opacity", opacity)).AddClass("HiderZee").Show();
                // Swallows mouse events so the page beneath cannot be clicked.
                Snsb.SwallowAllMouseEvents(HiderElement);
                return HiderElement;
            }
            else {
                if ((_hiderCount = _hiderCount - 1) > 0) return jQuery.Select("#HiderSurface");
                // Resetting to zero keeps surplus off calls from leaving a negative count, which
                // would make later on calls create extra overlays.
                _hiderCount = 0;
                // The spinner sits on the hider, so it is removed too.
                jQuery.Select("#HiderSpinner").Remove();
                var hold = HiderElement;
                HiderElement = null;
                if (hold != null) {
                    Snsb.SvCnt++;
                    hold.Remove();
                }
                return null;
            }
        }
        #endregion

        #region Glass
        [AlternateSignature]
        extern public static jQueryObject Glass();
        public static jQueryObject Glass(jQueryEventHandler clickFn) {
            MyCss.AddStyleOnce(AboveStyles);
            // Only one glass exists at a time. An existing one is removed first, which runs its
            // callback.
            GlassOff();
            var glass = jQuery.FromHtml("<div class='VirtualGlass'/>");
            // A mouse down directly on the glass, not on a child, closes it when a click callback
            // was given, and closing runs that callback. Every mouse down on the glass is
            // cancelled.
            glass.AppendTo(Document.Body).CSS(GlassCss("transparent")).AddClass("GlassZee")
                    .MouseDown(delegate(jQueryEvent e) { if (e.Target == glass[0]) { if (clickFn != null) GlassOff(); } Snsb.CancelEvent(e); });
            // The callback is kept in element data so GlassOff and the resize handler can find it.
            glass.Data("GlassOffFn", clickFn);

            // if user resizes document, remove and re-add virtual glass so it covers entire screen
            jQuery.Window.Unbind("resize.Glass").Bind("resize.Glass", delegate(jQueryEvent ev) {
                // On resize the glass is rebuilt at the new document size with the same callback.
                // Removing the data first keeps GlassOff from running the callback during the
                // rebuild.
                var fresh = jQuery.Select("body > .VirtualGlass");
                var callback = (jQueryEventHandler)fresh.GetDataValue("GlassOffFn");
                fresh.RemoveData("GlassOffFn");
                GlassOff();
                Surface.Glass(callback);
            });
            return glass;
        }
        public static Dictionary GlassCss(string bkgnd) { return new Dictionary("position", "absolute", "top", 0, "left", 0, "width", Metrics.DocumentWidth(), "height", Metrics.DocumentHeight(), "margin", 0, "padding", 0, "background", bkgnd); }

        [AlternateSignature]
        extern public static void GlassOff();
        public static void GlassOff(bool noClick) {
            var glass = jQuery.Select("body > .VirtualGlass");
            if (glass.Length > 0) {
                glass.Each(delegate(int i, Element domEl) {
                    var jqEl = jQuery.FromElement(domEl);
                    // The stored handler is called with no arguments.
                    var fn = (Action)jqEl.GetDataValue("GlassOffFn");
                    if (!noClick && fn != null) fn(); // run callback, if any
                    // remove glass and handlers from DOM unless caller wants to keep them there
                    if (!(bool)jqEl.GetDataValue("GlassStay")) {
                        jQuery.Window.Unbind(".Glass");
                        jqEl.RemoveData("GlassOffFn").RemoveData("GlassStay");
                        jqEl.Remove();
                    }
                });
            }
        }
        public static void ReSurface() {
            jQuery.Select("#HiderSurface, div.VirtualGlass").CSS(new Dictionary("width", Metrics.DocumentWidth(), "height", Metrics.DocumentHeight()));
        }
        #endregion

        #region Spinner
        public static void SpinnerOn() { Spinner(true); }

        public static void SpinnerOff() { Spinner(false); }

        [AlternateSignature]
        extern public static void SpinWaitOn(Action fn, Func<bool> condition);
        [AlternateSignature]
        extern public static void SpinWaitOn(Action<jQueryObject> fn, string condition, int maxWait);
        public static void SpinWaitOn(Action<object> fn, Func<bool> condition, int maxWait) {
            Spinner(true);
            // Waits for condition up to maxWait, 60000 when not supplied. The spinner is hidden
            // before fn runs with the value Snsb.WaitOn passes.
            Snsb.WaitOn(delegate(object o) { Spinner(false); fn(o); }, condition, Script.Value(maxWait, 60000));
        }

        [AlternateSignature]
        extern public static void SpinnerTg(jQueryEvent e);
        [AlternateSignature]
        extern public static void Spinner(bool on);
        static bool AddSpinner() {
            // Binding waits until the site is ready. After that, triggering "Spinner" on the
            // document with extra on and opacity arguments toggles the spinner.
            SytenexSite.Ready(delegate() { jQuery.Document.Bind("Spinner", SpinnerTg); }, null);
            return true;
        }
        public static void SpinnerTg(jQueryEvent e, bool on, double opacity) {
            if (on) {
                // Counted like the hider: only the first on draws the spinner and only the last
                // off removes it.
                if (_spinnerCnt++ > 0) return;
                // Uses 0.8 dimming unless a numeric opacity was passed.
                Hider(true, Type.GetScriptType(opacity) == "number" ? opacity : 0.8);
                var spnr = jQuery.FromHtml("<div id='HiderSpinner' class='AboveHider' style='width:300px;text-align:center;'><img src='" + Uri.Join(Project.Config.ImgPath2, "loading.gif") + "'></div>")
                                   .AppendTo(Document.Body).Plugin<PositionObject>();
                // Positioning is deferred so the element is laid out before being centered in the
                // window.
                Snsb.Defer(delegate() { spnr.Position(new PositionOptions("my", "center", "at", "center", "of", Window.Self)); }, -1);
            }
            else {
                if ((_spinnerCnt = _spinnerCnt - 1) > 0) return;
                _spinnerCnt = 0;
                Hider(false);
                jQuery.Select("#HiderSpinner").Remove();
            }
        }
        public static void Spinner(bool on, double opacity) { SpinnerTg(null, on, opacity); }
        public static void SpinnerMsg(string msg) {
            // Adds a message above the spinner image; it shows only while the spinner exists.
            jQuery.Select("#HiderSpinner").Prepend(string.Format("<p style='color:white;font-size:24pt;margin: 40px 20px;padding: 0;'>{0}</p>", msg));
        }

        #endregion
    }
}
