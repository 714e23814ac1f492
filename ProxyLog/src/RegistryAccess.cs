/*
 * Reads and writes the proxy service's settings as named values under one fixed key in
 * HKEY_LOCAL_MACHINE. Each property returns a built-in default when its value is absent.
 */
using System;
using Microsoft.Win32;

namespace ProxyLog
{
    public static class RegistryAccess
    {
        private const string REGISTRY_PATH = "HKEY_LOCAL_MACHINE\\Software\\ObraTra\\Web Proxy Service\\";

        /// <summary>
        /// Registry.GetValue returns DefaultValue when the key exists but the value name does not,
        /// and null when the key itself is missing; the null check covers the second case so
        /// callers always get a value.
        /// </summary>
        private static Object GetRegValue(String ValueKey, Object DefaultValue)
        {
            Object result =  Registry.GetValue(REGISTRY_PATH,ValueKey,DefaultValue);
            if (result != null)
                return result;
            return DefaultValue;
        }
        /// <summary>
        /// SetValue creates the key if it is missing; a bool is stored as the text True or False.
        /// </summary>
        private static void SetRegValue(String ValueKey, Object ValueToSet)
        {
            Registry.SetValue(REGISTRY_PATH, ValueKey, ValueToSet);
        }

        public static bool USBEnabled
        {
            get
            {
                // Convert.ToBoolean accepts the stored text True or False, and also a numeric
                // DWORD, where any nonzero value means true.
                return Convert.ToBoolean(GetRegValue("UsbEnabled", true));
            }
            set
            {
                SetRegValue("UsbEnabled", value);
            }
        }
        public static bool SerialEnabled
        {
            get
            {
                return Convert.ToBoolean(GetRegValue("SerialEnabled", false));
            }
            set
            {
                SetRegValue("SerialEnabled", value);
            }
        }

        public static string SerialPort
        {
            get
            {
                // The direct cast needs a string value; a number stored under this name would
                // throw InvalidCastException.
                return (String)GetRegValue("SerialPortName", "COM1");
            }
            set
            {
                SetRegValue("SerialPortName", value);
            }
        }
        public static int ProxyMaintPort
        {
            get
            {
                // The direct cast needs a DWORD value; text stored under this name would throw
                // InvalidCastException, while a missing value gives 0.
                return (int)GetRegValue("ProxyMaintPort", 0);
            }
            set
            {
                SetRegValue("ProxyMaintPort", value);
            }
        }
        public static int WebProxyPort
        {
            get
            {
                return (int)GetRegValue("WebProxyPort", 80);
            }
            set
            {
                SetRegValue("WebProxyPort", value);
            }
        }
        public static bool UseProxyService
        {
            get
            {
                return Convert.ToBoolean(GetRegValue("UseProxyService", true));
            }
            set
            {
                SetRegValue("UseProxyService", value);
            }
        }
        public static string ProxyBindAddress
        {
            get
            {
                return (string)GetRegValue("ProxyBindAddress", "127.0.0.1");
            }
            set
            {
                SetRegValue("ProxyBindAddress", value);
            }
        }
    }
}
