/*
 * String helpers for URLs: splitting a URL into path, query, last segment and extension; joining
 * parts with single slashes; and reading or rewriting query pairs. Pairs and Serialize convert
 * between a query string and a dictionary, and AddPair combines them to set one parameter.
 * Instisize and Versionize add cache-busting parameters: Instisize's is fixed per page load,
 * Versionize's is a version kept in local storage.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex {
    [IgnoreNamespace]
    public static class Uri {
        public static string Host { get { return Window.Location.Protocol + "//" + Window.Location.HostnameAndPort; } }
        public static string Relative(string uri) { return uri; }
        public static bool IsHttp(string uri) { return ((RegularExpression)Script.Literal("/^https?:\\/\\//i")).Test(uri); }
        public static string Uniqueify(string uri) { return AddPair(Relative(uri), "_", new Date().GetTime().ToString()); }
        public static string Path(string uri) { return (Relative(uri) ?? "").Split("?")[0]; }
        /// <summary>
        /// Only the text between the first and second "?" is returned; with no "?" the result is
        /// "".
        /// </summary>
        public static string Query(string uri) { return (uri ?? "").Split("?")[1] ?? ""; }
        /// <summary>
        /// Drops the last segment and the slash before it, so "a/b/c.js" gives "a/b".
        /// </summary>
        public static string Front(string uri) { var path = Path(uri); return path.Substr(0, path.Length - End(uri).Length - 1); }
        public static string End(string uri) { var segs = Path(uri).Split("/"); return segs[segs.Length - 1]; }
        /// <summary>
        /// Only the last dot counts: "x.tar.gz" gives ".gz", and a name with no dot gives "".
        /// </summary>
        public static string Ext(string uri) { var segs = End(uri).Split("."); return segs.Length == 1 ? "" : ("." + segs[segs.Length - 1]); }
        public static string RemoveExt(string name) { name = name ?? ""; var segs = name.Split("."); return segs.Length > 1 ? name.Substr(0, name.Length - segs[segs.Length - 1].Length - 1) : name; }
        [AlternateSignature]
        extern public static string Join(string u1, string u2);
        [AlternateSignature]
        extern public static string Join(string u1, string u2, string u3);
        public static string Join(string u1, string u2, string u3, string u4) {
            var a = !string.IsNullOrEmpty(u1);
            var b = !string.IsNullOrEmpty(u2);
            var c = !string.IsNullOrEmpty(u3);
            var d = !string.IsNullOrEmpty(u4);

            return ((!a ? "" : u1.Trim())
                    + (!b ? "" : ((a ? "/" : "") + u2.Trim()))
                    + (!c ? "" : (((!a && !b) ? "" : "/") + u3.Trim()))
                    + (!d ? "" : (((!a && !b && !c) ? "" : "/") + u4.Trim()))
            ).ReplaceRegex((RegularExpression)Script.Literal("/\\/+/g"), "/")
             .ReplaceRegex((RegularExpression)Script.Literal("/^(https?:)\\//g"), "$1//")
            ;
        }
        public static readonly Dictionary QueryData = Pairs(Window.Location.Search);
        public static Dictionary Pairs(string txt) {
            var o = new Dictionary();
            // A leading "?" is dropped, and a value is everything after the first "=". So
            // "?a=1=2&b" gives a = "1=2" and b = "".
            if (txt.Substr(0, 1) == "?") txt = txt.Substr(1);
            var a = txt.Split("&");
            if (a.Length > 0) {
                foreach (var apair in a) {
                    var nv = apair.Split("=");
                    if (string.IsNullOrEmpty(nv[0])) continue; // string may start with & and yield an empty element
                    else if (nv.Length >= 2) o[nv[0].DecodeUriComponent()] = apair.Substr(nv[0].Length + 1).DecodeUriComponent();
                    else o[nv[0].DecodeUriComponent()] = "";
                }
            }
            return o;
        }
        /// <summary>
        /// Returns null when the name is absent or parsing throws.
        /// </summary>
        public static string GetValue(string url, string nm) { try { return Pairs(Query(url))[nm] as string; } catch { return null; } }
        public static string Serialize(Dictionary d) {
            var s = ""; foreach (KeyValuePair<string, object> de in d) { s += (s.Length > 0 ? "&" : "") + de.Key.EncodeUriComponent() + "=" + (de.Value ?? "").ToString().EncodeUriComponent(); }
            return s;
        }
        public static string AddPair(string uri, string name, string value) {
            // The whole query is rebuilt: every existing pair is decoded and re-encoded, and an
            // existing value for name is overwritten.
            var o = Pairs(Query(uri));
            o[name] = value;
            return Path(uri) + "?" + Serialize(o);
        }
        public static string ParseFromCss(string css) { return (((RegularExpression)Script.Literal(@"/url\(\s*['""]?(.*?)['""]?\s*\)/g")).Exec(css ?? "")[1] ?? "").Trim(); }
        public static string MasterVersion {
            // A first read with nothing stored creates and saves a version from the current time.
            get { return (string)Storage.GetLocal("MasterVersionId") ?? BumpVersion(); }
            set { Storage.SetLocal("MasterVersionId", value); }
        }
        /// <summary>
        /// Fixed for the page's lifetime, so Instisize gives the same URL for a resource until the
        /// page reloads.
        /// </summary>
        static readonly string Instisizer = Date.Now.GetTime().ToString();
        static string Izer(string uri, string ize) {
            uri = Relative(uri) ?? "";
            // URIs without a dot are returned unchanged. A CSS url(...) value gets "_" added to
            // the inner URL; any other URI gets "ize" set to "U" plus the stamp.
            if (uri.IndexOf(".") == -1) return uri;
            var m = new RegularExpression(@"url\([^\)]+\)");
            if (m.Test(uri)) return uri.ReplaceRegex(m, "url(" + AddPair(ParseFromCss(uri), "_", ize) + ")");
            else return AddPair(uri, "ize", "U" + ize);
        }
        public static string Instisize(string uri) { return Izer(uri, Instisizer); }
        public static string BumpVersion() { var ver = new Date().GetTime().ToString(); Storage.SetLocal("MasterVersionId", ver); return ver; }
        public static string Versionize(string uri) { return Izer(uri, MasterVersion); }
    }
}
