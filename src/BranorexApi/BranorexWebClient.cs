/*
 * Sends loyalty-card, client-search and transaction requests to a remote HTTP service whose
 * address, API key and restaurant id come from ConfigFile, and turns the XML or JSON replies into
 * model objects for the point-of-sale plugin. One lazily created instance holds a single
 * HttpClient, and every request carries the key in an x-api-key header. Card lookups and
 * transactions send XML built with XmlSerializer, while client lookups use JSON through
 * Newtonsoft. GetIdInfo and GetTelephoneInfo both finish in GetAdditionalData, which adds tag
 * descriptions and favourite items. PayOrReturn builds a full check from the order before posting
 * it, and every call overwrites one shared field holding the last raw response.
 */
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;


namespace LormeDor.Front.Branorex.BranorexApi
{
    /// <summary>
    /// Implements IDisposable so the one HttpClient can be released, either directly or through the
    /// static DisposeClient.
    /// </summary>
    public class BranorexWebClient : IDisposable
    {
        HttpClient _httpClient;

        /// <summary>
        /// Backing field for Instance, assigned the first time Instance is read.
        /// </summary>
        static BranorexWebClient _client;

        /// <summary>
        /// Raw body of the most recent response. Each request method writes it before parsing it,
        /// and all callers of the single instance share it.
        /// </summary>
        string _httpResponse;

        /// <summary>
        /// Read from ConfigFile.Instance.OrgId and sent in card queries, in every transaction row
        /// and as the check's restaurant code.
        /// </summary>
        string _restaurantId;

        /// <summary>
        /// Read from ConfigFile.Instance.ApiKey and added as the x-api-key header on every request.
        /// </summary>
        string _tokenheader;


        /// <summary>
        /// Private, so the only way to get an object is through Instance. Configuration is copied
        /// into fields once here, so later changes to ConfigFile are not seen by an existing
        /// instance.
        /// </summary>
        BranorexWebClient()
        {

            _tokenheader = ConfigFile.Instance.ApiKey;
            _restaurantId = ConfigFile.Instance.OrgId;

#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
            // The client lives as long as this object and is disposed in Dispose, not here.
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(ConfigFile.Instance.Uri),
            };
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
        }

        public static BranorexWebClient Instance
        {
            // The first read builds the client from configuration, and later reads return the same
            // object.
            get => _client ?? (_client = new BranorexWebClient());
        }

