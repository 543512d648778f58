/*
 * View model for the equipment and node tree. It loads the saved configuration through the shared
 * Application singleton, shows that object's equipment list as the tree's items, and records which
 * tree entry is selected. Commands route tree selection, XML import and export, deletion and the
 * opening of the equipment and node editor windows. Changes go through Application, which holds
 * the equipment list; the delete commands then rewrite the config file by serializing the whole
 * list. SelectedNode sets CurrentEquipment and CurrentNode, which the delete and editor commands
 * act on, so a tree selection has to come before them.
 */
using CommonServiceLocator;
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.Pages;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace Galvolor.Scada.App.ViewModel
{
    public class NodeManageViewModel : ViewModelBase
    {
        private SnackbarService snackbarService;
        private readonly Logger logger;
        /// <summary>
        /// Shared singleton that holds the equipment list; changes are made through it and not
        /// through TreeItems.
        /// </summary>
        private Galvolor.Scada.App.Base.Application application;

        private ObservableCollection<Equipment> treeItems;

        /// <summary>
        /// Constructed by the container registered in ViewModelLocator, which supplies the Logger.
        /// </summary>
        public NodeManageViewModel(Logger _log)
        {
            logger = _log;
            snackbarService = ServiceLocator.Current.GetInstance<SnackbarService>();
            application = Galvolor.Scada.App.Base.Application.Instance();
            // The config is loaded and connections opened only when the config file exists; a load
            // or connect failure is shown in a snackbar and does not stop construction.
            if (File.Exists(Common.Constant.config))
            {
                try
                {
                    application.LoadConfig(null);
                    TreeItems = application.EquipList;
                    application.Connect();
                }
                catch (Exception ex)
                {
                    snackbarService.Show(ex.Message, "异常", Wpf.Ui.Controls.ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                }
            }
            // Assigned again after the block, so TreeItems is set when the file is missing or when
            // loading threw partway.
            TreeItems = application.EquipList;
        }

        /// <summary>
        /// Refers to the same collection object as application.EquipList; SetProperty compares with
        /// Equals, so assigning the same list again raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<Equipment> TreeItems
        {
            get => treeItems;
            set => SetProperty(ref treeItems, value, "TreeItems");
        }

        /// <summary>
        /// These four methods pass the change to Application and do not rewrite the config file,
        /// unlike the delete commands.
        /// </summary>
        public void AddEquip(Equipment equipment)
        {
            application.AddEquipment(equipment);
        }

        public void UpdateEquip(Equipment equipment)
        {
            application.UpdateEquipment(equipment);
        }

        /// <summary>
        /// The node is attached by the equipment's name, so the lookup in Application depends on
        /// that name.
        /// </summary>
        public void AddNode(Equipment equip, Node node)
        {
            application.AddNode(equip.Name, node);
        }

        public void UpdateNode(Node node)
        {
            application.UpdateNode(node);
        }

        private short currentNodeType;
        /// <summary>
        /// 0 是root节点，1 是设备，2 是节点
        /// </summary>
        public short CurrentNodeType
        {
            get => currentNodeType;
            set => SetProperty(ref currentNodeType, value, "CurrentNodeType");
        }

        private Equipment currentEquipment;
        /// <summary>
        /// 当前选中的设备
        /// </summary>
        public Equipment CurrentEquipment
        {
            get => currentEquipment;
            set => SetProperty(ref currentEquipment, value, "CurrentEquipment");
        }

        private Node currentNode;
        /// <summary>
        /// 当前选中的节点
        /// </summary>
        public Node CurrentNode
        {
            get => currentNode;
            set => SetProperty(ref currentNode, value, "CurrentNode");
        }


        /// <summary>
        /// Each command getter builds a new command object on every read; the wrapped method gets
        /// the command parameter as object.
        /// </summary>
        public System.Windows.Input.ICommand SelectedNodeCommand
        {
            get
            {
                return new AnotherCommandImplementation(SelectedNode);
            }
        }

        public System.Windows.Input.ICommand ImportXml
        {
            get
            {
                return new AnotherCommandImplementation(ImportXmlConfig);
            }
        }

        public System.Windows.Input.ICommand ExportXml
        {
            get
            {
                return new AnotherCommandImplementation(ExportXmlConfig);
            }
        }

        public System.Windows.Input.ICommand DeleteEquip
        {
            get
            {
                return new AnotherCommandImplementation(DeleteEquipment);
            }
        }

        public System.Windows.Input.ICommand DeleteNode
        {
            get
            {
                return new AnotherCommandImplementation(DeleteEquipmentNode);
            }
        }


        public System.Windows.Input.ICommand AddEquipCommand
        {
            get
            {
                return new AnotherCommandImplementation(AddEquipment);
            }
        }

        public System.Windows.Input.ICommand AddAndEditNodeCommand
        {
            get
            {
                return new AnotherCommandImplementation(OpenAddNode);
            }
        }

        /// <summary>
        /// 左侧菜单栏选中节点
        /// </summary>
        /// <param name="e"></param>
        private void SelectedNode(object e)
        {
            // The type of the selected item sets the mode: an Equipment gives 1, a Node gives 2,
            // and anything else, such as the root or null, gives 0 and clears both selections.
            if (e is Equipment)
            {
                CurrentNodeType = 1;
                CurrentEquipment = (Equipment)e;
                CurrentNode = null;
            }
            else if (e is Node)
            {
                CurrentNodeType = 2;
                // If no equipment's Nodes contains this node, FirstOrDefault below returns null
                // and CurrentEquipment is left null.
                CurrentNode = (Node)e;
                // 选中节点时同时选中其所属设备
                CurrentEquipment = application.EquipList.FirstOrDefault(x => x.Nodes.Contains(CurrentNode));
            }
            else
            {
                CurrentNodeType = 0;
                CurrentNode = null;
                CurrentEquipment = null;
            }
            
        }

        /// <summary>
        /// 导入本地数据到config.xml
        /// </summary>
        /// <param name="e"></param>
        private void ImportXmlConfig(object e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = "Xml文件|*.xml";
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    // The chosen file is loaded first and copied over the working config file only
                    // once it has loaded, so a file that fails to load leaves the config as it was.
                    application.LoadConfig(fileDialog.FileName);
                    // Passing true overwrites an existing config file.
                    File.Copy(fileDialog.FileName, Common.Constant.config, true);
                    // Assigned after the load so the tree shows the list that was just loaded.
                    TreeItems = application.EquipList;
                }
                catch (Exception ex)
                {
                    snackbarService.Show(ex.Message, "导入", Wpf.Ui.Controls.ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                }
            }
        }

        private void ExportXmlConfig(object e)
        {
            //导出本地备份到指定位置
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Xml文件|*.xml";
            saveFileDialog.FileName = "config";
            saveFileDialog.DefaultExt = ".xml";
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Writes the equipment list as a list of Equipment to the chosen path only;
                    // the working config file is not changed. FileMode.Create empties an existing
                    // file before writing.
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Equipment>));
                    using (FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                    {
                        serializer.Serialize(fileStream, application.GetEquipmentList());
                    }
                }
                catch (Exception ex)
                {
                    snackbarService.Show(ex.Message, "备份", Wpf.Ui.Controls.ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                }
            }
        }

        private async void DeleteEquipment(object e)
        {
            //删除设备
            MessageBox box = new MessageBox
            {
                Title = "提醒",
                Content = $"确定删除设备:{CurrentEquipment.Name}?",
                PrimaryButtonText = "确定",
                CloseButtonText = "取消",
            };
            var res = await box.ShowDialogAsync();
            // Nothing changes unless the confirm button is pressed; cancelling or closing the
            // dialog leaves the equipment in place.
            if (res == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                try
                {
                    // The equipment is removed by name, then the remaining list is written over
                    // the config file; if removal throws, the file is not rewritten.
                    application.DeleteEquipment(CurrentEquipment.Name);

                    XmlSerializer serializer = new XmlSerializer(typeof(List<Equipment>));
                    using (FileStream fileStream = new FileStream(Common.Constant.config, FileMode.Create))
                    {
                        serializer.Serialize(fileStream, application.GetEquipmentList());
                    }
                }
                catch (Exception ex)
                {
                    snackbarService.Show(ex.Message, "删除", Wpf.Ui.Controls.ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                }
            }
        }

        private async void DeleteEquipmentNode(object e)
        {
            //删除节点
            MessageBox box = new MessageBox
            {
                Title = "提醒",
                Content = $"确定删除节点:{CurrentNode.Name}?",
                PrimaryButtonText = "确定",
                CloseButtonText = "取消",
            };
            var res = await box.ShowDialogAsync();
            if (res == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                try
                {
                    // A node is found by two names, its equipment's and its own, which is why
                    // SelectedNode also sets CurrentEquipment when a node is selected.
                    application.DeleteNode(CurrentEquipment.Name, CurrentNode.Name);

                    XmlSerializer serializer = new XmlSerializer(typeof(List<Equipment>));
                    using (FileStream fileStream = new FileStream(Common.Constant.config, FileMode.Create))
                    {
                        serializer.Serialize(fileStream, application.GetEquipmentList());
                    }
                }
                catch (Exception ex)
                {
                    snackbarService.Show(ex.Message, "删除", Wpf.Ui.Controls.ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                }
            }
        }
        /// <summary>
        /// 打开编辑设备界面
        /// </summary>
        /// <param name="e"></param>
        private void AddEquipment(object e)
        {
            // The window gets CurrentEquipment as it is now: null after the root is selected, or
            // the parent equipment after a node is selected.
            EquipmentWindow equipmentWindow = new EquipmentWindow(CurrentEquipment);
            // Owner ties the window to the main window; Show does not block, so the tree stays
            // usable while it is open.
            equipmentWindow.Owner = System.Windows.Application.Current.MainWindow;
            equipmentWindow.Show();
        }

        /// <summary>
        /// 打开编辑或添加节点界面
        /// </summary>
        /// <param name="e"></param>
        private void OpenAddNode(object e)
        {
            // Both selections are passed; CurrentNode is null when the root or an equipment is
            // selected.
            NodeWindow nodeWindow = NodeWindow.CreateNodeWindow(CurrentNode, CurrentEquipment);
            nodeWindow.Owner = System.Windows.Application.Current.MainWindow;
            nodeWindow.Show();
        }
    }
}
