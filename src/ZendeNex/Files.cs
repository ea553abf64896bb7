using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
    public static class Files
    {
        /// <summary>
        /// The form data an ajax post sends: the dictionary's values, objects among them as JSON
        /// text.
        /// </summary>
        public static Dictionary Data(Dictionary dict)
        {
            var data = new Dictionary();
            foreach (KeyValuePair<string, object> kv in dict)
                data[kv.Key] = kv.Value != null && Type.GetScriptType(kv.Value) == "object" ? Json.Stringify(kv.Value) : kv.Value;
            return data;
        }
    }
}
