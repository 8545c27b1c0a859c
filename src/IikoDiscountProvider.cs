/*
 * Loads a map from discount value to discount type id out of discountsConfig.json in the configs
 * directory into a static dictionary. A missing file raises an on-screen error message and is
 * created with placeholder entries. Every discount type is then logged, and those used by the map
 * are flagged. Exceptions are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.Branorex
{
    public class IikoDiscountProvider
    {
        private static readonly string _discountsConfigPath =
            $@"{PluginContext.Integration.GetConfigsDirectoryPath()}\discountsConfig.json";

        /// <summary>
        /// Public and static; replaced as a whole on each load, so readers see either the old or
        /// the new dictionary.
        /// </summary>
        public static Dictionary<double, Guid> Discounts = new Dictionary<double, Guid>();

        public static void FillAndInitializeDiscounts()
        {
            try
            {
                PluginContext.Log.Info("Discounts config full file name: " + _discountsConfigPath);

                if (File.Exists(_discountsConfigPath))
                {
                    Discounts = JsonConvert.DeserializeObject<Dictionary<double, Guid>>(File.ReadAllText(_discountsConfigPath));
                }
                else
                {
                    PluginContext.Log.Info("Discount config file doesn't exist, try to fill it defaults value...");
                    PluginContext.Operations.AddErrorMessage(
                        "Не удалось найти конфигурационный файл скидок, пожалуйста обратитесь в службу технической поддержки для его настройки!",
                        "BRANOREX Plugin");
                    // Placeholders 11 and 22 map to Guid.Empty and are written back, so the next
                    // start reads them from the file.
                    Discounts = new Dictionary<double, Guid>
                    {
                        {11.0, Guid.Empty},
                        {22.0, Guid.Empty}
                    };

                    File.WriteAllText(_discountsConfigPath, JsonConvert.SerializeObject(Discounts, Formatting.Indented));
                }
            
                PluginContext.Log.Info("Discounts from config:\n " + JsonConvert.SerializeObject(Discounts, Formatting.Indented));

                // Builds one log text with a line per discount type, marked when its id appears
                // among the map's values.
                var discountTypesLog = PluginContext.Operations.GetDiscountTypes().Aggregate("All discounts from iiko:", (current, discountType) => current + "\n" + (Discounts.Values.Contains(discountType.Id) ? "!!! USED !!! -- " : "") + $"{discountType.Id} - {discountType.Name}");

                PluginContext.Log.Info(discountTypesLog);
            }
            catch (Exception e)
            {
                // On failure Discounts keeps its earlier value.
                PluginContext.Log.Error("Got exception in FillAndInitializeDiscounts", e);
            }
        }
    }
}
