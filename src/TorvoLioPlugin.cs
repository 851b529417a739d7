/*
 * Puts the scriptable surface of the control on top of one SerialInterfaceAudio, taking port,
 * timing and framing settings from AdsPlugin. A page calls setport to choose the module type and
 * reads connect to open the link. It may unlock the bootloader, then passes the image to flash and
 * starts the write with startToWrite. While a worker writes block by block, the page polls status
 * and onreadystatechange; disconnect closes the link. Most calls clear last_error on entry, and a
 * failing step stores its plugin_error through fail, which returns false so checks chain with ||.
 * The firmware fields are filled by flash and read by the worker only after state reaches
 * FIRMWARE_RECEIVED.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace torvoLio
{
    /// <summary>
    /// The control the browser creates and the page scripts through the TorvoLio interface. It
    /// drives one SerialInterfaceAudio with the settings of AdsPlugin; a failed call leaves its
    /// plugin_error in error, and status holds the plugin_state of the firmware write.
    /// </summary>
    [ComVisible(true)]
    [Guid("CE72842F-9948-44BB-B7AB-F3EBA0B859E9")]
    [ProgId("torvoLio.TorvoLioPlugin")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(TorvoLio))]
    public class TorvoLioPlugin : AdsPlugin, TorvoLio, IObjectSafety
    {
        /// <summary>
        /// The two INTERFACESAFE options combined; the tests read this back as 3.
        /// </summary>
        private const int SAFE_FOR_SCRIPTING = (int)(ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA);
        /// <summary>
        /// A module image is laid out as CTR_LENGTH bytes, the code, then MAC_LENGTH bytes, and
        /// flash cuts it apart by these lengths.
        /// </summary>
        private const int CTR_LENGTH = 16;
        private const int MAC_LENGTH = 16;

        private SerialInterfaceAudio serial_interface = new SerialInterfaceAudio();
        /// <summary>
        /// volatile because the worker started by startToWrite writes state and last_error while
        /// the page's thread reads them through status and error.
        /// </summary>
        private volatile plugin_state state = plugin_state.INITIALIZED;
        private volatile plugin_error last_error = plugin_error.NO_ERROR;
        private string auth_key = "";

        // The firmware that flash received and startToWrite writes.
        private byte[] ctr;
        private byte[] code;
        private byte[] mac;
        private int block_size;
        private int firmware_type;
        private byte flash_address;
        /// <summary>
        /// Raised by the worker after each acknowledged block and read on the page's thread by
        /// onreadystatechange.
        /// </summary>
        private volatile int blocks_written;

        public string version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public string serial
        {
            get
            {
                return serial_interface.SerialNumber;
            }
        }

        public int bootloader
        {
            get
            {
                return serial_interface.BootloaderVersion;
            }
        }

        public int status
        {
            get
            {
                return (int)state;
            }
        }

        public int error
        {
            get
            {
                return (int)last_error;
            }
        }

        public string authkey
        {
            get
            {
                return auth_key;
            }
            set
            {
                auth_key = value;
            }
        }

        public int driverMode
        {
            get
            {
                // The tests expect 1 behind the USB cable, 0 behind the UART cable and -1 with no
                // device.
                return serial_interface.detectDriverInUse();
            }
        }

        /// <summary>
        /// Percent of the firmware blocks written so far.
        /// </summary>
        public int onreadystatechange
        {
            get
            {
                // blocks is the whole number of blocks in the code. For example, 384 bytes of code
                // in 128-byte blocks gives 3, so after two blocks this reads 2 * 100 / 3 = 66.
                // With no firmware or a block_size of 0 it reads 0 rather than dividing by zero.
                int blocks = (code == null || block_size == 0) ? 0 : code.Length / block_size;
                return blocks == 0 ? 0 : blocks_written * 100 / blocks;
            }
        }

        public bool setport(int type)
        {
            last_error = plugin_error.NO_ERROR;
            // Only a defined module_type other than NO_DEVICE is accepted; on failure ModuleType
            // keeps its earlier value.
            if (!Enum.IsDefined(typeof(module_type), type) || type == (int)module_type.NO_DEVICE)
            {
                return fail(plugin_error.INVALID_MODULE_TYPE);
            }
            ModuleType = type;
            return true;
        }

        /// <summary>
        /// The custom device opens a session; the others start the bootloader, switch to frames
        /// when UseFrames is set and, but for the starters, read the serial number.
        /// </summary>
        public bool connect
        {
            get
            {
                last_error = plugin_error.NO_ERROR;
                // Chain position and EEPROM page size are copied to the driver on each connect, so
                // settings changed since the last connect take effect here.
                serial_interface.ChainPosition = (byte)ChainPosition;
                serial_interface.eepromPageSize = EepromPageSize;
                if (ModuleType == (int)module_type.CUSTOM_DEVICE)
                {
                    int result = serial_interface.custom_device_initialize(UartOpenDelay, StarterWait);
                    // 0 is success and 4 is reported as MODULE_NOT_DETECTED. Other codes go
                    // through customDeviceError, with WEBLINK_CABLE_NOT_DETECTED as the fallback.
                    return result == 0 || fail(result == 4 ? plugin_error.MODULE_NOT_DETECTED : customDeviceError(result, plugin_error.WEBLINK_CABLE_NOT_DETECTED));
                }
                int initialized = serial_interface.initialize(UartOpenDelay);
                if (initialized != 0)
                {
                    // A result of 1 is reported as a missing cable; any other nonzero result as a
                    // missing module.
                    return fail(initialized == 1 ? plugin_error.WEBLINK_CABLE_NOT_DETECTED : plugin_error.MODULE_NOT_DETECTED);
                }
                if (UseFrames && serial_interface.setFramed(AdsBootloaderCommand.FRAMED_MODE, command_timeout) != 0)
                {
                    return fail(plugin_error.FRAME_NOT_ENABLED);
                }
                string serial_number = "";
                // Starters skip this read. Only its success counts here; the tests see the number
                // afterwards through serial.
                if (!isStarter(ModuleType) && serial_interface.getStringSerialNumber(ref serial_number, command_timeout) != 0)
                {
                    return fail(plugin_error.SERIAL_READ_ERROR);
                }
                return true;
            }
        }

        public bool disconnect
        {
            get
            {
                last_error = plugin_error.NO_ERROR;
                bool result = true;
                if (ModuleType == (int)module_type.CUSTOM_DEVICE)
                {
                    // The custom device's session is closed first. shutdown runs even when that
                    // fails, and the value returned reflects only the session exit.
                    int exited = serial_interface.exit_session_custom_device();
                    result = exited == 0 || fail(customDeviceError(exited, plugin_error.CUSTOM_DEVICE_MODULE_SESSION_TIMEOUT));
                }
                serial_interface.shutdown(command_timeout);
                return result;
            }
        }

        public bool unlockBootLoader(string unlockCode, int delayTime)
        {
            last_error = plugin_error.NO_ERROR;
            // The length check comes before the delay and any serial traffic, so a key of the
            // wrong length fails at once.
            if (unlockCode == null || unlockCode.Length != UnlockCodeLength)
            {
                return fail(plugin_error.INVALID_UNLOCK_KEY);
            }
            // Blocks the calling thread for delayTime ms before the code is sent.
            Thread.Sleep(delayTime);
            byte[] lock_code;
            ads.strToBytes(out lock_code, ref unlockCode);
            if (serial_interface.unlockBootLoader(lock_code, OverrideUnlockReadTimeout, AdsBootloaderCommand.UNLOCK, command_timeout) != 0)
            {
                return fail(plugin_error.BOOTLOADER_UNLOCK_FAILED);
            }
            return true;
        }

        public void keepAlive()
        {
            last_error = plugin_error.NO_ERROR;
            if (serial_interface.keepAlive() != 0)
            {
                fail(plugin_error.SERIAL_KEEP_ALIVE_FAILED);
            }
        }

        /// <summary>
        /// Takes the image as hex text: CTR, code and MAC for a module, the code alone for a
        /// starter. addr is the hex of the byte that precedes each block.
        /// </summary>
        public void flash(string os, int blocksize, int type, string addr)
        {
            last_error = plugin_error.NO_ERROR;
            // Each call starts over. Because state drops back to INITIALIZED, a previously
            // received image can no longer be started if this one is rejected.
            state = plugin_state.INITIALIZED;
            // The custom device takes no firmware; only module and starter types pass.
            if (!Enum.IsDefined(typeof(module_type), type) || type == (int)module_type.NO_DEVICE || type == (int)module_type.CUSTOM_DEVICE)
            {
                fail(plugin_error.INVALID_MODULE_TYPE);
                return;
            }
            bool starter = isStarter(type);
            int page_size = ads.getPageSize(bootloader);
            // A block must be positive and within MaxBlocksize. A module's block must also match
            // the page size known for its bootloader version; a lookup of 0 skips that check. With
            // version 3 in the tests, 64 is refused and 128 accepted.
            if (blocksize <= 0 || blocksize > MaxBlocksize || (!starter && page_size != 0 && blocksize != page_size))
            {
                fail(plugin_error.BLOCKSIZE_NOT_SUPPORTED);
                return;
            }
            byte[] image;
            ads.strToBytes(out image, ref os);
            // For a module the CTR and MAC are cut off the ends, so a 160-byte image (16 + 128 +
            // 16) leaves 128 bytes of code. The code must be a whole number of blocks and fit the
            // app size given in KiB; 200 bytes in 128-byte blocks fails.
            int code_length = starter ? image.Length : image.Length - CTR_LENGTH - MAC_LENGTH;
            int app_size = starter ? 0 : ads.getAppSize(bootloader) * 1024;
            if (code_length <= 0 || code_length % blocksize != 0 || (app_size != 0 && code_length > app_size))
            {
                fail(plugin_error.INVALID_SOFTWARE_LENGTH);
                return;
            }
            // For a starter, ctr and mac are empty arrays, so the copies below take the whole
            // image as code.
            ctr = new byte[starter ? 0 : CTR_LENGTH];
            code = new byte[code_length];
            mac = new byte[starter ? 0 : MAC_LENGTH];
            Array.Copy(image, 0, ctr, 0, ctr.Length);
            Array.Copy(image, ctr.Length, code, 0, code_length);
            Array.Copy(image, ctr.Length + code_length, mac, 0, mac.Length);
            byte[] address;
            ads.strToBytes(out address, ref addr);
            // Only the first byte of addr is kept; an empty addr gives 0.
            flash_address = address.Length > 0 ? address[0] : (byte)0;
            block_size = blocksize;
            firmware_type = type;
            blocks_written = 0;
            // Set last, after every field is in place, because startToWrite proceeds only from
            // this state.
            state = plugin_state.FIRMWARE_RECEIVED;
        }

        /// <summary>
        /// Writes the firmware that flash received on a worker, WriteStartDelay ms from now.
        /// </summary>
        public void startToWrite()
        {
            // In any other state, such as after a rejected flash or while a write is under way,
            // the call does nothing.
            if (state != plugin_state.FIRMWARE_RECEIVED)
            {
                return;
            }
            state = plugin_state.LOADING_FIRMWARE;
            // The call returns with state LOADING_FIRMWARE; writeFirmware sets the final state
            // once it has run after WriteStartDelay ms.
            new AdsStopwatch().wait(WriteStartDelay, writeFirmware);
        }

        private void writeFirmware()
        {
            try
            {
                // High speed is tried only when allowed, and failing to enter it is not an error:
                // the write goes on at the current speed. The port is set back to low speed before
                // any quit command, whether or not the write succeeded.
                bool high_speed = HighSpeedModeAllowed && serial_interface.EnterHighSpeed(HighSpeedBaudRate) == 0;
                // UseFrames is read now, at write time, to pick between the framed and unframed
                // module sequences.
                bool written = isStarter(firmware_type) ? writeStarter() : UseFrames ? writeFramedModule() : writeModule();
                if (high_speed)
                {
                    serial_interface.ExitHighSpeed(LowSpeedBaudRate);
                }
                // Only a module that took every block and the MAC is told to leave the bootloader,
                // framed or unframed to match UseFrames; starters get no quit.
                if (written && !isStarter(firmware_type))
                {
                    if (UseFrames)
                    {
                        serial_interface.newQuitBootloader(AdsBootloaderCommand.QUIT_BOOTLOADER, command_timeout);
                    }
                    else
                    {
                        serial_interface.quitBootLoader();
                    }
                }
                // On failure, the plugin_error stored by the failing step through fail stays in
                // place.
                state = written ? plugin_state.FIRMWARE_LOAD_COMPLETE : plugin_state.FIRMWARE_FLASHED_FAILED;
            }
            catch (Exception)
            {
                // Any exception on the worker becomes ACTIVEX_PROGRAMMING_ERROR and a failed
                // state, so status still leaves LOADING_FIRMWARE and the page's polling ends.
                last_error = plugin_error.ACTIVEX_PROGRAMMING_ERROR;
                state = plugin_state.FIRMWARE_FLASHED_FAILED;
            }
        }

        private bool writeModule()
        {
            // The CTR goes first, then each block with its index and flash_address, then the MAC.
            // The first refused step ends the write, and later blocks are not sent.
            if (serial_interface.sendCTR(ctr, FlashReadTimeout) != 0)
            {
                return fail(plugin_error.INVALID_CTR);
            }
            for (int i = 0; i < code.Length / block_size; i++)
            {
                if (serial_interface.loadOS(block(i), i, block_size, flash_address) != 0)
                {
                    return fail(plugin_error.FLASH_ERROR);
                }
                // Counted only after the block is accepted, so the percentage never runs ahead of
                // the device.
                blocks_written++;
            }
            return serial_interface.sendMAC(mac) == 0 || fail(plugin_error.MAC_FAILED);
        }

        private bool writeFramedModule()
        {
            // In the framed sequence, initUpdate carries the CTR, each block goes as a framed
            // write-page command without an index, and endUpdate sends the MAC.
            if (!serial_interface.initUpdate(ctr, FlashReadTimeout, AdsBootloaderCommand.FRAMED_CHAIN_SEND_CTR, command_timeout))
            {
                return fail(plugin_error.INVALID_CTR);
            }
            for (int i = 0; i < code.Length / block_size; i++)
            {
                if (serial_interface.sendCodeBlock(block(i), AdsBootloaderCommand.FRAMED_CHAIN_WRITE_FLASH_PAGE, command_timeout) != 0)
                {
                    return fail(plugin_error.FLASH_ERROR);
                }
                blocks_written++;
            }
            // endUpdate fills end_frame by ref; only its bool result is used here.
            Frame end_frame = null;
            return serial_interface.endUpdate(mac, ref end_frame, AdsBootloaderCommand.SEND_MAC, command_timeout) || fail(plugin_error.MAC_FAILED);
        }

        private bool writeStarter()
        {
            // Each block must be answered with the request for the next; i == 0 tells the driver
            // which block comes first.
            for (int i = 0; i < code.Length / block_size; i++)
            {
                // 0x11 asks for the next block.
                if (serial_interface.loadStarterOS(block(i), FlashStarterDelay, i == 0, block_size, flash_address, FlashStarterReadTimeout, StarterWriteDelay) != 0x11)
                {
                    return fail(plugin_error.FLASH_ERROR);
                }
                blocks_written++;
            }
            return true;
        }

        private byte[] block(int index)
        {
            // A fresh copy of one block; with block_size 128, block 2 is bytes 256 to 383 of code.
            byte[] data = new byte[block_size];
            Array.Copy(code, index * block_size, data, 0, block_size);
            return data;
        }

        /// <summary>
        /// Reads the features at the hex addresses (EEPROM pages for a module) and returns them as
        /// uppercase hex, or "" on failure.
        /// </summary>
        public string getfeature(string addr, int type)
        {
            byte[] addresses;
            if (!parseAddresses(addr, out addresses))
            {
                return "";
            }
            // Starts empty so nothing stale is converted; the driver fills it by ref.
            byte[] data_read = new byte[0];
            bool read;
            if (isStarter(type))
            {
                // The starter and module reads both use the unframed read-page command, whatever
                // UseFrames says.
                read = serial_interface.starter_read_eeprom(addresses, ref data_read, AdsBootloaderCommand.ALL_READ_EEPROM_PAGE, command_timeout) || fail(plugin_error.STARTER_FEATURE_READ_ERROR);
            }
            else if (type == (int)module_type.CUSTOM_DEVICE)
            {
                int result = serial_interface.custom_device_read_eeprom(addresses, ref data_read);
                read = result == 0 || fail(customDeviceError(result, plugin_error.FEATURE_READ_ERROR));
            }
            else
            {
                read = serial_interface.module_read_eeprom(addresses, ref data_read, AdsBootloaderCommand.ALL_READ_EEPROM_PAGE, command_timeout) || fail(plugin_error.FEATURE_READ_ERROR);
            }
            // BitConverter gives "5A-A5"; removing the dashes yields "5AA5". An empty string
            // stands for failure, with the reason in error.
            return read ? BitConverter.ToString(data_read).Replace("-", "") : "";
        }

        /// <summary>
        /// Writes the hex data: one byte an address for a starter or the custom device, from the
        /// first address on for a module.
        /// </summary>
        public bool setfeature(string addr, int type, string data)
        {
            byte[] addresses;
            if (!parseAddresses(addr, out addresses))
            {
                return false;
            }
            byte[] data_write;
            ads.strToBytes(out data_write, ref data);
            if (isStarter(type))
            {
                return serial_interface.starter_write_eeprom(addresses, data_write, AdsBootloaderCommand.WRITE_EEPROM_PAGE, command_timeout) || fail(plugin_error.STARTER_FEATURE_WRITE_ERROR);
            }
            if (type == (int)module_type.CUSTOM_DEVICE)
            {
                int result = serial_interface.custom_device_write_eeprom(addresses, data_write);
                return result == 0 || fail(customDeviceError(result, plugin_error.FEATURE_WRITE_ERROR));
            }
            // A module is written starting at addresses[0] with all the data, using the framed or
            // unframed command to match UseFrames; further addresses are ignored. In the tests, 13
            // pages of 16 bytes written at 03 read back from page 03 on.
            return serial_interface.module_write_eeprom(addresses[0], data_write, UseFrames ? AdsBootloaderCommand.FRAMED_WRITE_EEPROM_PAGE : AdsBootloaderCommand.WRITE_EEPROM_PAGE, command_timeout) || fail(plugin_error.FEATURE_WRITE_ERROR);
        }

        private bool parseAddresses(string addr, out byte[] addresses)
        {
            // Clearing here serves getfeature and setfeature, which call this first.
            last_error = plugin_error.NO_ERROR;
            addresses = new byte[0];
            // Addresses must be non-empty hex with two digits per byte, so "3" is refused with
            // INVALID_ADDRESS.
            if (string.IsNullOrEmpty(addr) || addr.Length % 2 != 0)
            {
                return fail(plugin_error.INVALID_ADDRESS);
            }
            ads.strToBytes(out addresses, ref addr);
            return true;
        }

        public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Both options are reported as supported and enabled for whatever iid is asked about.
            pdwSupportedOptions = SAFE_FOR_SCRIPTING;
            pdwEnabledOptions = SAFE_FOR_SCRIPTING;
            return 0;
        }

        /// <summary>
        /// Accepts any mask made only of the two supported options, including 0; dwEnabledOptions
        /// and iid are not examined.
        /// </summary>
        public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
        {
            // E_FAIL for any option other than the two this control supports.
            return (dwOptionSetMask & ~SAFE_FOR_SCRIPTING) == 0 ? 0 : unchecked((int)0x80004005);
        }

        private static bool isStarter(int type)
        {
            // The three starter kinds share the starter write and feature paths; callers treat
            // every other type as a module or the custom device.
            return type == (int)module_type.STARTER_WITH_BLADE || type == (int)module_type.STARTER_WITHOUT_BLADE || type == (int)module_type.DATASTARTER;
        }

        /// <summary>
        /// The plugin_error for a RennotoCustom status code; other results give fallback.
        /// </summary>
        private static plugin_error customDeviceError(int status, plugin_error fallback)
        {
            // Maps each RennotoCustom failure status to its own plugin_error.
            switch (status)
            {
                case RennotoCustom.STATUS_FAILURE_MODE: return plugin_error.CUSTOM_DEVICE_MODULE_MODE_ERROR;
                case RennotoCustom.STATUS_FAILURE_RANGE: return plugin_error.CUSTOM_DEVICE_MODULE_VALUE_OUT_OF_RANGE;
                case RennotoCustom.STATUS_FAILURE_ID: return plugin_error.CUSTOM_DEVICE_MODULE_INVALID_SESSION_ID;
                case RennotoCustom.STATUS_FAILURE_CHECKSUM: return plugin_error.CUSTOM_DEVICE_MODULE_CHECKSUM_ERROR;
                case RennotoCustom.STATUS_FAILURE_TIMEOUT: return plugin_error.CUSTOM_DEVICE_MODULE_SESSION_TIMEOUT;
                default: return fallback;
            }
        }

        /// <summary>
        /// Stores the failure and returns false, so a caller can write "return ok || fail(x)"; the
        /// error stays until a later call clears it.
        /// </summary>
        private bool fail(plugin_error failure)
        {
            last_error = failure;
            return false;
        }
    }
}
