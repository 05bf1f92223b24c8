/*
 * Drives the plug-in's WPF view models without a window: IViewService navigates the router of a
 * bare IScreen, and each test fetches the current view model, sets its value and runs its commands
 * as a user would. InputViewModel serves the checkin, registration, new-card and promocode
 * dialogs, and its StatusMessage carries the answer. A successful step is expected to move the
 * router on to LoyaltyViewModel, which the tests confirm through Current. Host fills two
 * parameters of each navigation call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using Xunit;
using Product = Resto.Front.Api.Host.Product;

namespace Plugin.App.Tests;

/// <summary>
/// One test a screen job: the screens' models on a plain IScreen, as the plug-in's window holds them.
/// </summary>
public class ScreenTests : PluginTest
{
    /// <summary>
    /// A new instance is created for each test, because xUnit constructs the test class once per
    /// test.
    /// </summary>
    private readonly Screen _screen = new();
    private readonly IViewService _viewService;

    public ScreenTests() => _viewService = Resolve<IViewService>();

    /// <summary>
    /// Minimal IScreen whose RoutingState holds the navigation stack that the view service pushes
    /// onto.
    /// </summary>
    private sealed class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }

    /// <summary>
    /// Fails the test unless the router's current view model is a T, and returns it typed.
    /// </summary>
    private T Current<T>() => Assert.IsType<T>(_screen.Router.GetCurrentViewModel());

    private string Apply(string value)
    {
        var input = Current<InputViewModel>();
        input.Value = value;
        // Subscribing is what runs a ReactiveCommand's observable; without it, Execute would not
        // apply the value.
        input.ApplyCommand.Execute().Subscribe();
        // Read right after the command runs, so it holds the answer to this value.
        return input.StatusMessage;
    }

    [Fact]
    public void GuestCheckin_AttachesAGuestByCardOrExplains()
    {
        var order = NewOrder();
        _viewService.NavigateToGuestCheckin(_screen, Host, Host, order, null);

        // The failed attempt leaves the dialog in place; the card then attaches "Анна", marks the
        // order as checked in by hand with the string "True", and moves on to loyalty.
        Assert.Equal("Значение 'abc' не было определено как телефон или карта.", Apply("abc"));
        Apply(Card);

        Assert.Equal("Анна", Host.GetClientById(order.CustomerIds.Single()).Name);
        Assert.Equal("True", Host.GetOrderExternalData(order)["sailplay.checkinbyhand"]);
        Current<LoyaltyViewModel>();
    }

    [Fact]
    public void Registration_AddsANewGuestToTheOrder()
    {
        var order = NewOrder();
        _viewService.NavigateToRegistrationDialog(_screen, Host, Host, order, null);

        Apply("79031112233");

        // The new user is expected under Id 2, and the order's client must get the phone as its
        // only phone.
        Assert.Equal(2, SailPlay.Users.Single(user => user.Phone == "79031112233").Id);
        Assert.Equal("79031112233", Host.GetClientById(order.CustomerIds.Single()).Phones.Single().Value);
        Current<LoyaltyViewModel>();
    }

    [Fact]
    public void NewCard_IsIssuedToTheOrdersGuest()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        _viewService.NavigateToNewCardDialog(_screen, Host, Host, order, null);

        // The card is issued to the order's guest, who is SailPlay.Users[0].
        Assert.Equal("Карта 87654321 выдана гостю.", Apply("87654321"));
        Assert.Equal("87654321", SailPlay.Users[0].Card);
    }

    [Fact]
    public void Promocode_IsAddedAndTheAnswerShown()
    {
        var order = NewOrder();
        _viewService.NavigateToAnonymousPromocode(_screen, Host, Host, order);
        var input = Current<InputViewModel>();
        var shown = new List<string>();
        // WhenAnyValue emits the current value at once, so the first entry is null from before the
        // apply; the list then proves there was exactly one change.
        input.WhenAnyValue(model => model.StatusMessage).Subscribe(shown.Add);

        Apply("SALE10");

        Assert.Equal(new[] { null, "Промокод SALE10 был добавлен." }, shown);
        // The coupon is stored in the order's external data in the case it was typed.
        Assert.Equal("SALE10", Host.GetOrderExternalData(order)["sailplay.coupons"]);
    }

    [Fact]
    public void Loyalty_KeepsPointsWithinTheMaximum()
    {
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        _viewService.NavigateToLoyalty(_screen, Host, Host, order);
        var loyalty = Current<LoyaltyViewModel>();
        decimal shown = -1;
        // Records every Points value the model publishes, starting from -1 so a missing emission
        // is visible.
        loyalty.WhenAnyValue(model => model.Points).Subscribe(points => shown = points);

        // 1000 points are asked for, but the maximum is 200, and the model must clamp both its
        // value and what it publishes to that.
        loyalty.Points = 1000;
        loyalty.ApplyPointsCommand.Execute().Subscribe();

        Assert.Equal(200, loyalty.PointsMax);
        Assert.Equal(200, shown);

        // Clearing SailPlayServer.Current and changing the order set up the next apply to fail;
        // the error handler passed to Subscribe keeps that failure from throwing in the test, and
        // the host must show the message.
        SailPlayServer.Current = null;
        Host.AddProduct(order, Coffee, 1);
        loyalty.ApplyPointsCommand.Execute().Subscribe(_ => { }, _ => { });

        Assert.Contains("Ошибка: Не удалось применить баллы.", Host.Messages);
    }

    [Fact]
    public void Preference_WithModifiers_IsAddedWithTheChosenOne()
    {
        // Latte carries syrup as its modifier, and the promocode's marketing action alias "1004"
        // matches latte's code, so the loyalty screen offers exactly one preference.
        var syrup = new Product("Сироп", "2001", 30);
        var latte = new Product("Латте", "1004", 250, syrup);
        Host.Products.AddRange(new[] { latte, syrup });
        SailPlay.Promocodes.Add(new Promocode
        {
            Number = "LATTE", CanBeApplied = true, UserId = 1,
            PossibleMarketingAction = { new MarketingAction { Id = 8, Name = "Латте в подарок", Alias = "1004" } }
        });
        var order = NewOrder();
        Host.ScanBarcode(order, Phone);
        _viewService.NavigateToLoyalty(_screen, Host, Host, order);

        var preference = Assert.Single(Current<LoyaltyViewModel>().Preferences);
        _viewService.NavigateToModifyChangeDialog(_screen, preference, Host.GetGroupModifiers(latte));
        // Choosing syrup must add latte with syrup as its only modifier and return to loyalty.
        Current<ModifiersViewModel>().AddCommand.Execute(syrup).Subscribe();

        Assert.Same(syrup, Assert.Single(order.Items.Single(item => item.Product == latte).Modifiers));
        Current<LoyaltyViewModel>();
    }

    [Fact]
    public void QuickCheckin_OnAScreen_AttachesTheGuestAndLeadsToLoyalty()
    {
        var order = NewOrder();

        // The value "SPQ1" must be handled, attach the fixture's guest and navigate the screen to
        // loyalty.
        Assert.True(Resolve<IQuickCheckinService>().TryHandleAndNavigate("SPQ1", order, Host, Host, _screen));

        Assert.Equal("Анна", Host.GetClientById(order.CustomerIds.Single()).Name);
        Current<LoyaltyViewModel>();
    }
}
