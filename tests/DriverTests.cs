using Xunit;

namespace torvoLio.Tests
{
    /// <summary>
    /// The drivers as a library caller uses them, against the device stand-in.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public void ChainCallsReachTheModule()
        {
            using (DeviceStandIn device = new DeviceStandIn("usb", "--chain", "3", "--version", "9"))
            {
                SerialInterfaceAudio driver = new SerialInterfaceAudio();
                Assert.Equal(0, driver.initialize());
                Assert.Equal(9, driver.BootloaderVersion);
                Assert.Equal(0, driver.setFramed());
                Assert.True(driver.UseFrames);
                Assert.Equal(3, driver.getChain());
                Assert.Equal(9, driver.getChainBootloader());
                Assert.Equal(0, driver.setCustomSpeed(19200));
                byte[] unlock = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };
                Assert.Equal(0, driver.unlockBootLoader(unlock));
                Assert.Equal(0, driver.keepAlive());
                Assert.Equal(0x00, unlock[0]); // the caller's code stays as it was
            }
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("uart")]
        public void OlderDriverReadsSerialNumberAndEepromPageAndWritesABlock(string cable)
        {
            // Page 0 carries the serial digits, and page 1 holds the bytes 1 to 16 that
            // readModuleEPROM(1, ...) must return.
            using (DeviceStandIn device = new DeviceStandIn(cable, "--page", "100", "--eeprom", "00123456789A" + new string('0', 20) + "0102030405060708090A0B0C0D0E0F10"))
            {
                SerialInterface driver = new SerialInterface();
                Assert.Equal(0, driver.initialize());
                Assert.Equal(0, driver.initialize()); // again, on the port left open
                Assert.Equal(3, driver.getBootloader());
                string serial = "";
                Assert.Equal(0, driver.getStringSerialNumber(ref serial));
                Assert.Equal("123456789A", serial);
                byte[] page = new byte[16];
                Assert.Equal(0, driver.readModuleEPROM(1, ref page));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, page);
                // This driver's unlock array holds 17 bytes, one more than the code passed to
                // SerialInterfaceAudio above.
                byte[] unlock = { 0x24, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };
                Assert.Equal(0, driver.unlockBootLoader(unlock));
                Assert.Equal(0, driver.sendCTR(new byte[16]));
                byte[] block = new byte[100]; // no multiple of the 32 bytes written at a time over USB
                block[99] = 0x7E;
                Assert.Equal(0, driver.loadOS(block, 0, 100, 0x02));
                device.WaitFor("page 0 " + new string('0', 198) + "7E");
                driver.shutdown();
            }
        }
    }
}
