/*
 * Plain data classes for a position, a position with size, and a size alone.
 */
using System.Runtime.CompilerServices;
using System.Script.Utils;

namespace ZendeNex
{
    public class Pos
    {
        public double Top;
        public double Left;
    }

    public class Metric : Pos
    {
        public double Width;
        public double Height;
    }

    public class Dim
    {
        public double Width;
        public double Height;
    }
}
