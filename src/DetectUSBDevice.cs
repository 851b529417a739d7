/*
 * Finds a serial port whose device name contains a marker string and reports its COM name.
 * DetectDevice asks EnumerateDevices for one member of the Ports setup class per index.
 * EnumerateDevices builds a SetupAPI device list through the imported setupapi.dll calls, reads
 * that member's friendly name or description into a StringBuilder, frees the list and returns a
 * status code. DetectDevice then checks the name for the marker and takes a COMn name from its
 * parentheses with FindComInString and ValidateComString. GetDeviceInfoFromReg searches the
 * registry on its own for a matching entry and reads its hardware ID.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace torvoLio
{
    public class DetectUSBDevice
    {
        /// <summary>
        /// to detect if a PC-HW is connected
        /// </summary>
        private const string DEVICE_MNGR_PORT_COM_LPT = "Ports";

        /// <summary>
        /// Hardware description that shows up in the registry and device manager
        /// </summary>
        private const string FTDIBUS_FRIENDLY_NAME_PARTIAL = "WEBLINK";

        /// <summary>
        /// Registry key location of the FTDI device
        /// </summary>
        private const string FTDIBUS_USB_TO_SERIAL_REG_KEY = "SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_03EB&PID_2018";

        /// <summary>
        /// Registry value for the FTDI friendly name
        /// </summary>
        private const string REG_COM_FRIENDLY_NAME = "FriendlyName";

        /// <summary>
        /// Registry value for the Hardware ID
        /// </summary>
        private const string REG_COM_HARDWARE_ID = "HardwareID";

        public const int DIGCF_PRESENT = 2;

        /// <summary>
        /// Used both as the StringBuilder capacity and as the buffer size passed to
        /// SetupDiGetDeviceRegistryPropertyA.
        /// </summary>
        public const int MAX_DEV_LEN = 1000;

        /// <summary>
        /// SPDRP property codes: the friendly name is read first, and the device description is the
        /// fallback.
        /// </summary>
        public const int SPDRP_FRIENDLYNAME = 12;

        public const int SPDRP_DEVICEDESC = 0;

        /// <summary>
        /// The part of the friendly name that marks this cable; DetectWebLinkDevice names its own.
        /// </summary>
        protected virtual string FriendlyNamePartial
        {
            get
            {
                return FTDIBUS_FRIENDLY_NAME_PARTIAL;
            }
        }

        /// <summary>
        ///  detect connected device 
        /// </summary>
        /// <param name="com"> gets set to comx if detected</param>
        /// <param name="data"> gets cleared if detected</param>
        /// <returns>true if detected</returns>
        public bool DetectDevice(ref string com, ref string data)
        {
            StringBuilder deviceName = new StringBuilder("");
            uint index = 0u;
            int status = 0;
            while (true)
            {
                status = DetectUSBDevice.EnumerateDevices(index, DEVICE_MNGR_PORT_COM_LPT, deviceName);
                // The index advances before the status is checked, so a failed lookup for one
                // device does not stall the loop.
                index += 1u;
                if (status == -2 || status == -1)
                {
                    break;
                }
                if (status == 0)
                {
                    string name = deviceName.ToString();
                    // FindComInString writes com before validating it, so com can hold a rejected
                    // substring when the search continues or ends with false.
                    if (name.Contains(this.FriendlyNamePartial) && this.FindComInString(name, ref com))
                    {
                        data = "";
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the fixed USB key under HKEY_LOCAL_MACHINE and scans its instance subkeys for one
        /// whose FriendlyName contains both the marker and the given COM name. On a match it copies
        /// the HardwareID into data and returns true. A missing key, no subkeys or no match gives
        /// false.
        /// </summary>
        private bool GetDeviceInfoFromReg(string com, ref string data)
        {
            RegistryKey usbKey = Registry.LocalMachine.OpenSubKey(FTDIBUS_USB_TO_SERIAL_REG_KEY);
            bool result;
            if (usbKey == null)
            {
                result = false;
            }
            else
            {
                if (usbKey.SubKeyCount == 0)
                {
                    result = false;
                }
                else
                {
                    string[] subKeyNames = usbKey.GetSubKeyNames();
                    for (int i = 0; i < subKeyNames.Length; i++)
                    {
                        RegistryKey registryKey = usbKey.OpenSubKey(subKeyNames[i]);
                        try
                        {
                            object value = registryKey.GetValue(REG_COM_FRIENDLY_NAME);
                            if (value != null)
                            {
                                string friendlyName = value.ToString();
                                // This match uses the base class constant, not
                                // FriendlyNamePartial, so overriding that property does not change
                                // it.
                                if (friendlyName.Contains(FTDIBUS_FRIENDLY_NAME_PARTIAL) && friendlyName.Contains(com))
                                {
                                    object hardwareId = registryKey.GetValue(REG_COM_HARDWARE_ID);
                                    if (hardwareId != null)
                                    {
                                        // A REG_MULTI_SZ value arrives as a string array, and only
                                        // its first entry is kept; any other value kind is
                                        // formatted as a single value.
                                        if (registryKey.GetValueKind(REG_COM_HARDWARE_ID) == RegistryValueKind.MultiString)
                                        {
                                            string[] hardwareIds = (string[])hardwareId;
                                            data = string.Format("{0}", hardwareIds[0]);
                                        }
                                        else
                                        {
                                            data = string.Format("{0}", hardwareId);
                                        }
                                    }
                                    // A matching entry returns true even when HardwareID is
                                    // absent; data then keeps its previous value.
                                    return true;
                                }
                            }
                        }
                        finally
                        {
                            // Each opened subkey is disposed here, including the one left by the
                            // early return above.
                            if (registryKey != null)
                            {
                                registryKey.Dispose();
                            }
                        }
                    }
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        ///  parse imput string to find the com number
        /// </summary>
        private bool FindComInString(string device, ref string com)
        {
            int start = device.IndexOf('(') + 1;
            int end = device.IndexOf(')');
            bool result;
            if (start != -1 && end != -1)
            {
                com = device.Substring(start, end - start);
                result = this.ValidateComString(com);
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Requires the letters C, O and M in that order, followed only by decimal digits. Example:
        /// "COM12" passes; "CON1" and "COM1A" fail.
        /// </summary>
        private bool ValidateComString(string com)
        {
            if (com[0] != 'C')
            {
                return false;
            }
            if (com[1] != 'O')
            {
                return false;
            }
            if (com[2] != 'M')
            {
                return false;
            }
            for (int i = 3; i < com.Length; i++)
            {
                if (com[i] < '0' || com[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// calls the dll funktions to detect find device
        /// </summary>
        public static int EnumerateDevices(uint DeviceIndex, string ClassName, StringBuilder DeviceName)
        {
            uint guidCount = 0u;
            Guid[] guids = new Guid[1];
            IntPtr deviceInfoSet;
            DetectUSBDevice.SP_DEVINFO_DATA deviceInfoData = new DetectUSBDevice.SP_DEVINFO_DATA();
            // With a size of 0, this first call only reports through guidCount how many GUIDs the
            // class name maps to. A count of zero means the name is unknown, which gives -2.
            bool success = DetectUSBDevice.SetupDiClassGuidsFromNameA(ClassName, ref guids[0], guidCount, ref guidCount);
            int result;
            if (guidCount == 0u)
            {
                // Assigning a new StringBuilder changes only the local parameter. The caller's
                // builder keeps its earlier text, which DetectDevice reads only on status 0.
                DeviceName = new StringBuilder("");
                result = -2;
            }
            else
            {
                // When the first call reports a count but fails, the array is resized to that
                // count and the call is repeated to fill it.
                if (!success)
                {
                    guids = new Guid[guidCount];
                    success = DetectUSBDevice.SetupDiClassGuidsFromNameA(ClassName, ref guids[0], guidCount, ref guidCount);
                    if (!success || guidCount == 0u)
                    {
                        DeviceName = new StringBuilder("");
                        return -2;
                    }
                }
                // Only the first class GUID is used, and only devices attached now are listed.
                deviceInfoSet = DetectUSBDevice.SetupDiGetClassDevsA(ref guids[0], 0u, IntPtr.Zero, DIGCF_PRESENT);
                if (deviceInfoSet.ToInt32() == -1 && !success)
                {
                    DeviceName = new StringBuilder("");
                    result = -3;
                }
                else
                {
                    // SetupDiEnumDeviceInfo expects cbSize to be set before the call; the other
                    // fields are reset on each call.
                    deviceInfoData.cbSize = 28;
                    deviceInfoData.DevInst = 0;
                    deviceInfoData.ClassGuid = Guid.Empty;
                    deviceInfoData.Reserved = 0;
                    // A failed lookup is taken as the end of the list and returns -1, which stops
                    // DetectDevice.
                    success = DetectUSBDevice.SetupDiEnumDeviceInfo(deviceInfoSet, DeviceIndex, deviceInfoData);
                    if (!success)
                    {
                        DetectUSBDevice.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                        DeviceName = new StringBuilder("");
                        result = -1;
                    }
                    else
                    {
                        // The builder gets MAX_DEV_LEN of capacity so it can serve as the native
                        // output buffer of that declared size.
                        DeviceName.Capacity = MAX_DEV_LEN;
                        // If the friendly name cannot be read, the device description is tried
                        // instead.
                        if (!DetectUSBDevice.SetupDiGetDeviceRegistryPropertyA(deviceInfoSet, deviceInfoData, SPDRP_FRIENDLYNAME, 0u, DeviceName, MAX_DEV_LEN, IntPtr.Zero))
                        {
                            success = DetectUSBDevice.SetupDiGetDeviceRegistryPropertyA(deviceInfoSet, deviceInfoData, SPDRP_DEVICEDESC, 0u, DeviceName, MAX_DEV_LEN, IntPtr.Zero);
                            if (!success)
                            {
                                DetectUSBDevice.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                                DeviceName = new StringBuilder("");
                                return -4;
                            }
                        }
                        // Each call builds and frees its own device list, so DetectDevice queries
                        // SetupAPI again for every index.
                        DetectUSBDevice.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                        result = 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The A-suffixed ANSI entry points are imported; with DllImport's default character set,
        /// strings and StringBuilder buffers are marshaled as ANSI text.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern bool SetupDiClassGuidsFromNameA(string ClassN, ref Guid guids, uint ClassNameSize, ref uint ReqSize);

        [DllImport("setupapi.dll")]
        public static extern IntPtr SetupDiGetClassDevsA(ref Guid ClassGuid, uint Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll")]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, DetectUSBDevice.SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll")]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll")]
        public static extern bool SetupDiGetDeviceRegistryPropertyA(IntPtr DeviceInfoSet, DetectUSBDevice.SP_DEVINFO_DATA DeviceInfoData, uint Property, uint PropertyRegDataType, StringBuilder PropertyBuffer, uint PropertyBufferSize, IntPtr RequiredSize);

        /// <summary>
        /// Declared as a class with sequential layout, so the runtime hands the native calls a
        /// pointer to these fields in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINFO_DATA
        {
            public int cbSize;

            public Guid ClassGuid;

            public int DevInst;

            public ulong Reserved;
        }
    }
}
