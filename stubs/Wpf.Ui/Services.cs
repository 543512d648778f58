// Stand-in for the services of the WPF-UI library (Wpf.Ui): only what this program calls.
using System;
using Wpf.Ui.Controls;

namespace Wpf.Ui
{
    /// <summary>
    /// 消息条服务
    /// </summary>
    public interface ISnackbarService
    {
        void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

        void Show(string title, string message, ControlAppearance appearance, SymbolIcon icon, TimeSpan timeout);
    }

    /// <summary>
    /// 消息条服务：在设置的显示位置上显示消息，未设置时不显示
    /// </summary>
    public class SnackbarService : ISnackbarService
    {
        private SnackbarPresenter presenter;

        public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
        {
            presenter = contentPresenter;
        }

        public void Show(string title, string message, ControlAppearance appearance, SymbolIcon icon, TimeSpan timeout)
        {
            presenter?.Show(title, message, appearance, icon, timeout);
        }
    }

    /// <summary>
    /// 对话框服务（本程序只注册它）
    /// </summary>
    public class ContentDialogService
    {
    }
}
