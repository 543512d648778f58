/*
 * Editing model behind the node window. It extends Node, so the window binds to the node's own
 * fields plus a few UI flags; Parse copies an existing node in, and ToNode copies the values out
 * to a new Node. The save command checks the fields, adds or updates the node in the Application
 * singleton depending on IsAdd, rewrites the config file from the whole equipment list, then
 * closes the window. When no equipment was given, the save finds the owner by searching every
 * equipment for a node with the same name.
 */
using Galvolor.Scada.App.Base;
using Galvolor.Scada.App.Pages;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows;
using System.Xml.Serialization;
using System.IO;

namespace Galvolor.Scada.App.ViewModel
{
    public class NodeViewModel : Node
    {
        private bool isModbusTcp;
        private Equipment euipment;
        /// <summary>
        /// 是否是ModbusTcp或RTU模式
        /// </summary>
        public bool IsModbus
        {
            get => isModbusTcp;
            set => SetProperty(ref isModbusTcp, value);
        }

        public Equipment Equipment { get => euipment; set => euipment = value; }

        public NodeViewModel(Equipment equipment)
        {
            Equipment = equipment;
            // A null equipment leaves IsModbus false; SaveEquipment then has to find the owning
            // equipment itself.
            if (equipment!=null)
            {
                // Modbus devices address points by number, so ModbusTcp and ModbusRTU force the
                // identifier type to Numeric; other types leave it unchanged.
                IsModbus = Equipment.EquipType == EquipType.ModbusTcp || Equipment.EquipType == EquipType.ModbusRTU;
                if (IsModbus)
                {
                    NodeIdentifierType = NodeIdentifierType.Numeric;
                }
            } 
        }
        
        private bool isAdd;
        /// <summary>
        /// 添加窗口true或更新窗口false
        /// </summary>
        public bool IsAdd
        {
            get => isAdd;
            set {
                // IsUpdate is kept as the inverse of IsAdd and is set first, so both flags agree
                // by the time IsAdd's change is raised. Setting IsUpdate directly does not change
                // IsAdd.
                IsUpdate = !value;
                SetProperty(ref isAdd,value); 
            }
        }

        private bool isUpdate;

        public bool IsUpdate
        {
            get => isUpdate;
            set => SetProperty(ref isUpdate, value);
        }


        public IList<ModbusRegisterType> RegisterTypeItems
        {
            get 
            {
                // Builds a new list of every enum value, in declaration order, on each read, for
                // binding as choices.
                IList<ModbusRegisterType> types = new List<ModbusRegisterType>();
                foreach (ModbusRegisterType item in Enum.GetValues(typeof(ModbusRegisterType)))
                {
                    types.Add(item);
                }
                return types;
            }
        }

        public IList<DataType> DataTypeItems
        {
            get
            {
                IList<DataType> types = new List<DataType>();
                foreach (DataType item in Enum.GetValues(typeof(DataType)))
                {
                    types.Add(item);
                }
                return types;
            }
        }




        public ICommand SaveNodeCommand
        {
            get
            {
                return new AnotherCommandImplementation(SaveEquipment);
            }
        }

        /// <summary>
        /// Copies the fields listed here from the node onto this view model; Equipment, IsModbus
        /// and the add/update flags are left unchanged.
        /// </summary>
        public void Parse(Node node)
        {
            Id = node.Id;
            Name = node.Name;
            Value = node.Value;
            ModbusRegisterType = node.ModbusRegisterType;
            IsCollectSuccess = node.IsCollectSuccess;
            IsArrary = node.IsArrary;//是否开启数组
            DataType = node.DataType;
            IsWritable = node.IsWritable;//是否可写
            ArraryLength = node.ArraryLength;
            NumericIdentifier = node.NumericIdentifier;
            NodeIdentifierType = node.NodeIdentifierType;
            FirstNotTriggerEvent = node.FirstNotTriggerEvent; //首次不触发事件
            StringIdentifier = node.StringIdentifier;
            StringLength = node.StringLength; // String类监控时长度
            CollectDataType = node.CollectDataType; //数据采集转换方式
            Description = node.Description;
            IsSaveLog = node.IsSaveLog;
            DataJob = node.DataJob;
        }

