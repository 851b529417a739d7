namespace torvoLio
{
    /// <summary>
    /// Reply bytes the bootloader sends; callers compare them as (byte)Response.RESPONSE_ACK.
    /// </summary>
    internal enum Response
    {
        RESPONSE_ACK = 0x55
    }
}
