/*
 * Sends the quit-bootloader command with no payload, either framed to ChainPosition or as a bare
 * command byte, and returns ReceiveFrame.
 */
namespace torvoLio
{
    /// <summary>
    /// quit bootloader & jump to execution
    /// </summary>
    internal class QuitBootloader : AdsCommand
    {
        public QuitBootloader(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.QUIT_BOOTLOADER;
        }
        /// <summary>
        /// No wait call follows the send here, unlike the other commands in this set, and the data
        /// argument is ignored.
        /// </summary>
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
            return ReceiveFrame;
        }
    }
}
