/*
 * Code-behind for the activation window: loading it starts the activation timer on the shared main
 * view model, disabling it closes it, and hyperlinks open their URI through the shell.
 */
using CommonServiceLocator;
using Galvolor.Scada.App.ViewModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Wpf.Ui.Controls;

namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// ActivePage.xaml 的交互逻辑
    /// </summary>
    public partial class ActivePage : FluentWindow
    {
        public ActivePage()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Window_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsEnabled)
            {
                // The window is dismissed by setting its IsEnabled to false from outside; any
                // change to false closes it.
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The MainViewModel comes from the container set up in ViewModelLocator, so the timer
            // started here belongs to the instance the rest of the app resolves.
            MainViewModel mainViewModel = ServiceLocator.Current.GetInstance<MainViewModel>();
            mainViewModel.activationTimer.Start();
        }
    }
}
