/*
 * Names an in-app product by its store id and billing item type.
 */
using Plugin.InAppBilling.Abstractions;

namespace WaypointMgr.Local
{
    public class IapSku
    {
        public string ProductId { get; set; }
        public ItemType Type { get; set; }
    }
}
