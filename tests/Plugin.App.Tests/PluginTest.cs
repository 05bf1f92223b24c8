/*
 * Builds a fresh in-memory host and SailPlay server for each test, starts the plug-in on them, and
 * undoes the shared global state in Dispose. The constructor fills the host and server before it
 * creates the plug-in, and it sends console output to Log so the plug-in's logging can be checked.
 * Tests reach the plug-in's services through the static container, which the plug-in's start sets.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Product = Resto.Front.Api.Host.Product;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests;

/// <summary>
/// The plug-in started through its start class on the in-memory host and SailPlay, as the example starts it.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string Phone = "79161234567";
    protected const string Card = "12345678";
    protected const string GuestProductSku = "13579024680135790123";

    private static readonly string ConfigPath =
        Path.Combine(Path.GetDirectoryName(typeof(SailPlayPlugin).Assembly.Location), "SailPlayPluginConfig.json");

    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Read before any test changes it so that Dispose can write it back.
    /// </summary>
    private readonly string _config = File.ReadAllText(ConfigPath);
    private readonly SailPlayPlugin _plugin;

    protected readonly StringWriter Log = new();
    protected readonly FrontHost Host = new();
    protected readonly SailPlayServer SailPlay = new();
    protected readonly PaymentType Cash = new("Наличные");
    protected readonly Product Coffee = new("Капучино", "1001", 200);

    protected PluginTest()
    {
        Host.Users.Add(new User("1234"));
        // The permission code matches ViewManagerExtensions.AdminPermission, so only PIN 1111
        // passes the admin check.
        Host.Users.Add(new User("1111", "ADMIN"));
        Host.PaymentTypes.AddRange(new[] { Cash, new PaymentType("SailPlay баллы"), new PaymentType("SailPlay скидка") });
        Host.Products.AddRange(new[] { Coffee, new Product("Гость SailPlay", GuestProductSku, 0) });
        SailPlay.Users.Add(new UserData { Id = 1, Name = "Анна", Phone = Phone, Card = Card, Points = 500 });
        SailPlay.Promocodes.Add(new Promocode { Number = "SALE10", CanBeApplied = true, DiscountPercent = 10 });
        SailPlay.Promocodes.Add(new Promocode { Number = "OLD", DiscountPercent = 50 });
        SailPlay.Tags["Visible"] = new() { new Tag { TagValue = "VIP" } };
        SailPlayServer.Current = SailPlay;
        // Redirected before the plug-in is created so that its start-up output also lands in Log.
        Console.SetOut(Log);
        _plugin = new SailPlayPlugin(Host, Host);
    }

    protected static T Resolve<T>() => PluginContext.Container.Resolve<T>();

    /// <summary>
    /// An order of two coffees: 400
    /// </summary>
    protected IOrder NewOrder(bool delivery = false, string originName = null)
    {
        var order = Host.CreateOrder(delivery, originName);
        Host.AddProduct(order, Coffee, 2);
        return order;
    }

    protected static void Configure(Action<SailPlayPluginConfig> change)
    {
        // Changes the same object that Get returns, then calls Save, which writes the file and
        // publishes the new config on Changed.
        var configuration = Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
        var config = configuration.Get();
        change(config);
        configuration.Save(config);
    }

    protected static decimal Paid(IOrder order, string paymentType) =>
        order.Payments.Where(payment => payment.Type.Name == paymentType).Sum(payment => payment.Sum);

    public void Dispose()
    {
        // Disposing the plug-in before the console is restored keeps its shutdown output in Log
        // rather than the real console.
        _plugin.Dispose();
        Console.SetOut(_console);
        File.WriteAllText(ConfigPath, _config);
    }
}
