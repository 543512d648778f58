/*
 * Opens the equipment dialog in either add or edit mode. With no equipment, it uses a fresh view
 * model flagged as adding. Given an equipment, it fills the view model from that equipment and
 * flags it as editing.
 */
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.ViewModel;
using System.Windows;

namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// EquipmentWindow.xaml 的交互逻辑
    /// </summary>
    public partial class EquipmentWindow :System.Windows.Window
    {
        public EquipmentWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Passing null selects add mode; the parameterless constructor sets no DataContext at all.
        /// </summary>
        public EquipmentWindow(Base.Equipment equipment) 
        {
            if (equipment == null)
            {
                this.Title = "添加设备";
                var viewModel = new EquipmentViewModel();
                viewModel.IsAdd = true;
                this.DataContext = viewModel;


            }
            else
            {
                this.Title = "编辑设备";
                var viewModel = new EquipmentViewModel();
                viewModel.Parse(equipment);
                viewModel.IsAdd = false;
                this.DataContext = viewModel;
            }
            // The DataContext is assigned before the markup loads, so the markup's bindings find
            // the view model as soon as they are created.
            InitializeComponent();
        }
    }
}
