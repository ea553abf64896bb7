using System;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    public static class Metrics
    {
        /// <summary>
        /// The window holding el, which for an editor's list items is the TinyMCE iframe's window.
        /// </summary>
        public static jQueryObject OwnerWindow(jQueryObject el)
        {
            return jQuery.FromObject(Snsb.JQWin(el));
        }

        public static int DocumentWidth()
        {
            return jQuery.Document.GetWidth();
        }

        public static int DocumentHeight()
        {
            return jQuery.Document.GetHeight();
        }
    }
}
