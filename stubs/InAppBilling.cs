// Stand-in for Plugin.InAppBilling, which is not served, and for the store's billing service
// behind it. It answers unpaid: nothing is owned and a purchase never completes. Only a test's own
// call to SetOwned makes a product owned.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType
    {
        InAppPurchase
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
    }
}

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        public static UnpaidBilling Current { get; } = new UnpaidBilling();
    }

    public class UnpaidBilling
    {
        readonly HashSet<string> owned = new HashSet<string>();

        public Task<bool> ConnectAsync() => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (owned)
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(owned.Select(id => new InAppBillingPurchase { ProductId = id }).ToList());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType) => Task.FromResult<InAppBillingPurchase>(null);

        /// <summary>For tests only: whether the store reports productId as owned from now on.</summary>
        public void SetOwned(string productId, bool isOwned)
        {
            lock (owned)
            {
                if (isOwned)
                    owned.Add(productId);
                else
                    owned.Remove(productId);
            }
        }
    }
}
