/*
 * Edit-dialog view model for one device; it inherits every Equipment field so the dialog binds to
 * them directly. Parse copies an existing Equipment in for editing, and the enum-backed item lists
 * feed the selectors. SaveEquipCommand checks the fields required by the device type, then hands a
 * detached copy from ToEquipment to NodeManageViewModel as either an add or an update. It then
 * rewrites the whole device list to the config file as XML and closes the window. IsAdd decides
 * between add and update and has to be set by the caller, because nothing here sets it.
 */
using Galvolor.Scada.App.Base;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace Galvolor.Scada.App.ViewModel
{
    public class EquipmentViewModel : Equipment
    {
        private bool _isAdd = false;
        private string _windowTitle = string.Empty;
        /// <summary>
        /// The presenter is attached on each save, because the window is only known from the
        /// command parameter.
        /// </summary>
        private ISnackbarService _snackbarService = new SnackbarService();

        public EquipmentViewModel():base()
        {
            // This runs right after the base constructor, so Name reflects only what the base
            // sets. A later Parse call does not change the title.
            if (!String.IsNullOrEmpty(this.Name))
            {
                this.WindowTitle = "编辑";
            }
            else
            {
                this.WindowTitle = "新增";
            }
        }

        /// <summary>
        /// 转换设备信息为视图模型
        /// </summary>
        /// <param name="eq"></param>
        public void Parse(Equipment eq)
        {
            // The copy is done field by field: a property added to Equipment must also be added
            // here and in ToEquipment, or it is lost when a device is edited.
            this.Id = eq.Id;
            this.Name = eq.Name;
            this.Description = eq.Description;
            this.EquipType = eq.EquipType;
            this.IP = eq.IP;
            this.Port = eq.Port;
            this.RefreshInterval = eq.RefreshInterval;
            this.IsUserToken = eq.IsUserToken;
            this.UserName = eq.UserName;
            this.Password = eq.Password;
            this.HighLowBit = eq.HighLowBit;
            this.Capacity = eq.Capacity;
            this.MemoryName = eq.MemoryName;
            this.SerialPort = eq.SerialPort;
            this.StopBits = eq.StopBits;
            this.SlaveId = eq.SlaveId;
            this.BaudRate = eq.BaudRate;
            this.Parity = eq.Parity;
            this.IniFilePath = eq.IniFilePath;
            this.Section = eq.Section;
        }

        /// <summary>
        /// 转换设备信息为实体对象
        /// </summary>
        /// <param name="eq"></param>
        /// <returns></returns>
        public Equipment ToEquipment(EquipmentViewModel eq)
        {
            // Builds a new Equipment, so the stored object is never this view model. The source is
            // passed as a parameter, but the save command passes this.
            return new Equipment()
            {
                Id = eq.Id,
                Name = eq.Name,
                Description = eq.Description,
                EquipType = eq.EquipType,
                IP = eq.IP,
                Port = eq.Port,
                RefreshInterval = eq.RefreshInterval,
                IsUserToken = eq.IsUserToken,
                UserName = eq.UserName,
                Password = eq.Password,
                HighLowBit = eq.HighLowBit,
                Capacity = eq.Capacity,
                MemoryName = eq.MemoryName,
                SerialPort = eq.SerialPort,
                StopBits = eq.StopBits,
                SlaveId = eq.SlaveId,
                BaudRate = eq.BaudRate,
                Parity = eq.Parity,
                IniFilePath = eq.IniFilePath,
                Section = eq.Section
            };
        }


        /// <summary>
        /// Raises no change notification; it only selects the add or update branch when saving.
        /// </summary>
        public bool IsAdd { get => _isAdd; set => _isAdd = value; }
        public string WindowTitle { get => _windowTitle; set => SetProperty(ref _windowTitle, value, nameof(WindowTitle)); }
        /// <summary>
        /// Rebuilt on every get from all values of the enum, in declaration order.
        /// </summary>
        public EquipType[] EquipmentTypeItems => Enum.GetValues(typeof(EquipType)).Cast<EquipType>().ToArray();
        public string[] HighLowBitItems => new[] { "大端序", "小端序" };
        public Parity[] ParityItems => Enum.GetValues(typeof(Parity)).Cast<Parity>().ToArray();
        public StopBits[] StopBitsItems => Enum.GetValues(typeof(StopBits)).Cast<StopBits>().ToArray();
        /// <summary>
        /// Each read of this property returns a new command instance.
        /// </summary>
        public ICommand SelectIniFilePath => new AnotherCommandImplementation(e =>
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            openFileDialog.Filter = "INI文件(*.ini)|*.ini";
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            // A path from the dialog that no longer exists leaves IniFilePath unchanged.
            if (!System.IO.File.Exists(openFileDialog.FileName))
            {
                return;
            }

            IniFilePath = openFileDialog.FileName;


        });

        public ICommand SaveEquipCommand => new AnotherCommandImplementation(e =>
        {
            // The command parameter must be the EquipmentWindow: any other value leaves
            // equipmentWindow null, and the next line then throws outside the try.
            Pages.EquipmentWindow equipmentWindow = e as Pages.EquipmentWindow;
            this._snackbarService.SetSnackbarPresenter(equipmentWindow.MessageSnackbar);
            if (String.IsNullOrEmpty(this.Name))
            {
                this._snackbarService.Show("确认错误", "设备名称不能为空", ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                return;
            }

            // IP and port are required for the default value of EquipType and for the three TCP
            // types. Including the default means an unset type is validated like a network device.
            if (this.EquipType == default(EquipType) || this.EquipType == EquipType.OpcUa || this.EquipType == EquipType.ModbusTcp || this.EquipType == EquipType.FinsTcp)
            {
                if (String.IsNullOrEmpty(this.IP))
                {
                    this._snackbarService.Show("确认错误", "IP地址不能为空", ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                    return;
                }
            }

            if (this.EquipType == default(EquipType) || this.EquipType == EquipType.OpcUa || this.EquipType == EquipType.ModbusTcp || this.EquipType == EquipType.FinsTcp)
            {
                if (this.Port <= 0)
                {
                    this._snackbarService.Show("确认错误", "端口号不合法", ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                    return;
                }
            }


            // Only ModbusRTU requires a serial port; the other serial settings are not checked.
            if (this.EquipType==EquipType.ModbusRTU)
            {
                if (String.IsNullOrEmpty(this.SerialPort))
                {
                    this._snackbarService.Show("确认错误", "串口号不能为空", ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                    return;
                }
            }


            try
            {
                // The node manager is resolved from the service locator at save time, and the new
                // or edited device goes into it before anything is written to disk.
                var model_equip = CommonServiceLocator.ServiceLocator.Current.GetInstance<NodeManageViewModel>();
                if (IsAdd)
                {
                    model_equip.AddEquip(this.ToEquipment(this));
                }
                else
                {
                    model_equip.UpdateEquip(this.ToEquipment(this));
                }



                var app = Base.Application.Instance();
                // FileMode.Create truncates the file, so it always holds exactly the list returned
                // by GetEquipmentList. For example, adding a third device writes all three
                // devices, not only the new one.
                var xmls = new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<Equipment>));
                using (System.IO.FileStream sw = new System.IO.FileStream(Common.Constant.config, System.IO.FileMode.Create))
                {
                    xmls.Serialize(sw, app.GetEquipmentList());
                }
            }
            catch (Exception ex)
            {
                // A failure in add, update or serialization keeps the window open with the
                // message, so the user can correct the input and save again.
                this._snackbarService.Show("添加异常", ex.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                return;
            }

            // Reached only when validation, the list update and the file write all succeed.
            equipmentWindow.Close();
            equipmentWindow = null;

        });

    }
}
