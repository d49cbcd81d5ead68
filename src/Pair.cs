namespace QStatProcessor
{
    /// <summary>
    /// Two values kept together, such as a queue's current snapshot and the one last added into
    /// the global totals.
    /// </summary>
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }
    }
}
