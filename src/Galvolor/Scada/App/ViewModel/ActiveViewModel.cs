using CommonServiceLocator;

namespace Galvolor.Scada.App.ViewModel
{
    /// <summary>
    /// 激活窗口
    /// </summary>
    public class ActiveViewModel : ViewModelBase
    {
        private bool _isViewOpen = true;

        /// <summary>
        /// 本机的设备码（MainViewModel 的 EquipKey，用到时才取，MainViewModel 的构造函数会解析本类）
        /// </summary>
        public string EquipKey => ServiceLocator.Current.GetInstance<MainViewModel>().EquipKey;

        /// <summary>
        /// 激活窗口是否打开：绑定到窗口的 IsEnabled，为 false 时窗口关闭
        /// </summary>
        public bool IsViewOpen { get => _isViewOpen; set => SetProperty(ref _isViewOpen, value, nameof(IsViewOpen)); }
    }
}
