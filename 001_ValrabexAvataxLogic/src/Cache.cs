/*
 * Process-wide static holders for warehouse addresses, ship-to addresses and freight expenses.
 * Only the warehouses have a clear method, which replaces the dictionary with an empty one rather
 * than null.
 */
using Valrabex.AvataxLogic.Models;
using Avalara.AvaTax.RestClient;
using System.Collections.Generic;

namespace Valrabex.AvataxLogic
{
    public class Cache
    {
        public static Dictionary<string, AddressLocationInfo> cachedWarehouses;
        public static Dictionary<string, SapAddress> cachedShipTos;
        public static List<AdditionalExpenseModel> cachedFreights;

        public static void CachedWarehousesClear()
        {
            cachedWarehouses = new Dictionary<string, AddressLocationInfo>();
        }
    }
}
