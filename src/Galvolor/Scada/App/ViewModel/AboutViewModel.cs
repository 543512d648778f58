/*
 * Decides once, when the view model is built, whether the product is active. It decrypts an expiry
 * time from the current user's registry and compares it with the local clock; the value is not
 * refreshed later.
 */
using Galvolor.Scada.App.Common;
using Microsoft.Win32;
using System;

namespace Galvolor.Scada.App.ViewModel
{
    /// <summary>
    /// 关于页：显示激活状态
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        private bool _isActive;

        /// <summary>
        /// 是否已激活：读取 MainViewModel 激活成功后写入注册表的到期时间，未到期才为 true
        /// </summary>
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value, nameof(IsActive)); }

        public AboutViewModel()
        {
            IsActive = ReadActiveState();
        }

        /// <summary>
        /// 读取 HKCU\SOFTWARE\mdo_scadatoapi 的 expire_time（KeyA 加密），与当前时间比较
        /// </summary>
        private static bool ReadActiveState()
        {
            try
            {
                // A missing key gives null, so expire is null and the result is false; decryption
                // or other failures also end as false through the catch.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\mdo_scadatoapi"))
                {
                    string expire = key?.GetValue("expire_time") as string;
                    if (string.IsNullOrEmpty(expire))
                    {
                        return false;
                    }
                    string time = new EncryptionHelper(EncryptionKeyEnum.KeyA).DecryptString(expire);
                    // Parsing uses the current culture, and an expiry equal to the current time
                    // counts as expired.
                    return DateTime.TryParse(time, out DateTime expireTime) && expireTime > DateTime.Now;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
