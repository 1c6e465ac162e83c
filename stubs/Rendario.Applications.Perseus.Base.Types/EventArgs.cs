// Stand-in for the host application's generic event argument (Rendario.Applications.Perseus.Base.Types).
namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    /// <typeparam name="T">Type of the carried value.</typeparam>
    public class EventArgs<T> : System.EventArgs
    {
        /// <summary>
        /// Creates the arguments for the given value.
        /// </summary>
        public EventArgs(T data)
        {
            this.Data = data;
        }

        /// <summary>
        /// The carried value.
        /// </summary>
        public T Data { get; }
    }
}