        /// <summary>
        /// Posts an XML card query for the given card and this restaurant, then parses the
        /// GetCardInfoExRoot reply. It returns either the card data or, when
        /// BranorexHelper.IsQrExpired reports expiry, a result carrying only the expiry message. A
        /// locked card throws, and every exception is logged and rethrown.
        /// </summary>
        public async Task<ResponseResult<CardInfo>> GetCardInfo(string card)
        {
            try
            {
                var container = new GetCardInfo
                {
                    Qry = new Qry
                    {
                        Card = card,
                        Restaurant = _restaurantId
                    }
                };

                // Built from the runtime type of the request container; the variable is later
                // reassigned to a serializer for the response type.
                XmlSerializer serializer = new XmlSerializer(container.GetType());
                using (StringWriter requestBody = new StringWriter())
                {
                    serializer.Serialize(requestBody, container);

#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                    var request = new HttpRequestMessage(new HttpMethod("POST"), new Uri(_httpClient.BaseAddress + "api/ext/rkeeper/card"));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                    request.Headers.Add("x-api-key", _tokenheader);
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                    request.Content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/xml");
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области

                    // The first await yields the response message and the second reads its body as
                    // a string. The status code is not checked, so an error body still reaches the
                    // XML deserializer below.
                    _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();
                }

                System.Threading.Thread.Sleep(1000);

                PluginContext.Log.Info("Get card info response:\n" + _httpResponse);
                using (StringReader reader = new StringReader(_httpResponse))
                {
                    serializer = new XmlSerializer(typeof(GetCardInfoExRoot));
                    // Deserialize throws InvalidOperationException on malformed XML or an
                    // unexpected root element; that case is handled by the first catch block.
                    GetCardInfoExRoot result = serializer.Deserialize(reader) as GetCardInfoExRoot;

                    // Only the value 1 counts as blocked; any other value lets the card through.
                    if (result.GetCardInfoEx.Locked == 1)
                    {
                        throw new Exception($"Карта {card} заблокирована");
                    }

                    // The server sends Summa in hundredths: 12345 becomes 123.45. Zero and
                    // negative values are left unscaled.
                    if (result.GetCardInfoEx.Summa > 0)
                    {
                        result.GetCardInfoEx.Summa *= 0.01m;
                    }

                    // An expired QR produces a result with a message instead of an exception, so
                    // callers must check the result rather than rely on a catch.
                    if (BranorexHelper.IsQrExpired(result.GetCardInfoEx, out string expMessage))
                    {
                        return new ResponseResult<CardInfo>(expMessage);
                    }

                    return new ResponseResult<CardInfo>(result.GetCardInfoEx);
                }
 
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports unreadable replies as InvalidOperationException, so this
                // branch logs a hint to refresh the QR and then rethrows with the original stack.
                PluginContext.Log.Error($"Ошибка при обработке карты \"{card}\". Обновите QR и попробуйте снова.");
                PluginContext.Log.Error($"{ex}");
                throw;
            }
            catch (FormatException logErr)
            {
                // FormatException is logged with the card number included in the message.
                PluginLogger.LogMessError(logErr, "Ошибка в GetCardInfo Card number: [" + card + "]");
                throw;
            }
            catch (Exception ex)
            {
                // Everything else, including the locked-card exception thrown above, is logged and
                // rethrown.
                PluginLogger.LogMessError(ex, "Ошибка в GetCardInfo");
                throw;
            }
        }

