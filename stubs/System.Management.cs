// Stand-in for WMI (System.Management), whose Mono version throws NotImplementedException from
// ManagementObjectSearcher.Get(); only what SystemSettings calls. It answers SystemSettings' query
// on MS_SystemInformation from the SMBIOS values that Linux keeps in /sys/class/dmi/id, or in the
// folder named by the environment variable DMI_ID_PATH: SystemFamily is its file product_family,
// BaseBoardProduct its file board_name. No folder gives no rows; a missing file a null value.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    class ManagementObjectSearcher : IDisposable
    {
        static readonly Dictionary<string, string> dmiFiles = new Dictionary<string, string>
        {
            { "SystemFamily", "product_family" },
            { "BaseBoardProduct", "board_name" }
        };

        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObject[] Get()
        {
            string dmiDir = Environment.GetEnvironmentVariable("DMI_ID_PATH") ?? "/sys/class/dmi/id";
            if (!Directory.Exists(dmiDir))
            {
                return new ManagementObject[0];
            }
            ManagementObject row = new ManagementObject();
            foreach (KeyValuePair<string, string> property in dmiFiles)
            {
                string file = Path.Combine(dmiDir, property.Value);
                row.properties[property.Key] = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            }
            return new ManagementObject[] { row };
        }

        public void Dispose()
        {
        }
    }

    class ManagementObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
