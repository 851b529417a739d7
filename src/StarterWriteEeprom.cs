/*
 * Builds an unframed Frame, whatever IsFramed holds, with command WRITE_EEPROM_PAGE and the
 * caller's bytes as payload, with dlc set to their count. After the send it waits with wait(1) and
 * returns ReceiveFrame. data must not be null.
 */
namespace torvoLio
{
    /// <summary>
    /// write to uC eprom
    /// </summary>
    internal class StarterWriteEeprom : AdsCommand
    {
        public StarterWriteEeprom(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.WRITE_EEPROM_PAGE;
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
            base.send(ref frame, false);
            base.wait(1);
            return ReceiveFrame;
        }
    }
}
