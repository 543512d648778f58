/*
 * Keeps one INI document in memory, loaded in the constructor from the path StringTable gives, or
 * empty when no file exists there. Reads look up keys in a single section whose name comes from
 * StringTable and turn any exception into a fallback value. Writes change the in-memory data first
 * and then rewrite the whole file, reporting success as a bool. Because every method shares
 * iniData, a written value is visible to later reads on the same instance even when saving the
 * file fails.
 */
using App.Strings;
using IniParser;
using System;
using System.IO;

namespace Galvolor.Scada.App.Common
{
    public class ApiUrlHelper
    {
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private string configFilePath;
        /// <summary>
        /// INI文件的解析器
        /// </summary>
        private FileIniDataParser iniParser;
        /// <summary>
        /// INI文件主体
        /// </summary>
        private IniParser.Model.IniData iniData;
        /// <summary>
        /// Api接口主机配置类
        /// </summary>
        public ApiUrlHelper()
        {
            this.configFilePath = StringTable.GetString119();
            this.iniParser = new FileIniDataParser();
            if (File.Exists(configFilePath))
            {
                this.iniData = iniParser.ReadFile(configFilePath);
            }
            else
            {
                // With no file, an empty model is used, so reads fall back until the first
                // successful write creates the file.
                this.iniData = new IniParser.Model.IniData();
            }
        }

        /// <summary>
        /// 读取接口地址 （数据库 -> xml/ini)
        /// </summary>
        /// <returns></returns>
        public string ReadApiUrl()
        {
            try
            {
                // If the lookup throws, for example on an absent section, the StringTable fallback
                // text is returned instead.
                return this.iniData[StringTable.GetString120()][StringTable.GetString121()];
            }
            catch (Exception)
            {
                return StringTable.GetString54();
            }
        }

        /// <summary>
        /// 写入Api接口地址 （数据库 -> ini/xml)
        /// </summary>
        /// <param name="url"></param>
        /// <returns>是否已写入文件</returns>
        public bool WriteApiUrl(string url)
        {
            try
            {
                this.iniData[StringTable.GetString120()][StringTable.GetString121()] = url;
                iniParser.WriteFile(configFilePath, iniData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取INI文件key值 （数据库 -> xml/ini)
        /// </summary>
        /// <returns></returns>
        public long ReadIni(string key)
        {
            try
            {
                // long.Parse throws on null, non-numeric or out-of-range text, such as "12a" or
                // "9223372036854775808". Each of these returns 0, so a stored 0 and a bad entry
                // look the same to callers.
                return long.Parse(this.iniData[StringTable.GetString120()][key]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 写入INI文件中的值（数据库 -> ini/xml)
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns>是否已写入文件</returns>
        public bool WriteIni(string key, long value)
        {
            try
            {
                // The number is stored as its text, for example 42 becomes "42", which ReadIni
                // parses back.
                this.iniData[StringTable.GetString120()][key] = value.ToString();
                iniParser.WriteFile(configFilePath, iniData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
