/*
 * Applies site-wide page tweaks at startup: adds the custom stylesheet, points the logo link at
 * the configured URL, lets custom HTML blocks overflow vertically and loads jQuery UI.
 */
using System;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace DrateVan {
    [IgnoreNamespace]
    public static class GameCommon {
        public static void Init() {
            MyCss.AddStyleTag("/files/belrinia/css/custom.css");
            jQuery.Select("#logo a").Attribute("href", Project.Config.MelneBexUrl);
            jQuery.Select("div.wcustomhtml").CSS(new Dictionary("overflow-y", "visible"));
            jQuery.GetScript("//ajax.googleapis.com/ajax/libs/jqueryui/1/jquery-ui.min.js");
        }
    }
}
