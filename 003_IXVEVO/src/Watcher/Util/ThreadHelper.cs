using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Watcher.Util
{
    /// <summary>
    /// Helper class for encapsulating common create thread patterns.
    /// </summary>
    class ThreadHelper
    {
        private static Thread BeginBackgroundImpl<T>(T start)
        {
            // The constructor is chosen at run time from the delegate type, picking between the
            // ThreadStart and ParameterizedThreadStart overloads.
            var thread = (Thread)Activator.CreateInstance(typeof(Thread), start);
            // Background threads do not keep the process alive when it shuts down.
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Creates a started thread with the given options
        /// </summary>
        /// <param name="start">Thread procedure</param>
        /// <returns>Object managing the thread</returns>
        public static Thread BeginBackground(ParameterizedThreadStart start)
        {
            return BeginBackgroundImpl(start);
        }

        /// <summary>
        /// Creates a started thread with the given options
        /// </summary>
        /// <param name="start">Thread procedure</param>
        /// <returns>Object managing the thread</returns>
        public static Thread BeginBackground(ThreadStart start)
        {
            return BeginBackgroundImpl(start);
        }

        private static int _numPooledThreads = 0;
        private static object _threadCountProtector = new object();
        /// <summary>
        /// While this is false, the counter is never updated and the lock is never taken.
        /// </summary>
        private static bool _TrackPooledThreadCount = false;  // Don't think we really need this yet ...
        private static void PooledActionWrapper(Action action, string actionInfo)
        {
            try
            {
                if (_TrackPooledThreadCount)
                {
                    lock (_threadCountProtector)
                    {
                        ++_numPooledThreads;
                    }
                }

                action();
            }
            finally
            {
                if (_TrackPooledThreadCount)
                {
                    lock (_threadCountProtector)
                    {
                        --_numPooledThreads;
                    }
                }
            }
        }

        private static string GetDelegateInfo(Delegate action)
        {
            var methodInfo = action.GetMethodInfo();
            // Target is null for static methods, which then give an empty target.
            return action.Target?.ToString() + " " + methodInfo.ToString();
        }

        /// <summary>
        /// Starts a new task
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <returns>Description of the Task</returns>
        public static Task StartNewTask(Action action)
        {
            // The delegate description is computed on the pool thread, so a failure there faults
            // the task rather than throwing to the caller.
            return Task.Factory.StartNew(() => PooledActionWrapper(action, GetDelegateInfo(action)));
        }

        /// <summary>
        /// Starts a new task
        /// </summary>
        /// <typeparam name="T">Type returned by the Func</typeparam>
        /// <param name="func">Func to perform</param>
        /// <returns>Description and if complete, value returned of the Task</returns>
        public static Task<T> StartNewTask<T>(Func<T> func)
        {
            return Task.Factory.StartNew<T>(delegate ()
            {
                T rslt = default(T);
                PooledActionWrapper(() =>
                {
                    // The result is captured through the closure, because the wrapper accepts only
                    // an Action.
                    rslt = func();
                }, GetDelegateInfo(func));
                return rslt;
            });
        }

        /// <summary>
        /// Starts a new task
        /// </summary>
        /// <param name="action">Action to perform</param>
        /// <param name="cancelToken">Cancellation token for the task</param>
        /// <returns>Description of the Task</returns>
        public static Task StartNewTask(Action action, CancellationToken cancelToken)
        {
            // The token cancels the task only if it is signalled before the task starts; the
            // action itself never sees it.
            return Task.Factory.StartNew(() => PooledActionWrapper(action, GetDelegateInfo(action)), cancelToken);
        }

        private static WaitCallback CreateWrappedWaitCallback(WaitCallback waitCallback)
        {
            return (object waitCallbackArg) =>
            {
                PooledActionWrapper(() =>
                {
                    waitCallback(waitCallbackArg);
                }, GetDelegateInfo(waitCallback));
            };
        }

        /// <summary>
        /// Starts a new task
        /// </summary>
        /// <param name="waitCallBack"></param>
        public static bool QueueUserWorkItem(WaitCallback waitCallBack)
        {
            // Exceptions from the callback are not caught on thread-pool threads and end the
            // process.
            return ThreadPool.QueueUserWorkItem(CreateWrappedWaitCallback(waitCallBack));
        }

        /// <summary>
        /// Starts a new task
        /// </summary>
        /// <param name="waitCallBack"></param>
        public static bool QueueUserWorkItem(WaitCallback waitCallBack, object state)
        {
            return ThreadPool.QueueUserWorkItem(CreateWrappedWaitCallback(waitCallBack), state);
        }
    }
}
