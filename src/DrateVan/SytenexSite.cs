using System;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace DrateVan
{
    public static class SytenexSite
    {
        public static void SytenexReady(Action fn)
        {
            Ready(fn, null);
        }

        /// <summary>
        /// Runs fn once the page is ready and condition, when not null, holds.
        /// </summary>
        public static void Ready(Action fn, Func<bool> condition)
        {
            jQuery.OnDocumentReady(delegate
            {
                if (condition == null) fn();
                else Snsb.WaitOn(delegate { if (condition()) fn(); }, condition);
            });
        }
    }
}
