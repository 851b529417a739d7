namespace torvoLio
{
    /// <summary>
    /// read one eeprom page
    /// </summary>
    internal class ReadEEPROM : AdsCommand
    {
        private int page_size;

        public ReadEEPROM(bool framed = false, byte position = 0x00, int pageSize = 0x10)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.page_size = pageSize;
            // Unframed the data is the page number; framed it is address (2) and length (2).
            this.HexCommand = framed ? AdsBootloaderCommand.FRAMED_CHAIN_READ_EEPROM_PAGE : AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
        }
        /// <summary>
        /// The reply is the page followed by the acknowledge, so page size + 1 bytes are awaited.
        /// data must not be null on either path.
        /// </summary>
        public override Frame execute(byte[] data = null)
        {
            base.sendCommand(data);
            base.wait(this.page_size + 1);
            return ReceiveFrame;
        }
    }
}
