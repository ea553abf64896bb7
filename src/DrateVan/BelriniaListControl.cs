/*
 * Runs a once-a-second autosave loop for a list and leaves the actual save and the dirty check to
 * subclasses through StoreDataAsyncAw and IsDirty. Start replaces any running timer and the list's
 * beforeunload handler. Stop cancels the timer, which also disables that handler's save.
 */
using System;
using System.Html;
using jQueryApi;
using ZendeNex;

namespace DrateVan
{
    public class BelriniaListControl : BelriniaList
    {
        /// <summary>
        /// Counts 0, 1, 2 across ticks; subclasses write only when it is 0, so setting it to 0
        /// makes the next save write.
        /// </summary>
        protected int TickInterval;
        private int _tmr;

        protected void Start()
        {
            Stop();
            _tmr = Window.SetInterval(Tick, 1000);
            // Each list has its own unload handler, named by its id, so other lists keep theirs.
            jQuery.FromObject(Window.Self)
                .Unbind("beforeunload.Gameon" + ListId)
                .Bind("beforeunload.Gameon" + ListId, a =>
            {
                // Only a running list with unsaved changes saves on unload, and zeroing the
                // counter makes that save write.
                if (_tmr != 0 && IsDirty())
                {
                    TickInterval = 0;
                    StoreDataAsyncAw(Await.AsyncAw);
                }
            });
        }

        public void Stop()
        {
            // _tmr is zeroed before the interval is cleared, so the unload handler sees the list
            // as stopped.
            int tmr = _tmr;
            _tmr = 0;
            Window.ClearInterval(tmr);
        }

        private void Tick()
        {
            try
            {
                // Cycles 0, 1, 2, 0, so a write can happen on every third tick.
                TickInterval = TickInterval >= 2 ? 0 : TickInterval + 1;
                // Setting "@HaltListTicks" to true in local storage pauses saving while the timer
                // keeps running.
                if (!((bool)Storage.GetLocal("@HaltListTicks"))) StoreDataAsyncAw(Await.AsyncAw);
            }
            catch (Exception e)
            {
                Inform.Error("{0} : {1}", e, e.Message);
            }
        }

        protected virtual void StoreDataAsyncAw(Await awp)
        {
        }

        public virtual bool IsDirty()
        {
            return false;
        }
    }
}
