/*
 * Sends one flash page of data and returns ReceiveFrame after wait(2). Framed, the page goes into
 * a Frame for ChainPosition under FRAMED_CHAIN_WRITE_FLASH_PAGE.
 */
namespace torvoLio
{
    internal class Update : AdsCommand
    {
        public Update(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.FRAMED_CHAIN_WRITE_FLASH_PAGE;
        }
        public override Frame execute(byte[] data = null)
        {
            Frame frame;
            if (this.IsFramed)
            {
                frame = new Frame(this.ChainPosition, this.HexCommand, data);
                base.send(ref frame, false);
            }
            else
            {
                frame = new Frame();
                // Unframed sends use ALL_WRITE_FLASH_PAGE rather than HexCommand, with dlc equal
                // to the page length.
                frame.cmd = AdsBootloaderCommand.ALL_WRITE_FLASH_PAGE;
                frame.dlc = data.Length;
                for (int i = 0; i < data.Length; i++)
                {
                    frame.data.xData[i] = data[i];
                }
                base.send(ref frame, false);
            }
            base.wait(2);
            return ReceiveFrame;
        }
    }
}
