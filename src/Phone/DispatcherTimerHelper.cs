/*
 * Runs an action once after a delay, using a DispatcherTimer that stops itself after its first
 * tick.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Doubaner.Phone
{
    public class DispatcherTimerHelper
    {
        public static void On(TimeSpan interval,Action action)
        {
            DispatcherTimer timer = new DispatcherTimer()
            {
                Interval = interval
            };
            timer.Tick += (s, args) =>
            {
                // Stop comes after the action, so the timer fires once unless the action throws.
                action();
                timer.Stop();
            };

            timer.Start();
        }


        /// <summary>
        /// The timer is created inside a queued dispatcher call, so this method can be used from a
        /// background thread. The interval is counted from when the UI thread runs the queued code,
        /// not from this call.
        /// </summary>
        public static void OnWithDispatcher(TimeSpan interval, Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                DispatcherTimer timer = new DispatcherTimer()
                {
                    Interval = interval
                };
                timer.Tick += (s, args) =>
                {
                    action();
                    timer.Stop();
                };

                timer.Start();
            });
        }
    }
}
