using System.Threading;

namespace torvoLio
{
    /// <summary>
    /// Command 0x27 with the speed as a multiple of 9600 in one byte. Once acknowledged, the port
    /// switches to the new speed, as EnterHighSpeed does.
    /// </summary>
    internal class SetCustomSpeed : AdsCommand
    {
        private int custom_speed;

        public SetCustomSpeed(int speed, bool framed = false, byte position = 0x00)
        {
            this.custom_speed = speed;
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = AdsBootloaderCommand.SET_CUSTOM_SPEED;
        }
        public override Frame execute(byte[] data = null)
        {
            base.sendCommand(data);
            if (base.wait(1))
            {
                Thread.Sleep(10);
                this.SerialConnection.BaudRate = this.custom_speed;
            }
            return ReceiveFrame;
        }
    }
}
