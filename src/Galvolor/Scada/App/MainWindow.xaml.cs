/*
 * InitializeComponent must run first so that RootSnackbar exists when it is handed to the
 * SnackbarService from the service locator.
 */
using CommonServiceLocator;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace Galvolor.Scada.App
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : FluentWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // 设备管理页的消息显示在主窗口的消息条上
            ServiceLocator.Current.GetInstance<SnackbarService>().SetSnackbarPresenter(RootSnackbar);
        }
    }
}
