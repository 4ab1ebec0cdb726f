// Stand-in for WMI (System.Management), which is a Windows service and is not on these machines.
// It answers only what DelOlder asks of it: the free space of a logical disk, read with
// System.IO.DriveInfo as the space available to the user (what df shows).
using System;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly string path;
        private long freeSpace;

        // path has the form win32_logicaldisk.deviceid="C:"
        public ManagementObject(string path)
        {
            this.path = path;
        }

        public void Get()
        {
            // the deviceid is the text between the quotes
            freeSpace = new DriveInfo(path.Split('"')[1]).AvailableFreeSpace;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, "FreeSpace", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Not found: " + propertyName);
                return freeSpace;
            }
        }
    }
}
