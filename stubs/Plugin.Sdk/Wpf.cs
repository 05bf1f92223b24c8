// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Wpf): the container, validators, dialogs,
// the admin check and the router window of a plug-in's screens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Windows;
using Autofac;
using FluentValidation;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        /// <summary>Set by the plug-in's start.</summary>
        public static IContainer Container { get; set; }
    }
}

namespace Plugin.Sdk.Wpf.Validators
{
    /// <summary>11 digits starting with 7 or 8, an optional leading +.</summary>
    public class PhoneValidator : AbstractValidator<string>
    {
        public PhoneValidator() => RuleFor(value => value).NotEmpty().Matches(@"^\+?[78]\d{10}$");
    }

    /// <summary>6 to 20 digits.</summary>
    public class CardNumberValidator : AbstractValidator<string>
    {
        public CardNumberValidator() => RuleFor(value => value).NotEmpty().Matches(@"^\d{6,20}$");
    }
}

namespace Plugin.Sdk.Wpf.Controls
{
    public enum StatusPanelState
    {
        Success,
        Warning
    }
}

namespace Plugin.Sdk.Wpf.Interfaces
{
    public class DiagnosticItem
    {
        public string Name { get; set; }
        public bool Success { get; set; }
    }

    public interface IDialogService
    {
        void ShowNotification(string title, string message, string buttonText);
        void ShowDiagnostics(string title, string message, string buttonText, Func<IEnumerable<DiagnosticItem>> getItems);
    }

    public interface IDialogNotifyService
    {
        /// <summary>Barcodes scanned while a plug-in window is open.</summary>
        IObservable<string> BarcodeScanned { get; }
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    using Interfaces;

    /// <summary>Dialogs, written to the log: WPF windows do not run here.</summary>
    public class DialogService : IDialogService, IDialogNotifyService
    {
        private readonly ILogger _logger;

        public DialogService(ILogger logger) => _logger = logger;

        public IObservable<string> BarcodeScanned { get; } = new Subject<string>();

        public void ShowNotification(string title, string message, string buttonText) =>
            _logger.Information("[Dialog] {Title}: {Message} [{Button}]", title, message, buttonText);

        public void ShowDiagnostics(string title, string message, string buttonText, Func<IEnumerable<DiagnosticItem>> getItems) =>
            _logger.Information("[Dialog] {Title}: {Message} {Items} [{Button}]", title, message,
                getItems().Select(item => $"{item.Name}: {(item.Success ? "OK" : "ошибка")}").ToList(), buttonText);
    }
}

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        public const string AdminPermission = "ADMIN";

        /// <summary>Asks for a PIN on the host's keypad; true when that user is an administrator.</summary>
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var operations = PluginContext.Container.Resolve<IOperationService>();
            var credentials = operations.AuthenticateByPin(viewManager.ShowKeypadDialog("Введите пин-код администратора"));
            return credentials != null && operations.CheckPermission(credentials, AdminPermission);
        }
    }
}

namespace Plugin.Sdk.Wpf.ViewModels
{
    using Interfaces;

    /// <summary>
    /// A plug-in window that shows the view of its router's current view model and publishes what a
    /// keyboard-wedge scanner types into it, up to Enter, on the container's IDialogNotifyService.
    /// </summary>
    public class AppRouterScreen : IScreen
    {
        public AppRouterScreen()
        {
            View = new Window { Width = 800, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            Router.CurrentViewModel.Subscribe(viewModel =>
            {
                var view = ViewLocator.Current.ResolveView(viewModel);
                if (view != null)
                    view.ViewModel = viewModel;
                View.Content = view;
            });

            var scanned = new StringBuilder();
            View.PreviewTextInput += (_, args) =>
            {
                if (args.Text != "\r")
                {
                    scanned.Append(args.Text);
                    return;
                }

                ((IObserver<string>)PluginContext.Container.Resolve<IDialogNotifyService>().BarcodeScanned).OnNext(scanned.ToString());
                scanned.Clear();
            };
        }

        public RoutingState Router { get; } = new();

        public Window View { get; }
    }
}
