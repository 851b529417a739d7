/*
 * Writes an EEPROM page through its own send, which hides the base method. The constructor picks
 * the framed or plain page-write command. execute builds a Frame to match, sends it through this
 * class's send and returns ReceiveFrame after wait(1). send discards pending input, then writes
 * raw data, a framed packet or a byte-by-byte stream.
 */
using System;

namespace torvoLio
{
    /// <summary>
    /// wirte to eeprom
    /// </summary>
    internal class WriteEEPROM : AdsCommand
    {
        public WriteEEPROM(bool framed = false, byte position = 0x00)
        {
            this.IsFramed = framed;
            this.ChainPosition = position;
            this.HexCommand = framed ? AdsBootloaderCommand.FRAMED_WRITE_EEPROM_PAGE : AdsBootloaderCommand.WRITE_EEPROM_PAGE;
        }
        public override Frame execute(byte[] data = null)
        {
            Frame frame;
            if (this.IsFramed)
            {
                frame = new Frame(this.ChainPosition, this.HexCommand, data);
                this.send(ref frame, false);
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
                this.send(ref frame, false);
            }
            base.wait(1);
            return ReceiveFrame;
        }

        /// <summary>
        /// The method is declared new, so only calls typed as WriteEEPROM reach it; code holding an
        /// AdsCommand reference gets the base send. A fresh receive_frame is created, and its
        /// isFramed is set to match the outgoing frame.
        /// </summary>
        protected new void send(ref Frame f, bool data_only = false)
        {
            receive_frame = new Frame();
            try
            {
                // Input left in the port is read and discarded so the reply is not mixed with
                // older bytes; exceptions from this read are ignored.
                serial_connection.ReadExisting();
            }
            catch (Exception)
            {
            }
            if (data_only)
            {
                f.isFramed = false;
                receive_frame.isFramed = false;
                serial_connection.Write(f.data.xData, 0, f.dlc);
                return;
            }
            // Frames from the three-argument constructor carry command group 255 and take this
            // path. A bare Frame() leaves the group at 0 and falls to the byte-by-byte branch.
            if (f.cmdGrp != 0)
            {
                receive_frame.isFramed = true;
                f.isFramed = true;
                byte[] bytes = f.ToByteArray();
                // Frames over 200 bytes are written in two Write calls. Example: 211 bytes go out
                // as 105 bytes, then 106 bytes starting at index 105; 212 bytes as 106 and 106.
                if (bytes.Length > 200)
                {
                    int half = bytes.Length / 2;
                    int secondLength = bytes.Length - half;
                    byte[] secondPart = new byte[secondLength];
                    for (int i = 0; i < secondLength; i++)
                    {
                        secondPart[i] = bytes[i + half];
                    }
                    serial_connection.Write(bytes, 0, half);
                    serial_connection.Write(secondPart, 0, secondLength);
                    return;
                }
                serial_connection.Write(bytes, 0, bytes.Length);
                return;
            }
            else
            {
                f.isFramed = false;
                receive_frame.isFramed = false;
                byte[] singleBytes = f.ToByteArray();
                // Each serialized byte is written alone after a 10 ms pause. Example: a command
                // with 4 data bytes takes 5 writes and at least 50 ms of sleeping.
                for (int j = 0; j < singleBytes.Length; j++)
                {
                    System.Threading.Thread.Sleep(10);
                    serial_connection.Write(singleBytes, j, 1);
                }
                return;
            }
        }
    }
}
