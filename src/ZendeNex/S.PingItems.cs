/*
 * Declares one public string constant, Error, holding the text "Error".
 */
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    public abstract class PingItems
    {
        public const string Error = "Error";
    } //PingItems
} //namespace
