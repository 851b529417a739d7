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
                Assert.Equal(0, driver.keepAlive());
            }
        }

        [Fact]
        public void OlderDriverReadsSerialNumberAndEepromPage()
        {
            using (DeviceStandIn device = new DeviceStandIn("uart", "--eeprom", "00123456789A" + new string('0', 20) + "0102030405060708090A0B0C0D0E0F10"))
            {
                SerialInterface driver = new SerialInterface();
                Assert.Equal(0, driver.initialize());
                Assert.Equal(3, driver.getBootloader());
                string serial = "";
                Assert.Equal(0, driver.getStringSerialNumber(ref serial));
                Assert.Equal("123456789A", serial);
                byte[] page = new byte[16];
                Assert.Equal(0, driver.readModuleEPROM(1, ref page));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, page);
                driver.shutdown();
            }
        }
    }
}
