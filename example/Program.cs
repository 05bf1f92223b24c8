// The host's part: a console iikoFront on the in-memory host and SailPlay, with the plug-in started in it.
using System;
using System.Linq;
using System.Threading;
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Product = Resto.Front.Api.Host.Product;

// Every question the plugin asks through the keypad is printed to the console, and the next line
// typed becomes the answer.
var host = new FrontHost { Keypad = question => { Console.WriteLine($"{question}:"); return Console.ReadLine(); } };
host.Users.Add(new User("1234"));
host.Users.Add(new User("1111", "ADMIN"));
// The "pay" command always uses the first entry here. The other two names can only be found by
// OrderPaymentService if they match the payment type names in the plugin configuration exactly.
host.PaymentTypes.AddRange(new[] { new PaymentType("Наличные"), new PaymentType("SailPlay баллы"), new PaymentType("SailPlay скидка") });
// The "add" command looks products up by SKU with First, so an unknown SKU throws and is reported
// by the catch below. The last product's SKU equals OrderProductCommentService.Article, and
// AddCommentedProductToOrder looks that product up with First as well.
host.Products.AddRange(new[]
{
    new Product("Капучино", "1001", 200),
    new Product("Чизкейк", "1002", 350),
    new Product("Пицца", "1003", 600, new Product("Сыр", "2001", 50), new Product("Бекон", "2002", 80)),
    new Product("Гость SailPlay", "13579024680135790123", 0)
});

var sailPlay = SailPlayServer.Current;
// One sample user has both a card and a phone, and the other has only a phone. This lets check-in
// by card and by phone both be tried.
sailPlay.Users.Add(new UserData { Id = 1, Name = "Анна", Phone = "79161234567", Card = "12345678", Points = 500 });
sailPlay.Users.Add(new UserData { Id = 2, Name = "Борис", Phone = "79169876543", Points = 100 });
sailPlay.Promocodes.Add(new Promocode { Number = "SALE10", CanBeApplied = true, DiscountPercent = 10 });
sailPlay.Promocodes.Add(new Promocode { Number = "OLD", CanBeApplied = false, DiscountPercent = 50 });
// This promocode is tied to user Id 1, and its marketing action's Alias is the SKU of a product
// above.
sailPlay.Promocodes.Add(new Promocode
{
    Number = "COFFEE", CanBeApplied = true, UserId = 1,
    PossibleMarketingAction = { new MarketingAction { Id = 1, Name = "Капучино в подарок", Alias = "1001" } }
});
// The keys match the TagCategoryName member names. DiagnosticService's connectivity check requests
// the Visible category.
sailPlay.Tags["Visible"] = new() { new Tag { TagValue = "VIP" }, new Tag { TagValue = "Кофеман" } };
sailPlay.Tags["Manual"] = new() { new Tag { TagValue = "Сотрудник" } };

// The constructor builds the plugin's container and creates its precreated objects. Disposing the
// plugin when the loop ends disposes that container.
using var plugin = new SailPlayPlugin(host, host);
Console.WriteLine("Команды: order | delivery [источник] | add <артикул> [кол-во] | scan <код> | button <надпись> | bill | cancelbill | pay"
                  + " | annul | extdata <ключ> <значение> | screen pay|edit | wait <сек> | config <поле> <значение> | show | sailplay | exit");
