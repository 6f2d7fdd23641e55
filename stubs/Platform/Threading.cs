// Stand-in for Silverlight's System.Windows.Threading and Deployment on Windows Phone 7.1:
// Deployment.Current.Dispatcher is the one UI thread, and DispatcherTimer ticks on it.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        internal Dispatcher()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        /// <summary>
        /// BeginInvoke returns nothing here, whereas Silverlight's Dispatcher.BeginInvoke returns a
        /// DispatcherOperation for the queued call.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            _queue.Add(action);
        }

        internal int Pending
        {
            get { return _queue.Count; }
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        internal void Invoke(Action action)
        {
            if (CheckAccess())
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { action(); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
        }

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // As on the phone: the app's UnhandledException sees it first; left unhandled,
                    // the app ends.
                    var args = new ApplicationUnhandledExceptionEventArgs(e, false);
                    Application.Current?.RaiseUnhandledException(args);
                    if (!args.Handled)
                    {
                        Console.Error.WriteLine("Unhandled exception, the app ends: " + e);
                        Environment.Exit(1);
                    }
                }
            }
        }
    }

    public class DispatcherTimer
    {
        // Running timers are kept here so that they are not collected while they run.
        private static readonly HashSet<DispatcherTimer> Running = new HashSet<DispatcherTimer>();
        private Timer _timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer timer = null;
            timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (_timer == timer)
                    Tick?.Invoke(this, EventArgs.Empty);
            }));
            _timer = timer;
            lock (Running)
                Running.Add(this);
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            lock (Running)
                Running.Remove(this);
        }
    }
}
