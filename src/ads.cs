/*
 * Implements commands sent over a serial port to a bootloader, with the timing, constants and
 * checksum helpers they use. AdsCommand holds the port, the target chain position, the command
 * byte and a timeout in seconds. Each subclass builds a Frame in execute, writes it through send,
 * then calls wait, which polls the port into ReceiveFrame until the frame reports itself complete
 * or the timeout runs out. send creates the ReceiveFrame that wait fills, so send must come before
 * wait. AdsStopwatch supplies the seconds clock for that loop and also delayed callbacks; ads
 * holds command codes, per-version size tables and hex parsing; Crc16Ccitt computes a table-driven
 * CRC-16.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Xml.XPath;
using System.ComponentModel;
using System.Text;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace torvoLio
{
    #region classes

    /// <summary>
    /// Base for one bootloader command; execute sends it and returns the reply frame, which callers
    /// should check with isNewFrame because execute returns it even after a timeout.
    /// </summary>
    abstract class AdsCommand
    {
        protected SerialPort serial_connection;
        /// <summary>
        /// Replaced by a new Frame on every send, so bytes from an earlier exchange never mix into
        /// the next reply.
        /// </summary>
        protected Frame receive_frame;
        protected byte hex_command = 0;

        /// <summary>
        /// Measured in seconds, because wait compares it with AdsStopwatch.Elapsed(), which returns
        /// seconds.
        /// </summary>
        protected int wait_timeout = 2;
        protected int error_code;
        protected bool is_framed;
      
        /// <summary>
        /// Passed to the framed Frame constructor as the target position; the unframed paths ignore
        /// it.
        /// </summary>
        protected byte chain_position;

        public abstract Frame execute(byte[] data = null);

        public bool IsFramed
        {
            get
            {
                return is_framed;
            }
            set
            {
                is_framed = value;
            }
        }
        public byte ChainPosition
        {
            get
            {
                return chain_position;
            }
            set
            {
                chain_position = value;
            }
        }
        public int ErrorCode
        {
            get
            {
                return error_code;
            }
            set
            {
                error_code = value;
            }
        }
        public SerialPort SerialConnection
        {
            get
            {
                return serial_connection;
            }
            set
            {
                serial_connection = value;
            }
        }
        public Frame ReceiveFrame
        {
            get
            {
                return receive_frame;
            }
            set
            {
                receive_frame = value;
            }
        }
        public int WaitTimeout
        {
            get
            {
                return wait_timeout;
            }
            set
            {
                wait_timeout = value;
            }
        }
        public byte HexCommand
        {
            get
            {
                return hex_command;
            }
            set
            {
                hex_command = value;
            }
        }
        //SEND method and protected methods
        protected void send(ref Frame f, bool data_only = false)
        {
            // Created before anything is written so the framing flag set below matches the frame
            // being sent, and wait collects into it.
            receive_frame = new Frame();

            // Clear serial buffer so we have only our answer frame in buffer
            try
            {
                // Drops bytes already waiting on the port so wait only sees the reply to this
                // frame; a read error here is ignored and the send goes ahead.
                serial_connection.ReadExisting();
            } catch (Exception) {}

            // Raw mode: only the first dlc bytes of the payload go out, with no command byte and
            // no frame bytes.
            if (data_only)
            {
                f.isFramed = false;
                receive_frame.isFramed = false;
                serial_connection.Write(f.data.xData, 0, f.dlc);
                return;
            }

            // A nonzero cmdGrp marks a command that is wrapped in a frame; with zero the frame is
            // serialized unframed, as for enter high speed.
            if (f.cmdGrp != 0) // framable command
            {
                receive_frame.isFramed = true;
                f.isFramed = true;
                byte[] frame_bytes = f.ToByteArray();

                // Frames over 200 bytes go out in two Write calls; for 301 bytes the first call
                // writes 150 and the second the remaining 151, the odd byte going to the second
                // half.
                if (frame_bytes.Length > 200) //Cut into halves
                {
                    int firstNbBytes = frame_bytes.Length / 2;
                    int secondNbBytes = frame_bytes.Length - firstNbBytes;
                    byte[] frameBytes_second = new byte[secondNbBytes];
                    int k = 0;

                    // Copies the tail into its own array so the second Write can start at offset
                    // 0.
                    for (k = 0; k < secondNbBytes; k++)
                    {
                        frameBytes_second[k] = frame_bytes[k + firstNbBytes];
                    }

                    serial_connection.Write(frame_bytes, 0, firstNbBytes);
                    serial_connection.Write(frameBytes_second, 0, secondNbBytes);
                }
                else
                {
                    serial_connection.Write(frame_bytes, 0, frame_bytes.Length);
                }
            }
            else // special command like enter_highspeed
            {
                f.isFramed = false;
                receive_frame.isFramed = false;
                byte[] frame_bytes = f.ToByteArray();
                serial_connection.Write(frame_bytes, 0, frame_bytes.Length);
            }

        }
        /// <summary>
        /// Sends HexCommand with data: framed to ChainPosition when IsFramed, else the command
        /// byte and the data, or with data_only the data alone. data must not be null.
        /// </summary>
        protected void sendCommand(byte[] data, bool data_only = false)
        {
            // Both paths leave the built frame for send, which then picks framed or unframed
            // output from cmdGrp, not from IsFramed.
            Frame f;
            if (IsFramed)
            {
                f = new Frame(ChainPosition, HexCommand, data);
            }
            else
            {
                f = new Frame();
                f.cmd = HexCommand;
                f.dlc = data.Length;
                // The payload is copied byte by byte into xData, so data cannot be longer than the
                // Frame's buffer.
                for (int i = 0; i < data.Length; ++i)
                {
                    f.data.xData[i] = data[i];
                }
            }
            send(ref f, data_only);
        }
        /// <summary>
        /// Feeds incoming bytes into receive_frame until it reports a complete frame or WaitTimeout
        /// seconds pass, and returns whether a frame completed.
        /// </summary>
        protected bool wait(int waitNBChars)
        {
            // Gives the frame the number of characters this reply is expected to have, so the
            // frame itself decides when isNewFrame turns true.
            receive_frame.waitNBChars = waitNBChars;
            // The new stopwatch is not running; Restart starts it so Elapsed measures from this
            // call.
            AdsStopwatch stw = new AdsStopwatch();
            stw.Restart();
            byte[] list_of_new_char;
            // The loop polls without sleeping, so it keeps a CPU core busy for up to WaitTimeout
            // seconds; with the default of 2 it gives up after about 2 s.
            while (receive_frame.isNewFrame == false && stw.Elapsed() < WaitTimeout)
            {
                try
                {
                    // Reads just the bytes already buffered, so Read does not block; any port
                    // error counts as no new bytes on this pass.
                    int Byte = serial_connection.BytesToRead;
                    list_of_new_char = new byte[Byte];
                    serial_connection.Read(list_of_new_char, 0, Byte);
                } catch (Exception) {
                    list_of_new_char = new byte[0];
                }

                //add new char to buffer
                foreach (byte b in list_of_new_char)
                {
                    receive_frame.add(b);
                }
            }
            return receive_frame.isNewFrame;
        }

    }

    /// <summary>
    /// Sends the unlock command with a payload and waits for an 11-character reply.
    /// </summary>
    class Unlock : AdsCommand
    {
        public Unlock(bool framed = false, byte position = 0)
        {
            IsFramed = framed;
            ChainPosition = position;
            HexCommand = AdsBootloaderCommand.UNLOCK;
        }

        /// <summary>
        /// data is required: the framed path passes it to the Frame constructor and the unframed
        /// path reads data.Length.
        /// </summary>
        public override Frame execute(byte[] data = null)
        {
            Frame sendF;
            if (IsFramed)
            {
                sendF = new Frame(ChainPosition, HexCommand, data);
                send(ref sendF);
            }
            else
            {
                sendF = new Frame();
                sendF.cmd = HexCommand;
                sendF.dlc = data.Length;
                for (int i = 0; i < data.Length; ++i)
                {
                    sendF.data.xData[i] = data[i];
                }
                send(ref sendF);
            }

            // The result of wait is not checked; the caller learns about a timeout from
            // ReceiveFrame.isNewFrame.
            wait(11);
            return ReceiveFrame;
        }
    }

    /// <summary>
    /// Wraps Stopwatch for seconds and microseconds timing, and runs a callback on a
    /// BackgroundWorker after a delay.
    /// </summary>
    class AdsStopwatch
    {
        private int m_sleepTimeInMill;
        private Stopwatch m_stopwatch;
        /// <summary>
        /// Shared by wait and doTimerCallback; each call to wait overwrites it, so only the latest
        /// callback is kept.
        /// </summary>
        private voidNoParamsCallback m_callBack;
        private voidArrayListCallback m_callBackArrayList;

        public AdsStopwatch()
        {
            m_sleepTimeInMill = 0;
            m_stopwatch = new Stopwatch();
            m_callBack = null;
        }

        public void Restart()
        {
            m_stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// A stopwatch that was never started is started on first read, so a fresh AdsStopwatch
        /// returns about 0 here rather than a stale value.
        /// </summary>
        public double Elapsed() // In seconds
        {
            if (!m_stopwatch.IsRunning) { Restart(); }

            return ticksToSeconds(m_stopwatch.ElapsedTicks);
        }

        public double ElapsedInUS()
        {
            if (!m_stopwatch.IsRunning) { Restart(); }
            return ticksToUS(m_stopwatch.ElapsedTicks);
        }

        public TimeSpan ElapsedInTimeSpan()
        {
            if (!m_stopwatch.IsRunning) { Restart(); }
            return m_stopwatch.Elapsed;
        }

        /// <summary>
        /// Gives the time of one lap and starts the next, so successive calls measure back-to-back
        /// intervals.
        /// </summary>
        public double ElapsedAndRestart()
        {
            double timeElapsed = Elapsed();
            Restart();
            return timeElapsed;
        }

        /// <summary>
        /// Has the signature of a System.Threading.TimerCallback and runs the callback set by the
        /// most recent wait call on the timer's thread.
        /// </summary>
        public void doTimerCallback(Object a_stateInfo)
        {
            m_callBack(); //Executes callback method without stopping the timer.
        }

        /// <summary>
        /// Runs on the worker thread, so the callback also runs off the caller's thread and must
        /// marshal to the UI itself if it touches forms.
        /// </summary>
        public void bwCallback(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(m_sleepTimeInMill); //m_callback called after m_sleepTimeInMill ms sleeping.
            m_callBack();
        }

        /// <summary>
        /// Returns at once; after a_milliseconds the worker calls the callback with a new, empty
        /// ArrayList.
        /// </summary>
        public void waitArrayList(int a_milliseconds, voidArrayListCallback a_callBackArrayList)
        {
            m_sleepTimeInMill = a_milliseconds;
            m_callBackArrayList = a_callBackArrayList;

            BackgroundWorker bw_for_wait_callback_function = new BackgroundWorker();
            // The lambda reads the fields at run time, so a second call before the delay ends
            // changes the sleep and callback this worker uses.
            bw_for_wait_callback_function.DoWork += delegate { Thread.Sleep(m_sleepTimeInMill); m_callBackArrayList(new System.Collections.ArrayList()); };
            bw_for_wait_callback_function.RunWorkerAsync();
        }

        /// <summary>
        /// Returns at once; bwCallback sleeps a_milliseconds on a worker thread, then calls
        /// a_callBack.
        /// </summary>
        public void wait(int a_milliseconds, voidNoParamsCallback a_callBack)
        {
            m_sleepTimeInMill = a_milliseconds;
            m_callBack = a_callBack; //This method has no parameters as an input.

            BackgroundWorker bw_for_wait_callback_function = new BackgroundWorker();
            bw_for_wait_callback_function.DoWork += new DoWorkEventHandler(bwCallback);
            bw_for_wait_callback_function.RunWorkerAsync();
        }

        //Definitions are for the ticks/seconds calculations : 
        //1 tick = 100ns = 0.1 us
        //usToTicks = microsecondsToTicks
        //ticksToUS = ticksToMicroseconds
        public static void wait(double a_seconds)
        {
            Stopwatch sw_wait = new Stopwatch();
            sw_wait.Start();
            // Busy-waits on the stopwatch rather than sleeping, keeping the calling thread
            // spinning for the whole delay.
            do { } while (AdsStopwatch.ticksToSeconds(sw_wait.ElapsedTicks) < a_seconds);
        }

        /// <summary>
        /// Converts through nanoseconds; with 10,000,000 ticks per second nanosec_per_tick is 100,
        /// so 25,000,000 ticks give 2.5 s.
        /// </summary>
        public static double ticksToSeconds(long a_nbTicks)
        {
            long ticks_per_second = Stopwatch.Frequency;
            // The division is done in long arithmetic before the result is stored in a double, so
            // the nanoseconds per tick are a whole number and any remainder is dropped.
            double nanosec_per_tick = (1000L * 1000L * 1000L) / ticks_per_second;
            double elapsed_in_ns = a_nbTicks * nanosec_per_tick;
            double elapsed_in_s = elapsed_in_ns / (1000L * 1000L * 1000L);

            return elapsed_in_s;
        }

        /// <summary>
        /// Uses a fixed 100 ns tick, not Stopwatch.Frequency: 25 us gives 25,000 ns, then 250
        /// ticks.
        /// </summary>
        private static long usToTicks(long a_us)
        {
            long us_in_ns = a_us * 1000;
            long ticks = us_in_ns / 100;

            return ticks;
        }

        private static long ticksToUS(long a_nbTicks)
        {
            // A tick lasts 1 / Stopwatch.Frequency s; with 10,000,000 ticks a second, 250 ticks
            // become 25 us, with any fraction of a microsecond dropped.
            return (long)(a_nbTicks * 1000000.0 / Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// Sends the keep-alive command with no payload and waits for a 1-character reply.
    /// </summary>
    class KeepAlive : AdsCommand
    {
        public KeepAlive(bool framed = false, byte position = 0)
        {
            IsFramed = framed;
            ChainPosition = position;
            HexCommand = AdsBootloaderCommand.KEEP_ALIVE;
        }

        public override Frame execute(byte[] data = null)
        {
            Frame sendF;
            if (IsFramed)
            {
                // An empty array gives the framed keep-alive no payload.
                sendF = new Frame(ChainPosition, HexCommand, new byte[]{ });
                send(ref sendF);
            }
            else
            {
                // Only cmd is set, so dlc and the data stay at the Frame's defaults.
                sendF = new Frame();
                sendF.cmd = HexCommand;
                send(ref sendF);
            }
            wait(1);
            return ReceiveFrame;
        }
    }

    /// <summary>
    /// Sends the enter-high-speed command, then switches the local port to HighSpeedBaudRate once
    /// the device answers.
    /// </summary>
    class EnterHighSpeed : AdsCommand
    {
        private int high_speed_baud_rate = AdsPlugin.DEFAULT_HIGH_SPEED_BAUDRATE;
        public int HighSpeedBaudRate
        {
            get
            {
                return high_speed_baud_rate;
            }
            set
            {
                high_speed_baud_rate = value;
            }
        }

        public EnterHighSpeed(bool framed = false, byte position = 0)
        {
            IsFramed = framed;
            ChainPosition = position;
            HighSpeedBaudRate = AdsPlugin.DEFAULT_HIGH_SPEED_BAUDRATE;
            HexCommand = AdsBootloaderCommand.ENTER_HIGH_SPEED;
        }

        public override Frame execute(byte[] data = null)
        {
            Frame sendF;
            if (IsFramed)
            {
                sendF = new Frame(ChainPosition, HexCommand, new byte[] { });
                send(ref sendF);
            }
            else
            {
                sendF = new Frame();
                sendF.cmd = HexCommand;
                send(ref sendF);
            }
            // The baud rate changes only when a reply arrived in time; on a timeout the port stays
            // at its current speed.
            if(wait(1))
            {
                Thread.Sleep(10); //Let's leave some time before changing the baudrate
                // Setting BaudRate on the open SerialPort changes the speed of every later
                // exchange on this port, including other commands sharing it.
                this.SerialConnection.BaudRate = HighSpeedBaudRate;
            }
            
            return ReceiveFrame;
        }
    }

    /// <summary>
    /// Protocol constants and helpers; the command codes are chars 0x00 to 0x12, and most
    /// acknowledgements are 'U'.
    /// </summary>
    class ads
    {
        #region commands
        public const char POWER_ON = '\0';
        public const char GET_BOOTLOADER_VERSION  = (char)0x01;
        public const char READ_PAGE               = (char)0x02;
        public const char INIT_FIRMWARE_UPDATE    = (char)0x03;
        public const char FIRMWARE_UPDATE         = (char)0x04;
        public const char FIRMWARE_MAC            = (char)0x05;
        public const char KEEP_ALIVE              = (char)0x06; // Send by master to keep device activated in bootloader mode
        public const char QUIT_BOOTLOADER         = (char)0x07;
        public const char WRITE_PAGE              = (char)0x08; // Write a page without erasing. Page MUST BE ERASED first
        public const char ENTER_HIGH_SPEED        = (char)0x09;
        public const char EXIT_HIGH_SPEED         = (char)0x0A;
        public const char SWITCH                  = (char)0x0B;
        public const char GET_CHAIN               = (char)0x0C;
        public const char UNLOCK_AND_GET_PARAMETERS = (char)0x0D;
        public const char NO_COMMAND              = (char)0x0E;
        public const char NOT_DONE                = (char)0x0F;
        public const char SET_CUSTOM_SPEED        = (char)0x10;
        public const char RESET                   = (char)0x11;
        public const char PARK_DEVICE             = (char)0x12;
        #endregion

        #region commands acknowledgements
        public const char POWER_ON_ACK           = '\0';
        public const char RESET_ACK              = 'U';
        /// <summary>
        /// Unlike the other acknowledgements, this one is the byte 0x02 and not 'U'.
        /// </summary>
        public const char GET_BOOTLOADER_VERSION_ACK = (char)0x02;
        public const char READ_PAGE_ACK          = 'U';
        public const char INIT_FIRMWARE_UPDATE_ACK = 'U';
        public const char FIRMWARE_UPDATE_ACK    = 'U';
        public const char FIRMWARE_MAC_ACK       = 'U';
        public const char KEEP_ALIVE_ACK         = 'U';
        public const char WRITE_PAGE_ACK         = 'U';
        public const char ENTER_HIGH_SPEED_ACK   = 'U';
        public const char EXIT_HIGH_SPEED_ACK    = 'U';
        public const char GET_CHAIN_ACK             = 'U';
        public const char UNLOCK_AND_GET_PARAMETERS_ACK = 'U';
        public const char SWITCH_ACK               = 'U';
        public const char SET_CUSTOM_SPEED_ACK      = 'U';
        public const char PARK_DEVICE_ACK           = 'U';
        #endregion

        public const short RESPONSE_TIME_LIMIT = 1;
        public const char FLASH_WRITE_SUCCESSFUL = '\0';
        public const char FLASH_WRITE_FAILED   = '\x01';
        public const string FLASH_FAILED_STRING = "FAILED!";
        public const string FLASH_SUCCESSFUL_STRING = "SUCCESS!";

        public const int I2C_RX_BUFFER_SIZE = 263;

        /// <summary>
        /// Maps a bootloader version to its app size; versions 1 to 25 have entries and any other
        /// version gives 0, which callers can test for.
        /// </summary>
        public static int getAppSize(int a_bootloaderVersion)
        {
            switch (a_bootloaderVersion)
            {
                case 1:    return 6;
                case 2:    return 14;
                case 3:    return 28;
                case 4:    return 28;
                case 5:    return 60;
                case 6:    return 60;
                case 7:    return 124;
                case 8:    return 124;
                case 9:    return 28;
                case 10:   return 28;
                case 11:   return 60;
                case 12:   return 60;
                case 13:   return 124;
                case 14:   return 124;
                case 15:   return 6;
                case 16:   return 14;
                case 17:   return 28;
                case 18:   return 28;
                case 19:   return 60;
                case 20:   return 60;
                case 21:   return 124;
                case 22:   return 124;
                case 23:   return 124;
                case 24:   return 124;
                case 25:   return 14;
                default:   return 0;
            }
        }

        /// <summary>
        /// Same version numbering as getAppSize; for example version 4 gives 256 and version 9
        /// gives 128, and unknown versions give 0.
        /// </summary>
        public static int getPageSize(int a_bootloaderVersion)
        {
            switch (a_bootloaderVersion)
            {
                case 1:    return  64;
                case 2:    return  128;
                case 3:    return  128;
                case 4:    return  256;
                case 5:    return  256;
                case 6:    return  256;
                case 7:    return  256;
                case 8:    return  256;
                case 9:    return  128;
                case 10:   return  256;
                case 11:   return  256;
                case 12:   return  256;
                case 13:   return  256;
                case 14:   return  256;
                case 15:   return  64;
                case 16:   return  128;
                case 17:   return  128;
                case 18:   return  256;
                case 19:   return  256;
                case 20:   return  256;
                case 21:   return  256;
                case 22:   return  256;
                case 23:   return  256;
                case 24:   return  256;
                case 25:   return  128;
                default:   return 0;
            }
        }

        /// <summary>
        /// Turns a hex string into bytes, two characters per byte: "0A1B" gives {10, 27}. With
        /// a_stringSize 0 the whole string is used, else only its first a_stringSize characters.
        /// </summary>
        public static void strToBytes(out byte[] a_byteArray, ref string a_string, int a_stringSize = 0)
        {
            int size = 0;
            if (a_stringSize == 0) { size = a_string.Length; }
            else { size = a_stringSize; }

            int byteIndex = 0, i = 0;
            char[] positionChars = new char[2];

            // size/2 drops a trailing odd character from the array size, so callers should pass an
            // even count.
            a_byteArray = new byte[size/2];

            byteIndex = 0;
            for (i = 0; i < size; i += 2)
            {
                positionChars[0] = a_string[i];
                positionChars[1] = a_string[i+1];
                a_byteArray[byteIndex] = (byte)ads.HexDigits2CharFor2(positionChars);
                byteIndex += 1; //one byte takes 2 hex char
            }
        }

        /// <summary>
        /// Int32.Parse throws on null, on text that is not a number and on values outside the int
        /// range; there is no fallback value.
        /// </summary>
        public static int atoi(string str)
        {
            return Int32.Parse(str);
        }

        /// <summary>
        /// Any nonzero value is true, including negatives.
        /// </summary>
        public static bool itob(int i)
        {
            if (i == 0) return false;
            return true;
        }

        /// <summary>
        /// Parses two uppercase hex digits, high digit first: "3F" gives 48 + 15 = 63. Lowercase
        /// letters and any character that is not a hex digit count as 0, so "3f" gives 48.
        /// </summary>
        public static int HexDigits2CharFor2(char[] a_hexDigits)
        {
            int byteVal = 0;

            // The second character is the low nibble and is resolved first; '0' falls into
            // default, which gives the same 0.
            switch (a_hexDigits[1])
            {
                case '1':
                    byteVal = 1;
                    break;
                case '2':
                    byteVal = 2;
                    break;
                case '3':
                    byteVal = 3;
                    break;
                case '4':
                    byteVal = 4;
                    break;
                case '5':
                    byteVal = 5;
                    break;
                case '6':
                    byteVal = 6;
                    break;
                case '7':
                    byteVal = 7;
                    break;
                case '8':
                    byteVal = 8;
                    break;
                case '9':
                    byteVal = 9;
                    break;
                case 'A':
                    byteVal = 10;
                    break;
                case 'B':
                    byteVal = 11;
                    break;
                case 'C':
                    byteVal = 12;
                    break;
                case 'D':
                    byteVal = 13;
                    break;
                case 'E':
                    byteVal = 14;
                    break;
                case 'F':
                    byteVal = 15;
                    break;
                default:
                    byteVal = 0;
                    break;
            }

            // The first character adds its high nibble as a multiple of 16.
            switch (a_hexDigits[0])
            {
                case '1':
                    byteVal += 16;
                    break;
                case '2':
                    byteVal += 32;
                    break;
                case '3':
                    byteVal += 48;
                    break;
                case '4':
                    byteVal += 64;
                    break;
                case '5':
                    byteVal += 80;
                    break;
                case '6':
                    byteVal += 96;
                    break;
                case '7':
                    byteVal += 112;
                    break;
                case '8':
                    byteVal += 128;
                    break;
                case '9':
                    byteVal += 144;
                    break;
                case 'A':
                    byteVal += 160;
                    break;
                case 'B':
                    byteVal += 176;
                    break;
                case 'C':
                    byteVal += 192;
                    break;
                case 'D':
                    byteVal += 208;
                    break;
                case 'E':
                    byteVal += 224;
                    break;
                case 'F':
                    byteVal += 240;
                    break;
                default:
                    byteVal += 0;
                    break;
            }

            return byteVal;
        }
    }

    /// <summary>
    /// Table-driven CRC-16 processed most significant bit first; the starting register value comes
    /// from the InitialCrcValue passed in.
    /// </summary>
    class Crc16Ccitt
    {
        /// <summary>
        /// 4129 is 0x1021, the CCITT generator polynomial.
        /// </summary>
        const ushort poly = 4129;
        ushort initialValue;
        ushort[] table = new ushort[256];

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;

            for (int i = 0; i < bytes.Length; ++i)
            {
                // The top byte of the register is XORed with the next input byte to select a table
                // entry, which is XORed into the register shifted left by 8; the ushort cast drops
                // bits shifted past 16.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            // BitConverter uses the machine's byte order, so on a little-endian machine the low
            // byte of the CRC comes first.
            return BitConverter.GetBytes(crc);
        }

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            ushort temp, a;

            // Precomputes, for each possible top byte, the result of shifting it through 8 steps
            // of polynomial division, so ComputeChecksum does one lookup per input byte.
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j=0; j< 8; ++j)
                {
                    if(((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    } else {
                        temp = (ushort)(temp << 1);
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }
    }

    /// <summary>
    /// Sends raw bytes with no command byte and waits for a reply of
    /// RennotoCustom.READ_RESPONSE_LENGTH characters.
    /// </summary>
    class CustomDeviceReadEeprom : AdsCommand
    {
        public CustomDeviceReadEeprom(bool framed = false, byte position = 0)
        {
            IsFramed = framed;
            ChainPosition = position;
            HexCommand = 0;
        }

        public override Frame execute(byte[] data = null)
        {
            Frame sendF;
            //Should not need IsFramed Value here.
            sendF = new Frame();
            sendF.cmd = HexCommand;
            // data must not be null here; its bytes are copied into the frame and written as they
            // are.
            sendF.dlc = data.Length;
            for (int i = 0; i < data.Length; ++i)
            {
                sendF.data.xData[i] = data[i];
            }
            send(ref sendF, true); //True because it doesn't send the command.
            wait(RennotoCustom.READ_RESPONSE_LENGTH);
            return ReceiveFrame;
        }
    }
    #endregion
}
