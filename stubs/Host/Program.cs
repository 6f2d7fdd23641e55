// The phone's part, and no more: loads the app as the Windows Phone runtime does, creates App on
// the UI thread, raises Launching, navigates the root frame to the start page that the app's
// manifest names, then reads touch input as lines and prints the screen as text after each:
//   type <name> <text> | tap <name or app-bar text> | swipe <panorama name> | back |
//   camera <picture file> | wait <seconds>
// Back on the first page, or the end of input: Closing, then Application.Exit, and the program ends.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Host
{
    internal static class Program
    {
        private static PhoneApplicationFrame Frame
        {
            get { return PhoneApplicationFrame.Root; }
        }

        private static int Main()
        {
            var ui = Deployment.Current.Dispatcher;
            var app = Assembly.Load("Doubaner");
            var manifest = XDocument.Load(app.GetManifestResourceStream("Properties/WMAppManifest.xml"));
            var startPage = manifest.Descendants("DefaultTask").Single().Attribute("NavigationPage").Value;
            ProgressIndicator.TextShown += text => Console.WriteLine("  (status bar: " + text + ")");
            ui.Invoke(() =>
            {
                Activator.CreateInstance(app.GetTypes().Single(t => t.IsSubclassOf(typeof(Application))));
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri("/" + startPage, UriKind.Relative));
            });
            Print();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                var words = line.Trim().Split(new[] { ' ' }, 3);
                if (words[0] == "back" && !Frame.CanGoBack)
                    break;
                if (words[0] == "wait")
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                else
                    ui.Invoke(() => Touch(words));
                Print();
            }
            ui.Invoke(() => PhoneApplicationService.Current.RaiseClosing());
            ui.Invoke(() => Application.Current.RaiseExit());
            Console.WriteLine("(the app has closed)");
            return 0;
        }

        private static void Touch(string[] words)
        {
            var page = (PhoneApplicationPage)Frame.Content;
            var target = words.Length > 1 ? page.FindName(words[1]) ?? FindButton(page, words[1]) : null;
            if (target == null && words.Length > 1 && page.ApplicationBar != null)
                target = page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().FirstOrDefault(b => b.Text == words[1]);
            // On the phone, the back button first raises the page's BackKeyPress, which the page
            // can cancel; here back goes straight to Frame.GoBack.
            if (words[0] == "back")
                Frame.GoBack();
            else if (words[0] == "camera" && words.Length > 1)
                PhotoCamera.PictureFile = System.IO.Path.GetFullPath(words[1]);
            else if (words[0] == "type" && target is TextBox)
                ((TextBox)target).Text = words.Length > 2 ? words[2] : "";
            else if (words[0] == "swipe" && target is Panorama)
                ((Panorama)target).SelectedIndex = (((Panorama)target).SelectedIndex + 1) % ((Panorama)target).Items.Count;
            else if (words[0] == "tap" && target is Button)
                ((Button)target).OnClick();
            else if (words[0] == "tap" && target is ApplicationBarIconButton)
                ((ApplicationBarIconButton)target).OnClick();
            else
                Console.WriteLine("  (nothing to do: type <name> <text> | tap <name or app-bar text> | swipe <panorama> | back | camera <picture file> | wait <seconds>)");
        }

        private static object FindButton(FrameworkElement element, string text)
        {
            if (element is Button && Equals(((Button)element).Content, text))
                return element;
            return element.LogicalChildren.Select(child => FindButton(child, text)).FirstOrDefault(found => found != null);
        }

        /// <summary>Waits until the UI thread has nothing queued, then prints the current page.</summary>
        private static void Print()
        {
            var ui = Deployment.Current.Dispatcher;
            do
                ui.Invoke(() => { });
            while (ui.Pending > 0);
            ui.Invoke(() =>
            {
                var page = (PhoneApplicationPage)Frame.Content;
                var screen = new StringBuilder("+-- " + page.GetType().FullName + "\n");
                var indicator = page.GetValue(SystemTray.ProgressIndicatorProperty) as ProgressIndicator;
                var foreground = page.GetValue(SystemTray.ForegroundColorProperty) as System.Windows.Media.Color?;
                // The tray's text shows only when the tray is visible and its foreground is not transparent.
                if (Equals(page.GetValue(SystemTray.IsVisibleProperty), true) && (foreground == null || foreground.Value.A > 0)
                    && indicator != null && indicator.IsVisible && !string.IsNullOrEmpty(indicator.Text))
                    screen.Append("| status bar: " + indicator.Text + "\n");
                Render(page.Content, "| ", screen);
                if (page.ApplicationBar != null && page.ApplicationBar.IsVisible)
                    screen.Append("| app bar: " + string.Join(" ", page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().Select(b => "[" + b.Text + "]")) + "\n");
                lock (MessageBox.Shown)
                {
                    foreach (var message in MessageBox.Shown)
                        screen.Append("| message box: " + message + " [ok]\n");
                    MessageBox.Shown.Clear();
                }
                Console.WriteLine(screen + "+--");
            });
        }

        private static void Render(object element, string indent, StringBuilder screen)
        {
            var framework = element as FrameworkElement;
            if (framework == null)
                return;
            var name = framework.Name == null ? "" : " " + framework.Name;
            string line = null;
            if (element is TextBox)
                line = "TextBox" + name + ": [" + ((TextBox)element).Text + "]";
            else if (element is TextBlock && (name != "" || !string.IsNullOrEmpty(((TextBlock)element).Text)))
                line = "TextBlock" + name + ": " + ((TextBlock)element).Text;
            else if (element is Button)
                line = "Button" + name + ": (" + ((Button)element).Content + ")";
            else if (element is Image)
            {
                var bitmap = ((Image)element).Source as BitmapImage;
                line = "Image" + name + ": " + (bitmap == null ? "none" : bitmap.Bytes != null ? "picture of " + bitmap.Bytes.Length + " bytes" : "from " + bitmap.UriSource);
            }
            else if (element is Panorama)
            {
                var panorama = (Panorama)element;
                var item = (PanoramaItem)panorama.Items[panorama.SelectedIndex];
                screen.Append(indent + "Panorama" + name + ": item " + panorama.SelectedIndex + " of " + panorama.Items.Count + ", " + item.Header + "\n");
                Render(item.Content, indent + "  ", screen);
                return;
            }
            else if (element is ItemsControl)
            {
                var items = ((ItemsControl)element).Items;
                screen.Append(indent + element.GetType().Name + name + ": " + items.Count + " items\n");
                for (int i = 0; i < items.Count; i++)
                {
                    screen.Append(indent + "  #" + (i + 1) + "\n");
                    Render(items[i], indent + "    ", screen);
                }
                return;
            }
            if (line != null)
                screen.Append(indent + line + "\n");
            foreach (var child in framework.LogicalChildren)
                Render(child, line == null ? indent : indent + "  ", screen);
        }
    }
}
