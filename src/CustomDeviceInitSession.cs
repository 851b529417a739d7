namespace torvoLio
{
    /// <summary>
    /// open a session on the device
    /// </summary>
    internal class CustomDeviceInitSession : AdsCommand
    {
        protected int reply_length = RennotoCustom.INIT_RESPONSE_LENGTH;

        public CustomDeviceInitSession(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = 0x00;
        }
        /// <summary>
        /// Sends data_only, so only the packet goes out, and waits for reply_length bytes.
        /// </summary>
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
            base.wait(this.reply_length);
            return ReceiveFrame;
        }
    }
}
