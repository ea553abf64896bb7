/*
 * Draws a five-star rating overlay next to an element. Each instance waits for the Sytenex ready
 * callback, registers itself in Stars, takes its level from the element's "level" data (or the
 * given default), builds a gold fill bar under a star image, positions the overlay and shows the
 * level. All stars share one window scroll handler that repositions every overlay. A click sets
 * the level from where the pointer lands, writes it back to the element, redraws the star and
 * calls OnClickStar.
 */
using System;
using System.Collections.Generic;
using jQueryApi;
using ZendeNex;
using System.Html;
using System.Runtime.CompilerServices;

namespace DrateVan {
    [IgnoreNamespace]
    public class BelriniaStar {
        /// <summary>
        /// Registry of live stars keyed by "editId.index", for example "ed1.3". ScrollStars and
        /// ClearAll walk every entry.
        /// </summary>
        public static readonly Dictionary<string, BelriniaStar> Stars = new Dictionary<string, BelriniaStar>();
    
        const string Css = "\r\ndiv.ListStars {"
            + "\r\n    position: absolute;"
            + "\r\n    width: 80px;"
            + "\r\n    height: 16px;"
            + "\r\n    margin: 0;"
            + "\r\n    padding: 0;"
            + "\r\n    border: none;"
            + "\r\n    background: #FFF;"
            + "\r\n    cursor: default;"
            + "\r\n    border-radius: 3px;"
            + "\r\n}"
            + "\r\ndiv.ListStars.Unrated {"
            + "\r\n    background: rgb(228,228,228);"
            + "\r\n}"
            + "\r\ndiv.ListStars div {"
            + "\r\n    position: absolute;"
            + "\r\n    top: 0;"
            + "\r\n    left: 0;"
            + "\r\n    padding: 0;"
            + "\r\n    margin: 0;"
            + "\r\n    width: 100%;"
            + "\r\n    height: 100%;"
            + "\r\n    background: rgba(255,215,0,.65);"
            + "\r\n}"
            + "\r\ndiv.ListStars img {"
            + "\r\n    position: absolute;"
            + "\r\n    top: 0;"
            + "\r\n    left: 0;"
            + "\r\n    width: 80px;"
            + "\r\n    height: 16px;"
            + "\r\n}"
            + "\r\n";

        /// <summary>
        /// Called after a click has already updated the star's level, number and display.
        /// </summary>
        public static Action<BelriniaStar> OnClickStar;

        /// <summary>
        /// Pixel offsets from the element's document position to the overlay. Top also serves as
        /// the upper visibility cutoff in ReMetric.
        /// </summary>
        const int Top = 34;
        const int Left = -120;
        /// <summary>
        /// Matches the 80px overlay width in the Css. DisplayStarLevel uses it to size the fill.
        /// </summary>
        const int UiWidth = 80;

        public jQueryObject ui;

        public string eid;
        public jQueryObject el;
        public int idx;
        /// <summary>
        /// Fraction of the overlay's width where the click landed. A value of 0 means unrated.
        /// </summary>
        public double level;
        /// <summary>
        /// For a rated star this is 1 plus the whole part of 5 × level, for example level 0.45 →
        /// 2.25 → 2 → 3. A value of 0 means unrated.
        /// </summary>
        public int number;

