/*
 * Code-behind for a page that only loads its markup and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// ApiManagePage.xaml 的交互逻辑
    /// </summary>
    public partial class ApiManagePage : Page
    {
        public ApiManagePage()
        {
            InitializeComponent();
        }
    }
}
