/*
 * Empties a ConcurrentQueue by dequeuing until IsEmpty reports true.
 */
using System.Collections.Concurrent;

namespace AvSrvEngine.Util
{
    public static class ConcurrentExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (!queue.IsEmpty)
            {
                T item;
                queue.TryDequeue(out item);
            }
        }
    }
}
