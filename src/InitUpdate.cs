/*
 * Sends command ALL_SEND_CTR with the caller's data and returns ReceiveFrame after wait(1).
 * Framed, the data is the payload of a Frame addressed to ChainPosition, with dlc two above its
 * length. Unframed, the bytes follow the command, with dlc equal to their count.
 */
namespace torvoLio
{
    internal class InitUpdate : AdsCommand
    {
        public InitUpdate(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.ALL_SEND_CTR;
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
                frame.cmd = this.HexCommand;
                frame.dlc = data.Length;
                for (int i = 0; i < data.Length; i++)
                {
                    frame.data.xData[i] = data[i];
                }
                base.send(ref frame, false);
            }
            base.wait(1);
            return ReceiveFrame;
        }
    }
}
