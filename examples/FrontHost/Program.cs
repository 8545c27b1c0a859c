/*
 * Runs a console loop in which a cashier drives the in-memory front by typed commands while the
 * BRANOREX plug-in is alive. It first copies appSettings values into Settings.Default, then builds
 * an InMemoryFront from catalog.json and the front-data folder next to the executable. Each input
 * line becomes one call on the front. Dialogs the plug-in opens go through ConsoleViewManager,
 * which reads from the same console, so a plug-in prompt takes the next typed line. Two variables
 * carry state between commands: the open order and the last order closed, which refund uses.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using LormeDor.Front.Branorex;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.UI;

namespace FrontHost
{
    /// <summary>The cashier's dialogs on the console: each prints its text and reads the answer from the next line.</summary>
    internal sealed class ConsoleViewManager : IViewManager
    {
        /// <summary>
        /// An empty or whitespace answer, or end of input (ReadLine gives null), returns null, and
        /// callers treat null as a cancelled dialog; any other answer comes back trimmed.
        /// </summary>
        private static string Ask(string text)
        {
            Console.Write(text + " > ");
            var line = Console.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialValue = null, string hint = null, string tabTitle = null)
        {
            var line = Ask($"[{title}] карта или QR (пусто - отмена)");
            // A null dialog result means the cashier cancelled; otherwise CardInput takes Track2
            // from between ';' and '?', or uses the whole line.
            return line == null ? null : InMemoryFront.CardInput(line);
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string text, ExtendedInputDialogSettings settings)
        {
            // The min and max are only printed, not enforced; an empty answer or one that
            // decimal.TryParse rejects (current culture) returns null.
            var line = Ask($"[{title}] {text} ({settings.MinDecimalValue}..{settings.MaxDecimalValue})");
            return decimal.TryParse(line, out var value) ? new DecimalInputDialogResult { Decimal = value } : null;
        }

        /// <summary>
        /// With an empty answer, ?. gives null and Contains is false, so anything but the four
        /// listed words counts as no.
        /// </summary>
        public bool ShowYesNoPopup(string title, string text) =>
            new[] { "да", "д", "yes", "y" }.Contains(Ask($"[{title}] {text} (да/нет)")?.ToLower());

        public void ShowErrorPopup(string text) => Console.WriteLine("! " + text);
    }

    internal static class Program
    {
        private const string Help = "Команды: new | add НОМЕР [КОЛ-ВО] | branorex | pay-screen | leave-screen | pay ТИП ОПЛАТЫ | delete N | bill | close | refund | z | show | help | quit";

        private static void Main()
        {
            // Each key here must name a property of Settings.Default, because its PropertyType is
            // read without a check.
            foreach (var key in ConfigurationManager.AppSettings.AllKeys)
            {
                var value = ConfigurationManager.AppSettings[key];
                var type = Settings.Default.Properties[key].PropertyType;
                // StringCollection values are split on '|', so "a|b" gives two entries; every
                // other type is converted from invariant-culture text.
                Settings.Default[key] = type == typeof(StringCollection)
                    ? (object)new StringCollection().With(value.Split('|'))
                    : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
            }

            var here = AppDomain.CurrentDomain.BaseDirectory;
            var front = new InMemoryFront(Path.Combine(here, "catalog.json"), Path.Combine(here, "front-data"));
            front.Showing += text => Console.WriteLine("» " + text);
            var vm = new ConsoleViewManager();
            // order is the open order the commands act on; closed keeps the last closed order so
            // that refund still works after order is cleared.
            IOrder order = null, closed = null;

            // The plug-in is disposed when the loop ends, whether by quit or by end of input.
            using (new BranorexPlugin())
            {
                Console.WriteLine("Плагин BRANOREX запущен. " + Help);
                Console.WriteLine(string.Join("\n", front.Catalog.Products.Select(p => $"  {p.Number}. {p.Name} {p.Price} ({p.CategoryName})")));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    // Only new, help, z and refund run with no open order; every other command
                    // needs one.
                    if (order == null && words[0] != "new" && words[0] != "help" && words[0] != "z" && words[0] != "refund")
                    {
                        Console.WriteLine("Нет заказа: new");
                        continue;
                    }
                    try
                    {
                        switch (words[0])
                        {
                            case "new": order = front.NewOrder(); Console.WriteLine($"Заказ #{order.Number}"); break;
                            // A missing product number throws IndexOutOfRangeException, and the
                            // amount is parsed in the current culture; both are reported by the
                            // catch below.
                            case "add": front.AddProduct(order.Id, words[1], words.Length > 2 ? decimal.Parse(words[2]) : 1); break;
                            case "branorex": front.PressButton("BRANOREX", order.Id, vm); break;
                            case "pay-screen": front.GoToPaymentScreen(order.Id, vm); break;
                            case "leave-screen": front.LeavePaymentScreen(order.Id, vm); break;
                            // The payment type name may contain spaces, so every word after pay is
                            // joined back together.
                            case "pay": front.AddPayment(order.Id, string.Join(" ", words.Skip(1)), null, vm); break;
                            // Payments are counted from 1, as Show numbers them, so delete 1
                            // removes the first payment.
                            case "delete": front.DeletePayment(order.Id, front.GetOrderById(order.Id).Payments[int.Parse(words[1]) - 1], vm); break;
                            case "bill": front.PrintBill(order.Id); break;
                            case "close":
                                // CloseOrder returns false when it fails, and the front has
                                // already shown the error; the order then stays open.
                                if (front.CloseOrder(order.Id, vm)) { closed = order; order = null; }
                                break;
                            case "refund":
                                if (closed == null) Console.WriteLine("Нет закрытого заказа");
                                else front.Refund(closed.Id, vm);
                                break;
                            case "z": front.ZReport(vm); break;
                            case "show": Show(front, order); break;
                            case "help": Console.WriteLine(Help); break;
                            default: Console.WriteLine("Неизвестная команда. " + Help); break;
                        }
                    }
                    catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is ArgumentOutOfRangeException)
                    {
                        // Only bad or missing command arguments are caught and reported here; any
                        // other exception ends the program.
                        Console.WriteLine("Не получилось: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same collection so that it can be filled inside the conditional expression
        /// above.
        /// </summary>
        private static StringCollection With(this StringCollection collection, string[] values)
        {
            collection.AddRange(values);
            return collection;
        }

        private static void Show(InMemoryFront front, IOrder order)
        {
            order = front.GetOrderById(order.Id);
            Console.WriteLine($"Заказ #{order.Number} (id {order.Id}), {order.Status}, сумма {order.ResultSum}");
            foreach (var item in order.Items.OfType<IOrderProductItem>())
                Console.WriteLine($"  {item.Product.Name} x{item.Amount} = {item.ResultSum}" + string.Concat(item.AssignedModifiers.Select(m => $" + {m.Product.Name}")));
            foreach (var id in order.CustomerIds)
                Console.WriteLine($"  Гость: {front.GetClientById(id).Name}");
            // Shows "-" when the order has no BRANOREX external data.
            Console.WriteLine($"  BRANOREX: {front.TryGetOrderExternalDataByKey(order, "BRANOREX") ?? "-"}");
            foreach (var discount in order.AppliedDiscounts)
                Console.WriteLine($"  Скидка: {discount.Discount.DiscountType.Name} {discount.DiscountSum}");
            // n starts at 0 and is incremented before printing, so the first payment is 1,
            // matching the delete command.
            var n = 0;
            foreach (var payment in order.Payments)
                Console.WriteLine($"  Оплата {++n}: {payment.Type.Name} {payment.Sum}");
        }
    }
}
