/*
 * View model behind a button that adds one product to an order. Running AddProductCommand starts a
 * pool task that passes the work to the screen view's dispatcher. There the product either goes to
 * the modifier dialog, when it has group modifiers, or is added as one unit for the order's first
 * guest through an edit session. Failures end as an error notice in the front UI, not as
 * exceptions.
 */
using Plugin.Sdk.Wpf;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Serilog;
using Plugin.Sdk.Extensions;

namespace Plugin.App.Wpf.Controls
{
    public class AddProductButtonViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable _disposables;
        private readonly AddProductButton _view;

        public AddProductButtonViewModel(AddProductButton view)
        {
            _view = view;

            AddProductCommand = ReactiveCommand.CreateFromObservable(AddProduct);

            // Subscribing to ThrownExceptions with an empty handler discards command errors, which
            // ReactiveUI would otherwise pass to its default exception handler. The subscription
            // is kept so that Dispose ends it.
            _disposables = new CompositeDisposable
            {
                AddProductCommand.ThrownExceptions
                                 .Subscribe(ex => { })
            };
        }

        /// <summary>
        /// Must be set before the command runs, because Action and AddOrderItem take the screen,
        /// order, services and credentials from it.
        /// </summary>
        [Reactive]
        public AddProductItem Product { get; set; }

        public ReactiveCommand<Unit, Unit> AddProductCommand { get; }

        /// <summary>
        /// The task only queues Action on the thread pool. StartAsync completes when that task
        /// finishes and signals on RxApp.MainThreadScheduler.
        /// </summary>
        private IObservable<Unit> AddProduct() =>
            Observable.StartAsync(() => Task.Factory.StartNew(Action), RxApp.MainThreadScheduler);

        public void Dispose()
        {
            _disposables?.Dispose();
        }

        private void Action()
        {
            // When Screen is not an AppRouterScreen nothing happens. Otherwise AddOrderItem runs
            // synchronously on that screen view's dispatcher thread.
            var screen = Product.Screen as AppRouterScreen;
            screen?.View.Dispatcher.Invoke(AddOrderItem);
        }

        private void AddOrderItem()
        {
            try
            {
                // http://architecture.resto.ru/operationService/code-sample/add-order-product-item
                if (Product.Order == null) return;
                if (Product.OperationService == null) return;

                var product = Product.OperationService.GetProductById(Product.Id);
                // Takes the first guest of the order, or null when the order has no guests, and
                // passes it on to AddOrderProductItem as it is.
                var orderGuestItem = Product.Order.Guests.AsEnumerable().FirstOrDefault();
                var modifiers = Product.OperationService.GetGroupModifiers(product);

                // A product with group modifiers is not added here; the modify dialog is opened
                // for it instead.
                if (modifiers.Any())
                {
                    Product.ViewService.NavigateToModifyChangeDialog(Product.Screen, Product, modifiers);
                }
                else
                {
                    var session = Product.OperationService.CreateEditSession();
                    // The order is read again by id so that the edit session works on the current
                    // order rather than on the object held in Product.
                    var order = Product.OperationService.GetOrderById(Product.Order.Id);

                    // Adds one unit with course Undefined. Nothing changes in the order until
                    // SubmitChanges runs with Product.Credentials.
                    session.AddOrderProductItem(
                        1,
                        product,
                        order,
                        orderGuestItem,
                        null,
                        OrderItemCourse.Undefined);

                    Product.OperationService.SubmitChanges(Product.Credentials, session);
                    Product.OperationService.AddNotificationMessage($"Блюдо '{ product?.Name}' было добавлено.");
                }
            }
            catch (EntityNotFoundException)
            {
                // Not-found, constraint and all other exceptions show the same error notice and
                // are not rethrown.
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
            catch (ConstraintViolationException)
            {
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
            catch (Exception)
            {
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
        }

        /// <summary>
        /// Follows the same steps and error handling as AddOrderItem: null checks, the modifier
        /// dialog when modifiers exist, otherwise one unit for the first guest, then a notice.
        /// </summary>
        private void AddProductWithWaiters()
        {
            try
            {
                // http://architecture.resto.ru/operationService/code-sample/add-order-product-item

                if (Product.Order == null) return;
                if (Product.OperationService == null) return;

                var product = Product.OperationService.GetProductById(Product.Id);
                var orderGuestItem = Product.Order.Guests.AsEnumerable().FirstOrDefault();
                var modifiers = Product.OperationService.GetGroupModifiers(product);

                if (modifiers.Any())
                {
                    Product.ViewService.NavigateToModifyChangeDialog(Product.Screen, Product, modifiers);
                }
                else
                {
                    var session = Product.OperationService.CreateEditSession();
                    var order = Product.OperationService.GetOrderById(Product.Order.Id);

                    session.AddOrderProductItem(
                        1,
                        product,
                        order,
                        orderGuestItem,
                        null,
                        OrderItemCourse.Undefined);

                    Product.OperationService.SubmitChanges(Product.Credentials, session);
                    Product.OperationService.AddNotificationMessage($"Блюдо '{ product?.Name}' было добавлено.");
                }
            }
            catch (EntityNotFoundException)
            {
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
            catch (ConstraintViolationException)
            {
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
            catch (Exception)
            {
                Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
            }
        }
    }
}
