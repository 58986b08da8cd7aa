/*
 * Starts the given number of background threads, at least one, on the same method, and passes each
 * thread this ThreadQueue as its argument. StartAll adds to the list on every call, so calling it
 * twice runs twice as many threads, and WaitForAllThreads joins all of them.
 */
using System.Collections.Generic;
using System.Threading;

namespace AvSrvEngine.Util
{
    /// <summary>Runs one method on a fixed number of threads.</summary>
    public class ThreadQueue
    {
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly int _count;

        public ThreadQueue(int count)
        {
            _count = count > 0 ? count : 1;
        }

        public void StartAll(ParameterizedThreadStart method)
        {
            for (var i = 0; i < _count; i++)
            {
                var thread = new Thread(method) { IsBackground = true };
                _threads.Add(thread);
                thread.Start(this);
            }
        }

        public void WaitForAllThreads()
        {
            foreach (var thread in _threads)
                thread.Join();
        }
    }
}