        /// <summary>
        /// Looks up a client by user id with a GET request and parses the JSON as RootID. When Data
        /// is present, the client object is enriched by GetAdditionalData; otherwise it throws, and
        /// the catch logs the error and rethrows.
        /// </summary>
        public async Task<InfoByTel> GetIdInfo(string id)
        {
            try
            {
                using (StringWriter writer = new StringWriter())
                {
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                    // The id is appended as given to the query string: id "42" requests
                    // ".../api/v1/crm/client/?user_id=42".
                    var request = new HttpRequestMessage(new HttpMethod("GET"), new Uri(_httpClient.BaseAddress + "api/v1/crm/client/?user_id=" + id));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                    request.Headers.Add("x-api-key", _tokenheader);


                    _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();

                    var root = JsonConvert.DeserializeObject<RootID>(_httpResponse);


                    // A reply without Data is treated as a failed lookup.
                    if (root.Data != null)
                    {

                        return await GetAdditionalData(root.Data);
                    }
                    else
                    {
                        throw new Exception("Ошибка поиска информации по номеру " + id);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogMessError(ex, "Ошибка в GetIdInfo");
                throw ex;
            }
        }
        /// <summary>
        /// Fills three lists on the passed object in place and returns that same object. The lists
        /// are reset first, so callers always get non-null lists even when both requests fail. Each
        /// request has its own try block: a failed tag lookup does not stop the favourites lookup,
        /// and errors are only logged.
        /// </summary>
        private async Task<InfoByTel> GetAdditionalData(InfoByTel infoByTel)
        {
            infoByTel.TagsDescriptions = new List<string>();
            infoByTel.FavouriteDishes = new List<string>();
            infoByTel.FavouriteBeverages = new List<string>();

            // Tags must not be null, because this check sits outside both try blocks and its
            // failure would reach the caller.
            if (infoByTel.Tags.Count != 0)
            {
                try
                {

                    string tags = "";

                    // Builds a comma list with a trailing comma: tags 3 and 7 give "3,7,", which
                    // is sent as tag_id.
                    foreach (var tag in infoByTel.Tags)
                    {
                        tags = tags + tag.ToString() + ",";
                    }


#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                    var request = new HttpRequestMessage(new HttpMethod("GET"), new Uri(_httpClient.BaseAddress + "api/v1/crm/tags2?tag_id=" + tags));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области

                    request.Headers.Add("x-api-key", _tokenheader);

                    _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();


                    var root = JsonConvert.DeserializeObject<RootTags>(_httpResponse);

                    // Descriptions are added in the order the server returns them, not in the
                    // order of Tags.
                    foreach (var iTag in root.Data)
                    {
                        infoByTel.TagsDescriptions.Add(iTag.Description);
                    }

                }

                catch (Exception ex)
                {
                    PluginLogger.LogMessError(ex, "Ошибка в GetAdditionalData");
                }
            }


            try
            {

#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                // Uses the UserId of the object being filled, so it works the same whether the
                // client was found by id or by phone.
                var request = new HttpRequestMessage(new HttpMethod("GET"), new Uri(_httpClient.BaseAddress + $"api/v1/crm/client/top?user_id={infoByTel.UserId}"));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области

                request.Headers.Add("x-api-key", _tokenheader);

                _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();


                var root = JsonConvert.DeserializeObject<RootDish>(_httpResponse);

                // If either TopDishes or TopBeverages is null, the catch below runs, and the
                // dishes may already have been added when the beverages step fails.
                foreach (var iTag in root.Data.TopDishes)
                {
                    infoByTel.FavouriteDishes.Add(iTag.Name);
                }

                foreach (var iTag in root.Data.TopBeverages)
                {
                    infoByTel.FavouriteBeverages.Add(iTag.Name);
                }
            }

            catch (Exception ex)
            {
                PluginLogger.LogMessError(ex, "Ошибка в GetAdditionalData");
            }

            return infoByTel;
        }
        /// <summary>
        /// Searches clients by phone with a JSON POST, takes the first match and enriches it
        /// through GetAdditionalData. A missing or empty result throws, with a different message
        /// for each case.
        /// </summary>
        public async Task<InfoByTel> GetTelephoneInfo(string telephone)
        {
            try
            {
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                var request = new HttpRequestMessage(new HttpMethod("POST"), new Uri(_httpClient.BaseAddress + "api/v1/crm/client/search"));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                // Only plus signs and spaces are removed: "+7 900 123" becomes "7900123", while
                // dashes or brackets stay.
                var telnum = telephone.Replace("+", "").Replace(" ", ""); 
                // Count 1 with offset 0 asks the server for just the first matching client.
                var getTel = new GetTel()
                {
                    Count = 1,
                    Offset = 0,
                    Phone = telnum
                };
                var json = JsonConvert.SerializeObject(getTel);

#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                // Sent with a fixed value on this endpoint only.
                request.Headers.Add("Contractor-id", "2");

                request.Headers.Add("x-api-key", _tokenheader);

                _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();

                var root = JsonConvert.DeserializeObject<RootTel>(_httpResponse);



                // A null Data means the search itself failed, while an empty list further down
                // means nothing matched.
                if (root.Data == null)
                {
                    throw new Exception("Ошибка поиска информации по номеру " + telephone);
                }

                if (root.Data.Count == 0)
                {
                    throw new Exception("Информация по номеру " + telephone + " не найдена");
                }


                // Only the first client in the list is used, even if the server returned more.
                return await GetAdditionalData(root.Data.First());
            }
            catch (Exception ex)
            {
                PluginLogger.LogMessError(ex, "Ошибка в GetTelephoneInfo");



                throw ex;
            }
        }

        /// <summary>
        /// Posts a single debit row to the pretransactions endpoint and returns the parsed
        /// CardBonusInfoEx. It has no try block, so serialization, network and parse errors reach
        /// the caller unlogged by this method.
        /// </summary>
        public async Task<CardBonusInfoEx> SendBranorexPaymentTransaction(IOrder order, decimal summ, CardInfo cardInfo)
        {
            var container = new TransactionCl
            {
                Transactions = new Transactions(),
                InpBuf = new InpBuf()
            };

            var list = new List<TransactionsEx>()
            {
                new TransactionsEx()
                {
                    // Summa is the negated amount cast to int, which truncates toward zero with no
                    // scaling to hundredths: summ 150.75 gives -150.
                    Card = cardInfo.CardCode,
                    Account = cardInfo.Account,
                    Kind = TransType.Списание,
                    Summa = (int)-summ,
                    Restaurant = _restaurantId,
                    RKDate = order.OpenTime
                }
            };

            container.Transactions.TransactionsEx = list;


            var request = new HttpRequestMessage(new HttpMethod("POST"), new Uri(_httpClient.BaseAddress + "api/ext/rkeeper/pretransactions"));
            XmlSerializer serializer = new XmlSerializer(typeof(TransactionCl));
            CardBonusInfoEx result = null;
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, container);
                // The full XML body is logged before sending, and the response is logged right
                // after it arrives.
                PluginContext.Log.Info($"Отправлено на сервер BRANOREX:\n{writer}");
                request.Headers.Add("x-api-key", _tokenheader);
                request.Content = new StringContent(writer.ToString(), Encoding.UTF8, "application/xml");


                _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();
                PluginContext.Log.Info("Получили ответ от сервера BRANOREX:\n" + _httpResponse);
            }

            serializer = new XmlSerializer(typeof(CardBonusInfoEx));

            using (StringReader reader = new StringReader(_httpResponse))
            {
                // Deserialize throws on unreadable XML instead of returning null.
                result = (CardBonusInfoEx)serializer.Deserialize(reader);
                if (result != null)
                {
                    PluginContext.Log.Info("Ответ сервера BRANOREX: " + _httpResponse);
                }
            }


            return result;
        }
        /// <summary>
        /// Posts a two-row transaction plus a check describing the whole order, then maps the
        /// reply. Any Result other than 1 is returned after the slip is stored. Result 1 is
        /// examined by its Message and either triggers a repeat call or becomes an exception, which
        /// is logged and rethrown.
        /// </summary>
        public async Task<TransactionsResultCl> PayOrReturn(IOrder order, decimal summ, CardInfo cardInfo, bool isRefund, string source)
        {
            PluginContext.Log.Info("Выполняем транзакцию PayOrReturn('" + source + "')");
            PluginContext.Log.Info($"Заказ {order.Number} {order.Id} сумма заказа {order.ResultSum}");
            PluginContext.Log.Info($"Гость BRANOREX {cardInfo.Account} {cardInfo.Holder} сумма транзации {summ} возврат {isRefund}");

            // A refund flips the sign of both transaction rows.
            var summsign = isRefund ? -1 : 1;

            // A fresh GUID on every call, sent as the check's OrderGuid. A server message naming
            // this GUID causes a repeat call, which gets a new GUID.
            var randomOrderGuid = Guid.NewGuid();

            try
            {
                // Amounts go in hundredths, truncated to int. Paying 150.75 on an order with
                // ResultSum 1000 gives a Списание row of -15075 and a Начисление row of 100000; a
                // refund gives +15075 and -100000.
                var list = new List<TransactionsEx>()
                {
                    new TransactionsEx()
                    {
                        Card = cardInfo.CardCode,
                        Account = cardInfo.Account,
                        Kind = TransType.Списание,
                        Summa = (int)(-summ * 100 * summsign),
                        Restaurant = _restaurantId,
                        RKDate = order.OpenTime
                    },
                    new TransactionsEx()
                    {
                        Card = cardInfo.CardCode,
                        Account = cardInfo.Account,
                        Kind = TransType.Начисление,
                        Summa = (int)(order.ResultSum * 100 * summsign),
                        Restaurant = _restaurantId,
                        RKDate = order.OpenTime
                    }
                };

               var container = new TransactionCl
               {
                   Transactions = new Transactions(),
                   InpBuf = new InpBuf()
               };

                container.Transactions.TransactionsEx = list;

                // The host terminal's id and name identify the station and cash server in the
                // check.
                var hostTerminal = PluginContext.Operations.GetHostTerminal();

                var check = new Check()
                {
                    Stationcode = hostTerminal.Id,
                    Restaurantcode = _restaurantId,
                    Cashservername = hostTerminal.Name,
                    Generateddatetime = DateTime.Now
                };

                // Next(0, 999999) excludes its upper bound, so the check number falls between 0
                // and 999998 and is drawn anew on each call.
                var rng = new Random();

                // Both the close and start times are the order's open time. Tables.First() throws
                // for an order without tables, which ends up in the catch block.
                check.CheckData = new CheckData()
                {
                    Closedatetime = order.OpenTime,
                    Checknum = rng.Next(0, 999999),

                    Guests = order.Guests.Count(),
                    Ordernum = order.Number,
                    OrderGuid = randomOrderGuid,
                    Startservice = order.OpenTime,
                    Tablename = order.Tables.First().Number
                };

                var checkDiscounts = new CheckDiscounts()
                {
                    Discount = new List<Discount>()
                };

                // Each order discount becomes one entry, and Count is incremented alongside the
                // list. The card's discount code is used only when IikoDiscountProvider.Discounts
                // maps it to this discount's type id; otherwise the code is 0.
                foreach (var item in order.Discounts)
                {
                    checkDiscounts.Count++;
                    checkDiscounts.Discount.Add(new Discount
                    {
                        Code = IikoDiscountProvider.Discounts.TryGetValue(cardInfo.Discount, out var discountType) &&
                        discountType == item.DiscountType.Id ? cardInfo.Discount : 0,
                        Id = item.DiscountType.Id,
                        Name = item.DiscountType.Name
                    });
                    PluginContext.Log.Info($"К заказу {order.Number} добавлена скидка {item.DiscountType.Name}!");
                }

                check.CheckData.CheckDiscounts = checkDiscounts;


                check.CheckData.CheckCategs = new CheckCategs();
                var listCateg = new List<Categ>();
                // Deleted items are excluded once here, and the same filtered list feeds both the
                // category totals and the check lines.
                var productItems = order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted).ToList();
                // Category totals include each product, its assigned modifiers, and then the
                // standalone modifier items. Items without a category are left out of the totals
                // but still get check lines.
                foreach (var orderItem in productItems)
                {
                    if (orderItem.Product.Category != null)
                    {
                        AddToList(orderItem.ResultSum, orderItem.Product.Category, listCateg);
                    }

                    foreach (var mod in orderItem.AssignedModifiers)
                    {
                        if (mod.Product.Category != null)
                        {
                            AddToList(mod.ResultSum, mod.Product.Category, listCateg);
                        }
                    }
                }

                var modifierItems = order.Items.OfType<IOrderModifierItem>().Where(a => !a.Deleted).ToList();
                foreach (var res in modifierItems)
                {
                    if (res.Product.Category != null)
                    {
                        AddToList(res.ResultSum, res.Product.Category, listCateg);
                    }
                }

                // An empty list is left null, so XmlSerializer omits the Categ elements while
                // Count still goes out as 0.
                check.CheckData.CheckCategs.Count = listCateg.Count;
                if (listCateg.Count > 0)
                {
                    check.CheckData.CheckCategs.Categ = listCateg;
                }

                // Lines are ordered as each product followed by its assigned modifiers, then the
                // standalone modifiers. Count is kept in step with the list.
                check.CheckData.CheckLines = new CheckLines() { Count = 0 };

                var itemLines = new List<Line>();
                foreach (var orderItem in productItems)
                {
                    // Price and Sum are truncated hundredths: a cost of 2.50 gives 250. Quantity
                    // is sent unscaled, and an item without a category gets an empty name and
                    // Guid.Empty.
                    var line = new Line()
                    {
                        Code = orderItem.Product.Number,
                        Id = orderItem.Id,
                        Price = (int)(orderItem.Cost * 100),
                        Quantity = orderItem.Amount,
                        Sum = (int)(orderItem.ResultSum * 100),
                        Type = orderItem.Product.Type.ToString(),
                        Servprint = orderItem.Product.Category != null ? orderItem.Product.Category.Name : string.Empty,
                        ServprintId = orderItem.Product.Category != null ? orderItem.Product.Category.Id : Guid.Empty
                    };

                    check.CheckData.CheckLines.Count++;
                    itemLines.Add(line);

                    foreach (var mod in orderItem.AssignedModifiers)
                    {
                        var mline = new Line()
                        {
                            Code = mod.Product.Number,
                            Id = mod.Id,
                            Price = (int)(mod.Cost * 100),
                            Quantity = mod.Amount,
                            Sum = (int)(mod.ResultSum * 100),
                            Type = mod.Product.Type.ToString(),
                            Servprint = mod.Product.Category != null ? mod.Product.Category.Name : string.Empty,
                            ServprintId = mod.Product.Category != null ? mod.Product.Category.Id : Guid.Empty
                        };

                        check.CheckData.CheckLines.Count++;
                        itemLines.Add(mline);
                    }
                }

                foreach (var orderItem in modifierItems)
                {
                    var modline = new Line()
                    {
                        Code = orderItem.Product.Number,
                        Id = orderItem.Id,
                        Price = (int)(orderItem.Cost * 100),
                        Quantity = orderItem.Amount,
                        Sum = (int)(orderItem.ResultSum * 100),
                        Type = orderItem.Product.Type.ToString(),
                        Servprint = orderItem.Product.Category != null ? orderItem.Product.Category.Name : string.Empty,
                        ServprintId = orderItem.Product.Category != null ? orderItem.Product.Category.Id : Guid.Empty
                    };

                    check.CheckData.CheckLines.Count++;
                    itemLines.Add(modline);
                }

                check.CheckData.CheckLines.Line = itemLines;


                check.CheckData.CheckPayments = new CheckPayments() { Count = 0 };

                var payments = new List<Payment>();
                // Payment sums are sent in currency units, unlike the hundredths used for lines
                // and categories. Code is the numeric value of the payment kind enum.
                foreach (var payment in order.Payments)
                {
                    var ph = new Payment()
                    {
                        Code = (int)payment.Type.Kind,
                        Name = payment.Type.Name,
                        Sum = payment.Sum
                    };
                    check.CheckData.CheckPayments.Count++;
                    payments.Add(ph);
                }

                check.CheckData.CheckPayments.Payment = payments;

                container.InpBuf.Check = check;

#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                var request = new HttpRequestMessage(new HttpMethod("POST"), new Uri(_httpClient.BaseAddress + "api/ext/rkeeper/transactions"));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                XmlSerializer serializer = new XmlSerializer(typeof(TransactionCl));
                using (StringWriter writer = new StringWriter())
                {

                    serializer.Serialize(writer, container);
                    PluginContext.Log.Info($"Отправлено на сервер BRANOREX:\n{writer}");
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                    request.Headers.Add("x-api-key", _tokenheader);
                    request.Content = new StringContent(writer.ToString(), Encoding.UTF8, "application/xml");
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области

                    _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();
                    PluginContext.Log.Info("Получили ответ от сервера BRANOREX:\n" + _httpResponse);
                }

                serializer = new XmlSerializer(typeof(TransactionsResultCl));

                using (StringReader reader = new StringReader(_httpResponse))
                {
                    TransactionsResultCl result = (TransactionsResultCl)serializer.Deserialize(reader);

                    // A Result other than 1 is returned as is. Before that, the cardholder name
                    // and the slip from OutBuf are stored in BranorexPlugin.SlipText, so OutBuf
                    // and its nested objects must be present.
                    if (result.TransactionsEx.Result != 1)
                    {
                        BranorexPlugin.SlipText = cardInfo.Holder + "\n" + result.OutBuf.TrResponse.Transaction.Slip;
                        PluginContext.Log.Info("Ответ сервера BRANOREX: " + _httpResponse);
                        return result;
                    }

                    // A message naming this call's GUID causes a full rebuild and resend with a
                    // new GUID and check number. Each repeat adds a prefix to source, for example
                    // "pay" becomes "Repeat_pay", then "Repeat_Repeat_pay".
                    if (result.Message.Contains($"Order with guid {randomOrderGuid} in restaurant"))
                    {
                        result = await PayOrReturn(order, summ, cardInfo, isRefund, "Repeat_" + source);
                        return result;
                    }
                    else if (result.Message.Contains("Random code not found for payment operation"))
                    {
                        // Sets the shared ShouldCancelBill flag before throwing, so the flag stays
                        // set after the exception leaves this method.
                        ExpiredQrStatus.ShouldCancelBill = true;
                        throw new Exception("Скорее всего QR истек. Нажмите \"НЕТ\" и прикрепите гостя повторно.");
                    }
                    else if (result.Message.Contains("Random code not found for cancel operation"))
                    {
                        throw new Exception("Удалите гостя из заказа.");
                    }
                    else if (result.Message.Contains("You cannot combo bonuses with this action discount"))
                    {
                        throw new Exception("Нельзя комбинировать списание бонусов и скидку BRANOREX. Необходимо либо назначить скидку, либо списать бонусы.");
                    }
                    else
                    {
                        // Any other message is passed on verbatim as the exception text.
                        throw new Exception(result.Message);
                    }
                }
            }
            catch (Exception exc)
            {
                // All exceptions from the block, including those built above from server messages,
                // are logged here once more and rethrown.
                PluginLogger.LogMessError(exc, "Ошибка в PayOrReturn");
                throw exc;
            }
        }

        /// <summary>
        /// Posts a bank card number as JSON and returns Data.Code, which may be null. A reply
        /// without Data throws. Logs show the number only through PluginLogger.MaskCard, but the
        /// request body carries it in full.
        /// </summary>
        public async Task<int?> Vizainfo(string card)
        {
            PluginContext.Log.Info("Выполняем провеку на карту виза  Vizainfo " + PluginLogger.MaskCard(card));

            try
            {
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                var request = new HttpRequestMessage(new HttpMethod("POST"), new Uri(_httpClient.BaseAddress + "api/v1/card/check"));
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области
                var viza = new Viza()
                {
                    BankPan = card
                };

                var json = JsonConvert.SerializeObject(viza);
                request.Headers.Add("x-api-key", _tokenheader);
#pragma warning disable CA2000 // Ликвидировать объекты перед потерей области
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
#pragma warning restore CA2000 // Ликвидировать объекты перед потерей области

                _httpResponse = await (await _httpClient.SendAsync(request))?.Content?.ReadAsStringAsync();

                var result = JsonConvert.DeserializeObject<VizaResult>(_httpResponse);

                if (result.Data != null)
                {
                    if (!result.Data.Code.HasValue)
                    {
                        PluginContext.Log.Info("Информация Vizainfo " + PluginLogger.MaskCard(card) + " найдена Code = null");
                        return null;
                    }
                    PluginContext.Log.Info($"Информация Vizainfo {PluginLogger.MaskCard(card)} найдена Code = {result.Data.Code}");
                    return result.Data.Code;
                }
                else
                {
                    throw new Exception("Ошибка поиска Vizainfo " + PluginLogger.MaskCard(card));
                }


            }
            catch (Exception ex)
            {
                PluginLogger.LogMessError(ex, "Ошибка в Vizainfo");
                throw ex;
            }
        }

        /// <summary>
        /// Releases the HttpClient; requests made through this object afterwards will fail.
        /// </summary>
        public void Dispose() => _httpClient?.Dispose();

        /// <summary>
        /// Does nothing when Instance has never been read.
        /// </summary>
        public static void DisposeClient() => _client?.Dispose();
        /// <summary>
        /// Adds an amount, truncated to hundredths, to the category's running total, or adds a new
        /// entry for an unseen category. Each amount is truncated separately before adding: 1.99
        /// and 3.005 in one category give 199 + 300 = 499.
        /// </summary>
        private static void AddToList(decimal summprod, IProductCategory category, List<Categ> listCateg)
        {
            if (listCateg.Any(c => c.Id == category.Id))
            {
                // New entries are added only when no entry has a matching id, so ids stay unique
                // and the first match is the only match.
                var ind = listCateg.IndexOf(listCateg.First(c => c.Id == category.Id));
                listCateg[ind].Sum += (int)(summprod * 100);
            }
            else
            {
                var chCat = new Categ
                {
                    Code = 0,
                    Id = category.Id,
                    Name = category.Name,
                    Sum = (int)(summprod * 100)
                };
                listCateg.Add(chCat);
            }
        }
    }
}
