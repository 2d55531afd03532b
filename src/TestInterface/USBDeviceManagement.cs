using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QBAT.TestInterface
{
    /// <summary>
    /// Finds USB devices in the Windows device registry (HKLM\SYSTEM\CurrentControlSet\Enum\USB).
    /// </summary>
    public static class USBDeviceManagement
    {
        private const string usbEnumKey = @"SYSTEM\CurrentControlSet\Enum\USB";

        /// <summary>
        /// Returns the distinct locations (LocationInformation, e.g. Port_#0003.Hub_#0001) of the
        /// USB devices whose description (DeviceDesc) or manufacturer (Mfg) contains name, ignoring
        /// case. Only entries that sit on a hub port are listed, so interfaces of composite devices
        /// are left out. The registry also keeps entries of devices that have been unplugged, so a
        /// listed port may now be empty. Where the registry has no USB devices (as under Mono) the
        /// result is empty.
        /// </summary>
        public static string[] GetUSBDeviceLocations(string name)
        {
            var locations = new List<string>();
            ForEachDevice(instance =>
            {
                string location = instance.GetValue("LocationInformation") as string;
                if (location == null || !Regex.IsMatch(location, @"^Port_#\d+"))
                {
                    return;
                }

                if (Contains(instance.GetValue("DeviceDesc") as string, name) || Contains(instance.GetValue("Mfg") as string, name))
                {
                    if (!locations.Exists(l => string.Equals(l, location, StringComparison.OrdinalIgnoreCase)))
                    {
                        locations.Add(location);
                    }
                }
            });
            return locations.ToArray();
        }

        /// <summary>
        /// Calls visit with each device entry, Enum\USB\&lt;VID_xxxx&amp;PID_xxxx&gt;\&lt;instance&gt;.
        /// </summary>
        internal static void ForEachDevice(Action<RegistryKey> visit)
        {
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(usbEnumKey))
            {
                if (usb == null)
                {
                    return;
                }

                foreach (string hardwareId in usb.GetSubKeyNames())
                {
                    using (RegistryKey hardware = usb.OpenSubKey(hardwareId))
                    {
                        foreach (string instanceId in hardware?.GetSubKeyNames() ?? new string[0])
                        {
                            using (RegistryKey instance = hardware.OpenSubKey(instanceId))
                            {
                                if (instance != null)
                                {
                                    visit(instance);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static bool Contains(string value, string name)
        {
            return value != null && value.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
