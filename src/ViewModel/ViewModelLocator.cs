/*
 * Keeps one shared MainViewModel and one shared DetailViewModel in static fields. Each is created
 * on first read through either its static or its instance property, so every caller gets the same
 * object. The Clear methods call Cleanup and drop the reference, and the next read builds a fresh
 * one.
 */
namespace Doubaner.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        private static MainViewModel _mainViewModel;
        public static MainViewModel MainViewModelStatic
        {
            get
            {
                if (_mainViewModel == null)
                {
                    CreateMainViewModel();
                }
                return _mainViewModel;
            }
        }

        /// <summary>
        /// An instance property over the static one, for bindings that need an instance member.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get
            {
                return MainViewModelStatic;
            }
        }

        public static void ClearMainViewModel()
        {
            // The field is used without a null check, so the view model must exist when this is
            // called; after a Clear, only a read or a Create makes it exist again.
            _mainViewModel.Cleanup();
            _mainViewModel = null;
        }

        /// <summary>
        /// Does nothing when an instance already exists, so repeated calls keep the same object.
        /// </summary>
        public static void CreateMainViewModel()
        {
            if (_mainViewModel == null)
            {
                _mainViewModel = new MainViewModel();
            }
        }

        private static DetailViewModel _detailViewModel;
        public static DetailViewModel DetailViewModelStatic
        {
            get
            {
                if (_detailViewModel == null)
                {
                    CreateDetailViewModel();
                }
                return _detailViewModel;
            }
        }

        public DetailViewModel DetailViewModel
        {
            get
            {
                return DetailViewModelStatic;
            }
        }

        public static void ClearDetailViewModel()
        {
            _detailViewModel.Cleanup();
            _detailViewModel = null;
        }

        public static void CreateDetailViewModel()
        {
            if (_detailViewModel == null)
            {
                _detailViewModel = new DetailViewModel();
            }
        }
    }
}
