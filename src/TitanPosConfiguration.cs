/*
 * Loads two name-value sections from the application configuration file into static dictionaries.
 * LoadConfiguration must run before either dictionary is read, because both are null until then.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Resto.Front.Api.TitanPosPlugin
{
    public static class TitanPosConfiguration
    {
        public static Dictionary<string, string> QuantityTypeCompatibility;
        public static Dictionary<string, string> CashRegisterDriverParameters;

        public static void LoadConfiguration()
        {
            // If a section is missing or is not a Hashtable, the as cast gives null and Cast
            // throws ArgumentNullException. Keys and values are converted with ToString.
            QuantityTypeCompatibility =
                (ConfigurationManager.GetSection("QuantityTypeCompatibility") as Hashtable)
                .Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());

            CashRegisterDriverParameters =
                (ConfigurationManager.GetSection("CashRegisterDriverParameters") as Hashtable)
                .Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());

            PluginContext.Log.Info($"Plugin configuration loaded");
        }
    }
}
