// Stand-in for the WPF dispatcher (System.Windows.Threading); it runs delegates on the calling thread.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace System.Windows.Threading
{
    /// <summary>
    /// Dispatcher priorities.
    /// </summary>
    public enum DispatcherPriority
    {
        /// <summary>Normal priority.</summary>
        Normal,
    }

    /// <summary>
    /// A dispatcher that invokes delegates synchronously on the caller's thread.
    /// </summary>
    public sealed class Dispatcher
    {
        private static readonly Dispatcher Instance = new Dispatcher();

        private Dispatcher()
        {
        }

        /// <summary>
        /// The dispatcher of the current thread.
        /// </summary>
        public static Dispatcher CurrentDispatcher => Instance;

        /// <summary>
        /// Runs the delegate with the given arguments on the calling thread and returns its result.
        /// </summary>
        public object Invoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            try
            {
                return method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrow what the delegate threw, as a direct call would.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
