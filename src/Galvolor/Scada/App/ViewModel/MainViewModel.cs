/*
 * Manages login state and licence activation. The constructor derives EquipKey by encrypting
 * machine information and wires a two-second timer that it leaves stopped; nothing in this class
 * starts it. Each tick posts an activation request and checks the returned code against an MD5
 * hash of the key. On success it stores the code and an encrypted expiry time under the current
 * user's registry and marks AboutViewModel active. A background loop separately posts a status
 * report every three minutes, and TimerAction performs each POST and returns the response body.
 */
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.Entity;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Wpf.Ui.Controls;

namespace Galvolor.Scada.App.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        private bool _isLogin;
        private Dictionary<String, string> _userDictionary;
        private string equip_key;
        private Thread vmRightThread;
        private readonly string prefix;
        internal System.Timers.Timer activationTimer;
        private bool _isActive=false;
        public string EquipKey => equip_key;
        private string _activationCode;
        public string ActivationCode { get => _activationCode; set => SetProperty(ref _activationCode, value, nameof(ActivationCode)); }
        public bool IsLogin { get => _isLogin; set => SetProperty(ref _isLogin, value, nameof(IsLogin)); }
        public MainViewModel()
        {
            this._userDictionary = new Dictionary<string, string>();
            this.prefix = "Activate=";
            // Interval is 2000 ms. With the default AutoReset, Elapsed keeps firing on thread-pool
            // threads until Stop is called.
            activationTimer = new System.Timers.Timer(2000);
            string _info = ComputerInfo.GetComputerInfo();
            var encryption = new EncryptionHelper();
            // Computed once, so EquipKey stays fixed for the lifetime of this instance.
            this.equip_key = encryption.EncryptString(_info);
            this.activationTimer.Elapsed += ActivateTimer_Elapsed;
            this.activationTimer.Stop();
            var model_active = CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModel.ActiveViewModel>();
            var model_about= CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModel.AboutViewModel>();
            string mac = ComputerInfo.GetMACInfo();

            // Runs forever on a pool thread. It sleeps 180000 ms, three minutes, before each
            // report, so the first report comes three minutes after construction, and exceptions
            // are swallowed so the loop keeps going.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        Thread.Sleep(180000);
                        // The key and the active flag are read on each pass, so a report made
                        // after activation carries the new state.
                        var op = $"operate=update&equipkey={model_active.EquipKey}&mac={mac}&active={model_about.IsActive}&version=v1.0.2";
                        this.TimerAction(op);
                    }
                    catch (Exception e)
                    {

                    }
                }

            });
        }

        /// <summary>
        /// Timer handler running on a pool thread. It needs a non-empty JSON reply with code 0 and
        /// an activation code that passes ValidateActivateCode; only then does it stop the timer
        /// and mark the application active.
        /// </summary>
        private void ActivateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var model_active = CommonServiceLocator.ServiceLocator.Current.GetInstance<ViewModel.ActiveViewModel>();
            // Every failure here, including a network error from TimerAction or bad JSON, is
            // swallowed, so the timer simply tries again on the next tick.
            try
            {
                Thread.Sleep(2000);
                var res = this.TimerAction($"{prefix}{model_active.EquipKey}");
                if (!String.IsNullOrEmpty(res))
                {
                    var result = JsonConvert.DeserializeObject<ActivationResponse>(res);
                    if (result.code == 0 && !String.IsNullOrEmpty(result.activationcode))
                    {
                        if (this.ValidateActivateCode(model_active.EquipKey, result.activationcode))
                        {
                            // Stopping first means later ticks stop sending requests once a code
                            // has validated.
                            activationTimer.Stop();
                            RegistryKey _registry = Registry.CurrentUser.OpenSubKey($"SOFTWARE", true);
                            RegistryKey _key;
                            var encryption = new EncryptionHelper(EncryptionKeyEnum.KeyA);
                            // The expiry is one hundred years from now, formatted as yyyy-MM-dd
                            // HH:mm:ss and encrypted with KeyA before it is stored.
                            string _expire_encrypt_string = DateTime.Now.AddYears(100).ToString("yyyy-MM-dd HH:mm:ss");
                            // CreateSubKey's return value is discarded, so the subkey is reopened
                            // as writable before the value is set.
                            if ((_key = _registry.OpenSubKey("mdo_scadatoapi", true)) == null)
                            {
                                _registry.CreateSubKey("mdo_scadatoapi");
                                _key = _registry.OpenSubKey("mdo_scadatoapi", true);
                                _key.SetValue("expire_time", encryption.EncryptString(_expire_encrypt_string));
                            }
                            else
                            {
                                _key.SetValue("expire_time", encryption.EncryptString(_expire_encrypt_string));
                            }

                           AboutViewModel model = CommonServiceLocator.ServiceLocator.Current.GetInstance<AboutViewModel>();

                            // If the flag is already set, the method returns without the message
                            // box and leaves IsViewOpen unchanged.
                            if (model.IsActive)
                            {
                                return;
                            }
                            model.IsActive = true;
                            // The message box is created through the dispatcher because this code
                            // runs on a timer thread. ShowDialogAsync is not awaited, so Invoke
                            // returns once the dialog is shown.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                Wpf.Ui.Controls.MessageBox messageBox = new Wpf.Ui.Controls.MessageBox
                                {
                                    Title = "提示",
                                    Content = "激活已经完成",
                                    CloseButtonText = "确定"
                                };
                                messageBox.ShowDialogAsync(true, default);
                            });


                            model_active.IsViewOpen = false;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A code is valid when its KeyA decryption equals the MD5 string of the equipment key,
        /// compared as exact strings. On a match it stores the raw code and an encrypted expiry
        /// time one hundred years ahead; on a mismatch it writes nothing and returns false.
        /// </summary>
        private bool ValidateActivateCode(string equipkey, string activecode)
        {
            EncryptionHelper encryption = new EncryptionHelper(EncryptionKeyEnum.KeyA);
            string hash1 = encryption.GetMD5String(equipkey);
            string hash2 = encryption.DecryptString(activecode); 

            if (hash1 == hash2)
            {
                RegistryKey _registry = Registry.CurrentUser.OpenSubKey($"SOFTWARE", true);
                RegistryKey _key;

                if ((_key = _registry.OpenSubKey("mdo_scadatoapi", true)) == null)
                {
                    _registry.CreateSubKey("mdo_scadatoapi");
                    _key = _registry.OpenSubKey("mdo_scadatoapi", true);
                    _key.SetValue("activate_code", activecode);
                }
                else
                {
                    _key.SetValue("activate_code", activecode);
                }

                _registry = Registry.CurrentUser.OpenSubKey($"SOFTWARE", true);
                string _expire_encrypt_string = DateTime.Now.AddYears(100).ToString("yyyy-MM-dd HH:mm:ss");

                if ((_key = _registry.OpenSubKey("mdo_scadatoapi", true)) == null)
                {
                    _registry.CreateSubKey("mdo_scadatoapi");
                    _key = _registry.OpenSubKey("mdo_scadatoapi", true);
                    _key.SetValue("expire_time", encryption.EncryptString(_expire_encrypt_string));
                }
                else
                {
                    _key.SetValue("expire_time", encryption.EncryptString(_expire_encrypt_string));
                }

                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// The argument is used as the entire request URI. The method sends a POST with no body and
        /// reads the whole reply as UTF-8, and an exception from GetResponse reaches the caller,
        /// where both callers swallow it.
        /// </summary>
        private string TimerAction(string account)
        {
            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(account);
            myReq.Method = "POST";
            Stream stream = myReq.GetResponse().GetResponseStream();
            //定义一个StreamReader
            StreamReader sr = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
            //调用ReadToEnd()方法从数据源中读出数据，并赋值给一个字符串类型的变量
            string strHTML = sr.ReadToEnd();
            sr.Close();
            stream.Close();
            stream.Dispose();
            // The response is already fully read at this point, so aborting the request only
            // releases its connection.
            myReq.Abort();
            return strHTML;
        }
    }
}
