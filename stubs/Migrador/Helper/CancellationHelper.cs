// Stand-in for the Migrador library: the cancellation flags of running migrations.
using System.Collections.Concurrent;

namespace Migrador.Helper
{
    /// <summary>
    /// A migration run stops before its next file once its process guid is flagged here.
    /// </summary>
    public static class CancellationHelper
    {
        private static readonly ConcurrentDictionary<string, bool> cancelled = new ConcurrentDictionary<string, bool>();

        internal static void cancel(string guidProcess)
        {
            cancelled[guidProcess] = true;
        }

        internal static bool isCancelled(string guidProcess)
        {
            return cancelled.ContainsKey(guidProcess);
        }

        public static void removeCancellation(string guidProcess)
        {
            bool flag;
            cancelled.TryRemove(guidProcess, out flag);
        }
    }
}
