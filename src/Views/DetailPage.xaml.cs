/*
 * Starts loading book details 300 ms after the page is built. Reviews load only when the user
 * reaches the fourth panorama item and none have arrived yet.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Doubaner.ViewModel;
using Doubaner.Phone;

namespace Doubaner.Views
{
    public partial class DetailPage : PhoneApplicationPage
    {
        public DetailPage()
        {
            InitializeComponent();

            // The short delay lets the constructor return first, so the request starts from a
            // timer tick on the UI thread.
            DispatcherTimerHelper.On(TimeSpan.FromMilliseconds(300), () =>
            {
                ViewModelLocator.DetailViewModelStatic.GetBookDetail();
            });
        }

        private void panoramaMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Comments stays null until a response is parsed. Returning to item 3 before then
            // starts another request.
            if (panoramaMain.SelectedIndex == 3 && ViewModelLocator.DetailViewModelStatic.Comments == null)
            {
                DispatcherTimerHelper.On(TimeSpan.FromMilliseconds(300), () =>
                {
                    ViewModelLocator.DetailViewModelStatic.GetBookComments();
                });
            }
        }
    }
}
