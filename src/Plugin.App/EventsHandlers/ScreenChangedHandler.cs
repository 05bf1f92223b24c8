/*
 * Keeps the type name of the current iiko screen in the shared cache under "current-iiko-screen".
 * The name is overwritten on each screen change and never expires, until disposing the handler
 * ends the subscription.
 */
using System;
using JetBrains.Annotations;
using LazyCache;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Запоминает текущий экран iiko
/// </summary>
[Precreation]
public sealed class ScreenChangedHandler : IEventsHandler
{
    private readonly IDisposable _subscription;

    public ScreenChangedHandler([NotNull] INotificationService notificationService, [NotNull] IAppCache appCache)
    {
        _subscription = notificationService.ScreenChanged
            .Subscribe(screen => appCache.Add("current-iiko-screen", screen.GetType().Name, DateTimeOffset.MaxValue));
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }
}
