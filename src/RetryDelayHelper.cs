namespace MimeTor
{
    public static class RetryDelayHelper
    {
        /// <summary>
        /// Sleeps baseMs * 2^retryCount milliseconds, never more than maxMs.
        /// </summary>
        public static void ExponentialDelay(int retryCount, int baseMs, int maxMs)
        {
            Thread.Sleep((int)Math.Min(maxMs, baseMs * Math.Pow(2, retryCount)));
        }
    }
}
