/*
 * Builds a machine identifier from WMI and network data. GetComputerInfo concatenates a CPU
 * property, read through the generic WMI class lookup in GetInfo, with the first result of a WMI
 * select query for the disk. Both helpers swallow exceptions and return fallback text, so the
 * combined string may be partly or wholly fallback. GetMACInfo stands apart and picks one physical
 * address from the network interface list. The WMI class, property and query names all come from
 * StringTable.
 */
using App.Strings;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;

namespace Galvolor.Scada.App.Common
{
    /// <summary>
    /// 获取本地：CPU序列号、硬盘信息、网卡MAC物理地址等信息
    /// </summary>
    public class ComputerInfo
    {
        /// <summary>
        /// 获取CPU序列号与硬盘信息
        /// </summary>
        /// <returns></returns>
        public static string GetComputerInfo()
        {
            //获取当前所使用的计算机，以便获取唯一标记。
            string computerCPUInfo = ComputerInfo.GetCPUInfo();
            string computerDiskInfo = ComputerInfo.GetDiskInfo();


            // Concatenation treats a null disk value as empty, so the result is then just the CPU
            // part.
            return computerCPUInfo + computerDiskInfo;
        }

        /// <summary>
        /// 获取硬盘信息
        /// </summary>
        /// <returns></returns>
        private static string GetDiskInfo()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                // The query takes a class name, a condition and the list of properties to select.
                searcher.Query = new SelectQuery(StringTable.GetString122(), StringTable.GetString31(), new string[] { StringTable.GetString123(), StringTable.GetString124() });
                ManagementObjectCollection queryCollection = searcher.Get();
                ManagementObjectCollection.ManagementObjectEnumerator enumerator = queryCollection.GetEnumerator();
                // Only the first returned object is read, so with several matches the enumeration
                // order decides which one identifies the machine.
                enumerator.MoveNext();
                // Value?.ToString() yields null when the property has no value; Trim strips
                // surrounding whitespace from the text otherwise.
                return enumerator.Current.Properties[StringTable.GetString125()].Value?.ToString().Trim();
            }
            catch (Exception)
            {
                return StringTable.GetString31();
            }
        }

        /// <summary>
        /// 获取CPU序列号
        /// </summary>
        /// <returns></returns>
        private static string GetCPUInfo()
        {
            return ComputerInfo.GetInfo(StringTable.GetString126(), StringTable.GetString127());
        }

        /// <summary>
        /// 获取CPU逻辑处理器的数量 
        /// </summary>
        /// <returns></returns>
        private static string GetProcessorCount()
        {
            // Uses the same lookup as GetCPUInfo with another class and property pair, returning
            // the WMI value as text.
            return ComputerInfo.GetInfo(StringTable.GetString128(), StringTable.GetString129());
        }


        /// <summary>
        /// 获取网卡MAC物理地址
        /// </summary>
        /// <returns></returns>
        public static string GetMACInfo()
        {
            try
            {
                List<string> ethernetMacList = new List<string>();

                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in interfaces)
                {
                    // Only Ethernet interfaces count, and any whose address text equals the
                    // StringTable value is skipped.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && ni.GetPhysicalAddress().ToString() != StringTable.GetString31())
                    {
                        ethernetMacList.Add(ni.GetPhysicalAddress().ToString());
                    }
                }
                // Fallback chain: the first qualifying Ethernet address; otherwise, if any
                // interface exists, the address of the first interface whatever its type;
                // otherwise string.Empty. For example, with interfaces [Wireless, Loopback] and no
                // Ethernet adapter, the Wireless address is returned.
                var macAddr = ethernetMacList.Count == 0 && interfaces.Length > 0 ? interfaces[0].GetPhysicalAddress().ToString() : string.Empty;
                return ethernetMacList.Count > 0 ? ethernetMacList[0] : macAddr;
            }
            catch (Exception)
            {

            }
            return string.Empty;
        }


        /// <summary>
        /// 通过WMI 获取当前计算机的CPU、BIOS和主板序列号
        /// </summary>
        /// <param name="type">计算机类型（WIN32——BaseBoard、CIM——Processor、WIN32——BIOS）</param>
        /// <param name="code">计算机信息代码（主板序列号、CPUID、BIOS序列号CPU、BIOS等）</param>
        /// <returns></returns>
        private static string GetInfo(string type, string code)
        {
            try
            {
                ManagementClass managementClass = new ManagementClass(type);
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                // The class schema is checked for a property named code before instances are read,
                // so an unknown name falls through to string.Empty.
                foreach (PropertyData managementItem in managementClass.Properties)
                {
                    if (managementItem.Name == code)
                    {
                        foreach (ManagementObject managementObject in managementObjectCollection)
                        {
                            // Returns on the first instance. A null Value throws here, and the
                            // catch turns that into string.Empty, which is also the result when
                            // the class has no instances.
                            return managementObject.Properties[managementItem.Name].Value.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
            return string.Empty;
        }
    }
}