        /// <summary>
        /// Builds a separate Node from the given view model, so the object stored in Application is
        /// never the view model itself; SaveEquipment passes this.
        /// </summary>
        public Node ToNode(NodeViewModel node)
        {
            return new Node() { 
                Id = node.Id,
                Name = node.Name,
                Value = node.Value,
                ModbusRegisterType = node.ModbusRegisterType,
                IsCollectSuccess = node.IsCollectSuccess,
                IsArrary = node.IsArrary,
                DataType = node.DataType,
                IsWritable = node.IsWritable,
                ArraryLength = node.ArraryLength,
                NumericIdentifier = node.NumericIdentifier,
                NodeIdentifierType = node.NodeIdentifierType,
                FirstNotTriggerEvent = node.FirstNotTriggerEvent,
                StringIdentifier = node.StringIdentifier,
                StringLength = node.StringLength,
                CollectDataType = node.CollectDataType,
                Description = node.Description,
                IsSaveLog = node.IsSaveLog,
                DataJob = node.DataJob
            };
        }

        /// <summary>
        /// Private snackbar service; SaveEquipment points it at the node window's own snackbar, so
        /// its messages show in that window.
        /// </summary>
        private Wpf.Ui.ISnackbarService snackbarService = new Wpf.Ui.SnackbarService();

        private void SaveEquipment(object e)
        {
            // The command parameter must be the NodeWindow, because its snackbar becomes the
            // presenter before any message is shown.
            var win = e as NodeWindow;
            snackbarService.SetSnackbarPresenter(win.MessageSnackbar);

            Galvolor.Scada.App.Base.Application appBase = Base.Application.Instance();
            // With no equipment known, the owner is the first equipment in appBase.list that has a
            // node with the same Name, and both loops stop at that match. For example, if devices
            // A and B both hold a node named T1, A is chosen. If no node name matches, euipment
            // stays null.
            if (euipment==null)
            {
                foreach (var item in appBase.list)
                {
                    if (item.Nodes != null)
                    {
                        foreach (var node in item.Nodes)
                        {
                            if (Name == node.Name)
                            {
                                euipment = item;
                                break;
                            }
                        }
                    }
                    if (euipment != null)
                    {
                        break;
                    }
                }
            }
            

            // The checks run in this order; each failure shows a message and returns, so nothing
            // is saved and the window stays open.
            if (string.IsNullOrEmpty(Name))
            {
                snackbarService.Show("名字不能为空", "保存", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                return;
            }
            if (NodeIdentifierType == Base.NodeIdentifierType.String)
            {
                if (string.IsNullOrEmpty(StringIdentifier))
                {
                    snackbarService.Show("字符串标识不能为空", "保存", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                    return;
                }
            }

            // Length is checked only in array mode: an ArraryLength of 0 is rejected when IsArrary
            // is true and ignored when it is false.
            if (IsArrary)
            {
                if (ArraryLength <= 0)
                {
                    snackbarService.Show("监控长度必须大于 0", "保存", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                    return;
                }
            }
            if (DataType == DataType.String)
            {
                // A string point needs a positive length except on OPC UA devices; a point whose
                // device is not known needs it too.
                if (StringLength <= 0 && euipment?.EquipType != EquipType.OpcUa)
                {
                    snackbarService.Show("String类监控长度必须大于 0", "保存", Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                    return;
                }
            }
            
            try
            {
                // IsAdd picks the path: an add puts the copied node under the owner's name, while
                // an update passes the copy to UpdateNode with no equipment name.
                if (IsAdd)
                {
                    //添加
                    appBase.AddNode(euipment.Name, ToNode(this));
                }
                else
                {
                    //更新
                    appBase.UpdateNode(ToNode(this));
                }

                //保存
                XmlSerializer serializer = new XmlSerializer(typeof(List<Equipment>));
                // The config file is rewritten from the whole list after either change;
                // FileMode.Create empties it first.
                using (FileStream fileStream = new FileStream(Common.Constant.config, FileMode.Create))
                {
                    serializer.Serialize(fileStream, appBase.GetEquipmentList());
                }
            }
            catch (System.Exception ex)
            {
                snackbarService.Show("保存", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20), TimeSpan.FromSeconds(5));
                return;
            }

            // Reached only after a successful save; on any failure the method returns earlier and
            // the window stays open.
            win.Close();
            win = null;
        }


    }
}
