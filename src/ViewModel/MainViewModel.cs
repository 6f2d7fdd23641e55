/*
 * Empty view model with no members beyond ViewModelBase.
 */
using System.IO.IsolatedStorage;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using Doubaner.Core;
using Doubaner.Model;

namespace Doubaner.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
        }
    }
}
