/*
 * Shared callback signatures for Await chains and timer clearing, plus an enum for the four sides
 * of a tip.
 */
namespace ZendeNex {
    /// Delegates

    public delegate void AwaitDelegate(Await aw);

    public enum TipSide { Left, Right, Top, Bottom };

    public delegate int TimerClearDelegate(int timer);

    public delegate bool AwaitBoolDelegate();

    public delegate bool AwaitBoolDelegateObject(object arg1);
    
    public delegate object AwaitObjectDelegate(Await awp);
}
