/*
 * Boots the plugin. The constructor scans the plugin's own assembly and registers the front
 * services, the default credentials, a console logger, an in-memory cache, a configuration backed
 * by a JSON file, the SailPlay client and the service classes in an Autofac container. It stores
 * the container in the static PluginContext.Container and then resolves each type marked with
 * PrecreationAttribute so that those objects exist at once. Other code, including the console
 * host, resolves services from that static container, so it can only do so after the constructor
 * has finished. Dispose disposes the container and the single instances it built.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Clients.SailPlay;
using JetBrains.Annotations;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App;

/// <summary>
/// Плагин SailPlay: собирает контейнер, затем создает обработчики и воркеры
/// </summary>
public sealed class SailPlayPlugin : IFrontPlugin
{
    /// <summary>
    /// Файл конфигурации рядом со сборкой плагина
    /// </summary>
    private const string ConfigFileName = "SailPlayPluginConfig.json";

    public SailPlayPlugin([NotNull] IOperationService operationService, [NotNull] INotificationService notificationService)
    {
        var types = GetLoadableTypes();
        var precreationTypes = types.Where(type => type.IsDefined(typeof(PrecreationAttribute))).ToArray();

        var builder = new ContainerBuilder();
        builder.RegisterInstance(operationService);
        builder.RegisterInstance(notificationService);
        // The default credentials are read once at startup, and every service that takes
        // ICredentials shares them.
        builder.RegisterInstance(operationService.GetDefaultCredentials());
        builder.RegisterInstance<ILogger>(new LoggerConfiguration().WriteTo.Console().CreateLogger());
        builder.RegisterInstance<IAppCache>(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))));
        // The configuration file is looked for in the directory of the plugin assembly.
        builder.RegisterInstance(new RemoteConfigurationService<SailPlayPluginConfig>(
            Path.Combine(Path.GetDirectoryName(typeof(SailPlayPlugin).Assembly.Location), ConfigFileName)));
        builder.RegisterType<SailPlayClient>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<DialogService>().AsImplementedInterfaces().SingleInstance();
        // Every concrete class that implements an interface from the Plugin.App.Interfaces
        // namespace is registered as all of its interfaces, with one shared instance. A new
        // service therefore only needs to implement such an interface to be picked up.
        builder.RegisterTypes(types.Where(type => type.IsClass && !type.IsAbstract
                                                  && type.GetInterfaces().Any(i => i.Namespace == typeof(IViewService).Namespace)).ToArray())
            .AsImplementedInterfaces()
            .SingleInstance();
        // Precreated types are registered as themselves, so the Resolve(type) loop below can find
        // them.
        builder.RegisterTypes(precreationTypes).SingleInstance();

        // The static container is assigned before the precreated types are resolved, so it is
        // already set while they are being built.
        PluginContext.Container = builder.Build();
        foreach (var type in precreationTypes)
            PluginContext.Container.Resolve(type);
    }

    /// <summary>
    /// Останавливает обработчики и воркеры вместе с контейнером
    /// </summary>
    public void Dispose()
    {
        PluginContext.Container.Dispose();
    }

    /// <summary>
    /// Типы сборки, которые удалось загрузить: представления WPF загружаются не везде
    /// </summary>
    private static Type[] GetLoadableTypes()
    {
        try
        {
            return typeof(SailPlayPlugin).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries and are dropped. The types that
            // did load can still be registered.
            return ex.Types.Where(type => type != null).ToArray();
        }
    }
}
