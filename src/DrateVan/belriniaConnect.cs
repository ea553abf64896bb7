/*
 * Builds a table of nearby users inside #ShowUsers and computes great-circle distances to them.
 * Load returns early when that element is absent. Otherwise it waits for the user data, the geo
 * info and a "receint" query against the clipboard endpoint. It then takes the browser position,
 * falling back to the stored geo info when geolocation fails. Each result row supplies a time in
 * t[1] and user data in t[2]; rows without user data are skipped.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Html.Services;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan {
    public class BelriniaConnect {
    }

    public static class BelriniaConnectShow {
        const string Css = @"
#NearbyUsers {
    width: 700px;
}
";
        const string Html = @"
<h2>nearby players on our site</h2>
<table id='NearbyUsers' cellspacing='5'>
    <thead><tr><th>Name</th><th>Last on</th><th>Distance</th></tr></thead>
    <tbody></tbody>
</table>
";
        public static void Load() {
            MyCss.AddStyleOnce(typeof(BelriniaConnectShow).FullName, Css);
            var show = jQuery.Select("#ShowUsers");
            if (show.Length == 0) return;
            show.Html(Html);
            var tbl = jQuery.FromHtml("#NearbyUsers tbody");
            var lon = 0.0; var lat = 0.0;
            new Await()
                .AddAw(BelriniaUser.LoadUserAw)
                .AddAw(BrowserUser.WaitGeoInfoAw)
                .AddAw(new Action<Await, string, string, string, string>(Sql.GetTransactAw), "none", "none", BelriniaClipboard.ClipboardUrl, "receint")
                .AddDl(delegate(Await aw) {
                    // The error callback also calls Done, so the chain continues with the stored
                    // coordinates.
                    Window.Navigator.Geolocation.GetCurrentPosition(
                        delegate(Geolocation go) { lon = go.Coordinates.Longitude; lat = go.Coordinates.Latitude; aw.Done(); },
                        delegate(GeolocationError e) { lon = BrowserUser.GeoInfo.longitude; lat = BrowserUser.GeoInfo.latitude; aw.Done(); });
                })
                .AddDx(delegate(Await aw) {
                    var ts = (List<List<object>>)aw.Result;
                    foreach (var t in ts) {
                        var user = (BelriniaUserData)t[2];
                        if (user != null) {
                            var tr = jQuery.FromHtml("<tr/>").AppendTo(tbl);
                            var last = new Date((int)t[1]);
                            jQuery.FromHtml("<td/>").Text(user.name ?? "anonymous").AppendTo(tr);
                            jQuery.FromHtml("<td/>").Html(Strings.StdDate(last)).AppendTo(tr);
                            if (user.geoInfo != null) {
                                // The four-argument call leaves unit unset, so Distance returns
                                // miles. Multiplying by 10, rounding and dividing keeps one
                                // decimal: 12.37 becomes 123.7, then 124, then 12.4.
                                var d = Math.Round(Distance(user.geoInfo.latitude, user.geoInfo.longitude, lat, lon) * 10) / 10;
                                jQuery.FromHtml("<td/>").Html(d + " miles").AppendTo(tr);
                            }
                            else jQuery.FromHtml("<td/>").Html("&nbsp;").AppendTo(tr);
                        }
                    }
                }).Commit();
        }

        [AlternateSignature]
        public extern static double Distance(double lat1, double lon1, double lat2, double lon2);
        /// <summary>
        /// Spherical law of cosines: the angle between the points in degrees, times 60 nautical
        /// miles per degree, times 1.1515 statute miles per nautical mile. One degree of arc gives
        /// 69.09 miles. Unit "K" converts to kilometres, "N" to nautical miles, and any other value
        /// keeps miles.
        /// </summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2, string unit) {
            var radlat1 = Math.PI * lat1 / 180;
            var radlat2 = Math.PI * lat2 / 180;
            var theta = lon1 - lon2;
            var radtheta = Math.PI * theta / 180;
            var dist = Math.Sin(radlat1) * Math.Sin(radlat2) + Math.Cos(radlat1) * Math.Cos(radlat2) * Math.Cos(radtheta);
            // Rounding can put the cosine of two close points just above 1.
            dist = Math.Acos(dist > 1 ? 1 : dist);
            dist = dist * 180 / Math.PI;
            dist = dist * 60 * 1.1515;
            if (unit == "K") { dist = dist * 1.609344; }
            else if (unit == "N") { dist = dist * 0.8684; }
            return dist;
        }
    }
}
