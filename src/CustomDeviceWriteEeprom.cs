/*
 * Sends a device EEPROM write. execute copies the caller's bytes into a new Frame with command
 * 0x00 and dlc equal to their count, and calls send with its second argument true. It then waits
 * for the write-response length and returns ReceiveFrame.
 */
namespace torvoLio
{
    /// <summary>
    /// write data to the device Eeprom
    /// </summary>
    internal class CustomDeviceWriteEeprom : AdsCommand
    {
        public CustomDeviceWriteEeprom(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = 0x00;
        }
        public override Frame execute(byte[] data = null)
        {
            Frame frame = new Frame();
            frame.cmd = this.HexCommand;
            frame.dlc = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                frame.data.xData[i] = data[i];
            }
            base.send(ref frame, true);
            base.wait(RennotoCustom.WRITE_RESPONSE_LENGTH);
            return ReceiveFrame;
        }
    }
}
