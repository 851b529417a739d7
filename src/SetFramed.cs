namespace torvoLio
{
    /// <summary>
    /// Command 0x25, sent like KeepAlive with no payload; the reply is the acknowledge alone.
    /// </summary>
    internal class SetFramed : KeepAlive
    {
        public SetFramed(bool framed = false, byte position = 0x00) : base(framed, position)
        {
            this.HexCommand = AdsBootloaderCommand.FRAMED_MODE;
        }
    }
}
