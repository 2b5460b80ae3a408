using System;
using System.IO;
using System.Management;

namespace VeltaBex.BLL.License
{
    public class LogicalDiskDriveActivationProvider
    {
        /// <summary>
        /// The volume serial number of the system drive (Windows only).
        /// </summary>
        public string GetActivationCode()
        {
            string drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
            using (var disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + "\""))
            {
                disk.Get();
                return disk["VolumeSerialNumber"].ToString();
            }
        }
    }
}
