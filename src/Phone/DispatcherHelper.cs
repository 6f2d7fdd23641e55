/*
 * Runs an action on the UI dispatcher, either right away when possible or always queued.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Doubaner.Phone
{
    public class DispatcherHelper
    {
        /// <summary>
        /// On the UI thread the action runs at once, before this method returns. From any other
        /// thread it is queued and runs later.
        /// </summary>
        public static void BeginInvokeOnUIThread(Action action)
        {
            Dispatcher dispatcher = Deployment.Current.Dispatcher;

            if (!dispatcher.CheckAccess())
            {
                Deployment.Current.Dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// The action is queued even when called on the UI thread, so it runs only after the
        /// current UI work finishes.
        /// </summary>
        public static void BeginInvokeOnUIThreadAtEndOfQueue(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
