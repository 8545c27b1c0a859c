/*
 * Finds the guest for a card and makes sure that guest carries the marker phone value that tags
 * clients of this integration. The card search picks one client. If none is found, a client is
 * created with the marker as its main phone, and an existing unmarked client gets the marker added
 * to its phones. IsBranorexClient only checks for the marker and, when it is absent, logs clients
 * that may be duplicates.
 */
using LormeDor.Front.Branorex.BranorexApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.Branorex.Extra
{
    public static class ClientHelper
    {
        private const string _branorexMark = "BRANOREX";

        /// <summary>
        /// Получение клиента по карте. Если клиента в системе нет, то создание его.
        /// </summary>
        public static IClient GetOrCreateClientByCard(CardInfo card)
        {
            IClient client = null;

            var operation = PluginContext.Operations;

            var clients = operation.SearchClients(card.Account.ToString(), operation.GetDefaultCredentials(), SearchType.ByCard, ClientFields.CardNumber);
            // A null search result skips the first two branches, gives a null client and leads to
            // creation, as an empty result does.
            if (clients != null && !clients.Any())
            {
                PluginContext.Log.Warn($"Нет гостей с картой {card.Account} в базе.");
            }
            else if (clients != null && clients.Count > 1)
            {
                PluginContext.Log.Warn($"Количество гостей с картой {card.Account} больше 1.\n" + JsonConvert.SerializeObject(clients));
                // Among several matches, this prefers one tagged with the marker and holding
                // exactly this card number, and otherwise takes the first.
                client = clients.FirstOrDefault(c => (c.Phones != null) && c.Phones.Any(p => p.Value == _branorexMark) && c.CardNumber == card.Account.ToString()) ?? clients.First();
            }
            else
            {
                client = clients?.FirstOrDefault();
            }

            if (client == null)
            {
                var list = new List<PhoneDto>() { new PhoneDto() { IsMain = true, PhoneValue = _branorexMark } };

                // Создаем клиента
                return operation.CreateClient(Guid.NewGuid(), card.Holder, list, card.Account.ToString(), DateTime.Now, operation.GetCredentials());
            }
            else
            {
                if (!IsBranorexClient(client))
                {
                    // The existing phones are copied with their main flag, so adding the marker
                    // drops none of them.
                    var value = client.Phones?.Select(x => new PhoneDto { IsMain = x.IsMain, PhoneValue = x.Value}).ToList() ?? new List<PhoneDto>();
                    value.Add(new PhoneDto { IsMain = false, PhoneValue = _branorexMark});
                    operation.ChangeClientPhones(value, client, operation.GetCredentials());
                }
            }
            return client;
        }

        public static bool IsBranorexClient(IClient client)
        {
            if (client.Phones?.FirstOrDefault(ph => ph.Value == _branorexMark) != null)
                return true;

            // With two or more phones, each phone value is looked up to log which clients it
            // resolves to, and the result is still false.
            if (client.Phones == null || client.Phones.Count < 2)
            {
                PluginContext.Log.Warn("Не является клиентом BRANOREX:\n" + JsonConvert.SerializeObject(client));
                return false;
            }
            else
            {
                var list = new List<IClient>();
                foreach (var ph in client.Phones)
                {
                    list.Add(PluginContext.Operations.TryGetClientByPhone(ph.Value, PluginContext.Operations.GetDefaultCredentials()));
                }

                PluginContext.Log.Warn("Не является клиентом BRANOREX. Найдены дубли клиентов:\n" + JsonConvert.SerializeObject(list));

                return false;
            }
        }
    }
}
