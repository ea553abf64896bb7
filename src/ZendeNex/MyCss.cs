using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    public static class MyCss
    {
        static readonly Dictionary<string, bool> Added = new Dictionary<string, bool>();

        [AlternateSignature]
        public extern static void AddStyleOnce(string css);
        /// <summary>
        /// Adds a style element to the head once per key; with one argument the css is its own key.
        /// </summary>
        public static void AddStyleOnce(string key, string css)
        {
            if (Arguments.Length == 1) css = key;
            if (Added[key]) return;
            Added[key] = true;
            jQuery.FromHtml("<style type='text/css'/>").Text(css).AppendTo("head");
        }

        public static void AddStyleTag(string url)
        {
            jQuery.FromHtml("<link rel='stylesheet' type='text/css'/>").Attribute("href", url).AppendTo("head");
        }
    }
}
