/*
 * Keeps which in-app products the user owns as a set of product ids, cached in the app's
 * properties behind one shared instance. CheckSkuForValidState answers from that set only.
 * SyncPurchases and PurchaseSku connect to the billing service, change the set under its lock and
 * disconnect in a finally block. Neither of them writes the set back, so SavePurchasesToCache must
 * be called for a change to last beyond the run; ClearCache does so itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;

namespace WaypointMgr.Local
{
    /// <summary>
    /// The app's record of purchases, kept around the billing service. The products owned are
    /// cached in the app's properties, so the app knows them before any sync.
    /// </summary>
    public class IapManager
    {
        public const string PREMIUMSKU = "my_points_premium_1";
        private const string CACHEPROP = "IAP_CACHE";

        private static IapManager _current;

        /// <summary>
        /// Made on first use, which is when the cached ids are read.
        /// </summary>
        public static IapManager Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new IapManager();
                }
                return _current;
            }
        }

        /// <summary>
        /// Keyed by ProductId, so registering the same id again replaces the earlier entry.
        /// </summary>
        public Dictionary<string, IapSku> RegisteredSkus { get; } = new Dictionary<string, IapSku>();

        /// <summary>
        /// Also the lock for every read and change of the owned ids.
        /// </summary>
        private readonly HashSet<string> _ownedCache;

        private IapManager()
        {
            try
            {
                // Any failure reading the cache starts the instance with an empty set.
                _ownedCache = App.LoadAppProperty<HashSet<string>>(CACHEPROP);
            }
            catch
            {
                _ownedCache = new HashSet<string>();
            }
        }

        public void RegisterSku(IapSku sku)
        {
            RegisteredSkus[sku.ProductId] = sku;
        }

        public bool CheckSkuForValidState(IapSku sku)
        {
            lock (_ownedCache)
            {
                return _ownedCache.Contains(sku.ProductId);
            }
        }

        public void SavePurchasesToCache()
        {
            lock (_ownedCache)
            {
                App.PersistAppProperty(CACHEPROP, _ownedCache);
            }
        }

        public void ClearCache()
        {
            lock (_ownedCache)
            {
                _ownedCache.Clear();
            }
            SavePurchasesToCache();
        }

        /// <summary>
        /// Asks the billing service which registered products are owned and updates the cache.
        /// Calls back true, or false when the service fails.
        /// </summary>
        public async Task SyncPurchases(Action<bool> callback)
        {
            var billing = CrossInAppBilling.Current;
            bool synced = false;
            try
            {
                if (await billing.ConnectAsync())
                {
                    List<string> owned = new List<string>();
                    // One purchase query is made per distinct item type among the registered
                    // products: for example, two subscriptions and one in-app product give two
                    // queries.
                    foreach (ItemType type in RegisteredSkus.Values.Select(s => s.Type).Distinct())
                    {
                        owned.AddRange((await billing.GetPurchasesAsync(type)).Select(p => p.ProductId));
                    }
                    lock (_ownedCache)
                    {
                        // Only registered ids are touched. An owned product that is not registered
                        // is not added, and a cached id that is not registered stays.
                        foreach (string productId in RegisteredSkus.Keys)
                        {
                            if (owned.Contains(productId))
                                _ownedCache.Add(productId);
                            else
                                _ownedCache.Remove(productId);
                        }
                    }
                    synced = true;
                }
            }
            catch (Exception)
            {
                // The set changes only after every query has returned, so a failure during the
                // queries leaves it as it was.
                synced = false;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            callback(synced);
        }

        /// <summary>
        /// True only when the purchase completes; the product is then owned in the cache.
        /// </summary>
        public async Task<bool> PurchaseSku(IapSku sku)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                if (!await billing.ConnectAsync())
                    return false;
                InAppBillingPurchase purchase = await billing.PurchaseAsync(sku.ProductId, sku.Type);
                // A null purchase counts as not bought and leaves the set unchanged.
                if (purchase == null)
                    return false;
                lock (_ownedCache)
                {
                    _ownedCache.Add(sku.ProductId);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }
    }
}
