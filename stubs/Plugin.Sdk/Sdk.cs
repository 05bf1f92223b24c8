// Stand-in for the maker's plug-in SDK (Plugin.Sdk): attributes, the handler interface,
// the configuration service and the extensions that a plug-in uses.
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>The plug-in's start creates the marked class at once.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IEventsHandler : IDisposable
    {
    }
}

namespace Plugin.Sdk.Services
{
    /// <summary>The plug-in's configuration, kept here in a local JSON file.</summary>
    public class RemoteConfigurationService<T> where T : class, new()
    {
        private readonly string _path;
        private readonly Subject<T> _changed = new();
        private T _config;

        public RemoteConfigurationService(string path)
        {
            _path = path;
            _config = File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : new T();
        }

        public IObservable<T> Changed => _changed;

        public T Get() => _config;

        public void Save(T config)
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(config, Formatting.Indented));
            _config = config;
            _changed.OnNext(config);
        }
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class SdkExtensions
    {
        /// <summary>Changes the host's progress message; logs instead of throwing.</summary>
        public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, ILogger logger)
        {
            try
            {
                viewManager.ChangeProgressBarMessage(message);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Не удалось изменить сообщение ожидания: {Message}", message);
            }
        }

        /// <summary>As above, skipped once the owner's disposables are disposed.</summary>
        public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, CompositeDisposable disposables, ILogger logger)
        {
            if (!disposables.IsDisposed)
                viewManager.SafeChangeProgressBarMessage(message, logger);
        }

        /// <summary>The logger without error reporting (no error reporting is set up here).</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger;

        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
    }
}
