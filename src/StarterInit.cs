/*
 * Sends command ALL_READ_EEPROM_PAGE with the caller's bytes as an unframed payload, whatever
 * IsFramed holds, and returns ReceiveFrame after wait(2). The steps match those of
 * StarterReadEeprom.
 */
namespace torvoLio
{
    internal class StarterInit : AdsCommand
    {
        public StarterInit(bool framed = false, byte position = 0x00)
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
