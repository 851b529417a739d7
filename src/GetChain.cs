/*
 * Sends the chain query and returns ReceiveFrame after wait(2). Framed, it is a 255-group Frame
 * for ChainPosition with an empty payload. Unframed, it is a bare Frame whose dlc stays 0, so it
 * serializes to just the command byte. The data argument is ignored.
 */
namespace torvoLio
{
    internal class GetChain : AdsCommand
    {
        public GetChain(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.GET_CHAIN;
        }
        public override Frame execute(byte[] data = null)
        {
            Frame frame;
            if (this.IsFramed)
            {
                frame = new Frame(this.ChainPosition, this.HexCommand, new byte[0]);
                base.send(ref frame, false);
            }
            else
            {
                frame = new Frame();
                frame.cmd = this.HexCommand;
                base.send(ref frame, false);
            }
            base.wait(2);
            return ReceiveFrame;
        }
    }
}
