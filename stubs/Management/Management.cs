/*
 * Stand-in for WMI (System.Management), which these machines lack, with only the members that
 * frmSetupWizard calls. The queries on Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration
 * (with an optional "where Index=N") are answered from this machine's network interfaces under
 * /sys/class/net. Whether an adapter uses DHCP or a static address is kept in a small state file,
 * WMI_STATE_FILE (default /tmp/wmi-network.state), one "INDEX ADDRESS MASK" line per static adapter;
 * EnableStatic writes it and never changes this machine's network.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementScope
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        public PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                object value;
                values.TryGetValue(propertyName, out value);
                return new PropertyData(value);
            }
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> values;

        public ManagementObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(values); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        /// <summary>Only Win32_NetworkAdapterConfiguration.EnableStatic(addresses, masks); returns 0 as WMI does on success.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "EnableStatic")
                throw new NotSupportedException(methodName);
            string index = values["Index"].ToString();
            List<string> lines = NetworkState.Read().Where(line => line.Split(' ')[0] != index).ToList();
            lines.Add(index + " " + ((string[])args[0])[0] + " " + ((string[])args[1])[0]);
            File.WriteAllLines(NetworkState.Path, lines);
            return 0u;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> rows;

        public ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(rows.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private List<ManagementObject>.Enumerator rows;

            public ManagementObjectEnumerator(List<ManagementObject>.Enumerator rows)
            {
                this.rows = rows;
            }

            public ManagementObject Current
            {
                get { return rows.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return rows.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }
    }

    public class ObjectReadyEventArgs : EventArgs
    {
        public ObjectReadyEventArgs(ManagementObject newObject)
        {
            NewObject = newObject;
        }

        public ManagementObject NewObject { get; }
    }

    public class CompletedEventArgs : EventArgs
    {
    }

    public delegate void ObjectReadyEventHandler(object sender, ObjectReadyEventArgs e);
    public delegate void CompletedEventHandler(object sender, CompletedEventArgs e);

    public class ManagementOperationObserver
    {
        public event ObjectReadyEventHandler ObjectReady;
        public event CompletedEventHandler Completed;

        internal void Deliver(List<ManagementObject> rows)
        {
            foreach (ManagementObject row in rows)
                ObjectReady?.Invoke(this, new ObjectReadyEventArgs(row));
            Completed?.Invoke(this, new CompletedEventArgs());
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Rows());
        }

        /// <summary>Delivers the rows on a thread of its own, as WMI does, then Completed.</summary>
        public void Get(ManagementOperationObserver watcher)
        {
            List<ManagementObject> rows = Rows();
            new Thread(() => watcher.Deliver(rows)) { IsBackground = true }.Start();
        }

        private List<ManagementObject> Rows()
        {
            Match match = Regex.Match(query.QueryString, @"from\s+(\w+)(?:\s+where\s+Index\s*=\s*(\d+))?", RegexOptions.IgnoreCase);
            string wmiClass = match.Groups[1].Value;
            string[] staticIndexes = NetworkState.Read().Select(line => line.Split(' ')[0]).ToArray();
            List<ManagementObject> rows = new List<ManagementObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                string sysfs = System.IO.Path.Combine("/sys/class/net", adapter.Name);
                uint index = uint.Parse(File.ReadAllText(System.IO.Path.Combine(sysfs, "ifindex")).Trim());
                if (match.Groups[2].Success && match.Groups[2].Value != index.ToString())
                    continue;
                Dictionary<string, object> values = new Dictionary<string, object> { { "Index", index } };
                if (wmiClass.Equals("Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase))
                {
                    values["Name"] = adapter.Name;
                    values["PNPDeviceID"] = PnpDeviceId(sysfs);
                }
                else if (wmiClass.Equals("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
                {
                    values["IPEnabled"] = adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    values["DHCPEnabled"] = !staticIndexes.Contains(index.ToString());
                }
                else
                {
                    throw new NotSupportedException(query.QueryString);
                }
                rows.Add(new ManagementObject(values));
            }
            return rows;
        }

        [DllImport("libc")]
        private static extern IntPtr realpath(string path, IntPtr resolvedPath);

        /// <summary>PCI\... for an adapter on the PCI bus, ROOT\NET\... for another device, none for a virtual adapter.</summary>
        private static string PnpDeviceId(string sysfs)
        {
            string device = System.IO.Path.Combine(sysfs, "device");
            if (!Directory.Exists(device))
                return null;
            string busPath = Marshal.PtrToStringAnsi(realpath(device, IntPtr.Zero));
            return (busPath.StartsWith("/sys/devices/pci") ? "PCI\\" : "ROOT\\NET\\") + busPath.Substring("/sys/devices/".Length);
        }
    }

    internal static class NetworkState
    {
        public static string Path
        {
            get { return Environment.GetEnvironmentVariable("WMI_STATE_FILE") ?? "/tmp/wmi-network.state"; }
        }

        public static string[] Read()
        {
            return File.Exists(Path) ? File.ReadAllLines(Path) : new string[0];
        }
    }
}
