/*
 * Search page that takes a typed or scanned code and, when online, puts it in App.Code and
 * navigates to DetailPage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Doubaner.Phone;

namespace Doubaner.Views
{
    public partial class SearchPage : PhoneApplicationPage
    {

        public SearchPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Clears the book and comments on the shared detail view model each time this page is
            // reached, so a previous result is not left in it.
            ViewModel.ViewModelLocator.DetailViewModelStatic.Book = null;
            ViewModel.ViewModelLocator.DetailViewModelStatic.Comments = null;
            // Runs on every arrival, so a code that the scanner left in the box is searched as
            // soon as the page is shown again.
            Search();
            base.OnNavigatedTo(e);
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            Search();
        }

        private void Search()
        {
            if (!string.IsNullOrEmpty(txtCode.Text))
            {
                NetworkStatusProvider networkStatusProvider = new NetworkStatusProvider();
                if (networkStatusProvider.IsConnected)
                {
                    App.Code = txtCode.Text;
                    // Cleared before leaving, so coming back to this page does not search the same
                    // code again.
                    txtCode.Text = string.Empty;
                    NavigationService.Navigate(new Uri("/Views/DetailPage.xaml", UriKind.Relative));
                }
                else
                {
                    // Offline: shows a message asking the user to check the network connection,
                    // and the code stays in the box.
                    MessageBox.Show("查询过程需要联网，请检查您的网络连接。");
                }
            }
        }

        private void iBtnScan_Click(object sender, EventArgs e)
        {
            txtCode.Text = string.Empty;
            txtDesc.Text = string.Empty;
            // On success the code is written to the box and GoBack is called; on return,
            // OnNavigatedTo runs Search with it. Both callbacks go through the dispatcher before
            // touching controls.
            WP7.ScanBarCode.BarCodeManager.StartScan(barCode =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    txtCode.Text = barCode;
                    NavigationService.GoBack();
                }));
            }, ex =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On failure, asks the user to scan again.
                    txtDesc.Text = @"扫描失败，请重试！";
                }));
            }, null);
        }

    }
}
