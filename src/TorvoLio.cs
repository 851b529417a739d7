/*
 * Declares what the component shows through COM: option flags and the IObjectSafety interface a
 * script host queries, the dispatch interface that scripts call to connect, flash, unlock and read
 * or write device features, and the single-byte command codes that SerialInterface writes to the
 * boot loader.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO.Ports;

namespace torvoLio
{
	[Serializable]
	[ComVisible(true)]
	public enum ObjectSafetyOptions
	{
		/// <summary>
		/// Each flag is a distinct power of two, so options combine with OR, e.g. 0x1 | 0x2 gives
		/// 0x3.
		/// </summary>
		INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
		INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
		INTERFACE_USES_DISPEX = 0x00000004,
		INTERFACE_USES_SECURITY_MANAGER = 0x00000008,
	}

	[ComImport]
	[Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IObjectSafety
	{
		/// <summary>
		/// PreserveSig hands the HRESULT back as the return value instead of turning a failure into
		/// an exception.
		/// </summary>
		[PreserveSig]
		long GetInterfaceSafetyOptions(
			ref Guid iid,
			out int pdwSupportedOptions,
			out int pdwEnabledOptions);

		[PreserveSig]
		long SetInterfaceSafetyOptions(
			ref Guid iid,
			int dwOptionSetMask,
			int dwEnabledOptions);
	}

    /// <summary>
    /// Dispatch-only, so callers bind members by name at run time; connect and disconnect are
    /// read-only properties, not methods.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("94520786-B7DA-4cb3-83EB-5BD00A4EF38C")]
    public interface TorvoLio
    {
        string version { get; }
        string serial { get; }
        int bootloader { get; }
        bool connect { get; }
        bool disconnect { get; }
        int onreadystatechange { get; }
        int status { get; }
        int error { get; }
        string authkey { get; set; }
        int driverMode { get; } // [0]:UART Driver Mode, [1]:USB Driver Mode, [-1]:Fail to detect AUDIO


        void flash(string os, int blocksize, int type, string addr);
        bool setport(int type);
        bool setfeature(string addr, int type, string data);
        string getfeature(string addr, int type);
        void startToWrite();
        void keepAlive();
		bool unlockBootLoader(string unlockCode, int delayTime);
    }

	internal static class AdsBootloaderCommand
	{
		internal const byte ALL_READ_EEPROM_PAGE = 0x00;
		/// <summary>
		/// NORMAL_GET_BOOTLOADER_VERSION and ALL_SEND_CTR share the value 0x01, so the byte on the
		/// wire is the same for both.
		/// </summary>
		internal const byte NORMAL_GET_BOOTLOADER_VERSION = 0x01;
		internal const byte ALL_SEND_CTR = 0x01;
		internal const byte ALL_WRITE_FLASH_PAGE = 0x02;
		internal const byte SEND_MAC = 0x03;
		internal const byte KEEP_ALIVE = 0x04;
		internal const byte QUIT_BOOTLOADER = 0x05;
		internal const byte WRITE_EEPROM_PAGE = 0x06;
		internal const byte ENTER_HIGH_SPEED = 0x07;
		internal const byte EXIT_HIGH_SPEED = 0x08;
		internal const byte RESET = 0x0B;
		internal const byte REQUEST_PARAMETERS = 0x0D;
		internal const byte PARK_DEVICE = 0x0E;
		internal const byte RESUME_OPERATION = 0x0F;
		internal const byte FRAMED_CHAIN_READ_EEPROM_PAGE = 0x20;
		internal const byte GET_PRODUCT_ID = 0x21;
		internal const byte FRAMED_CHAIN_WRITE_FLASH_PAGE = 0x22;
		internal const byte GET_CHAIN = 0x23;
		internal const byte UNLOCK = 0x24;
		internal const byte FRAMED_MODE = 0x25;
		internal const byte FRAMED_WRITE_EEPROM_PAGE = 0x26;
		internal const byte SET_CUSTOM_SPEED = 0x27;
		internal const byte FRAMED_CHAIN_SEND_CTR = 0x28;
		internal const byte ALL_GET_BOOTLOADER_VERSION = 0x29;
	}


}
