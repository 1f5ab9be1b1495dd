/*
 * Reads the machine's SMBIOS UUID: through WMI on Windows, and from the DMI file under /sys on
 * other systems. Any exception on either path gives an empty string.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace FlexDisk.Common.Tools
{
    public static class UuidUtility
    {
        /// <summary>
        /// The guest VM's UUID, which is its SMBIOS system UUID; empty when the machine gives none.
        /// </summary>
        public static string GetGuestVmUuid()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    {
                        // The first UUID returned is used; when there is none, or it is null, the
                        // result is empty.
                        return searcher.Get().Cast<ManagementObject>().Select(o => (string)o["UUID"]).FirstOrDefault() ?? string.Empty;
                    }
                }
                // Trim removes the newline that ends the file's content.
                return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
