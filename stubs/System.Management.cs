/*
 * Stand-in for WMI (System.Management), compiled into the program in place of Mono's, which throws
 * NotImplementedException: only the members that Tools calls. It serves the one class Tools asks
 * for, Win32_BIOS, with its SerialNumber read from the machine's DMI table
 * (/sys/class/dmi/id/product_serial), or /etc/machine-id where the machine has no DMI table.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            if (className == "Win32_BIOS")
            {
                string source = IO.File.Exists("/sys/class/dmi/id/product_serial") ? "/sys/class/dmi/id/product_serial" : "/etc/machine-id";
                instances.Add(new ManagementObject(new Dictionary<string, object> { ["SerialNumber"] = IO.File.ReadAllText(source).Trim() }));
            }
            return instances;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
