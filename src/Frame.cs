/*
 * Models one packet of the serial protocol and converts it in both directions. A frame carries a
 * destination, a 16-bit dlc, a command group, a command, up to 500 payload bytes and a CRC-16 from
 * Crc16Ccitt started at zero. When isFramed is true, ToByteArray emits header, payload and CRC,
 * and add parses incoming bytes with a four-state machine that checks the CRC. When it is false,
 * ToByteArray emits the command byte and raw data, and add collects bytes until waitNBChars have
 * arrived. Readers poll isNewFrame to learn that a packet is complete.
 */
namespace torvoLio
{
    public class Frame
    {
        public byte dst;

        public byte cmdGrp
        {
            get
            {
                return this.data.cmdGrp;
            }
            set
            {
                this.data.cmdGrp = value;
            }
        }

        public byte cmd
        {
            get
            {
                return this.data.cmd;
            }
            set
            {
                this.data.cmd = value;
            }
        }

        /// <summary>
        /// In framed mode dlc counts cmdGrp and cmd plus the payload, so the payload is dlc - 2
        /// bytes; unframed frames use dlc as the raw payload length.
        /// </summary>
        public int dlc;

        public Data data;

        public ushort crc;

        public bool isNewFrame
        {
            get
            {
                return this.m_isNewFrame;
            }
            set
            {
                this.m_isNewFrame = value;
            }
        }

        public bool isFramed
        {
            get
            {
                return this.m_isFrameUnpacketingActivated;
            }
            set
            {
                this.m_isFrameUnpacketingActivated = value;
            }
        }

        public int waitNBChars
        {
            get
            {
                return this.m_waitNBChars;
            }
            set
            {
                this.m_waitNBChars = value;
            }
        }

        public Frame()
        {
            this.data = new Data();
            this.m_isNewFrame = false;
            this.m_isFrameUnpacketingActivated = true;
            this.m_waitNBChars = 1;
            this.m_ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
            this.reinitVars();
        }
        /// <summary>
        /// Builds a framed outgoing packet with command group 255, a dlc two more than the payload
        /// length, and a CRC computed at once. Example: three payload bytes give dlc 5. The payload
        /// must fit the 500-byte Data buffer.
        /// </summary>
        public Frame(byte a_dst, byte a_cmd, byte[] a_xData)
        {
            this.data = new Data();
            this.m_isNewFrame = false;
            this.m_isFrameUnpacketingActivated = true;
            this.m_waitNBChars = 1;
            this.m_ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
            this.reinitVars();
            this.dst = a_dst;
            this.cmd = a_cmd;
            this.cmdGrp = byte.MaxValue;
            this.dlc = a_xData.Length + 2;
            for (int i = 0; i < a_xData.Length; i++)
            {
                this.data.xData[i] = a_xData[i];
            }
            this.computeCRC();
        }
        public void copyTo(Frame a_frame)
        {
            a_frame.dst = this.dst;
            a_frame.dlc = this.dlc;
            a_frame.cmd = this.cmd;
            a_frame.cmdGrp = this.cmdGrp;
            for (int i = 0; i < this.dlc - 2; i++)
            {
                a_frame.data.xData[i] = this.data.xData[i];
            }
        }

        private void reinitVars()
        {
            this.m_bufferIndex = 0;
            this.m_elemIndex = 0;
            this.m_dataIndex = 0;
            this.m_isCrcFirstByte = true;
        }

