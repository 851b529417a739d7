namespace torvoLio
{
    /// <summary>
    /// Command 0x29, sent like GetChain with no payload; the reply is 0x02 and the bootloader
    /// version.
    /// </summary>
    internal class GetChainBootloader : GetChain
    {
        public GetChainBootloader(bool framed = false, byte position = 0x00) : base(framed, position)
        {
            this.HexCommand = AdsBootloaderCommand.ALL_GET_BOOTLOADER_VERSION;
        }
    }
}
