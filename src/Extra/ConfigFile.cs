/*
 * Holds plugin settings read once from Settings.Default when Instance is first accessed. Bin-card
 * discount entries are parsed into pairs of mask and discount id. IsValid checks those pairs, and
 * the personal discount type, against the front's discount catalogue and returns a message for the
 * first failure.
 */
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.Branorex.Extra
{
    public class ConfigFile
    {
        private static ConfigFile _instance;

        private List<(string binMask, string discountId)> _binCardDiscountMappings = new List<(string, string)>();

        private ConfigFile()
        {
            ApiKey = Settings.Default.ApiKey;
            // Ensures a trailing slash, so 'base' becomes 'base/' and relative paths can be
            // appended to it.
            Uri = Settings.Default.WfrUri.EndsWith("/") ? Settings.Default.WfrUri : Settings.Default.WfrUri + "/";
            OrgId = Settings.Default.OrgId;
            FillBinCardDiscountMappings();
            // Guid.Parse throws here on a malformed setting, which makes the first access to
            // Instance fail.
            PersonalIikoCardDiscountTypeId = Guid.Parse(Settings.Default.FixedDiscountTypeIdForNonBranorexGuest);
            InternalPaymentId = Settings.Default.InternalPaymentId;
            ExternalPaymentId = Settings.Default.ExternalPaymentId;
            UseDualBonus = Settings.Default.UseDualBonus;
        }

        public static ConfigFile Instance => _instance ?? (_instance = new ConfigFile());

        public string ApiKey { get; set; }

        public string Uri { get; set; }

        public string OrgId { get; set; }

        public Guid InternalPaymentId { get; set; }

        public bool UseDualBonus { get; set; }

        public Guid ExternalPaymentId { get; set; }

        /// <summary>
        /// Builds a new dictionary on every access. ToDictionary throws if two entries share a
        /// mask, which is the case IsValid reports as duplicates.
        /// </summary>
        public Dictionary<string, string> BinCardDiscountMappings => _binCardDiscountMappings.ToDictionary(x => x.binMask, x => x.discountId);

        // тип скидки для чека в iikoCard в случае, когда у гостя нет карты в вашей программе
        public Guid PersonalIikoCardDiscountTypeId { get; set; }

        public bool IsPersonalDiscountTypeExistAndActive()
        {
            Resto.Front.Api.Data.Orders.IDiscountType discount;
            try
            {
                // Any exception from this lookup counts as a missing discount type.
                discount = PluginContext.Operations.GetDiscountTypeById(PersonalIikoCardDiscountTypeId);
            }
            catch
            {
                return false;
            }

            return discount.IsActive;
        }

        public bool IsValid(out string message)
        {
            message = "";
            // Empty ids are checked first, so an entry without an id gets this message and not the
            // wrong-id message produced by the GUID parse below.
            if (_binCardDiscountMappings.Any(x => string.IsNullOrEmpty(x.discountId)))
            {
                message = "Заполните типы скидок в конфигурационном файле либо удалите строки с неназначенными скидками.";
                return false;
            }

            if (_binCardDiscountMappings.GroupBy(x => x.binMask).Any(x => x.Count() > 1))
            {
                message = $"В конфигурационном файле на одну карту назначено несколько скидок. Ошибка?";
                return false;
            }

            if (!IsIikoContainsAllDiscountIds(out string notExistingId))
            {
                message = $"В конфигурационном файле указан неправильный id скидки: {notExistingId}";
                return false;
            }

            if (!IsPersonalDiscountTypeExistAndActive())
            {
                message = $"Не удается найти скидку для iikoCard гостей или она неактивна: {PersonalIikoCardDiscountTypeId}";
                return false;
            }

            return true;
        }

        private void FillBinCardDiscountMappings()
        {
            // Each entry has the form mask;id. For example, '4276;<guid>' gives ('4276',
            // '<guid>'), '4276' alone gives ('4276', ''), and any text after a second ';' is
            // dropped.
            var list = Settings.Default.BinsDiscount.Cast<string>().ToList();

            foreach (var pair in list)
            {
                var split = pair.Split(';');
                _binCardDiscountMappings.Add((split[0], split.Length > 1 ? split[1] : ""));
            }
        }

        private bool IsIikoContainsAllDiscountIds(out string notExistingId)
        {
            // Stops at the first id that fails to parse as a GUID or to resolve, and reports it
            // through notExistingId.
            notExistingId = "";
            foreach (var value in _binCardDiscountMappings)
            {
                Resto.Front.Api.Data.Orders.IDiscountType discountType = null;
                try
                {
                    discountType = PluginContext.Operations.GetDiscountTypeById(Guid.Parse(value.discountId));
                }
                catch
                {
                    if (discountType == null)
                    {
                        notExistingId = value.discountId;
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
