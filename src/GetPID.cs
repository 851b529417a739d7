/*
 * Sends the product ID request and returns ReceiveFrame after wait(17). Framed, the caller's data
 * becomes the payload of a Frame for ChainPosition. Unframed, the bytes are copied into a bare
 * Frame with dlc equal to their count.
 */
namespace torvoLio
{
    /// <summary>
    /// get grp & pid info requ
    /// </summary>
    internal class GetPID : AdsCommand
    {
        public GetPID(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.GET_PRODUCT_ID;
        }
        /// <summary>
        /// data must be non-null on both paths, since each one reads its Length.
        /// </summary>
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
            base.wait(17);
            return ReceiveFrame;
        }
    }
}