        /// <summary>
        /// Bytes are formatted with "X", so single digits appear without a leading zero: 0x0A
        /// prints as "A". Unframed frames show only the bytes received so far.
        /// </summary>
        public override string ToString()
        {
            string text = "";
            if (this.m_isFrameUnpacketingActivated)
            {
                text += this.dst.ToString("X");
                text += " ";
                text += ((byte)(this.dlc / 256)).ToString("X");
                text += " ";
                text += ((byte)this.dlc).ToString("X");
                text += " ";
                text += this.cmdGrp.ToString("X");
                text += " ";
                text += this.cmd.ToString("X");
                text += " ";
                for (int i = 0; i < this.dlc - 2; i++)
                {
                    text += this.data.xData[i].ToString("X");
                    text += " ";
                }
                text += ((byte)(this.crc / 256)).ToString("X");
                text += " ";
                text += ((byte)this.crc).ToString("X");
            }
            else
            {
                for (int j = 0; j < this.m_dataIndex; j++)
                {
                    text += this.data.xData[j].ToString("X");
                    text += " ";
                }
            }
            return text;
        }
        /// <summary>
        /// The framed layout is dst, dlc high, dlc low, cmdGrp, cmd, dlc - 2 payload bytes, CRC
        /// high, CRC low: dlc + 5 bytes in all. Example: dlc 5 gives 10 bytes. dlc 0 gets a 7-byte
        /// array holding the header and CRC. Unframed output is the command byte followed by dlc
        /// data bytes, with no CRC.
        /// </summary>
        public byte[] ToByteArray()
        {
            int index = 0;
            byte[] array;
            if (this.m_isFrameUnpacketingActivated)
            {
                if (this.dlc == 0)
                {
                    array = new byte[this.dlc + 7];
                }
                else
                {
                    array = new byte[this.dlc + 5];
                }
                array[index++] = this.dst;
                array[index++] = (byte)(this.dlc >> 8);
                array[index++] = (byte)this.dlc;
                array[index++] = this.cmdGrp;
                array[index++] = this.cmd;
                for (int i = 0; i < this.dlc - 2; i++)
                {
                    array[index++] = this.data.xData[i];
                }
                // The CRC is recomputed here, so payload edits made after construction are
                // covered.
                ushort checksum = this.computeCRC();
                array[index++] = (byte)(checksum >> 8);
                array[index++] = (byte)checksum;
            }
            else
            {
                array = new byte[this.dlc + 1];
                array[index++] = this.cmd;
                for (int j = 0; j < this.dlc; j++)
                {
                    array[index++] = this.data.xData[j];
                }
            }
            return array;
        }
        /// <summary>
        /// Sets isNewFrame only when the CRC computed over the parsed fields equals the two CRC
        /// bytes received.
        /// </summary>
        private void validate()
        {
            // computeCRC overwrites crc, so the received value is kept for the comparison.
            ushort received = this.crc;
            ushort checksum = this.computeCRC();
            if (checksum == received)
            {
                this.m_isNewFrame = true;
                return;
            }
            this.m_isNewFrame = false;
        }
        /// <summary>
        /// Feeds one received byte into the parser. Framed states are: 0, wait for the 255
        /// command-group byte; 1, command; 2, payload; 3, two CRC bytes, after which the frame is
        /// validated and the parser reset. Unframed bytes go straight into the payload.
        /// </summary>
        public void add(byte a_c)
        {
            this.m_buffer[this.m_bufferIndex++] = a_c;
            if (this.m_isFrameUnpacketingActivated)
            {
                switch (this.m_elemIndex)
                {
                    case 0:
                        // Bytes before the 255 marker are only logged in m_buffer. The destination
                        // is forced to 0, so the CRC check runs with destination 0. dlc is taken
                        // from the single byte just before the marker, so a received dlc is at
                        // most 255. Example: 00 05 FF sets dlc 5. If the marker is the first byte,
                        // the marker itself is read, giving dlc 255.
                        if (a_c == 255)
                        {
                            this.dst = 0;
                            if (this.m_bufferIndex - 2 >= 0)
                            {
                                this.dlc = this.m_buffer[this.m_bufferIndex - 2];
                            }
                            else
                            {
                                this.dlc = this.m_buffer[this.m_bufferIndex - 1];
                            }
                            this.cmdGrp = a_c;
                            this.m_elemIndex++;
                            return;
                        }
                        break;
                    case 1:
                        this.cmd = a_c;
                        // When dlc is 2 or less there is no payload, so state 2 is skipped and the
                        // next byte is taken as the CRC.
                        if (this.dlc > 2)
                        {
                            this.m_elemIndex++;
                            return;
                        }
                        this.m_elemIndex += 2;
                        return;
                    case 2:
                        this.data.xData[this.m_dataIndex++] = a_c;
                        if (this.m_dataIndex == this.dlc - 2)
                        {
                            this.m_elemIndex++;
                            return;
                        }
                        break;
                    case 3:
                        if (this.data.xData[1] == 27)
                        {
                            this.m_dataIndex = 32;
                        }
                        if (this.m_isCrcFirstByte)
                        {
                            // The CRC arrives high byte first.
                            this.crc = (ushort)(a_c * 256);
                            this.m_isCrcFirstByte = false;
                            return;
                        }
                        this.crc += a_c;
                        this.validate();
                        this.reinitVars();
                        return;
                    default:
                        return;
                }
                return;
            }
            // On the unframed path m_dataIndex is not reset, so the flag is raised when the count
            // reaches waitNBChars and is not cleared here. Example: with waitNBChars 2, the second
            // byte sets isNewFrame.
            this.data.xData[this.m_dataIndex++] = a_c;
            this.m_elemIndex = 0;
            if (this.m_dataIndex == this.m_waitNBChars)
            {
                this.m_isNewFrame = true;
            }
        }

        /// <summary>
        /// Checksums a buffer of dlc + 3 bytes: destination, dlc high and dlc low, then Data.copyTo
        /// from offset 3 adds cmdGrp, cmd and the dlc - 2 payload bytes. Example: dlc 5 gives an
        /// 8-byte buffer with 3 payload bytes. The result is also stored in crc.
        /// </summary>
        public ushort computeCRC()
        {
            int index = 0;
            byte[] buffer = new byte[this.dlc - 2 + 5];

            buffer[index++] = this.dst;
            buffer[index++] = (byte)(this.dlc / 256);
            buffer[index++] = (byte)this.dlc;
            this.data.copyTo(ref buffer, 3);
            this.crc = this.m_ccitt.ComputeChecksum(buffer);
            return this.crc;
        }

        public int m_waitNBChars = 1;

        private int m_elemIndex;

        private int m_dataIndex;

        public bool m_isFrameUnpacketingActivated;

        private Crc16Ccitt m_ccitt;

        /// <summary>
        /// Log of every byte passed to add since the last reset; state 0 reads the dlc byte back
        /// from it.
        /// </summary>
        private byte[] m_buffer = new byte[ads.I2C_RX_BUFFER_SIZE];

        private int m_bufferIndex;

        public bool m_isCrcFirstByte = true;

        private bool m_isNewFrame;
    }
}
