// Stand-in for Awesome.Worker's BaseWorker: a timer that calls Elapsed.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>Calls Elapsed at Start and then every interval, never two at once, logging what it throws.</summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _running = new();
        private readonly string _name;
        private readonly TimeSpan _interval;
        private Timer _timer;

        protected BaseWorker(string name, TimeSpan interval, bool autoStart, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
            if (autoStart)
                Start();
        }

        protected ILogger Logger { get; }

        public void Start()
        {
            Tick(null);
            _timer = new Timer(Tick, null, _interval, _interval);
        }

        public abstract void Elapsed();

        public void Dispose() => _timer?.Dispose();

        private void Tick(object state)
        {
            if (!Monitor.TryEnter(_running))
                return;
            try
            {
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[{WorkerName}] {Message}", _name, ex.Message);
            }
            finally
            {
                Monitor.Exit(_running);
            }
        }
    }
}
