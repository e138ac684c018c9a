using System.Collections.Concurrent;
using System.Threading;

namespace org.talbetec.dispatching
{
    /// <summary>
    /// One shared queue of delegates, run in the order they were invoked on one background
    /// dispatcher thread. Every event of the library is raised through it.
    /// </summary>
    public class Dispatcher
    {
        public delegate void InvokeDelegate();

        private static BlockingCollection<InvokeDelegate> queue;

        private static Thread dispatcherThread;

        public static void InitDispatcher()
        {
            queue = new BlockingCollection<InvokeDelegate>();

            dispatcherThread = new Thread(dispatch);
            dispatcherThread.IsBackground = true;
        }

        public static void StartDispatcher()
        {
            dispatcherThread.Start();
        }

        /// <summary>
        /// Only queues the delegate and returns at once; it runs later on the dispatcher thread.
        /// </summary>
        public static void invoke(InvokeDelegate d)
        {
            // SSClient aborts its worker threads, which call this; an abort waits while a finally
            // block runs, so it cannot leave the queue half changed.
            try { }
            finally
            {
                queue.Add(d);
            }
        }

        private static void dispatch()
        {
            while (true)
                queue.Take()();
        }
    }
}
