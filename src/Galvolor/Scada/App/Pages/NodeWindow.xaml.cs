/*
 * Builds the node dialog in add or edit mode for a given equipment. CreateNodeWindow reuses one
 * shared window held in a static field and replaces its title and view model on each call. The
 * public constructor instead makes an independent window each time. In edit mode the view model is
 * parsed from the node, and the passed equipment is set again afterward.
 */
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.ViewModel;
using System.ComponentModel;
using System.Windows;

namespace Galvolor.Scada.App.Pages
{
    /// <summary>
    /// NodeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NodeWindow : System.Windows.Window
    {
        /// <summary>
        /// Holds the shared window between calls to CreateNodeWindow; the closing handler resets it
        /// to null.
        /// </summary>
        private static NodeWindow nodeWindow;
        private NodeWindow() 
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Calling this while the shared window is open returns that same instance with a new title
        /// and a new view model. The data it showed before is replaced.
        /// </summary>
        public static NodeWindow CreateNodeWindow(Galvolor.Scada.App.Base.Node node, Galvolor.Scada.App.Base.Equipment equipment) { 
            if (nodeWindow == null) {
                nodeWindow = new NodeWindow();
            }
            if (node == null)
            {
                nodeWindow.Title = "添加节点";
                var viewModel = new NodeViewModel(equipment);
                viewModel.IsAdd = true;
                nodeWindow.DataContext = viewModel;
            }
            else
            {
                nodeWindow.Title = "编辑节点";
                var viewModel = new NodeViewModel(equipment);
                viewModel.Parse(node);
                viewModel.IsAdd = false;
                // Setting the equipment after Parse makes the passed equipment the one the view
                // model ends with.
                viewModel.Equipment = equipment;
                nodeWindow.DataContext = viewModel;
            }
            return nodeWindow;
        }

        public NodeWindow(Galvolor.Scada.App.Base.Node node, Galvolor.Scada.App.Base.Equipment equipment)
        {

            // Unlike the equipment dialog, this loads the markup first and assigns the DataContext
            // afterward.
            InitializeComponent();
            if (node == null)
            {
                this.Title = "添加节点";
                var viewModel = new NodeViewModel(equipment);
                viewModel.IsAdd = true;
                this.DataContext = viewModel;
            }
            else
            {
                this.Title = "编辑节点";
                var viewModel = new NodeViewModel(equipment);
                viewModel.Parse(node);
                viewModel.IsAdd = false;
                viewModel.Equipment = equipment;
                this.DataContext = viewModel;
            }

        }

        /// <summary>
        /// Windows made by the public constructor never match the shared field, so closing them
        /// leaves the field unchanged.
        /// </summary>
        private void NodeWin_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clearing the shared reference when the shared window closes makes the next
            // CreateNodeWindow call build a new window, since a closed window cannot be shown again.
            if (nodeWindow == this)
            {
                nodeWindow = null;
            }
        }
    }
}
