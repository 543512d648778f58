/*
 * Code-behind for the about page: the button click opens a new activation window modelessly, and a
 * hyperlink opens its target URI through the operating system shell rather than inside the page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            ActivePage activePage = new ActivePage();
            activePage.Show();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the hosting navigation from also trying to load the
            // URI.
            e.Handled = true;
        }
    }
}
