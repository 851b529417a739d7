namespace torvoLio
{
    /// <summary>
    /// Command 0x03. Framed, it is sent to ChainPosition. Unframed, it is cmd followed by the raw
    /// data. No data is sent as an empty payload.
    /// </summary>
    internal class EndUpdate : AdsCommand
    {
        public EndUpdate(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.SEND_MAC;
        }
        public override Frame execute(byte[] data = null)
        {
            data = data ?? new byte[0];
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
            base.wait(2);
            return ReceiveFrame;
        }
    }
}
