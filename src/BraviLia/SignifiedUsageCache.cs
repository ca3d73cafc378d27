/*
 * Keeps a cached reference and counts how many usage signals are open on it.
 * GetDisposableUsageSignal hands out an ExplicitLifeCycle whose construction action raises the
 * count and whose disposal action lowers it.
 */
using SignsCommon;

namespace BraviLia
{
    public class SignifiedUsageCache<CacheType> where CacheType : class
    {
        public CacheType Value;
        private int UsageSignalCount = 0;
        public bool IsUsageSignified { get => UsageSignalCount > 0; }
        public bool NullifyOnUsageSignalEnd;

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
            // Clamps at zero, so extra decrements never go negative; reaching zero also clears
            // Value when NullifyOnUsageSignalEnd is set.
            if (--UsageSignalCount <= 0)
            {
                UsageSignalCount = 0;
                if (NullifyOnUsageSignalEnd)
                {
                    Value = null;
                }
            }
        }

        public ExplicitLifeCycle GetDisposableUsageSignal()
        {
            return new ExplicitLifeCycle(
                onConstruction: () => IncrementUsageSignalCount(),
                onDisposal: () => DecrementUsageSignalCount()
                );
        }
    }
}
