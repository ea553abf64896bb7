using System;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    public static class Encoder
    {
        /// <summary>
        /// Base64 of the text's UTF-8 bytes.
        /// </summary>
        public static string Encode64(string text)
        {
            return (string) Script.Literal("btoa({0})", text.EncodeUriComponent().Unescape());
        }
    }
}
