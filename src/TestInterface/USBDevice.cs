using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace QBAT.TestInterface
{
    /// <summary>
    /// A USB device addressed by its Windows location string (e.g. Port_#0003.Hub_#0001). Its
    /// string descriptors are read through the hub it is plugged into.
    /// </summary>
    public class USBDevice
    {
        // Interfaces of GUID_DEVINTERFACE_USB_HUB, one subkey per hub.
        private const string hubInterfacesKey = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{f18a0e88-c30c-11d0-8815-00a0c906bed8}";

        // CTL_CODE(FILE_DEVICE_USB, function, METHOD_BUFFERED, FILE_ANY_ACCESS) for functions 260 and 264.
        private const uint IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 0x220410;
        private const uint IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 0x220420;

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const int descriptorRequestHeaderSize = 12;   // USB_DESCRIPTOR_REQUEST up to Data
        private const int maxDescriptorLength = 255;
        private const ushort languageEnglishUS = 0x0409;

        private readonly string location;

        /// <summary>
        /// Only stores the location; nothing is looked up until a descriptor is read.
        /// </summary>
        public USBDevice(string location)
        {
            this.location = location;
        }

        /// <summary>
        /// Reads string descriptor index (language 0x0409) from the device. The hub is the one
        /// that reports, on the port named in the location, the driver key of a registry entry
        /// with this location. Throws if the location names no port, no such hub is found, or
        /// the device does not answer with a string descriptor.
        /// </summary>
        public string GetStringDescriptor(byte index)
        {
            Match portMatch = Regex.Match(this.location ?? string.Empty, @"Port_#(\d+)");
            if (!portMatch.Success)
            {
                throw new ArgumentException($"USB location \"{this.location}\" names no hub port.");
            }
            uint port = uint.Parse(portMatch.Groups[1].Value);

            HashSet<string> driverKeys = this.GetDriverKeys();
            if (driverKeys.Count == 0)
            {
                throw new IOException($"No USB device with location {this.location} is in the registry.");
            }

            foreach (string hubPath in GetHubPaths())
            {
                IntPtr hub = CreateFile(hubPath, GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (hub == INVALID_HANDLE_VALUE)
                {
                    // The registry also lists hubs that are no longer plugged in.
                    continue;
                }

                try
                {
                    string driverKey = GetConnectionDriverKey(hub, port);
                    if (driverKey != null && driverKeys.Contains(driverKey))
                    {
                        return this.RequestStringDescriptor(hub, port, index);
                    }
                }
                finally
                {
                    CloseHandle(hub);
                }
            }
            throw new IOException($"No USB hub has the device with location {this.location} on port {port}.");
        }

        /// <summary>
        /// The Driver values of the Enum\USB entries with this location. There can be several
        /// when different devices have used the same port.
        /// </summary>
        private HashSet<string> GetDriverKeys()
        {
            var driverKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            USBDeviceManagement.ForEachDevice(instance =>
            {
                string driver = instance.GetValue("Driver") as string;
                if (driver != null && string.Equals(instance.GetValue("LocationInformation") as string, this.location, StringComparison.OrdinalIgnoreCase))
                {
                    driverKeys.Add(driver);
                }
            });
            return driverKeys;
        }

        /// <summary>
        /// Device paths of the hub interfaces in the registry. A subkey named
        /// ##?#USB#ROOT_HUB30#...#{guid} is the path \\?\USB#ROOT_HUB30#...#{guid}.
        /// </summary>
        private static List<string> GetHubPaths()
        {
            var paths = new List<string>();
            using (RegistryKey hubs = Registry.LocalMachine.OpenSubKey(hubInterfacesKey))
            {
                if (hubs == null)
                {
                    return paths;
                }

                foreach (string name in hubs.GetSubKeyNames())
                {
                    if (name.StartsWith("##?#", StringComparison.Ordinal))
                    {
                        paths.Add(@"\\?\" + name.Substring(4));
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// The driver key name of the device on the hub's port (USB_NODE_CONNECTION_DRIVERKEY_NAME:
        /// ConnectionIndex, ActualLength, then the UTF-16 name), or null if the hub reports none.
        /// </summary>
        private static string GetConnectionDriverKey(IntPtr hub, uint port)
        {
            byte[] buffer = new byte[1024];
            BitConverter.GetBytes(port).CopyTo(buffer, 0);
            if (!DeviceIoControl(hub, IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME, buffer, buffer.Length, buffer, buffer.Length, out int returned, IntPtr.Zero))
            {
                return null;
            }

            int length = Math.Min(BitConverter.ToInt32(buffer, 4), returned) - 8;
            return length > 0 ? Encoding.Unicode.GetString(buffer, 8, length).TrimEnd('\0') : null;
        }

        /// <summary>
        /// Sends GET_DESCRIPTOR for a string descriptor to the device on the hub's port and decodes
        /// the returned USB_STRING_DESCRIPTOR (bLength, bDescriptorType, then UTF-16 characters).
        /// </summary>
        private string RequestStringDescriptor(IntPtr hub, uint port, byte index)
        {
            byte[] buffer = new byte[descriptorRequestHeaderSize + maxDescriptorLength];
            BitConverter.GetBytes(port).CopyTo(buffer, 0);                                  // ConnectionIndex
            buffer[4] = 0x80;                                                               // bmRequest: device to host
            buffer[5] = 6;                                                                  // bRequest: GET_DESCRIPTOR
            BitConverter.GetBytes((ushort)((3 << 8) | index)).CopyTo(buffer, 6);            // wValue: string type, index
            BitConverter.GetBytes(languageEnglishUS).CopyTo(buffer, 8);                     // wIndex: language ID
            BitConverter.GetBytes((ushort)maxDescriptorLength).CopyTo(buffer, 10);          // wLength

            if (!DeviceIoControl(hub, IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, buffer, buffer.Length, buffer, buffer.Length, out int returned, IntPtr.Zero))
            {
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                throw new IOException($"Reading string descriptor {index} of the USB device at {this.location} failed: {error.Message}", error);
            }

            int bLength = buffer[descriptorRequestHeaderSize];
            byte bDescriptorType = buffer[descriptorRequestHeaderSize + 1];
            if (returned < descriptorRequestHeaderSize + 2 || bDescriptorType != 3 || bLength < 2 || descriptorRequestHeaderSize + bLength > returned)
            {
                throw new IOException($"The USB device at {this.location} returned no valid string descriptor {index}.");
            }
            return Encoding.Unicode.GetString(buffer, descriptorRequestHeaderSize + 2, bLength - 2);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize, [Out] byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
