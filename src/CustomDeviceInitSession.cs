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
            base.sendCommand(data, true);
            base.wait(this.reply_length);
            return ReceiveFrame;
        }
    }
}
