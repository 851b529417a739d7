/*
 * Frames are built and serialized with ToByteArray, or filled from reply bytes one at a time
 * through add and then read back through isNewFrame, dlc, cmd and data. Each test makes its own
 * objects, so tests share no state and can run in any order.
 */
using Xunit;

namespace torvoLio.Tests
{
    /// <summary>
    /// The rules the jobs rest on, with no device: frames and their CRC, the custom device's
    /// checksum, the hex text the page hands over, and the stopwatch's delayed call.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void FramedRequestCarriesHeaderPayloadAndCrc()
        {
            // The length field 0x0006 counts the two bytes 0xFF 0x20 plus the four payload bytes;
            // the address byte and the length itself are outside it.
            Frame request = new Frame(0x01, AdsBootloaderCommand.FRAMED_CHAIN_READ_EEPROM_PAGE, new byte[] { 0x00, 0x05, 0x00, 0x10 });

            // CRC-16, polynomial 0x1021, start 0, over every byte before it.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x06, 0xFF, 0x20, 0x00, 0x05, 0x00, 0x10, 0xEF, 0xCC }, request.ToByteArray());
            // Fixes the CRC variant against the standard check string "123456789", whose result
            // for this polynomial with start 0 is 0x31C3.
            Assert.Equal(0x31C3, new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void FramedReplyIsParsedByteByByteAndCheckedByCrc()
        {
            // The length is 4: the two bytes 0xFF 0x23 plus two data bytes, then the two CRC bytes
            // 0x42 0x30.
            byte[] reply = { 0x00, 0x00, 0x04, 0xFF, 0x23, 0x03, 0x55, 0x42, 0x30 };
            Frame good = new Frame();
            foreach (byte b in reply)
            {
                good.add(b);
            }
            Assert.True(good.isNewFrame);
            Assert.Equal(4, good.dlc);
            Assert.Equal(0x23, good.cmd);
            Assert.Equal(new byte[] { 0x03, 0x55 }, new[] { good.data.xData[0], good.data.xData[1] });

            // Flipping one bit of the last CRC byte makes the check fail, so the frame must not be
            // reported as new.
            reply[8] ^= 0x01;
            Frame corrupted = new Frame();
            foreach (byte b in reply)
            {
                corrupted.add(b);
            }
            Assert.False(corrupted.isNewFrame);

            // A length of 2 is the command alone: the CRC follows at once.
            Frame empty = new Frame();
            foreach (byte b in new Frame(0x00, AdsBootloaderCommand.FRAMED_MODE, new byte[0]).ToByteArray())
            {
                empty.add(b);
            }
            Assert.True(empty.isNewFrame);
        }

        [Fact]
        public void UnframedRequestAndReplyCompleteAfterTheAwaitedCount()
        {
            Frame request = new Frame();
            request.isFramed = false;
            request.cmd = AdsBootloaderCommand.WRITE_EEPROM_PAGE;
            request.dlc = 2;
            request.data.xData[0] = 0x03;
            request.data.xData[1] = 0x7F;
            // Unframed output is just the command byte and dlc data bytes, with no address, length
            // or CRC.
            Assert.Equal(new byte[] { 0x06, 0x03, 0x7F }, request.ToByteArray());

            Frame reply = new Frame();
            reply.isFramed = false;
            // Without a length header, the reply counts as complete once this many bytes have
            // arrived; one byte is not enough.
            reply.waitNBChars = 2;
            reply.add(0x02);
            Assert.False(reply.isNewFrame);
            reply.add(0x07);
            Assert.True(reply.isNewFrame);
            Assert.Equal(0x07, reply.data.xData[1]);
        }

        [Fact]
        public void ChecksumMakesThePacketSumToZero()
        {
            // 1 + 2 = 3, and 0x100 - 3 = 0xFD; an empty packet gives 0, not 0x100, so the result
            // stays within one byte.
            Assert.Equal(0xFD, Utils.CalculateChecksum(new byte[] { 1, 2 }));
            Assert.Equal(0, Utils.CalculateChecksum(new byte[0]));
            byte[] init = { 0x09, 0x07, 0x81, 0x6A, 0x6B, 0x6C, 0x61 };
            int sum = Utils.CalculateChecksum(init);
            foreach (byte b in init)
            {
                sum += b;
            }
            // The packet bytes plus the checksum add up to a multiple of 256.
            Assert.Equal(0, sum % 256);
        }

        [Fact]
        public void StopwatchCallsTheArrayListCallbackAfterItsWait()
        {
            System.Threading.ManualResetEvent called = new System.Threading.ManualResetEvent(false);
            new AdsStopwatch().waitArrayList(10, list => called.Set());
            // The event lets the test wait up to two seconds for the callback instead of sleeping
            // for a fixed time.
            Assert.True(called.WaitOne(2000));
        }

        [Fact]
        public void HexTextBecomesBytesWithUppercaseDigitsOnly()
        {
            string text = "0A1FFF";
            byte[] bytes;
            ads.strToBytes(out bytes, ref text);
            Assert.Equal(new byte[] { 0x0A, 0x1F, 0xFF }, bytes);
            // With a length of 2 only the first two characters are read, giving one byte.
            ads.strToBytes(out bytes, ref text, 2);
            Assert.Equal(new byte[] { 0x0A }, bytes);
            // The lowercase 'f' adds nothing, so "1f" gives 0x10 rather than 0x1F.
            Assert.Equal(0x10, ads.HexDigits2CharFor2(new[] { '1', 'f' }));
        }
    }
}
