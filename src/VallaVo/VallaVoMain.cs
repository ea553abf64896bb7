/*
 * Loads the toolbar and logs one event before and one after the load.
 */
using System.Runtime.CompilerServices;
using DrateVan;
using ZendeNex;

namespace VallaVo
{
    [IgnoreNamespace]
    public static class VallaVoMain
    {
        static public void Load()
        {
            // Script.Literal passes this function's raw JavaScript arguments object to the logger.
            Inform.Event(Script.Literal("arguments"), "VallaVoMain begin");
            BelriniaSite.LoadToolbar();
            Inform.Event(Script.Literal("arguments"), "VallaVoMain end");
        }
    }
}
