using Valrabex.AvataxLogic.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valrabex.AvataxLogic
{
    public class CacheServiceLayer
    {
        /// <summary>
        /// MinValue makes the first call always fetch.
        /// </summary>
        static DateTime CurrenciesLastUpdate = DateTime.MinValue;
        static int cacheMinutes = 30;

        static Dictionary<string, SapCurrencyModel> cachedSapCurrencies;

        /// <summary>
        /// Returns SAP currencies, reloading them at most once every 30 minutes.
        /// </summary>
        public async static Task<Dictionary<string, SapCurrencyModel>> SapCurrenciesAsync()
        {
            // A failed fetch leaves the timestamp unchanged, so the next call retries, and the
            // previous dictionary is returned, which is null if no fetch has yet succeeded.
            if (CurrenciesLastUpdate.AddMinutes(cacheMinutes) < DateTime.Now)
            {
                var fr = await DataServiceLayer.SapCurrenciesGet();
                if (fr.succeed)
                {
                    cachedSapCurrencies = (Dictionary<string, SapCurrencyModel>)fr.returnObject;
                    CurrenciesLastUpdate = DateTime.Now;
                }
            }
            return cachedSapCurrencies;
        }
    }
}
