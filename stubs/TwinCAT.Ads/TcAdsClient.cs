// Stand-in for Beckhoff's TwinCAT.Ads library, which no package registry here serves; the PLC and its
// ADS router are a device. Written from BeckhoffCommunicationClient's calls: an in-process PLC per
// AMS net id and port, shared by every client of it. ReadState gives Run once connected; a symbol
// holds what is written to it and reads zero (or empty) of the asked type before; a notification
// fires on each write of its symbol, with the UserData it was registered with.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Ads
{
    public enum AdsState
    {
        Run = 5
    }

    public enum AdsTransMode
    {
        OnChange = 4
    }

    public class StateInfo
    {
        public AdsState AdsState { get; set; }
    }

    public class AdsException : Exception
    {
        public AdsException(string message) : base(message)
        {
        }
    }

    public class AdsNotificationExEventArgs : EventArgs
    {
        public AdsNotificationExEventArgs(object userData, object value)
        {
            UserData = userData;
            Value = value;
        }

        public object UserData { get; }

        public object Value { get; }
    }

    public delegate void AdsNotificationExEventHandler(object sender, AdsNotificationExEventArgs e);

    public class TcAdsClient : IDisposable
    {
        private Plc plc;

        /// <summary>
        /// This stub never reads it: notifications always run on the writing thread, whereas the
        /// TwinCAT.Ads client uses it to synchronize notifications with the UI thread.
        /// </summary>
        public bool Synchronize { get; set; }

        public event AdsNotificationExEventHandler AdsNotificationEx;

        public void Connect(string netId, int srvPort)
        {
            plc = Plc.For(netId + ":" + srvPort);
        }

        public StateInfo ReadState()
        {
            // Always Run, whatever is connected; the TwinCAT.Ads client reports the device's
            // actual state.
            return new StateInfo { AdsState = Current.State };
        }

        public int CreateVariableHandle(string variableName)
        {
            // Any name gets a handle here; the TwinCAT.Ads client throws for a symbol that the PLC
            // does not have.
            return Current.CreateHandle(variableName);
        }

        public void DeleteVariableHandle(int variableHandle)
        {
            Current.DeleteHandle(variableHandle);
        }

        public object ReadAny(int variableHandle, Type type)
        {
            return ReadAny(variableHandle, type, null);
        }

        public object ReadAny(int variableHandle, Type type, int[] args)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            return Convert(Current.Read(variableHandle), type, args);
        }

        public void WriteAny(int variableHandle, object value)
        {
            WriteAny(variableHandle, value, null);
        }

        public void WriteAny(int variableHandle, object value, int[] args)
        {
            if (value is string text && args != null)
            {
                value = Truncate(text, args[0]);
            }
            else if (value is string[] texts && args != null)
            {
                value = texts.Select(t => Truncate(t, args[0])).ToArray();
            }
            Current.Write(variableHandle, value);
        }

        /// <summary>
        /// transMode, cycleTime and maxDelay are ignored: a notification fires on every write, even
        /// of an unchanged value, and none fires at registration, whereas the TwinCAT.Ads client in
        /// OnChange mode sends the current value first and then only changes.
        /// </summary>
        public int AddDeviceNotificationEx(string variableName, AdsTransMode transMode, int cycleTime, int maxDelay, object userData, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            return Current.AddNotification(this, variableName, userData, type);
        }

        public void DeleteDeviceNotification(int notificationHandle)
        {
            Current.DeleteNotification(notificationHandle);
        }

        public void Dispose()
        {
            plc?.RemoveNotifications(this);
            plc = null;
        }

        private Plc Current
        {
            get
            {
                if (plc == null)
                {
                    // The TwinCAT.Ads library reports device errors as AdsErrorException with an
                    // error code; this stub throws a plain AdsException with only a message.
                    throw new AdsException("ADS端口未连接");
                }
                return plc;
            }
        }

        private void Notify(object userData, object value)
        {
            AdsNotificationEx?.Invoke(this, new AdsNotificationExEventArgs(userData, value));
        }

        private static string Truncate(string text, int length)
        {
            return text != null && text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>
        /// 把保存的值转成要读的类型；没有写过的变量得到该类型的零值或空值
        /// </summary>
        private static object Convert(object value, Type type, int[] args)
        {
            if (type.IsArray)
            {
                var elementType = type.GetElementType();
                var source = value as Array;
                int length = args != null ? args[args.Length - 1] : source?.Length ?? 0;
                var result = Array.CreateInstance(elementType, length);
                for (int i = 0; i < length; i++)
                {
                    result.SetValue(Convert(source != null && i < source.Length ? source.GetValue(i) : null, elementType, null), i);
                }
                return result;
            }
            if (type == typeof(string))
            {
                return value?.ToString() ?? "";
            }
            return value == null ? Activator.CreateInstance(type) : System.Convert.ChangeType(value, type);
        }

        /// <summary>
        /// 进程内的PLC（每个 AMS网络ID:端口 一个）
        /// </summary>
        private class Plc
        {
            private static readonly Dictionary<string, Plc> plcs = new Dictionary<string, Plc>();
            private readonly Dictionary<string, object> symbols = new Dictionary<string, object>();
            private readonly Dictionary<int, string> handles = new Dictionary<int, string>();
            private readonly Dictionary<int, Notification> notifications = new Dictionary<int, Notification>();
            private int lastHandle;

            public AdsState State => AdsState.Run;

            public static Plc For(string address)
            {
                lock (plcs)
                {
                    if (!plcs.TryGetValue(address, out Plc plc))
                    {
                        plc = new Plc();
                        plcs.Add(address, plc);
                    }
                    return plc;
                }
            }

            public int CreateHandle(string name)
            {
                lock (this)
                {
                    handles.Add(++lastHandle, name);
                    return lastHandle;
                }
            }

            public void DeleteHandle(int handle)
            {
                lock (this)
                {
                    if (!handles.Remove(handle))
                    {
                        throw new AdsException("无效的变量句柄 " + handle);
                    }
                }
            }

            public object Read(int handle)
            {
                lock (this)
                {
                    symbols.TryGetValue(Symbol(handle), out object value);
                    return value;
                }
            }

            public void Write(int handle, object value)
            {
                List<Notification> fired;
                lock (this)
                {
                    string symbol = Symbol(handle);
                    symbols[symbol] = value;
                    fired = notifications.Values.Where(n => n.Symbol == symbol).ToList();
                }
                foreach (var notification in fired)
                {
                    notification.Client.Notify(notification.UserData, Convert(value, notification.Type, null));
                }
            }

            public int AddNotification(TcAdsClient client, string symbol, object userData, Type type)
            {
                lock (this)
                {
                    notifications.Add(++lastHandle, new Notification { Client = client, Symbol = symbol, UserData = userData, Type = type });
                    return lastHandle;
                }
            }

            public void DeleteNotification(int handle)
            {
                lock (this)
                {
                    if (!notifications.Remove(handle))
                    {
                        throw new AdsException("无效的通知句柄 " + handle);
                    }
                }
            }

            public void RemoveNotifications(TcAdsClient client)
            {
                lock (this)
                {
                    foreach (var handle in notifications.Where(n => n.Value.Client == client).Select(n => n.Key).ToList())
                    {
                        notifications.Remove(handle);
                    }
                }
            }

            private string Symbol(int handle)
            {
                if (!handles.TryGetValue(handle, out string symbol))
                {
                    throw new AdsException("无效的变量句柄 " + handle);
                }
                return symbol;
            }
        }

        private class Notification
        {
            public TcAdsClient Client;
            public string Symbol;
            public object UserData;
            public Type Type;
        }
    }
}
