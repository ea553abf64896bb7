using System;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    public static class Rx
    {
        /// <summary>
        /// JSON text indented by two spaces.
        /// </summary>
        public static string PrettyJson(object o)
        {
            return (string) Script.Literal("JSON.stringify({0}, null, 2)", o);
        }
    }
}
