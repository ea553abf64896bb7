/*
 * Static text helpers that run as script: they capitalize and squeeze words, build file names,
 * turn values to JSON with functions kept as source text, format dates and relative times, and
 * strip HTML down to a short list of allowed tags. Several helpers return an empty string for null
 * input instead of throwing. NiceDate scans the TimeFormats table in order and answers from the
 * first row whose limit exceeds the elapsed seconds. SanitizeTags walks the text match by match
 * with AllowedTagsRx and hands each allowed tag to FilterTagAttributes, which rebuilds it from its
 * name and the attributes that pass two block patterns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex {
    [IgnoreNamespace]
    public static class Strings {
        /// <summary>
        /// Capitalize the first letter
        /// </summary>
        public static string ParaCase(string s) {
            // Example: "hello" gives "H" + "ello" = "Hello"; an empty string gives "".
            return s != null ? s.Substr(0, 1).ToUpperCase() + s.Substr(1) : "";
        }

        /// <summary>
        /// Matches each run of characters that is not a word character, digit, dot or hyphen; the g
        /// flag makes the replace act on every run.
        /// </summary>
        public static readonly RegularExpression SafeFileNameRx = (RegularExpression)Script.Literal(@"/[^\w\d.-]+/g");

        /// <summary>
        /// Example: "My File (v2).txt" becomes "my_file_v2_.txt", each unsafe run turning into one
        /// underscore.
        /// </summary>
        public static string SafeFileName(string n) {
            // "&nbsp;" is turned into a space first so its letters are not kept in the name.
            return n != null ? n.Replace("&nbsp;", " ").ReplaceRegex(SafeFileNameRx, "_").ToLowerCase() : "";
        }

        /// <summary>
        /// Matches single whitespace characters, so replacing with "" deletes every one of them.
        /// </summary>
        public static readonly RegularExpression RxSquish = new RegularExpression(@"\s", "g");
        /// <summary>
        /// Matches whole runs, so replacing with " " collapses each run to one space.
        /// </summary>
        public static readonly RegularExpression RxCompress = new RegularExpression(@"\s+", "g");

        /// <summary>
        /// rx needs the g flag to remove more than its first match; str must not be null.
        /// </summary>
        public static string FilterWordsRx(string str, RegularExpression rx) {
            return str.ReplaceRegex(rx, "").ReplaceRegex(RxCompress, " ").Trim();
        }

        /// <summary>
        /// Whitespace is removed before capitalizing, so "new york" becomes "Newyork".
        /// </summary>
        public static string ParaSquishCase(string s) {
            return s != null ? ParaCase(s.ReplaceRegex(RxSquish, "")) : "";
        }

        public static object FnStringify(object item) {
            // The replacer runs for every key and value; a function is swapped for its source text
            // because JSON.stringify would otherwise drop it.
            return Json.Stringify(item, (n, v) => {
                return Type.GetScriptType(v) == "function" ? v.ToString() : v;
            });
        }

        public static string StdDate(Date date) {
            return date.ToDateString() + date.Format(" hh:mm tt");
        }

        public static string StdTzDate(Date date) {
            return date.ToDateString() + date.Format(" hh:mm tt zzz");
        }

        /// <summary>
        /// Each row holds a limit in seconds, then either a unit and a divisor, or a past phrase
        /// and a future phrase. Rows must stay in ascending limit order. A month counts as 4 weeks
        /// and a year as 48 weeks; the largest values are long because they exceed int range.
        /// </summary>
        static readonly List<List<object>> TimeFormats = new List<List<object>> {
            {
                new List<object>(new object[] { 60, "seconds", 1 })
            },
            {
                new List<object>(new object[] { 2*60, "1 minute ago", "1 minute from now" })
            },
            {
                new List<object>(new object[] { 60*60, "minutes", 60 })
            },
            {
                new List<object>(new object[] { 2*60*60, "1 hour ago", "1 hour from now" })
            },
            {
                new List<object>(new object[] { 24*60*60, "hours", 60*60 })
            },
            {
                new List<object>(new object[] { 2*24*60*60, "Yesterday", "Tomorrow" })
            },
            {
                new List<object>(new object[] { 7*24*60*60, "days", 24*60*60 })
            },
            {
                new List<object>(new object[] { 2*7*24*60*60, "Last week", "Next week" })
            },
            {
                new List<object>(new object[] { 4*7*24*60*60, "weeks", 7*24*60*60 })
            },
            {
                new List<object>(new object[] { 2*4*7*24*60*60, "Last month", "Next month" })
            },
            {
                new List<object>(new object[] { 12*4*7*24*60*60, "months", 4*7*24*60*60 })
            },
            {
                new List<object>(new object[] { 2*12*4*7*24*60*60, "Last year", "Next year" })
            },
            {
                new List<object>(new object[] { 100L*12*4*7*24*60*60, "years", 12*4*7*24*60*60 })
            },
            {
                new List<object>(new object[] { 2L*100*12*4*7*24*60*60, "Last century", "Next century" })
            },
            {
                new List<object>(new object[] { 20L*100*12*4*7*24*60*60, "centuries", 100L*12*4*7*24*60*60 })
            }
        };

        /// <summary>
        /// Format a date to look reasonable
        /// </summary>
        public static string NiceDate(object any) {
            // Milliseconds since the epoch, from a number, a parsable date string or a Date; a
            // non-Date object leaves it at 0, and any other type counts as now.
            int milli = 0;
            switch (Type.GetScriptType(any)) {
                case "number":
                    milli = (int)any;
                    break;
                case "string":
                    milli = new Date((string)any).GetTime();
                    break;
                case "object":
                    if ((bool)Script.Literal("{0}.constructor === Date", any)) milli = ((Date)any).GetTime();
                    break;
                default:
                    milli = Date.Now.GetTime();
                    break;
            }
            // Positive for a past time, negative for a future one.
            int deltaSec = (new Date().GetTime() - milli) / 1000;
            Date date = new Date(milli);
            string pat = "ago";
            int modeI = 1;
            // Anything under 2 seconds either way is "Just now".
            if (deltaSec > -2 && deltaSec < 2) return "Just now";
            // modeI selects the future phrase in the two-phrase rows.
            if (deltaSec < 0) {
                deltaSec = (int)Math.Abs(deltaSec);
                pat = "from now";
                modeI = 2;
            }

            int i = 0;
            List<object> tf;
            // Example: 5400 seconds passes the 60, 120 and 3600 rows and stops at 7200, giving "1
            // hour ago"; 10800 seconds stops at the 86400 row and gives floor(10800 / 3600) = "3
            // hours ago".
            while ((tf = TimeFormats[i++]) != null) {
                if (deltaSec < (int)tf[0]) {
                    return Type.GetScriptType(tf[2]) == "string" ? (string)tf[modeI] : Math.Floor(deltaSec / (double)(int)tf[2]) + " " + tf[1] + " " + pat;
                }
            }

            return StdDate(date);
        }

        public static string WordJoin(string s1, string s2) {
            // Example: WordJoin(" a ", null) builds " a  ", collapses it to " a " and trims it to
            // "a".
            return ((s1 ?? "") + " " + (s2 ?? "")).ReplaceRegex((RegularExpression)Script.Literal(@"/\s+/g"), " ").Trim();
        }

        /// <summary>
        /// Group 1 is an allowed opening or closing tag (span may carry attributes, img must), 2 a
        /// lone "&lt;", 3 a lone "&gt;", 4 an entity or a bare "&amp;".
        /// </summary>
        private static readonly RegularExpression AllowedTagsRx = (RegularExpression)Script.Literal(@"/(<\/?(?:b|i|u|em|h[0-9]|p|blockquote|abbr|acronym|address|cite|code|del|dfn|sub|sup|strike|big|small|pre|xmp|strong|ul|ol|li|dl|dt|dd|span(?:\s[^>]*)?|img(?:\s[^>]+))>)|(<)|(>)|(&(?:#[0-9]+|[a-z]+);|&)/gi");
        /// <summary>
        /// Splits a tag into "&lt;name" or "&lt;/name" and everything before the final "&gt;".
        /// </summary>
        private static readonly RegularExpression TagPartsRx = (RegularExpression)Script.Literal(@"/^(<\/?[a-z0-9]+)([\s\S]*)>$/i");
        /// <summary>
        /// Captures an attribute name and an optional double-quoted, single-quoted or bare value.
        /// </summary>
        private static readonly RegularExpression TagAttrRx = (RegularExpression)Script.Literal(@"/([^\s""'=\/>]+)(?:\s*=\s*(""[^""]*""|'[^']*'|[^\s""'>]+))?/g");
        private static readonly RegularExpression AttrNameBlockRx = (RegularExpression)Script.Literal(@"/^on/i");
        /// <summary>
        /// Rejects values containing "script:", "&amp;#", "&amp;colon", "expression(" or a
        /// backslash.
        /// </summary>
        private static readonly RegularExpression AttrValueBlockRx = (RegularExpression)Script.Literal(@"/script\s*:|&#|&colon|expression\s*\(|\\/i");

        /// <summary>
        /// Example: &lt;img src="a.png" onerror="x"&gt; becomes &lt;img src="a.png"&gt; because the
        /// name "onerror" starts with "on".
        /// </summary>
        private static string FilterTagAttributes(string tag) {
            string[] parts = TagPartsRx.Exec(tag);
            // An empty result drops the tag from the output.
            if (parts == null) return "";
            string outStr = parts[1];
            // The regex is global and shared, so Exec would otherwise resume from a previous
            // call's position.
            TagAttrRx.LastIndex = 0;
            string[] a;
            while ((a = TagAttrRx.Exec(parts[2])) != null) {
                if (AttrNameBlockRx.Test(a[1]) || (a[2] != null && AttrValueBlockRx.Test(a[2]))) continue;
                outStr += " " + a[1] + (a[2] != null ? "=" + a[2] : "");
            }
            return outStr + ">";
        }

        public static string SanitizeTags(string txt) {
            // last marks the end of the text already copied to outStr.
            int last = AllowedTagsRx.LastIndex = 0;
            string outStr = "";
            string[] t = AllowedTagsRx.Exec(txt);
            while (t != null) {
                // Start index of the current match.
                int from = AllowedTagsRx.LastIndex - t[0].Length;
                if (from > last) outStr += txt.Substring(last, from);
                // A full entity such as "&amp;" or "&#39;" is kept, and a bare "&" becomes
                // "&amp;". Groups are tested from 4 down because only one is set per match.
                if (t[4] != null) outStr += t[4].Length > 1 ? t[4] : "&amp;";
                else if (t[3] != null) outStr += "&gt;";
                else if (t[2] != null) outStr += "&lt;";
                else if (t[1] != null) outStr += FilterTagAttributes(t[1]);
                // Example: "a<b & <script>" becomes "a&lt;b &amp; &lt;script&gt;", since "<b " and
                // "<script>" are not allowed tags.
                last = AllowedTagsRx.LastIndex;
                t = AllowedTagsRx.Exec(txt);
            }
            // Copies the plain text after the final match.
            if (last < txt.Length) outStr += txt.Substr(last);
            return outStr;
        }

        public static string Reduce(string txt) {
            // Leading and trailing whitespace runs become one space each, not nothing: "  x  "
            // gives " x ".
            return txt.ReplaceRegex((RegularExpression)Script.Literal(@"/^\s+|\s+$/g"), " ");
        }

        /// <summary>
        /// Zero or a negative count returns "".
        /// </summary>
        public static string Times(int t, string txt) {
            string tmp = "";
            while ((t--) > 0) tmp += txt;
            return tmp;
        }

        public static string Shorten(string txt) {
            txt = txt ?? "";
            // Example: a 100-character string keeps characters 0 to 29, then "...", then
            // characters 70 to 99.
            return txt.Substr(0, 30) + "..." + txt.Substr((int)Math.Max(txt.Length - 30, 0));
        }
    }
}
