/*
 * Sets up the phone application and its lifecycle. The constructor hooks the global exception
 * handler, loads the XAML and builds the root frame. The frame only becomes RootVisual after its
 * first navigation, so the splash screen stays up until a page is ready. The launch handler starts
 * Service and the closing handler calls Service.Closing. Activation and deactivation do nothing
 * here. With a debugger attached, the frame-rate counter is shown, idle detection is off, and
 * navigation failures and unhandled exceptions break into the debugger.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Doubaner.Phone;

using WillMob.Stat;

namespace Doubaner
{
    public partial class App : Application
    {
        /// <summary>
        /// DetailViewModel puts this value into both request URLs as the isbn path segment. A null
        /// value gives an empty segment, because string concatenation and string.Format both treat
        /// null as empty.
        /// </summary>
        public static string Code;

        /// <summary>
        /// 提供对电话应用程序的根框架的轻松访问。
        /// </summary>
        /// <returns>电话应用程序的根框架。</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public App()
        {
            // 全局处理未捕获的异常。
            UnhandledException += Application_UnhandledException;

            // 标准 Silverlight 初始化
            InitializeComponent();

            // Phone 特定的初始化
            InitializePhoneApplication();
            
            // 显示当前的图形配置文件计数器。
            if (Debugger.IsAttached)
            {
                // 显示当前帧速率计数器。
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Turning off user idle detection keeps the app from being suspended while the
                // device sits idle during a debugging session.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        // 启动应用程序时执行的代码(例如从“开始”)
        // 在此代码在应用程序重新激活时不执行
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Deactivation has no matching call, so this start-up runs only on a fresh launch and
            // its counterpart runs only in Application_Closing.
            Service.Startup("YOUR_WILLMOB_APP_ID", "1.0", 5000);
        }

        // 激活应用程序时执行的代码(置于前台)
        // 在首次启动应用程序时不执行此代码
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // 停用应用程序时执行的代码(发送到后台)
        // 在应用程序关闭时不执行此代码
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // 应用程序关闭(例如，用户点击“后退”)时要执行的代码
        // 在停用应用程序时不执行此代码
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // This call runs only on a real close, such as Back from the first page.
            Service.Closing();
        }

        // 导航失败时要执行的代码
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Outside a debugger the failure gets no further handling here.
            if (Debugger.IsAttached)
            {
                // 导航已失败；中断到调试程序中
                Debugger.Break();
            }
        }

        // 出现未处理的异常时要执行的代码
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // e.Handled is never set, so without a debugger the exception keeps its default
            // handling.
            if (Debugger.IsAttached)
            {
                // 出现未处理的异常；强行进入调试程序
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // 避免双重初始化
        private bool phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            // This guard makes a second call a no-op, so the frame and its event hookups are
            // created once.
            if (phoneApplicationInitialized)
                return;

            // 创建框架但先不设置 RootVisual；这将使
            // 启动画面保持活动状态，直到应用程序准备好
            // 呈现。
            RootFrame = new PhoneApplicationFrame();
            // The indicator is bound to the frame before any page navigates, so pages can use
            // GlobalIndicator.Instance as soon as they load.
            GlobalIndicator.Instance.Initialize(RootFrame);
            // Unlike NavigationFailed, this handler removes itself after the first navigation.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // 处理导览失败
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // 确保不再次运行初始化
            phoneApplicationInitialized = true;
        }

        // 不要将任何其他项初始化到 InitializePhoneApplication 中
        // (除非添加了强制初始应用程序屏幕的
        // 初始化的启动屏幕协定)
        // 在首次导航之后完成。改为将所有其他初始化
        // 添加到此方法中
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // The check skips a redundant assignment when RootVisual is already the frame.
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // 取消注册导览事件，使其不会为初始化导览之后
            // 发生的导览调用
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
