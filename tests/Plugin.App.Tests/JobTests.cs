/*
 * Tests drive the plug-in through the in-memory host set up by PluginTest: they make an order,
 * raise a host event such as a scan, bill, payment or annulment, or run a worker's Elapsed by
 * hand, then check the order's state, the fake SailPlay server or the text captured in Log. Every
 * test starts from the same fixture of one guest, Анна, who has 500 points, and a 400 order.
 */
using System.Linq;
using System.Threading;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Workers;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// One test a job of the plug-in.
/// </summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// Both identifiers belong to Анна in the fixture, so either scan finds her, and the order
    /// records which kind of identifier was used.
    /// </summary>
    [Theory]
    [InlineData(Phone, "Phone")]
    [InlineData(Card, "Card")]
    public void Scan_OfAGuestsPhoneOrCard_AttachesTheGuest(string barcode, string checkInType)
    {
        var order = NewOrder();

        Assert.True(Host.ScanBarcode(order, barcode));
        Assert.Equal("Анна", Host.GetClientById(order.CustomerIds.Single()).Name);
        Assert.Equal(checkInType, Host.GetOrderExternalData(order)["sailplay.checkintype"]);
    }

    [Fact]
    public void OrderChange_IsLogged()
    {
        var order = NewOrder();

        // No barcode was scanned, so the order has no guest, and the sum is two coffees at 200.
        Assert.Contains($"[OrderChanged] {order.Number}:{order.Id} ResultSum: 400, Guest: order have no guest", Log.ToString());
    }

    [Fact]
    public void Annul_DeletesThePurchaseInSailPlay()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        Host.PayAndClose(order, Cash);
        // The order must first be sent to SailPlay by the worker so that the annulment has a
        // purchase to delete; afterwards the points are back at the starting 500.
        Resolve<SendOrdersWorker>().Elapsed();

        Host.Annul(order);

        Assert.Empty(SailPlay.Purchases);
        Assert.Equal(500, SailPlay.Users[0].Points);
    }

    [Fact]
    public void LoyaltyButton_IsRemovedWhilePluginDisabled()
    {
        Assert.True(Host.PressButton("Лояльность", NewOrder(true)));
        Assert.DoesNotContain(" ERR]", Log.ToString());

        Configure(config => config.PluginDisabled = true);
        // The sleep lets the plug-in react to the saved configuration before the button captions
        // are read.
        Thread.Sleep(1500);
        Assert.DoesNotContain("Лояльность", Host.ButtonCaptions());

        Configure(config => config.PluginDisabled = false);
        Thread.Sleep(1500);
        Assert.Contains("Лояльность", Host.ButtonCaptions());
    }

    [Fact]
    public void Configurator_RefusesACashiersPin()
    {
        // PIN 1234 belongs to the fixture's user who has no ADMIN permission.
        Host.Keypad = _ => "1234";

        Host.PressButton("Конфигурация SailPlay", null);

        Assert.Contains("Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.", Log.ToString());
    }

    [Fact]
    public void Diagnostics_ListsItsItems()
    {
        // No host payment type is named "Скидка", as the fixture only has "SailPlay скидка", so
        // the discount item is expected to fail while the others pass.
        Configure(config => config.DiscountPaymentTypeName = "Скидка");

        Host.PressButton("Диагностика SailPlay", null);

        Assert.Contains("[\"Плагин включен: OK\", \"Тип оплаты баллами SailPlay: OK\", \"Тип оплаты скидкой SailPlay: ошибка\", \"SailPlay отвечает: OK\"]",
            Log.ToString());
    }

    [Fact]
    public void Nomenclature_IsSentWithAnAdminsPin()
    {
        Host.Keypad = _ => "1111";

        Host.PressButton("Отправка номенклатуры SailPlay", null);

        // Waits up to 5 s for the completion message, since the test does not wait for the sync
        // itself; the SKUs follow the order of Host.Products.
        Assert.True(SpinWait.SpinUntil(() => Host.Messages.Contains("Уведомление: Завершена синхронизация номенклатуры."), 5000));
        Assert.Equal(new[] { "1001", GuestProductSku }, SailPlay.Products.Select(product => product.Sku));
    }

    [Fact]
    public void BeforeBill_PointsAndCouponBecomePayments()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        Resolve<IOrderCouponService>().AddCoupon(order, "SALE10", Host);
        Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);

        Host.PrintBill(order);

        // The coupon's 10 % of 400 gives the 40 discount payment, and the 100 provisional points
        // become a points payment.
        Assert.Equal(100, Paid(order, "SailPlay баллы"));
        Assert.Equal(40, Paid(order, "SailPlay скидка"));
    }

    [Fact]
    public void Bill_PrintsBonusLines()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Card);
        Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);

        var bill = Host.PrintBill(order);

        Assert.Contains("Будет накоплено бонусов: 20.0", bill);
        Assert.Contains("Будет списано бонусов: 100", bill);
        // 400 less the 100 points spent gives 300.
        Assert.Contains("ИТОГО с учетом программы лояльности: 300.0", bill);
    }

    [Fact]
    public void BillCancelled_PutsTheGuestProductBack()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        Host.PrintBill(order);

        Host.CancelBill(order);

        Assert.Equal(Phone, order.Items.Single(item => item.Product.Sku == GuestProductSku).Comment);
    }

    [Fact]
    public void Payments_AreLoggedBeforeTheCheque()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);
        Host.PrintBill(order);

        Host.PayAndClose(order, Cash);

        var line = Log.ToString().Split('\n').Single(l => l.Contains($"Order {order.Number}:{order.Id}, payment types:"));
        Assert.Contains("\"Name\": \"SailPlay баллы\", \"$type\": \"PaymentType\"}, \"Sum\": 100", line);
        // Although the order was paid in cash, the logged line is expected to hold the points
        // payment and not the cash one.
        Assert.DoesNotContain("Наличные", line);
    }

    [Fact]
    public void ChekinWorker_AttachesTheGuestLeftInExternalData()
    {
        var order = NewOrder();
        Host.AddOrderExternalData("lorneno.iikowaiter.checkinscannedvalue", Card, false, order, Host.GetDefaultCredentials());

        Resolve<ChekinWorker>().Elapsed();

        Assert.Equal("Анна", Host.GetClientById(order.CustomerIds.Single()).Name);
        Assert.False(Host.GetOrderExternalData(order).ContainsKey("lorneno.iikowaiter.checkinscannedvalue"));
    }

    [Fact]
    public void SendOrdersWorker_SendsAClosedOrderOnce()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Card);
        Host.PayAndClose(order, Cash);
        var worker = Resolve<SendOrdersWorker>();

        worker.Elapsed();
        worker.Elapsed();

        // 500 starting points plus the 20 accrued; a second send would add again, so the unchanged
        // total and the single log line show the order went out once.
        Assert.Equal(520, SailPlay.Users[0].Points);
        Assert.Equal("True", Host.GetOrderExternalData(order)[$"CheckSent-{order.Id}"]);
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains($"Заказы подлежащие отправке: [\"{order.Number}:"));
    }

    [Fact]
    public void TagsWorker_LogsTheTagsAnew()
    {
        SailPlay.Tags["Visible"].Add(new Tag { TagValue = "Новый" });

        Resolve<TagsWorker>().Elapsed();

        // VIP comes from the fixture and "Новый" was added here, so the log shows both.
        Assert.Contains("Updated list of category Visible tags: [\"VIP\", \"Новый\"]", Log.ToString());
    }

    [Fact]
    public void Loyalty_ListsTheGuestsPreferences()
    {
        SailPlay.Promocodes.Add(new Promocode
        {
            Number = "COFFEE", CanBeApplied = true, UserId = 1,
            PossibleMarketingAction = { new MarketingAction { Id = 7, Name = "Капучино в подарок", Alias = "1001" } }
        });

        // The promocode is tied to user 1, Анна, whom the phone identifies.
        var preference = Assert.Single(Resolve<ILoyaltySailPlayService>().GetPreference(new(UserIdParam.Phone, Phone)));

        Assert.Equal(("Капучино в подарок", "1001", "COFFEE"), (preference.Name, preference.Alias, preference.PromoCode));
    }
}