// The order stays null until "order" or "delivery" is run. Commands used before that pass null,
// and any exception they throw is caught below.
IOrder order = null;
string line;
while ((line = Console.ReadLine()) != null && line != "exit")
{
    var words = line.Split(new[] { ' ' }, 2);
    var argument = words.Length > 1 ? words[1] : null;
    try
    {
        switch (words[0])
        {
            case "order": order = host.CreateOrder(); Console.WriteLine($"Заказ {order.Number}"); break;
            case "delivery": order = host.CreateOrder(true, argument); Console.WriteLine($"Доставка {order.Number} ({argument})"); break;
            case "add":
                var sku = argument.Split(' ');
                // When no amount is given, the amount is 1.
                host.AddProduct(order, host.Products.First(p => p.Sku == sku[0]), sku.Length > 1 ? decimal.Parse(sku[1]) : 1);
                break;
            case "scan": Console.WriteLine(host.ScanBarcode(order, argument) ? "Код обработан плагином" : "Код не обработан"); break;
            case "button":
                if (!host.PressButton(argument, order))
                    Console.WriteLine($"Нет кнопки '{argument}'. Кнопки: {string.Join(", ", host.ButtonCaptions())}");
                break;
            // A null bill prints an empty line.
            case "bill": Console.WriteLine(string.Join(Environment.NewLine, host.PrintBill(order) ?? new string[0])); break;
            case "cancelbill": host.CancelBill(order); break;
            case "pay": host.PayAndClose(order, host.PaymentTypes[0]); break;
            case "annul": host.Annul(order); break;
            case "extdata":
                var data = argument.Split(new[] { ' ' }, 2);
                // The value may contain spaces because only the first space splits the key from
                // the value.
                host.AddOrderExternalData(data[0], data[1], false, order, host.GetDefaultCredentials());
                break;
            // Any argument other than "pay" selects the edit screen.
            case "screen": host.ChangeScreen(argument == "pay" ? new OrderPayScreen() : new OrderEditScreen()); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument))); break;
            case "config":
                var setting = argument.Split(new[] { ' ' }, 2);
                // This only works after the plugin constructor has set PluginContext.Container.
                var configuration = PluginContext.Container.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
                var json = JObject.FromObject(configuration.Get());
                // The first word is a JSON path into the current config. "true", "false" and any
                // value starting with "[" are parsed as JSON, and everything else is stored as a
                // string. For example, "config PluginDisabled true" sets a boolean. An unknown
                // path makes SelectToken return null, so Replace throws and the catch reports it.
                json.SelectToken(setting[0]).Replace(setting[1] is "true" or "false" || setting[1].StartsWith("[") ? JToken.Parse(setting[1]) : setting[1]);
                // The edited JSON is converted back to the typed config before it is saved.
                configuration.Save(json.ToObject<SailPlayPluginConfig>());
                break;
            case "show":
                Console.WriteLine(JsonConvert.SerializeObject(new
                {
                    order.Number, Status = order.Status.ToString(), order.ResultSum,
                    Items = order.Items.Select(i => $"{i.Product.Name} {string.Join(" ", i.Modifiers.Select(m => m.Name))} x{i.Amount} = {i.Sum} {i.Comment}"),
                    Payments = order.Payments.Select(p => $"{p.Type.Name}: {p.Sum} {p.Status}"),
                    Guest = order.CustomerIds.Select(id => host.GetClientById(id)).Select(c => $"{c.Name} {c.Phones.FirstOrDefault()?.Value} {c.CardNumber}"),
                    ExternalData = host.GetOrderExternalData(order)
                }, Formatting.Indented));
                break;
            case "sailplay":
                // This prints the loyalty server's users, purchases and products, so the effect of
                // sending or deleting an order can be checked.
                Console.WriteLine(JsonConvert.SerializeObject(new { sailPlay.Users, sailPlay.Purchases, sailPlay.Products }, Formatting.Indented));
                break;
            default: Console.WriteLine($"Неизвестная команда '{words[0]}'"); break;
        }
    }
    catch (Exception ex)
    {
        // A failing command only prints its message, and the loop goes on to the next line.
        Console.WriteLine($"Ошибка хоста: {ex.Message}");
    }

    // A short pause comes before draining host.Messages, so messages queued shortly after the
    // command are printed with it.
    Thread.Sleep(100);
    // Every queued message is printed until the queue is empty.
    while (host.Messages.TryDequeue(out var message))
        Console.WriteLine($"[iiko] {message}");
}
