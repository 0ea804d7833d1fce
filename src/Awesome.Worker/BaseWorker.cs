using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Runs Elapsed every interval on a timer thread between Start and Stop, one run at a time:
    /// a tick that comes while the previous run is still working is skipped.
    /// </summary>
    public abstract class BaseWorker
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private int _running;

        protected BaseWorker(string name, TimeSpan interval, bool autoStart, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
            _timer = new Timer(OnTick);
            if (autoStart)
            {
                Start();
            }
        }

        protected ILogger Logger { get; }

        public void Start()
        {
            _timer.Change(_interval, _interval);
            Logger.Information("Worker {Name} started, interval {Interval}", _name, _interval);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            Logger.Information("Worker {Name} stopped", _name);
        }

        public abstract void Elapsed();

        private void OnTick(object state)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }

            try
            {
                Elapsed();
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }
    }
}
