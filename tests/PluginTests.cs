using System;
using System.Threading;
using Xunit;

namespace torvoLio.Tests
{
    /// <summary>
    /// The jobs of the page, through TorvoLioPlugin against the device stand-in.
    /// </summary>
    public class PluginTests
    {
        private const string UNLOCK = "00112233445566778899AABBCCDDEEFF";
        /// <summary>
        /// Begins with the serial digits that connect must read as 123456789A.
        /// </summary>
        private const string EEPROM = "00123456789A" + "0000000000000000000000000000000000000000";
        private const int MODULE = (int)AdsPlugin.module_type.AUDIO;
        private const int STARTER = (int)AdsPlugin.module_type.STARTER_WITH_BLADE;
        private const int CUSTOM = (int)AdsPlugin.module_type.CUSTOM_DEVICE;

        private static TorvoLioPlugin Connected(int type, bool frames = false)
        {
            TorvoLioPlugin plugin = new TorvoLioPlugin();
            plugin.UseFrames = frames;
            Assert.True(plugin.setport(type));
            // The message carries the plugin_error name, so a failed connect says why.
            Assert.True(plugin.connect, "connect failed: " + (AdsPlugin.plugin_error)plugin.error);
            return plugin;
        }

        private static string Hex(int length, int seed)
        {
            byte[] bytes = new byte[length];
            // A seeded Random, so a given length and seed give the same hex each time within a
            // run.
            new Random(seed).NextBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private static void WaitWhileLoading(TorvoLioPlugin plugin)
        {
            // At most 3000 checks 10 ms apart; it returns with whatever status holds then, and the
            // caller asserts on it.
            for (int i = 0; i < 3000 && plugin.status == (int)AdsPlugin.plugin_state.LOADING_FIRMWARE; i++)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void DriverModeFollowsTheCablePluggedIn()
        {
            using (new DeviceStandIn("usb"))
            {
                Assert.Equal(1, new TorvoLioPlugin().driverMode);
            }
            using (new DeviceStandIn("uart"))
            {
                Assert.Equal(0, new TorvoLioPlugin().driverMode);
            }
            using (new DeviceStandIn("none"))
            {
                Assert.Equal(-1, new TorvoLioPlugin().driverMode);
            }
        }

        [Fact]
        public void ConnectReadsBootloaderAndSerialBehindEitherCable()
        {
            foreach (string cable in new[] { "usb", "uart" })
            {
                using (new DeviceStandIn(cable, "--version", "17", "--eeprom", EEPROM))
                {
                    TorvoLioPlugin plugin = Connected(MODULE);
                    // A second connect on the port left open must also succeed.
                    Assert.True(plugin.connect, "reconnect on the open port failed");
                    Assert.Equal(17, plugin.bootloader);
                    Assert.Equal("123456789A", plugin.serial);
                    Assert.True(plugin.disconnect);
                }
            }
            using (new DeviceStandIn("none"))
            {
                TorvoLioPlugin plugin = new TorvoLioPlugin();
                plugin.setport(MODULE);
                // With no device started, connect fails and reports the cable as missing.
                Assert.False(plugin.connect);
                Assert.Equal((int)AdsPlugin.plugin_error.WEBLINK_CABLE_NOT_DETECTED, plugin.error);
            }
        }

        [Fact]
        public void SetportRefusesNoDevice()
        {
            TorvoLioPlugin plugin = new TorvoLioPlugin();
            Assert.False(plugin.setport((int)AdsPlugin.module_type.NO_DEVICE));
            Assert.Equal((int)AdsPlugin.plugin_error.INVALID_MODULE_TYPE, plugin.error);
        }

        [Fact]
        public void UnlockTakesOnlyTheDevicesCode()
        {
            using (DeviceStandIn device = new DeviceStandIn("usb", "--unlock", UNLOCK))
            {
                TorvoLioPlugin plugin = Connected(MODULE);
                // Dropping two hex digits fails the length check before anything is sent; the next
                // call has the right length but a wrong code, which the device refuses.
                Assert.False(plugin.unlockBootLoader(UNLOCK.Substring(2), 0));
                Assert.Equal((int)AdsPlugin.plugin_error.INVALID_UNLOCK_KEY, plugin.error);
                Assert.False(plugin.unlockBootLoader(UNLOCK.Replace('F', 'E'), 0));
                Assert.Equal((int)AdsPlugin.plugin_error.BOOTLOADER_UNLOCK_FAILED, plugin.error);
                Assert.True(plugin.unlockBootLoader(UNLOCK, 0));
                device.WaitFor("unlocked");
                plugin.keepAlive();
                Assert.Equal((int)AdsPlugin.plugin_error.NO_ERROR, plugin.error);
                Assert.True(plugin.disconnect);
                // After disconnect the link is shut, so keepAlive fails and sets
                // SERIAL_KEEP_ALIVE_FAILED.
                plugin.keepAlive();
                Assert.Equal((int)AdsPlugin.plugin_error.SERIAL_KEEP_ALIVE_FAILED, plugin.error);
            }
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 13)] // a frame over 200 bytes goes out in two writes
        public void ModuleFeaturesAreWrittenAndReadBack(bool frames, int pages)
        {
            using (DeviceStandIn device = new DeviceStandIn("usb", "--eeprom", EEPROM))
            {
                TorvoLioPlugin plugin = Connected(MODULE, frames);
                // 16 bytes a page: one page unframed, thirteen framed.
                string data = Hex(16 * pages, 7);
                Assert.True(plugin.setfeature("03", MODULE, data));
                device.WaitFor("eeprom 30 " + data);
                string addresses = "";
                // Reads one page past those written, for example 03 04 for one page, so the result
                // ends with 16 zero bytes (32 digits).
                for (int page = 3; page <= 3 + pages; page++)
                {
                    addresses += page.ToString("X2");
                }
                Assert.Equal(data + new string('0', 32), plugin.getfeature(addresses, MODULE));
                // An odd number of digits is refused before anything is sent.
                Assert.Equal("", plugin.getfeature("3", MODULE));
                Assert.Equal((int)AdsPlugin.plugin_error.INVALID_ADDRESS, plugin.error);
                Assert.True(plugin.disconnect);
            }
        }

        [Fact]
        public void StarterFeaturesAreWrittenAndReadBack()
        {
            using (DeviceStandIn device = new DeviceStandIn("uart", "--kind", "starter"))
            {
                TorvoLioPlugin plugin = Connected(STARTER);
                // Starter features go one byte per address: 5A at 10 and A5 at 11.
                Assert.True(plugin.setfeature("1011", STARTER, "5AA5"));
                Assert.Equal("5AA5", plugin.getfeature("1011", STARTER));
                Assert.True(plugin.disconnect);
            }
        }

        [Fact]
        public void CustomDeviceSessionReadsAndWritesItsEeprom()
        {
            using (DeviceStandIn device = new DeviceStandIn("uart", "--kind", "custom", "--custom-size", "64"))
            {
                TorvoLioPlugin plugin = Connected(CUSTOM);
                // A second connect on the open port must succeed before the session is checked.
                Assert.True(plugin.connect, "reconnect on the open port failed");
                device.WaitFor("session opened");
                Assert.True(plugin.setfeature("05", CUSTOM, "7E"));
                // Writes 7E at 05 and reads 05 and 06; 06 still holds 00.
                Assert.Equal("7E00", plugin.getfeature("0506", CUSTOM));
                // With --custom-size 64, address 40 (64) is past the end, and the device's status
                // comes back through customDeviceError as VALUE_OUT_OF_RANGE.
                Assert.Equal("", plugin.getfeature("40", CUSTOM));
                Assert.Equal((int)AdsPlugin.plugin_error.CUSTOM_DEVICE_MODULE_VALUE_OUT_OF_RANGE, plugin.error);
                Assert.True(plugin.disconnect);
                device.WaitFor("session closed");
            }
        }

        [Fact]
        public void ControlIsSafeForScripting()
        {
            IObjectSafety safety = new TorvoLioPlugin();
            Guid iid = typeof(TorvoLio).GUID;
            int supported, enabled;
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref iid, out supported, out enabled));
            // 3 is the two INTERFACESAFE options together.
            Assert.Equal(3, supported);
            Assert.Equal(3, enabled);
            Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref iid, 3, 3));
        }

        [Theory]
        [InlineData("usb", false, 3, 128)]
        [InlineData("uart", true, 3, 128)]
        [InlineData("usb", false, 30, 100)] // an unknown version takes a block that is no multiple of 32
        public void ModuleFirmwareIsWritten(string cable, bool frames, int version, int blocksize)
        {
            using (DeviceStandIn device = new DeviceStandIn(cable, "--version", version.ToString(), "--page", blocksize.ToString()))
            {
                TorvoLioPlugin plugin = Connected(MODULE, frames);
                Assert.True(plugin.unlockBootLoader(UNLOCK, 0));
                // Three blocks of code between a 16-byte CTR and a 16-byte MAC, the layout flash
                // expects for a module.
                string code = Hex(3 * blocksize, 3);
                plugin.flash(Hex(16, 1) + code + Hex(16, 2), blocksize, MODULE, "02");
                Assert.Equal((int)AdsPlugin.plugin_state.FIRMWARE_RECEIVED, plugin.status);
                plugin.startToWrite();
                WaitWhileLoading(plugin);
                Assert.Equal((int)AdsPlugin.plugin_state.FIRMWARE_LOAD_COMPLETE, plugin.status);
                // All three blocks counted: 3 * 100 / 3 = 100.
                Assert.Equal(100, plugin.onreadystatechange);
                device.WaitFor("flash complete " + 3 * blocksize);
                // The third field of each "page" line is one block's hex; joined in order, they
                // must equal the code sent.
                Assert.Equal(code, string.Concat(device.Lines("page ").ConvertAll(l => l.Split(' ')[2])));
                device.WaitFor("quit bootloader");
                Assert.True(plugin.disconnect);
            }
        }

        [Fact]
        public void StarterFirmwareIsWritten()
        {
            using (DeviceStandIn device = new DeviceStandIn("uart", "--kind", "starter", "--block", "64"))
            {
                TorvoLioPlugin plugin = Connected(STARTER);
                string code = Hex(3 * 64, 4);
                // A starter image is the code alone, with no CTR or MAC.
                plugin.flash(code, 64, STARTER, "00");
                plugin.startToWrite();
                WaitWhileLoading(plugin);
                Assert.Equal((int)AdsPlugin.plugin_state.FIRMWARE_LOAD_COMPLETE, plugin.status);
                device.WaitFor("flash complete 192");
                Assert.Equal(code, string.Concat(device.Lines("page ").ConvertAll(l => l.Split(' ')[2])));
                Assert.True(plugin.disconnect);
            }
        }

        [Fact]
        public void FirmwareErrorsAreReported()
        {
            using (DeviceStandIn device = new DeviceStandIn("usb", "--version", "3", "--mac", Hex(16, 9)))
            {
                TorvoLioPlugin plugin = Connected(MODULE);
                Assert.True(plugin.unlockBootLoader(UNLOCK, 0));
                // With bootloader version 3, a 64-byte block is refused; the next image has 200
                // code bytes, which is no multiple of 128.
                plugin.flash(Hex(16 + 2 * 64 + 16, 1), 64, MODULE, "02");
                Assert.Equal((int)AdsPlugin.plugin_error.BLOCKSIZE_NOT_SUPPORTED, plugin.error);
                plugin.flash(Hex(16 + 200 + 16, 1), 128, MODULE, "02");
                Assert.Equal((int)AdsPlugin.plugin_error.INVALID_SOFTWARE_LENGTH, plugin.error);
                // After the rejected flash the state is INITIALIZED, so startToWrite does nothing.
                plugin.startToWrite();
                Assert.Equal((int)AdsPlugin.plugin_state.INITIALIZED, plugin.status);

                plugin.flash(Hex(16, 1) + Hex(2 * 128, 3) + Hex(16, 2), 128, MODULE, "02");
                plugin.startToWrite();
                WaitWhileLoading(plugin);
                Assert.Equal((int)AdsPlugin.plugin_state.FIRMWARE_FLASHED_FAILED, plugin.status);
                Assert.Equal((int)AdsPlugin.plugin_error.MAC_FAILED, plugin.error);
                device.WaitFor("mac refused");
                Assert.True(plugin.disconnect);
            }
        }
    }
}
