namespace torvoLio
{
    /// <summary>
    /// close the session on the device: sent like CustomDeviceInitSession, with a shorter reply
    /// </summary>
    internal class CustomDeviceExitSession : CustomDeviceInitSession
    {
        public CustomDeviceExitSession(bool framed = false, byte position = 0x00) : base(framed, position)
        {
            this.reply_length = RennotoCustom.EXIT_RESPONSE_LENGTH;
        }
    }
}
