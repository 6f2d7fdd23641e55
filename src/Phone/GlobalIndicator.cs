/*
 * Drives the system-tray progress indicator shared by the pages of a phone frame. Initialize
 * creates the indicator and hooks frame navigation, so each page reached gets the same indicator
 * and tray colours, and a shown indicator is hidden as a navigation starts. Callers change IsShow,
 * IsBusy and Text. Each setter stores its value at once and applies it to the page and indicator
 * later through the UI dispatcher, so these setters can be called from any thread. Set writes
 * through Instance, not the object it is called on, so its values reach a page only when
 * Initialize was also run on Instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Doubaner.Phone
{
    public class GlobalIndicator : INotifyPropertyChanged
    {
        /// <summary>
        /// Created by Initialize, or by the Text setter if text is set first; the actions queued by
        /// IsShow and IsBusy read it without a null check.
        /// </summary>
        private ProgressIndicator _mangoIndicator;
        /// <summary>
        /// The page last navigated to, or null when the frame's content was not a
        /// PhoneApplicationPage; the queued setter actions touch the tray only when it is set.
        /// </summary>
        private PhoneApplicationPage _currentPage;

        public void Initialize(PhoneApplicationFrame frame)
        {
            _mangoIndicator = new ProgressIndicator();
            frame.Navigating += new NavigatingCancelEventHandler(frame_Navigating);
            frame.Navigated += new NavigatedEventHandler(OnRootFrameNavigated);
        }

        /// <summary>
        /// Hides a shown indicator whenever the frame begins to leave a page.
        /// </summary>
        void frame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (IsShow)
            {
                IsShow = false;
            }
        }

        private void OnRootFrameNavigated(object sender, NavigationEventArgs e)
        {
            // For non-page content this leaves _currentPage null, so later IsShow and IsBusy
            // changes affect only the indicator and not the tray.
            var page = e.Content as PhoneApplicationPage;
            _currentPage = page;

            if (page != null)
            {
                // The same indicator object is attached to every page, so its text and busy state
                // carry across pages; it is marked visible here regardless of IsShow.
                _mangoIndicator.IsVisible = true;
                page.SetValue(SystemTray.ProgressIndicatorProperty, _mangoIndicator);
                page.SetValue(SystemTray.OpacityProperty, 0.6);
                page.SetValue(SystemTray.BackgroundColorProperty,
                              Color.FromArgb(255, 0, 0, 0));
                page.SetValue(SystemTray.ForegroundColorProperty,
                              Color.FromArgb(255, 255, 255, 255));
            }
        }

        /// <summary>
        /// Created on first read of Instance and kept in the static field from then on.
        /// </summary>
        private static GlobalIndicator _instance;

        public static GlobalIndicator Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GlobalIndicator();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Writes Text, then IsShow, then IsBusy; each queues its own dispatcher action in that
        /// order, so the tray visibility from IsBusy (isBusy || isShow) is the one left in effect.
        /// Example: Set("x", false, true) first queues the tray hidden, then queues it shown with
        /// the busy animation.
        /// </summary>
        public void Set(string text, bool isShow, bool isBusy)
        {
            Instance.Text = text;
            Instance.IsShow = isShow;
            Instance.IsBusy = isBusy;
        }

        private bool _isShow;

        public bool IsShow
        {
            get
            {
                return _isShow;
            }
            set
            {
                // Stored before dispatching, so the getter and the action queued by IsBusy see the
                // new value.
                _isShow = value;
                // The lambda captures value, so each queued action applies the value from its own
                // call even if the setter runs again before the action does.
                Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_currentPage != null)
                    {
                        _currentPage.SetValue(SystemTray.IsVisibleProperty, value);
                    }
                    _mangoIndicator.IsVisible = value;
                }));
            }
        }

        private bool _isBusy;

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This also shows the whole status bar while busy, and keeps it shown while
                    // IsShow is set.
                    if (_currentPage != null)
                    {
                        // _isShow is read when this action runs, not when IsBusy was set.
                        _currentPage.SetValue(SystemTray.IsVisibleProperty, value || _isShow);
                    }
                    // Busy is shown as an indeterminate progress animation.
                    _mangoIndicator.IsIndeterminate = value;
                }));
            }
        }

        public string Text
        {
            set
            {
                // Text may be set before Initialize, so the indicator is created here to give the
                // queued action an object to write to.
                if (_mangoIndicator == null)
                {
                    _mangoIndicator = new ProgressIndicator();
                }
                Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _mangoIndicator.Text = value;
                }));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
    }
}
