/*
 * Exercises the plug-in's rules through the test host: barcode scans that find no guest, the
 * checkin and order-sending workers, bill-time payments, provisional points, promocode and card
 * checks, and the guards on the nomenclature button. Each test builds a fresh order with NewOrder
 * and drives the host, or resolves a service or worker from the container. Workers are run by
 * calling Elapsed directly, so a single pass happens at a known point in the test. Configure
 * changes settings before the step under test, and the assertions read SailPlay's users, purchases
 * and promocodes or the host's messages and log.
 */
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;
using Plugin.App.Services.SailPlay;
using Plugin.App.Workers;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests : PluginTest
{
    /// <summary>
    /// Key under which the checkin worker looks for a scanned value in the order's external data;
    /// the tests write the guest phone there as if it had been scanned.
    /// </summary>
    private const string CheckinScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

    [Fact]
    public void Scan_OfNoGuest_ShowsWhyAndAttachesNobody()
    {
        var order = NewOrder();

        // "abc" is recognised as neither a phone nor a card, while the phone-shaped value is
        // recognised but no SailPlay user has it yet; each failure produces its own message below.
        Assert.False(Host.ScanBarcode(order, "abc"));
        Assert.False(Host.ScanBarcode(order, "79990000000"));

        // Neither failed scan may leave a customer on the order.
        Assert.Empty(order.CustomerIds);
        Assert.Contains("Ошибка: Значение 'abc' не было определено как телефон или карта.", Host.Messages);
        Assert.Contains("Ошибка: Не удалось получить информацию о госте.", Host.Messages);
    }

    [Fact]
    public void Scan_OfAGuestNotFoundBefore_AsksSailPlayAgain()
    {
        var order = NewOrder();
        // This first scan fails because the user does not exist yet; once the user is added,
        // scanning again must succeed, which shows that an earlier miss is not remembered.
        Host.ScanBarcode(order, "79990000000");
        SailPlay.Users.Add(new UserData { Id = 2, Name = "Борис", Phone = "79990000000" });

        Assert.True(Host.ScanBarcode(order, "79990000000"));
    }

    [Fact]
    public void ChekinWorker_WithTheSameGuestAttached_AddsTheGuestProduct()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        // Writes the same phone the guest was attached with, which is the case where the worker is
        // expected to add the guest product.
        Host.AddOrderExternalData(CheckinScannedValueKey, Phone, false, order, Host.GetDefaultCredentials());

        Resolve<ChekinWorker>().Elapsed();

        // The guest product line must carry the phone as its comment.
        Assert.Equal(Phone, order.Items.Single(item => item.Product.Sku == GuestProductSku).Comment);
    }

    [Fact]
    public void BeforeBill_AddsNoPaymentsWithoutPointsOrCouponOrOnThePayScreen()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        // A guest is attached but there are no points or coupon, so printing the bill must add no
        // payment.
        Host.PrintBill(order);
        Assert.Empty(order.Payments);

        // The bill is cancelled before the second round; now points exist, but the pay screen is
        // current, and that must also add no payment.
        Host.CancelBill(order);
        Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);
        Host.ChangeScreen(new OrderPayScreen());
        Host.PrintBill(order);
        Assert.Empty(order.Payments);
    }

    [Fact]
    public void AddProvisionalPoints_WithoutAGuest_KeepsNone()
    {
        var loyalty = Resolve<ILoyaltySailPlayService>();
        var anonymous = NewOrder();

        // With no guest on the order the points are not held, so reading them back gives zero.
        loyalty.AddProvisionalPoints(1000, anonymous);

        Assert.Equal(0, loyalty.GetProvisionalPoints(anonymous));
    }

    /// <summary>
    /// The three answers of CheckPromocode; the lowercase "sale10" must still come back Ok.
    /// </summary>
    [Theory]
    [InlineData("sale10", LoyaltySailPlayService.PromocodeStatus.Ok)]
    [InlineData("OLD", LoyaltySailPlayService.PromocodeStatus.NotAvailable)]
    [InlineData("NOPE", LoyaltySailPlayService.PromocodeStatus.NotFound)]
    public void CheckPromocode_AnswersItsState(string promocode, LoyaltySailPlayService.PromocodeStatus status) =>
        Assert.Equal(status, Resolve<ILoyaltySailPlayService>().CheckPromocode(promocode));

    /// <summary>
    /// Columns are: delivery order or not, origin name, the three sending switches, and whether a
    /// purchase must reach SailPlay. A hall order with hall sending off is not sent, and a delivery
    /// with no origin is sent only when sending without source is on. Origin "САЙТ" is sent,
    /// "Телефон" is not sent even with every switch on, and "Сайт" is not sent while delivery
    /// sending is off.
    /// </summary>
    [Theory]
    [InlineData(false, null, false, true, false, false)]
    [InlineData(true, null, true, true, false, false)]
    [InlineData(true, null, true, true, true, true)]
    [InlineData(true, "САЙТ", true, true, false, true)]
    [InlineData(true, "Телефон", true, true, false, false)]
    [InlineData(true, "Сайт", true, false, false, false)]
    public void SendOrdersWorker_FollowsHallAndDeliveryRules(bool delivery, string originName, bool hallOrders,
        bool deliveryOrders, bool deliveryWithoutSource, bool sent)
    {
        Configure(config =>
        {
            config.OrderHandlingRule.SendingHallOrders = hallOrders;
            config.OrderHandlingRule.SendingDeliveryOrders = deliveryOrders;
            config.OrderHandlingRule.SendingDeliveryWithoutSource = deliveryWithoutSource;
        });
        var order = NewOrder(delivery, originName);
        // Paying and closing puts the order into the state the worker sends from.
        Host.PayAndClose(order, Cash);

        Resolve<SendOrdersWorker>().Elapsed();

        // Sending shows up as a purchase recorded in SailPlay's purchase list.
        Assert.Equal(sent, SailPlay.Purchases.Any());
    }

    /// <summary>
    /// "8-16" bounds the length, so 7 and 17 digits fail while 16 passes at the top; "12" means
    /// exactly twelve digits; "1234567a" has eight characters and still fails because of the
    /// letter.
    /// </summary>
    [Theory]
    [InlineData("1234567", "8-16", false)]
    [InlineData("1234567890123456", "8-16", true)]
    [InlineData("12345678901234567", "8-16", false)]
    [InlineData("123456789012", "12", true)]
    [InlineData("1234567a", "8-16", false)]
    public void Card_FitsTheConfiguredLengthRange(string value, string range, bool valid) =>
        Assert.Equal(valid, Resolve<IValidateService>().Card(value, range));

    [Fact]
    public void Nomenclature_IsRefusedToACashierOrWhilePluginDisabled()
    {
        // The keypad lambda answers the PIN prompt; "1234" must get the administrator-rights
        // message. The second press, made with the plugin disabled, must get the disabled message,
        // and both messages go to the log.
        Host.Keypad = _ => "1234";
        Host.PressButton("Отправка номенклатуры SailPlay", null);
        Configure(config => config.PluginDisabled = true);
        Host.Keypad = _ => "1111";
        Host.PressButton("Отправка номенклатуры SailPlay", null);

        Assert.Contains("Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора.", Log.ToString());
        Assert.Contains("Для отправки номенклатуры необходимо включить плагин SailPlay в конфигурации.", Log.ToString());
    }

    [Fact]
    public void PluginDisabled_StopsHandlersAndWorkers()
    {
        var order = NewOrder();
        // Prepares the same checkin data as the worker test, so only the disabled flag can explain
        // why no guest is attached.
        Host.AddOrderExternalData(CheckinScannedValueKey, Phone, false, order, Host.GetDefaultCredentials());
        Configure(config => config.PluginDisabled = true);

        // With the flag set, the scan handler, the checkin worker and the sending worker must all
        // do nothing.
        Assert.False(Host.ScanBarcode(order, Phone));
        Resolve<ChekinWorker>().Elapsed();
        Assert.Empty(order.CustomerIds);

        Host.PayAndClose(order, Cash);
        Resolve<SendOrdersWorker>().Elapsed();
        Assert.Empty(SailPlay.Purchases);
    }
}
