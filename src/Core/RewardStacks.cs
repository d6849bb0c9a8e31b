using System;

namespace WantedExtensions.Core
{
    public static class RewardStacks
    {
        /// <summary>
        /// Adds the amount in chunks of at most one stack. Each chunk must raise the held count by
        /// exactly that chunk, else the delivery throws.
        /// </summary>
        public static void Deliver(int amount, int maxStackSize, Func<long> held, Func<int, bool> add)
        {
            int stack = Math.Max(1, maxStackSize);
            for (int left = amount; left > 0;)
            {
                int chunk = Math.Min(left, stack);
                long before = held();
                if (!add(chunk)) throw new RewardDeliveryException("The chest did not accept " + chunk + " reward items.", null);
                long added = held() - before;
                if (added != chunk) throw new RewardDeliveryException("Expected " + chunk + " reward items in the chest; found " + added + ".", null);
                left -= chunk;
            }
        }
    }

    public sealed class RewardDeliveryException : Exception
    {
        public RewardDeliveryException(string message, Exception inner) : base(message, inner) { }
    }
}
