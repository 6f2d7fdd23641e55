/*
 * Loads a book's details and reviews for the code in App.Code. Each request URL is sent through
 * WebRequestMaker with a 30-second timeout. Success handlers read the response to a string, parse
 * it with XmlParser and assign the result on the UI thread. The progress indicator is shown while
 * a request runs and cleared when it finishes. Results are written to
 * ViewModelLocator.DetailViewModelStatic, so the page bound to that instance sees them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Doubaner.Core;
using Doubaner.Model;
using Doubaner.Phone;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;


namespace Doubaner.ViewModel
{
    public class DetailViewModel : ViewModelBase
    {

        #region 属性
        private Book _book;
        public Book Book
        {
            get{ return _book; }
            set
            {
                _book = value;
                this.RaisePropertyChanged("Book");
            }
        }

        private ObservableCollection<Comment> _comments;
        public ObservableCollection<Comment> Comments
        {
            get { return _comments; }
            set
            {
                _comments = value;
                this.RaisePropertyChanged("Comments");
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// 获取图书详细资料
        /// </summary>
        public void GetBookDetail()
        {
            // App.Code is inserted without encoding. A null code produces ".../isbn/?apikey=...".
            var url = "http://api.douban.com/book/subject/isbn/" + App.Code + "?apikey=YOUR_API_KEY";
            WebRequestMaker request = new WebRequestMaker();
            GlobalIndicator.Instance.Set("查找中...", true, true);
            // Success passes the response stream to GetBookDetailCompleted. Timeout or failure
            // calls GetBookDetailFailed.
            request.StartWithTimeout(url, TimeSpan.FromSeconds(30), GetBookDetailCompleted, GetBookDetailFailed);
        }



        public void GetBookDetailCompleted(Stream stream)
        {
            // The indicator is hidden before parsing, so a parse exception leaves no progress
            // shown.
            GlobalIndicator.Instance.Set("", false, false);
            string strXml;
            // Disposing the reader also closes the response stream.
            using (StreamReader reader = new StreamReader(stream))
            {
                 strXml = reader.ReadToEnd();
            }
           
            var book = XmlParser.GetBook(strXml);

            DispatcherHelper.BeginInvokeOnUIThread(() =>
            {
                // The parsed book goes to the static locator instance rather than to this object.
                ViewModelLocator.DetailViewModelStatic.Book = book;
            });
        }



        public void GetBookDetailFailed()
        {
            DispatcherHelper.BeginInvokeOnUIThread(() =>
            {
                // "未找到..." stays up for three seconds, then a one-shot timer clears the indicator.
                GlobalIndicator.Instance.Set("未找到...", true, true);
                DispatcherTimerHelper.On(TimeSpan.FromSeconds(3),() =>
                {
                    GlobalIndicator.Instance.Set("", false, false);
                });
            });
        }

        
        /// <summary>
        /// 获取短评
        /// </summary>
        public void GetBookComments()
        {
            // The request asks for at most 20 reviews, starting at index 1.
            var url = string.Format("http://api.douban.com/book/subject/isbn/{0}/reviews?start-index=1&max-results=20&apikey=YOUR_API_KEY", App.Code);
            WebRequestMaker request = new WebRequestMaker();
            GlobalIndicator.Instance.Set("获取评论中...", true, true);
            // Failure reuses GetBookDetailFailed, so a failed review fetch also shows "未找到...".
            request.StartWithTimeout(url, TimeSpan.FromSeconds(30), GetBookCommentsCompleted, GetBookDetailFailed);
        }


        /// <summary>
        /// 解析评论
        /// </summary>
        /// <param name="stream"></param>
        public void GetBookCommentsCompleted(Stream stream)
        {
            GlobalIndicator.Instance.Set("", false, false);
            string strXml;
            using (StreamReader reader = new StreamReader(stream))
            {
                strXml = reader.ReadToEnd();
            }

            var comments = XmlParser.GetComments(strXml);

            DispatcherHelper.BeginInvokeOnUIThread(() =>
            {
                // Once Comments is non-null, DetailPage stops asking for reviews again.
                ViewModelLocator.DetailViewModelStatic.Comments = comments;
            });
        }
        #endregion
    }
}
