/*
 * Browser helpers for focus, scrolling and rotation. ScrollInViewAw measures the viewport with
 * WindowHeight and DocumentScrollTop and compares it with an element's box. When the element is
 * out of view, it animates through ScrollToPosAw, triggers AfterScrollTopEv or
 * AfterScrollBottomEv, and completes the caller's Await; otherwise it completes at once. Both
 * viewport readings take three browser values and pass them to FFilterResults.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    public static class Dom
    {
        public const string AfterScrollTopEv = "AfterScrollTopEv";
        public const string AfterScrollBottomEv = "AfterScrollBottomEv";

        /// <summary>
        /// Appends a throwaway text input off-screen at the current body scroll top, clicks and
        /// focuses it, and then removes it, which moves focus away from whatever held it.
        /// </summary>
        public static void UnFocus() 
        {
            jQuery.FromHtml("<input type='text' style='position:absolute;top:"
                            + Document.Body.ScrollTop + "px;left:-1000px;'/>")
                .AppendTo("body").Click().Focus().Remove();
        }

        public static void ScrollInViewAw(Await awp, jQueryObject el)
        {
            // A null element completes the awaiter without scrolling.
            if (el == null)
            {
                awp.Done();
                return;
            }

	        int win_h = WindowHeight();
	        int win_top = DocumentScrollTop();
            int win_bot = win_top + win_h;

	        int el_top = el.GetOffset().Top;
	        int el_bot = el_top + el.GetOuterHeight();	// use "inner" for bottom border inclusive

	        // Example: scroll top 500 and element top 300 scroll the page to 295, leaving 5 px
	        // above the element.
	        if (el_top < win_top)
	        {
		        new Await().AddAw(ScrollToPosAw, Math.Max(el_top-5, 0))
                    .AddDx(delegate { jQuery.Document.Trigger(AfterScrollTopEv); }).Commit(awp);  // scroll up
            }
	        else if (el_bot > win_bot)
	        {
		        // Example: window height 600 at scroll 0, element spanning 700 to 760, scrolls to
		        // min(165, 700) = 165, leaving 5 px below the element. Taking the minimum with
		        // el_top keeps the top of an element taller than the window in view.
		        new Await().AddAw(ScrollToPosAw, Math.Min(el_bot-win_h+5, el_top))
                    .AddDx(delegate { jQuery.Document.Trigger(AfterScrollBottomEv); }).Commit(awp);  // scroll down
            }
	        else awp.Done();    // cannot be called more than once (scroll events above should consume awp)
	    }

        public static void ScrollToPosAw(Await awp, int y)
        {
            // The animation runs on every matched element, so the completion callback can run
            // several times. The flag lets awp.Done run only once.
            bool once = false;
            jQuery.Select("body,html,document").Animate(new Dictionary<string,object>{{ "scrollTop", y }}, 300, EffectEasing.Swing, delegate {
                if (!once)
                {
                    once = true;
                    awp.Done();
                }
            });
        }

        public static int WindowHeight()
        {
            return FFilterResults(Script.IsValue(Window.Self.InnerHeight) ? Window.Self.InnerHeight : 0, Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientHeight : 0,
                                    Script.IsValue(Document.Body) ? Document.Body.ClientHeight : 0);
        }

        public static int DocumentScrollTop()
        {
            return FFilterResults(Script.IsValue(Window.Self.PageYOffset) ? Window.Self.PageYOffset : 0, Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ScrollTop : 0,
                                    Script.IsValue(Document.Body) ? Document.Body.ScrollTop : 0);
        }

        /// <summary>
        /// Returns the smallest nonzero of the three readings, or 0 when all are zero. Example:
        /// 800, 780, 2000 gives 780; 0, 0, 1200 gives 1200. n_result is a script variable shared by
        /// the two literal statements.
        /// </summary>
        private static int FFilterResults(int nWin, int nDocel, int nBody)
        {
            Script.Literal("var n_result = {0} ? {0} : 0; if ({1} && (!n_result || (n_result > {1}))) n_result = {1};", nWin, nDocel);
            return (int)Script.Literal("{0} && (!n_result || (n_result > {0})) ? {0} : n_result;", nBody);
        }

        /// <summary>
        /// Sets the rotation on the first transform property the element's style object has,
        /// checking prefixed names before the plain one. If none is found, nothing is set.
        /// </summary>
        public static void Rotate(jQueryObject el, double angle)
        {
            string rotate = "rotate(" + angle + "deg)";
            Style style = el[0].Style;
            if ((bool)Script.Literal("'-webkit-transform' in {0}", style) || (bool)Script.Literal("'webkitTransform' in {0}", style)) el.CSS("-webkit-transform", rotate);
            else if ((bool)Script.Literal("'MozTransform' in {0}", style) || (bool)Script.Literal("'-moz-transform' in {0}", style) || (bool)Script.Literal("'mozTransform' in {0}", style)) el.CSS("-moz-transform", rotate);
            else if ((bool)Script.Literal("'-ms-transform' in {0}", style) || (bool)Script.Literal("'msTransform' in {0}", style)) el.CSS("-ms-transform", rotate);
            else if ((bool)Script.Literal("'-o-transform' in {0}", style) || (bool)Script.Literal("'oTransform' in {0}", style)) el.CSS("-o-transform", rotate);
            else if ((bool)Script.Literal("'transform' in {0}", style)) el.CSS("transform", rotate);
        }
    }
}
