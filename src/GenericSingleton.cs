namespace MediaController
{
    /// <summary>
    /// One shared instance of T, created on first use; T.Current and GenericSingleton&lt;T&gt;.Current
    /// are the same object.
    /// </summary>
    public class GenericSingleton<T> where T : new()
    {
        private static readonly T current = new T();

        public static T Current
        {
            get { return current; }
        }
    }
}
