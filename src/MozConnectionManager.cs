using System;
using System.Threading;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Keeps requests to Moz within the free plan's rate of one every 10 seconds, across all
    /// threads.
    /// </summary>
    public static class MozConnectionManager
    {
        private static readonly object RequestLock = new object();
        private static DateTime? LastRequest;

        /// <summary>
        /// Blocks until 10 seconds have passed since the previous request from any thread, then
        /// records this one. The first call does not wait.
        /// </summary>
        public static void CanWeSentRequestYet()
        {
            lock (RequestLock)
            {
                if (LastRequest.HasValue)
                {
                    TimeSpan Wait = LastRequest.Value.AddSeconds(10) - DateTime.UtcNow;
                    if (Wait > TimeSpan.Zero)
                    {
                        Thread.Sleep(Wait);
                    }
                }
                LastRequest = DateTime.UtcNow;
            }
        }
    }
}
