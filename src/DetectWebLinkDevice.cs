namespace torvoLio
{
    /// <summary>
    /// Finds the serial port of the web link (UART) cable: the same "Ports" walk and "(COMn)"
    /// parsing as DetectUSBDevice, matching the USB-serial converter's friendly name.
    /// </summary>
    public class DetectWebLinkDevice : DetectUSBDevice
    {
        private const string UART_FRIENDLY_NAME_PARTIAL = "USB Serial Port";

        protected override string FriendlyNamePartial
        {
            get
            {
                return UART_FRIENDLY_NAME_PARTIAL;
            }
        }
    }
}
