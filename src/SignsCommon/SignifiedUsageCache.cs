namespace SignsCommon
{
    /// <summary>
    /// Signified Usage Cache is an object that holds a cache of a type of object that also signifies that it will be expected to presently be noted for use until use is considered ended.
    /// </summary>
    /// <typeparam name="CacheType">A cache type that is a class.</typeparam>
    public class SignifiedUsageCache<CacheType> where CacheType : class
    {
        /// <summary>
        /// The value being cached.
        /// </summary>
        public CacheType Value;
        /// <summary>
        /// Counts open usage signals; the value is kept while the count is above zero.
        /// </summary>
        private int UsageSignalCount = 0;
        /// <summary>
        /// Determines whether setting to null the <see cref="SignifiedUsageCache{CacheType}.Value"/>
        /// is done when one or more usage signals have been ended until no more usage signals are held.
        /// </summary>
        public bool NullifyOnUsageSignalEnd;
        /// <summary>
        /// Determines if usage has been signified.
        /// </summary>
        public bool IsUsageSignified => UsageSignalCount > 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">The cache value.</param>
        /// <param name="nullifyOnUsageSignalEnd">Determines whether to nullify the value when usage signalling ends.</param>
        public SignifiedUsageCache(CacheType value, bool nullifyOnUsageSignalEnd)
        {
            Value = value;
            NullifyOnUsageSignalEnd = nullifyOnUsageSignalEnd;
        }

        private void IncrementUsageSignalCount()
        {
            UsageSignalCount++;
        }

        private void DecrementUsageSignalCount()
        {
            // Nested signals only decrement; the value is released when the last one ends.
            if (--UsageSignalCount > 0)
                return;

            // Clamps back to zero in case more signals end than were started.
            UsageSignalCount = 0;
            if (NullifyOnUsageSignalEnd)
                Value = null;
        }

        /// <summary>
        /// Gets a disposable signal of usage which allows using 
        /// <code>using(var cacheUsageSignal = UsageCache.GetDisposableUsageSignal()) { /* ... USE CACHE ... */ }</code>
        /// </summary>
        /// <returns></returns>
        public ExplicitLifeCycle GetDisposableUsageSignal()
        {
            // Increments when the life cycle begins and decrements when it ends, so every signal
            // must be disposed.
            return new ExplicitLifeCycle(() =>
            {
                IncrementUsageSignalCount();
            }, () =>
            {
                DecrementUsageSignalCount();
            });
        }
    }
}
