/*
 * Wraps one System.IO.Ports.SerialPort behind a lazily created singleton. Line settings live in
 * fields, and initCommunicationConfiguration copies them onto the port. connect first calls
 * disconnect, which closes any old port and builds a freshly configured SerialPort, then opens it,
 * so settings must be changed before connect to take effect. Send, read and buffer-level methods
 * call the current port directly and turn any exception into a false, null, empty or zero result
 * instead of throwing. A byte-array queue, cleared under a lock on itself, can be counted and
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace torvoLio
{
    #region connection and communication class
    internal class SerialConnection
    {
        #region attributes
        /// <summary>
        /// singleton
        /// </summary>
        static SerialConnection instance;
        /// <summary>
        /// Null until the first connect or disconnect call, which always replace it with a new,
        /// configured SerialPort.
        /// </summary>
        SerialPort m_serialPort;

        /* some default values */
        int baud_rate = 9600;
        int data_bits = 8;
        /// <summary>
        /// Timeouts are in milliseconds: with 1000, a ReadLine that sees no newline within one
        /// second throws TimeoutException, which ReadLine here turns into null.
        /// </summary>
        int read_timeout = 1000;//[ms]
        int write_timeout = 20;//[ms]
        StopBits stop_bits = StopBits.One;
        Parity parity = Parity.None;
        Handshake handshake = Handshake.None;
        bool dtr = true;//DataTerminalReady
        bool rts = true;//RequestToSend
        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, so send writes two bytes per character and
        /// ReadLine decodes incoming bytes in pairs.
        /// </summary>
        Encoding enc = Encoding.Unicode;

        /// <summary>
        /// FIFO queue of messages to send
        /// </summary>
        Queue<byte[]> txFifo;
        #endregion

        #region properties
        /// <summary>
        /// Setting these properties only stores the value; it reaches m_serialPort on the next
        /// initCommunicationConfiguration, which runs inside connect and disconnect.
        /// </summary>
        public int BaudRate
        {
            get { return baud_rate; }
            set { baud_rate = value; }
        }
        public int DataBits
        {
            get { return data_bits; }
            set { data_bits = value; }
        }
        public int ReadTimeout
        {
            get { return read_timeout; }
            set { read_timeout = value; }
        }
        public int WriteTimeout
        {
            get { return write_timeout; }
            set { write_timeout = value; }
        }
        public Parity Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        public StopBits StopBits
        {
            get { return stop_bits; }
            set { stop_bits = value; }
        }

        public Handshake Handshake
        {
            get { return handshake; }
            set { handshake = value; }
        }

        public bool Dtr
        {
            get { return dtr; }
            set { dtr = value; }
        }

        public bool Rts
        {
            get { return rts; }
            set { rts = value; }
        }
        public Encoding Enc
        {
	        get { return enc; }
	        set { enc = value; }
        }
        /// <summary>
        /// Created on first access and returned unchanged afterwards, so every caller shares one
        /// port and one queue.
        /// </summary>
        public static SerialConnection Instance
        {
            get
            {
                if(instance == null)
                {
                    instance = new SerialConnection();
                }
                return instance; 
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// singleton (private constructor so it can't be called from outside)
        /// </summary>
        private SerialConnection()
        {
            txFifo = new Queue<byte[]>();
        }

        /// <summary>
        /// Copies every stored setting onto m_serialPort, which must already exist; connect
        /// guarantees this by calling disconnect first.
        /// </summary>
        void initCommunicationConfiguration()
        {
            m_serialPort.BaudRate = BaudRate;
            m_serialPort.DataBits = DataBits;
            m_serialPort.ReadTimeout = ReadTimeout;
            m_serialPort.WriteTimeout = WriteTimeout;
            m_serialPort.Parity = Parity;
            m_serialPort.StopBits = StopBits;
            // With RequestToSend or RequestToSendXOnXOff handshaking the driver owns RTS, and
            // SerialPort throws InvalidOperationException when RtsEnable is assigned, so Rts is
            // applied only without them.
            m_serialPort.Handshake = Handshake;
            if (Handshake != Handshake.RequestToSend && Handshake != Handshake.RequestToSendXOnXOff)
            {
                m_serialPort.RtsEnable = Rts;
            }
            m_serialPort.DtrEnable = Dtr;
            m_serialPort.Encoding = Enc;
        }

        /// <summary>
        /// Changes communication speed
        /// </summary>
        /// <param name="speed">communication speed</param>
        public void changeSpeed(int speed)
        {
            // Sets the rate on the current port only, without updating BaudRate, so the next
            // connect or disconnect restores the stored value.
            m_serialPort.BaudRate = speed;
        }

        /// <summary>
        /// establishes a connection
        /// </summary>
        public bool connect(string portName)
        {
            bool return_value = false;
            // Gives each attempt a fresh SerialPort. On the very first call m_serialPort is null,
            // so Close throws, and disconnect swallows that before building the port.
            disconnect();

            #region configure connection
            initCommunicationConfiguration();
            #endregion

            #region open the connection
            try
            {
                m_serialPort.PortName = portName;
                m_serialPort.Open();
                // Drops bytes the driver buffered before this open, so the first read sees only
                // new data.
                m_serialPort.DiscardInBuffer();
                return_value = m_serialPort.IsOpen;
            }
            catch (Exception)
            {
                // If Open fails, for example because the port is missing, busy or badly named, the
                // port is replaced by a fresh closed one and isConnected reports false.
                disconnect();
                return_value = false;
            }
            #endregion

            return return_value;
        }
        /// <summary>
        /// Opens with whatever PortName the port holds. Because disconnect has just created a new
        /// SerialPort, that is the SerialPort default name, not a name passed to an earlier
        /// connect(portName).
        /// </summary>
        public bool connect()
        {
            bool return_value = false;
            disconnect();

            #region configure connection
            initCommunicationConfiguration();
            #endregion

            #region open the connection
            try
            {
                m_serialPort.Open();
                m_serialPort.DiscardInBuffer();
                return_value = m_serialPort.IsOpen;
            }
            catch (Exception)
            {
                disconnect();
                return_value = false;
            }
            #endregion

            return return_value;
        }

        public bool isConnected()
        {
            bool return_value = false;

            try
            {
                if (m_serialPort == null)
                {
                    return_value = false;
                }
                else
                {
                    return_value = m_serialPort.IsOpen;
                }
            }
            catch (Exception)
            {
                return_value = false;
            }

            return return_value;
        }

        /// <summary>
        /// disconnects
        /// </summary>
        public void disconnect()
        {
            #region close port
            try
            {
                m_serialPort.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                #region create new serial port object

                // Built in finally so that a failed Close still leaves a closed, fully configured
                // port for the next connect.
                m_serialPort = new SerialPort();
                initCommunicationConfiguration();

                #endregion

            }

            #endregion
        }

        /// <summary>
        /// sends a message
        /// </summary>
        /// <param name="a_message">message</param>
        public bool send(String a_message)
        {
            bool return_value = false;

            try
            {
                // Text is encoded with Enc. The call can block up to WriteTimeout (20 ms by
                // default), and a timeout or closed port yields false.
                m_serialPort.Write(a_message);
                return_value = true;
            }
            catch(Exception)
            {
                return_value = false;
            }

            return return_value;
        }

        /// <summary>
        /// reads a line
        /// </summary>
        /// <returns>line</returns>
        public String ReadLine()
        {
            String data = "";
            try
            {
                // Blocks until the NewLine sequence arrives or ReadTimeout expires. A timeout or
                // closed port gives null, while an empty string means an empty line was received.
                data = m_serialPort.ReadLine();
            }
            catch (Exception)
            {
                data = null;
            }
            return data;
        }

        /// <summary>
        /// reads one byte
        /// </summary>
        /// <returns>read byte</returns>
        public byte? ReadByte()
        {
            // Checking BytesToRead first keeps the call from blocking. The result is null both
            // when nothing is buffered and on any error, such as a closed port.
            byte? data = new byte();
            try
            {
                if (m_serialPort.BytesToRead == 0)
                {
                    return null;
                }
                else
                {
                    data = (byte)m_serialPort.ReadByte();
                }
            }
            catch (Exception)
            {
                data = null;
            }
            return data;
        }

        /// <summary>
        /// sends a packet
        /// </summary>
        /// <param name="a_buffer">buffer</param>
        /// <param name="a_offset">offset in the buffer</param>
        /// <param name="a_count">number of bytes to send</param>
        public bool sendByte(byte[] a_buffer, int a_offset, int a_count)
        {
            bool return_value = false;
            try
            {
                // Writes raw bytes without using Enc; an a_offset or a_count that falls outside
                // a_buffer throws, which gives false.
                m_serialPort.Write(a_buffer, a_offset, a_count);
                return_value = true;
            }
            catch(Exception)
            {
                return_value = false;
            }
            return return_value;
        }

        public byte[] readExisting()
        {
            byte[] ret;

            try
            {
                // The array is sized from BytesToRead at this moment, so bytes arriving afterwards
                // stay buffered for the next call. An empty array comes back when nothing is
                // pending or on error.
                int bytes_to_read = m_serialPort.BytesToRead;
                ret = new byte[bytes_to_read];
               
                m_serialPort.Read(ret, 0, bytes_to_read);
            }
            catch(Exception)
            {
                ret = new byte[0];
            }
            return ret;
        }
        /// <summary>
        /// read rx bufer level (bytes to read)
        /// </summary>
        /// <returns>size of not read data</returns>
        public int getRxBufferLevel()
        {
            int return_value = 0;

            try
            {
                if (m_serialPort == null)
                {
                    return_value = 0;
                }
                else
                {
                    return_value = m_serialPort.BytesToRead;
                }
            }
            catch (Exception)
            {
                return_value = 0;
            }

            return return_value;
        }

        /// <summary>
        /// read tx buffer level (bytes to write)
        /// </summary>
        /// <returns>size of not sent data</returns>
        public int getTxBufferLevel()
        {
            // Zero both when everything has been sent and when the port is closed.
            int return_value = 0;

            try
            {
                return_value = m_serialPort.BytesToWrite;
            }
            catch (Exception)
            {
                return_value = 0;
            }

            return return_value;
        }

        /// <summary>
        /// Count of queued byte arrays; ResetFifo clears this same queue while holding a lock on
        /// it.
        /// </summary>
        public int GetFifoTxCount()
        {
            return txFifo.Count;
        }
        public void ResetFifo()
        {
            lock (txFifo)
            {
                txFifo.Clear();
            }
        }
        #endregion

    }
    #endregion
}
