/*
 * Declares delegate shapes: no-argument and one-argument predicates, an Await step, an
 * Await-taking producer, a timer-clearing callback, and a four-side enum.
 */
namespace ZendeNex {
    public delegate bool AwaitBoolDelegate();
    public delegate bool AwaitBoolDelegateObject(object arg1);
    public delegate void AwaitDelegate(Await aw);
    public delegate object AwaitObjectDelegate(Await awp);
    public delegate int TimerClearDelegate(int timer);

    public enum TipSide { Left, Right, Top, Bottom }
}
