/*
 * The static constructor logs a start event and loads jQuery UI before continuing. It then lets
 * custom-HTML blocks overflow vertically, starts the site through BelriniaSite.Load, and logs an
 * end event.
 */
using ZendeNex;
using System.Collections.Generic;
using jQueryApi;
using System.Runtime.CompilerServices;

namespace VallaVo {
    [IgnoreNamespace]
    public class BelriniaRetroMain {
        static BelriniaRetroMain() {
            Inform.Event(Script.Literal("arguments"), "BelriniaRetroMain begin");

            // With async false the request blocks, so jQuery UI is present before the site loads.
            // With cache false jQuery appends a timestamp so the script is always fetched fresh.
            jQuery.Ajax(new jQueryAjaxOptions(
                "url", "//ajax.googleapis.com/ajax/libs/jqueryui/1/jquery-ui.min.js",
                "dataType", "script",
                "async", false,
                "cache", false
            ));
            
            jQuery.Select("div.wcustomhtml")
                .CSS(new System.Collections.Dictionary(
                    "overflow-y", "visible"
                ));

            DrateVan.BelriniaSite.Load();
            
            Inform.Event(Script.Literal("arguments"), "BelriniaRetroMain end");
        }
    }
}
