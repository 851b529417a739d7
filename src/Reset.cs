namespace torvoLio
{
    /// <summary>
    /// Command 0x0B, sent like GetChain with no payload; the reply is the acknowledge and a
    /// status byte.
    /// </summary>
    internal class Reset : GetChain
    {
        public Reset(bool framed = false, byte position = 0x00) : base(framed, position)
        {
            this.HexCommand = AdsBootloaderCommand.RESET;
        }
    }
}
