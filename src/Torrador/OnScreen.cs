/*
 * Holds an element's box geometry and optional styling, and copies it to and from jQuery elements.
 * It keeps two positions: relative top/left, which is written as CSS, and absolute aTop/aLeft,
 * which are page offsets. GetMetricsFrom reads an element's page offset, outer size, font size and
 * line height. TransAbsoTo turns the stored absolute position into one relative to an element's
 * offset parent. ApplyTo writes position and size, then the styles. Coordinates still at
 * Uninitialized are filled in by Defaults before use, and the public methods return this so calls
 * can be chained.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Script.Utils;
using jQueryApi;
using jQueryApi.UI;
using jQueryApi.UI.Widgets;

namespace Torrador
{
    [IgnoreNamespace]
    public class OnScreen
    {
        /// <summary>
        /// Sentinel for a coordinate that has not been set yet. Defaults replaces it before the
        /// coordinate is used.
        /// </summary>
        public static int Uninitialized = -999999;

        public double height = 100.0;
        public double left = OnScreen.Uninitialized;
        public double top = OnScreen.Uninitialized;
        public double width = 100.0;

        /// <summary>
        /// Page coordinates as jQuery offset reports them. TransAbsoTo converts them into top/left.
        /// </summary>
        public double aLeft = OnScreen.Uninitialized;
        public double aTop = OnScreen.Uninitialized;

        public Dictionary<string,object> css;
        public string style;

        public double fontSize;
        public double lineHeight;

        private void Defaults(jQueryObject el)
        {
            // Example: on a fresh instance top stays -999999 until this line sets it to 0, while
            // aTop falls back to the element's current page offset.
            this.top = ((this.top == OnScreen.Uninitialized) ? 0.0 : this.top);
            this.left = ((this.left == OnScreen.Uninitialized) ? 0.0 : this.left);
            this.aTop = ((this.aTop == OnScreen.Uninitialized) ? el.GetOffset().Top : this.aTop);
            this.aLeft = ((this.aLeft == OnScreen.Uninitialized) ? el.GetOffset().Left : this.aLeft);
        }

        public OnScreen ApplyTo(jQueryObject el)
        {
            this.Defaults(el);
            el.CSS(new Dictionary<string,object> { {"top", this.top}, {"left", this.left}, {"width", this.width}, {"height", this.height}});
            
            return this.ApplyStyles(el);
        }

        public OnScreen TransAbsoTo(jQueryObject el)
        {
            this.Defaults(el);
            // Example: aTop 300 with the offset parent at page top 120 gives top 180.
            jQueryPosition offset = el.OffsetParent().GetOffset();
            this.top = this.aTop-offset.Top;
            this.left = this.aLeft-offset.Left;

            return this;
        }

        public OnScreen ApplyStyles(jQueryObject el)
        {
            // The style string replaces the whole style attribute of the direct child divs, and
            // css is merged afterwards, so css entries win where both set a property.
            if (!string.IsNullOrEmpty(this.style)) el.Children("div").Attribute("style", this.style);
            if (this.css != null) el.Children("div").CSS(this.css);

            return this;
        }

        public OnScreen GetMetricsFrom(jQueryObject el)
        {
            // top-left positions are absolute relative to the e.g. scrolled window and for styling (position: absolute;) children
            jQueryPosition offset = el.GetOffset();
            // Relative and absolute coordinates both take the page offset, so a later ApplyTo
            // would write page coordinates as CSS.
            this.top = this.aTop = offset.Top;
            this.left = this.aLeft = offset.Left;

            this.width = el.GetOuterWidth();
            this.height = el.GetOuterHeight();

            this.fontSize = double.Parse(el.GetCSS("font-size"));
            this.lineHeight = double.Parse(el.GetCSS("line-height"));

            return this;
        }
    }
}
