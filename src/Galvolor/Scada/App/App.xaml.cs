/*
 * Builds the main window first so later errors have a place to show, then resolves the node and
 * API view models in order around the start of collection, and shows the window last; exit
 * disposes the Application instance.
 */
using Galvolor.Scada.App.ViewModel;
using System.Windows;

namespace Galvolor.Scada.App
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class ScadaApp : System.Windows.Application
    {
        /// <summary>
        /// 启动：加载配置并连接设备，开始采集，开启Web API
        /// </summary>
        private void ScadaApp_Startup(object sender, StartupEventArgs e)
        {
            // The cast throws if the Locator resource holds another type.
            ViewModelLocator locator = (ViewModelLocator)Resources["Locator"];
            // 主窗口先建好，加载配置时的异常显示在它的消息条上
            MainWindow = new MainWindow();
            // 加载配置文件并连接所有设备
            _ = locator.NodeManageViewModel;
            // 轮询与订阅采集
            Base.Application.Instance().Collect();
            // 读取接口地址并开启Web API
            _ = locator.ApiManageViewModel;
            MainWindow.Show();
        }

        /// <summary>
        /// 退出：销毁所有设备
        /// </summary>
        private void ScadaApp_Exit(object sender, ExitEventArgs e)
        {
            Base.Application.Instance().Dispose();
        }
    }
}
