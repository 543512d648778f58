/*
 * Code-behind for a page with an equipment tree. A mouse press in the tree looks for the equipment
 * under the pointer and makes it the current equipment of the page's view model. A press that
 * misses an item's text, icon or border also clears the tree's visual selection. The page's
 * DataContext must be a NodeManageViewModel.
 */
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// NodeManagePage.xaml 的交互逻辑
    /// </summary>
    public partial class NodeManagePage :Page
    {

        public NodeManagePage()
        {
            InitializeComponent();
            // Tree items select themselves on a click and mark it handled, so handled clicks are taken too.
            EquipmentTree.AddHandler(MouseDownEvent, new MouseButtonEventHandler(TreeView_MouseDown), true);
        }

        private void NodeManagePage_Loaded(object sender, RoutedEventArgs e)
        {



        }



        private void TreeView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Until some item has been selected, presses in the tree do nothing.
            if (EquipmentTree.SelectedItem == null)
                return;
            if (!(e.OriginalSource is System.Windows.Controls.TextBlock) && !(e.OriginalSource is Wpf.Ui.Controls.SymbolIcon) && !(e.OriginalSource is Border))
            {
                // Selecting and then deselecting the first top-level container moves the selection
                // onto it and clears it. The item that was highlighted before loses its highlight,
                // and the tree ends with no selected item.
                TreeViewItem item = EquipmentTree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                if (item != null)
                {
                    item.IsSelected = true;
                    item.IsSelected = false;
                }
            }
            // The walk starts at the clicked element's parent and climbs the visual tree. The
            // first ancestor whose DataContext is an Equipment wins. If none is found, the loop
            // ends when the parent is null and the current equipment stays as it was.
            if (e.OriginalSource is FrameworkElement element)
            {
                DependencyObject depObj = element;
                do
                {
                    depObj = VisualTreeHelper.GetParent(depObj);
                    if (depObj is FrameworkElement frameworkElement) 
                    {
                        if (frameworkElement.DataContext is Galvolor.Scada.App.Base.Equipment)
                        {
                            // This is a direct cast, so the page's DataContext must be a
                            // NodeManageViewModel.
                            var viewModel = (NodeManageViewModel)this.DataContext; 
                            viewModel.CurrentEquipment = frameworkElement.DataContext as Galvolor.Scada.App.Base.Equipment;
                            break;
                        }
                    }
                   
                } while (depObj!= null);
            }
        }
    }
}
