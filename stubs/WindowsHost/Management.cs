// Stand-in for WMI (System.Management), which Mono lacks: Win32_PnPEntity instances are read from
// the registry's device tree HKLM\SYSTEM\CurrentControlSet\Enum\<enumerator>\<device>\<instance>.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string deviceId, object name)
        {
            properties["DeviceID"] = deviceId;
            properties["Name"] = name;
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            // An unknown property name gives null in this stub, whereas System.Management throws a
            // ManagementException.
            return properties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private const string EnumKeyPath = "SYSTEM\\CurrentControlSet\\Enum";

        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            if (className != "Win32_PnPEntity")
            {
                // Any class other than Win32_PnPEntity throws here, whereas real WMI enumerates
                // the instances of every class it defines.
                throw new NotSupportedException("Only Win32_PnPEntity is available: " + className);
            }
            // Mono's registry is not safe for concurrent readers: walks hold the lock the library's walks hold.
            lock (Registry.LocalMachine)
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(EnumKeyPath))
            {
                foreach (string enumerator in root == null ? new string[0] : root.GetSubKeyNames())
                {
                    using (RegistryKey enumeratorKey = root.OpenSubKey(enumerator))
                    {
                        foreach (string device in enumeratorKey.GetSubKeyNames())
                        {
                            using (RegistryKey deviceKey = enumeratorKey.OpenSubKey(device))
                            {
                                foreach (string instance in deviceKey.GetSubKeyNames())
                                {
                                    using (RegistryKey instanceKey = deviceKey.OpenSubKey(instance))
                                    {
                                        // Windows reports device instance IDs in upper case.
                                        string deviceId = (enumerator + "\\" + device + "\\" + instance).ToUpperInvariant();
                                        instances.Add(new ManagementObject(deviceId, instanceKey.GetValue("FriendlyName") ?? instanceKey.GetValue("DeviceDesc")));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }
    }
}
