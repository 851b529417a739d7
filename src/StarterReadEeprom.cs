/*
 * Builds an unframed Frame, whatever IsFramed holds, with command ALL_READ_EEPROM_PAGE and the
 * caller's bytes as payload, with dlc set to their count. After the send it waits with wait(2) and
 * returns ReceiveFrame. data must not be null.
 */
namespace torvoLio
{
    /// <summary>
    /// read from uC EEPROM
    /// </summary>
    internal class StarterReadEeprom : AdsCommand
    {
        public StarterReadEeprom(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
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
            base.wait(2);
            return ReceiveFrame;
        }
    }
}