        public BelriniaStar(string editId, int i, Element edEl, double lvl) {
            SytenexSite.SytenexReady(delegate {
                MyCss.AddStyleOnce(typeof(BelriniaStar).FullName, Css);
                eid = editId;
                idx = i;
                Stars[editId+"."+i] = this;
                el = jQuery.FromElement(edEl);
                // If the element has no stored level, the lvl argument is used instead.
                level = Script.Value((double)el.GetDataValue("level"), lvl);
                number = level == 0 ? 0 : (Number.ParseInt(5 * level)+1);
                
                // The level is written back so GetLevel and any later star built on this element
                // read the same value.
                el.Data("level", level);
                var scrollTop = el.Closest("body").GetScrollTop();

                // The namespaced handler is unbound before binding, so the owner window keeps a
                // single scroll handler however many stars exist.
                Metrics.OwnerWindow(el).Unbind("scroll.BelriniaStar")
                    .Bind("scroll.BelriniaStar", ScrollStars);
                
                var winHeight = Metrics.OwnerWindow(el).GetHeight();

                ui = jQuery.FromHtml("" +
                        "<div class='ListStars'>" +
                        "<div></div>" +
                        "<img src='" + Uri.Join(Project.Config.ImgPath2, "fivestars80.png") + "'>" +
                        "</div>")
                     .Click(ClickStar)
                     .Data("star", this);

                ReMetric(ui, el, scrollTop, winHeight);

                DisplayStarLevel();
            });
        }

        /// <summary>
        /// Places the overlay at offset.Top + 34 − scrollTop and offset.Left − 120, and hides it
        /// when that top falls outside the window's band. For example, offset.Top 500 and scrollTop
        /// 300 give top 234, which is shown when the window is at least 210px high. Errors are
        /// reported through Inform.Event rather than thrown.
        /// </summary>
        public static void ReMetric(jQueryObject ui, jQueryObject el, int scrollTop, int winHeight) {
            try {
                var offset = el.GetOffset();
                var top = offset.Top + Top - scrollTop;
                ui.CSS(new {
                    top,
                    left = offset.Left + Left
                });
                if (top < Top || top > Top + winHeight - 10) ui.Hide();
                else ui.Show();
            } catch (Exception x) {
                Inform.Event(Script.Literal("arguments"), String.Format("{0}", x));
            }
        }
        /// <summary>
        /// Re-runs ReMetric for every registered star using the scroll and height of the window
        /// that scrolled. Errors are swallowed so a broken star cannot make the scroll event throw.
        /// </summary>
        public static void ScrollStars(jQueryEvent e) {
            try {
                var body = jQuery.FromElement(e.Target).Find("body");
                var scrollTop = body.GetScrollTop();
                var winHeight = Metrics.OwnerWindow(body).GetHeight();
                foreach (var item in Stars) {
                    ReMetric(item.Value.ui, item.Value.el, scrollTop, winHeight);
                }
            } catch(Exception) {}
        }

        public static void ClickStar(jQueryEvent e) {
            // we have to find it from our own dom tree
            jQueryObject starUi = jQuery.FromElement(e.Target).Closest("div.ListStars");
            // so we can get the belriniaStar from the data in the ui
            var star = (BelriniaStar) starUi.GetDataValue("star");
            
            // The click position is measured against the overlay's left edge. For example, a click
            // 36px into an 80px overlay gives level 0.45 and number 3.
            star.level = (e.PageX - star.ui.GetOffset().Left) / star.ui.GetWidth();
            star.el.Data("level", star.level);
            star.number = Number.ParseInt(5 * star.level) + 1;
            star.DisplayStarLevel();

            if (OnClickStar != null)
                OnClickStar(star);
        }

        /// <summary>
        /// Returns 0 when the element has no stored level.
        /// </summary>
        public static double GetLevel(jQueryObject el) {
            return Script.Value((double)el.GetDataValue("level"), 0);
        }

        void DisplayStarLevel() {
            if (number > 0) ui.RemoveClass("Unrated");
            else ui.AddClass("Unrated");
            // The fill width is number × 80 / 5, so number 3 gives 48px and number 5 fills all
            // 80px. An unrated star gets width 0 and the grey Unrated background.
            jQuery.Select("div", ui).Width(Number.ParseInt(number * UiWidth / 5));
        }

        /// <summary>
        /// Detaches the overlay and drops both references. The Stars entry itself is left in place;
        /// ClearAll clears the map after removing every star.
        /// </summary>
        public void Remove() {
            ui.Remove();
            el = null;
            ui = null;
        }

        public static void ClearAll() {
            foreach (var item in Stars) {
                item.Value.Remove();
            }
            Stars.Clear();
        }
    }
}
