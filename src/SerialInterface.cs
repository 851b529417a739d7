/*
 * Drives a boot loader over one serial port, either a USB link or a UART link, by writing single
 * command bytes and checking the byte replies. initialize or openDevice finds and configures the
 * port, which is static and so shared by every instance; the other methods assume it exists and
 * most assume it is open. Most methods return 0 on success and a small non-zero code on a missing
 * acknowledgement or an exception, and they share one scratch buffer per instance for the bytes
 * they send. StarterUpdate and ExitHighSpeed do similar work through the AdsCommand frame layer
 * instead of the raw port.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace torvoLio
{
    public class SerialInterface
    {
        /// <summary>
        /// Static, so opening, closing or changing the baud rate from any instance affects all of
        /// them; it stays null until initialize or openDevice creates it.
        /// </summary>
        private static SerialPort _serialPort;
        /// <summary>
        /// Stays -1 until initialize reads a version byte from the device, and is reset to -1 at
        /// the start of each initialize.
        /// </summary>
        public int bootLoader = -1;
        public int version;
        public int starterSatus;
        public string strSerial = "";
        public byte[] sn;
        /// <summary>
        /// Scratch space reused by every command: usually only index 0 is written before a one-byte
        /// Write, while some replies fill up to ten bytes here that are then ignored.
        /// </summary>
        private byte[] buffer = new byte[1024];
        public int driverInUse = -1;
        /// <summary>
        /// Set by initialize and detectDriverInUse; shutdown and loadOS take different paths on it.
        /// </summary>
        public bool useUSB;

        /// <summary>
        /// Defaults restored after operations that change the port for a while: 9600 baud, 8 data
        /// bits and 750 ms read and write timeouts.
        /// </summary>
        private static int defaultBaudRate = 9600;
        private static int defaultReadTimeOut = 750;
        private static int defaultWriteTimeOut = 750;
        private static int defaultDataBit = 8;

        /// <summary>
        /// Opens the port if needed, sends RESET and expects an acknowledgement followed by one
        /// more byte that is read and ignored; returns 0 on that, and 1 on a wrong first byte or
        /// any exception.
        /// </summary>
        public int resetUSBModule()
        {
            try
            {
                if (_serialPort.IsOpen == false)
                    _serialPort.Open();

                buffer[0] = AdsBootloaderCommand.RESET;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;
                else
                    _serialPort.ReadByte();

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Sends QUIT_BOOTLOADER without waiting for a reply, so 0 only means the byte was written.
        /// </summary>
        public int quitBootLoader()
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.QUIT_BOOTLOADER;
                _serialPort.Write(buffer, 0, 1);
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Writes the caller's lock code as it is, then expects a zero byte, nine further bytes
        /// kept only in the scratch buffer, and an acknowledgement. Returns 1 on a wrong byte and 2
        /// on an exception such as a read timeout.
        /// </summary>
        public int unlockBootLoader(byte[] lockCode)
        {
            try
            {
                _serialPort.Write(lockCode, 0, lockCode.Length);
                // The longer 1000 ms timeout covers the reply to the code; every exit path below
                // puts it back to the 750 ms default.
                _serialPort.ReadTimeout = 1000;

                if (_serialPort.ReadByte() != 0)
                {
                    _serialPort.ReadTimeout = defaultReadTimeOut;
                    return 1;
                }

                for (int i = 0; i < 9; i++)
                    buffer[i] = (byte)_serialPort.ReadByte();

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                {
                    _serialPort.ReadTimeout = defaultReadTimeOut;
                    return 1;
                }

                _serialPort.ReadTimeout = defaultReadTimeOut;
                return 0;
            }
            catch (Exception)
            {
                _serialPort.ReadTimeout = defaultReadTimeOut;
                return 2;
            }
        }

        public int getBootloader()
        {
            return bootLoader;
        }

        public int getStarterStatus()
        {
            return starterSatus;
        }


        /// <summary>
        /// Unlike most commands here, this checks for a missing or closed port first and returns 1
        /// instead of throwing.
        /// </summary>
        public int keepAlive()
        {
            if (_serialPort == null)
            {
                return 1;
            }

            if (!_serialPort.IsOpen)
            {
                return 1;
            }

            try
            {
                buffer[0] = AdsBootloaderCommand.KEEP_ALIVE;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
        /// <summary>
        /// On UART the port is only closed. On USB the device is sent RESET, and if it acknowledges
        /// and sends one more byte, resetUARTPort cycles the port lines and leaves the port closed.
        /// Every exception is swallowed, so the caller gets no sign of failure.
        /// </summary>
        public void shutdown()
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                    if (useUSB == false)
                    {
                        _serialPort.Close();
                        return;
                    }

                    buffer[0] = AdsBootloaderCommand.RESET;
                    _serialPort.Write(buffer, 0, 1);

                    // some machine, after loadind Samba module, will cause this port return 0? In this case, 'UART' will not be put in the read stream
                    // need this workaround

                    try
                    {
                        // A missing acknowledgement returns here with the port still open and no
                        // line reset.
                        if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                            return;

                        _serialPort.ReadByte();
                        resetUARTPort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writing buffer[0] twice sends the command and then 0 as the page address, since the same
        /// zero byte is in place both times. The first reply byte is skipped and the next five go
        /// into SN, which must hold at least five bytes. On an exception RTS is dropped and the
        /// port closed.
        /// </summary>
        public int getSN(ref byte[] SN)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                _serialPort.Write(buffer, 0, 1);

                _serialPort.ReadByte();
                for (int i = 0; i < 5; i++)
                    SN[i] = (byte)_serialPort.ReadByte();


                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                return 0;
            }
            catch (Exception)
            {
                _serialPort.RtsEnable = false;
                _serialPort.Close();
                return 1;

            }
        }

        /// <summary>
        /// Reads page 0 the same way as getSN, but appends each of the five serial bytes to
        /// serialNumber as two uppercase hex digits, e.g. 0x0A then 0xFF add "0AFF". Text already
        /// in serialNumber is kept. The skipped byte, five serial bytes and ten trailing bytes make
        /// 16, the page size readModuleEPROM reads, before the acknowledgement.
        /// </summary>
        public int getStringSerialNumber(ref string serialNumber)
        {
            int err;

            try
            {
                buffer[0] = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                _serialPort.Write(buffer, 0, 1);

                _serialPort.ReadByte();

                for (int i = 0; i < 5; i++)
                {
                    serialNumber = serialNumber + ((byte)_serialPort.ReadByte()).ToString("X2");
                }

                for (int i = 0; i < 10; i++)
                    buffer[i] = (byte)_serialPort.ReadByte();

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                {
                    err = 1;
                }
                else
                {
                    err = 0;
                }
            }
            catch (Exception)
            {
                _serialPort.RtsEnable = false;
                _serialPort.Close();
                err = 1;
            }
            return err;
        }


        /// <summary>
        /// Reads one 16-byte page: command, page address, 16 data bytes into data, which must hold
        /// at least 16, then an acknowledgement.
        /// </summary>
        public int readModuleEPROM(byte address, ref byte[] data)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = address;
                _serialPort.Write(buffer, 0, 1);

                for (int i = 0; i < 16; i++)
                    data[i] = (byte)_serialPort.ReadByte();

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }


        /// <summary>
        /// Waits t ms, sends RESET, waits 10 ms, then reads and drops one reply byte. It has no try
        /// block, so a timeout or a closed port throws to the caller.
        /// </summary>
        public void waitMe(int t)
        {
            Thread.Sleep(t);
            buffer[0] = AdsBootloaderCommand.RESET;
            _serialPort.Write(buffer, 0, 1);
            Thread.Sleep(10);
            _serialPort.ReadByte();
        }


        /// <summary>
        /// Same command and address sequence as readModuleEPROM, but only a single byte comes back,
        /// into data[0]; returns 1 without an acknowledgement and 2 on an exception.
        /// </summary>
        public int readStarterEeprom(byte addr, ref byte[] data)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = addr;
                _serialPort.Write(buffer, 0, 1);
                data[0] = (byte)_serialPort.ReadByte();

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Writes one byte with the three-byte sequence command, address, value, then waits for an
        /// acknowledgement.
        /// </summary>
        public int writeStarterEeprom(byte address, byte data)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.WRITE_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = address;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = data;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns 2 when the final acknowledgement is missing and 1 on any exception.
        /// </summary>
        public int writeModuleEeprom(byte address, byte[] data)
        {
            try
            {
                // issue USE_SECURITY_MANAGER to unlock the module before write attempt
                buffer[0] = AdsBootloaderCommand.KEEP_ALIVE;
                _serialPort.Write(buffer, 0, 1);
                // The reply to KEEP_ALIVE is read and dropped, so the write goes ahead whatever
                // that byte was.
                _serialPort.ReadByte();

                buffer[0] = AdsBootloaderCommand.WRITE_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = address;
                _serialPort.Write(buffer, 0, 1);

                // Data bytes go out one at a time with 10 ms before each, so a 16-byte block takes
                // at least 160 ms before the acknowledgement is read.
                for (int i = 0; i < data.Length; i++)
                {
                    Thread.Sleep(10);
                    _serialPort.Write(data, i, 1);
                }
                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 2;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Waits 350 ms, then writes k to EEPROM address 208 with the same three-byte sequence as
        /// writeStarterEeprom; returns 2 without an acknowledgement and 1 on an exception.
        /// </summary>
        public int unlock(byte k)
        {
            try
            {
                Thread.Sleep(350);
                buffer[0] = AdsBootloaderCommand.WRITE_EEPROM_PAGE;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = 208;
                _serialPort.Write(buffer, 0, 1);
                buffer[0] = k;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 2;

                return 0;
            }
            catch (Exception)
            {
                return 1;

            }
        }

        /// <summary>
        /// Finds the port only through DetectWebLinkDevice and builds a new SerialPort at 9600 baud
        /// with 500 ms timeouts and RTS and DTR on, but does not open it. When no device is
        /// detected it returns 1 and leaves the current port as it was.
        /// </summary>
        public int openDevice()
        {
            string port = "";
            string data = "";

            DetectWebLinkDevice d = new DetectWebLinkDevice();

            if (d.DetectDevice(ref port, ref data) == false)
            {
                return 1;
            }

            _serialPort = new SerialPort();
            _serialPort.PortName = port;
            _serialPort.BaudRate = defaultBaudRate;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = defaultDataBit;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
            _serialPort.Handshake = Handshake.None;

            return 0;
        }

        //return <0 fail, 1 USB, 0 UART
        public int detectDriverInUse()
        {
            // USB is tried first, so when both detectors find a device the result is 1; useUSB is
            // cleared at the start and set only on that path.
            try
            {
                string port = "";
                string data = "";
                useUSB = false;

                DetectUSBDevice d = new DetectUSBDevice();
                if (d.DetectDevice(ref port, ref data) == true)
                {
                    useUSB = true;
                    return 1;
                }

                DetectWebLinkDevice u = new DetectWebLinkDevice();
                if (u.DetectDevice(ref port, ref data) == true)
                {
                    return 0;
                }

                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Drops RTS and DTR and holds the port open in that state for 250 ms, then closes it and
        /// raises both lines again. The port is left closed, with the default settings applied for
        /// the next open.
        /// </summary>
        private void resetUARTPort()
        {
            _serialPort.Close();
            _serialPort.RtsEnable = false;
            _serialPort.DtrEnable = false;
            _serialPort.Open();
            Thread.Sleep(250);
            _serialPort.Close();
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;

            // need to reassign serial port, otherwise the switch to bootloader after loading won't happen
            _serialPort.BaudRate = defaultBaudRate;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = defaultDataBit;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ReadTimeout = defaultReadTimeOut;
            _serialPort.WriteTimeout = defaultWriteTimeOut;
            _serialPort.Handshake = Handshake.None;
        }

        /// <summary>
        /// Returns 0 with bootLoader set, 1 when no device is detected, 2 when the version request
        /// gets an unexpected reply, and 4 on any exception, which also drops RTS and closes the
        /// port.
        /// </summary>
        public int initialize()
        {
            try
            {
                // Clears earlier results so a failed call leaves no stale serial text, version or
                // link type.
                strSerial = "";
                bootLoader = -1;
                useUSB = false;

                // Reuses the existing port when there is one, so a port that is already open keeps
                // its name below.
                if (_serialPort == null)
                {
                    _serialPort = new SerialPort();
                }

                string port = "";
                string data = "";

                // USB detection wins; the UART detector is tried only when no USB device is found,
                // and port holds whichever name was found.
                DetectUSBDevice d = new DetectUSBDevice();
                if (d.DetectDevice(ref port, ref data) == false)
                {
                    DetectWebLinkDevice u = new DetectWebLinkDevice();
                    if (u.DetectDevice(ref port, ref data) == false)
                    {
                        return 1;
                    }
                }
                else
                {
                    useUSB = true;
                }

                // An open port can't be renamed; the UART branch below cycles it as it is.
                if (!_serialPort.IsOpen)
                {
                    _serialPort.PortName = port;
                }
                _serialPort.BaudRate = defaultBaudRate;
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = defaultDataBit;
                _serialPort.StopBits = StopBits.One;
                _serialPort.ReadTimeout = defaultReadTimeOut;
                _serialPort.WriteTimeout = defaultWriteTimeOut;
                _serialPort.RtsEnable = true;
                _serialPort.DtrEnable = true;
                _serialPort.Handshake = Handshake.None;

                // On UART, a port that is already open has its lines pulsed low for 200 ms, and
                // the port is then opened again.
                if (useUSB == false)
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                        _serialPort.RtsEnable = false;
                        _serialPort.DtrEnable = false;
                        _serialPort.Open();
                        Thread.Sleep(200);
                        _serialPort.Close();
                        _serialPort.RtsEnable = true;
                        _serialPort.DtrEnable = true;

                        // need to reassign serial port, otherwise the switch to bootloader after loading won't happen
                        _serialPort.BaudRate = defaultBaudRate;
                    }
                    _serialPort.Open();



                    // need to flush the UART until when get error on reading
                    byte data_read = 0;
                    // Drains up to ten stale bytes and stops early once a zero byte arrives and
                    // nothing more is buffered, or once a read times out.
                    for (int j = 0; j < 10; j++)
                    {
                        try
                        {
                            data_read = (byte)_serialPort.ReadByte();
                        }
                        catch (TimeoutException)
                        {
                            break;
                        }

                        if (data_read == 0)
                        {
                            try
                            {
                                if (_serialPort.BytesToRead == 0)
                                {
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }
                    }
                }
                else if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                // The version request is resent for as long as the device answers 0, and a read
                // timeout ends the loop through the catch with result 4. A non-zero reply must be
                // 0x02, after which the next byte is taken as the boot loader version.
                buffer[0] = AdsBootloaderCommand.NORMAL_GET_BOOTLOADER_VERSION;
                byte reply = 0;
                do
                {
                    _serialPort.Write(buffer, 0, 1);
                    reply = (byte)_serialPort.ReadByte();
                } while (reply == 0);

                if (reply != 0x02)
                {
                    return 2;
                }

                bootLoader = _serialPort.ReadByte();
            }
            catch (Exception)
            {
                _serialPort.RtsEnable = false;
                _serialPort.Close();
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Sets RTS low, then high, then low again, waiting timeFrame ms after the first two
        /// changes, so 100 takes about 200 ms and RTS ends low.
        /// </summary>
        public void PowerCycle(int timeFrame)
        {
            _serialPort.RtsEnable = false;
            Thread.Sleep(timeFrame);
            _serialPort.RtsEnable = true;
            Thread.Sleep(timeFrame);
            _serialPort.RtsEnable = false;
        }

        /// <summary>
        /// The baud rate is switched only after the device acknowledges at the current rate; on any
        /// failure it stays as it was.
        /// </summary>
        public int EnterHighSpeed()
        {

            if (_serialPort == null)
            {
                return 1;
            }

            try
            {
                buffer[0] = AdsBootloaderCommand.ENTER_HIGH_SPEED;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                _serialPort.BaudRate = AdsPlugin.DEFAULT_HIGH_SPEED_BAUDRATE;
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Counterpart of EnterHighSpeed that returns to the 9600 default after the
        /// acknowledgement.
        /// </summary>
        public int ExitHighSpeed()
        {

            if (_serialPort == null)
            {
                return 1;
            }
            try
            {
                buffer[0] = AdsBootloaderCommand.EXIT_HIGH_SPEED;
                _serialPort.Write(buffer, 0, 1);

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 1;

                _serialPort.BaudRate = defaultBaudRate;
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Changes the rate only of an open port; a null or closed port returns 1.
        /// </summary>
        public int SetCOMSpeed(int Speed)
        {
            if (_serialPort == null)
            {
                return 1;
            }

            if (!_serialPort.IsOpen)
            {
                return 1;
            }

            try
            {
                _serialPort.BaudRate = Speed;
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Sends ALL_SEND_CTR followed by the whole CTR array and allows 5000 ms for the
        /// acknowledgement; the timeout goes back to 750 ms on every path.
        /// </summary>
        public int sendCTR(byte[] CTR)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.ALL_SEND_CTR;
                _serialPort.Write(buffer, 0, 1);
                _serialPort.Write(CTR, 0, CTR.Length);
                _serialPort.ReadTimeout = 5000;
                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                {
                    _serialPort.ReadTimeout = defaultReadTimeOut;
                    return 1;
                }
                _serialPort.ReadTimeout = defaultReadTimeOut;
                return 0;
            }
            catch (Exception)
            {
                _serialPort.ReadTimeout = defaultReadTimeOut;
                return 1;
            }
        }


        /// <summary>
        /// After the MAC bytes the device must send the character 'f' and then an acknowledgement;
        /// returns 1 on a wrong first byte or an exception, and 2 on a missing acknowledgement.
        /// </summary>
        public int sendMAC(byte[] MAC)
        {
            try
            {
                buffer[0] = AdsBootloaderCommand.SEND_MAC;
                _serialPort.Write(buffer, 0, 1);
                _serialPort.Write(MAC, 0, MAC.Length);

                if (_serialPort.ReadByte() != 'f')
                    return 1;

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 2;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }


        /// <summary>
        /// Sends the address byte, then blocksize bytes from the start of code; i is used only to
        /// check the echo the device sends back.
        /// </summary>
        public int loadOS(byte[] code, int i, int blocksize, byte e_address)
        {
            try
            {
                buffer[0] = e_address;
                _serialPort.Write(buffer, 0, 1);

                int s = 32;

                // Over USB the block is written in 32-byte chunks, then the remainder past a
                // multiple of 32. For example 100 bytes go out as 32, 32, 32 and 4.
                if (useUSB && (blocksize > s))
                {
                    int count = blocksize / s;
                    for (int j = 0; j < count; j++)
                    {
                        _serialPort.Write(code, j * s, s);
                    }
                    // When blocksize is an exact multiple of 32, e.g. 64, this last write has
                    // length 0.
                    _serialPort.Write(code, count * s, blocksize % s);
                }
                else
                {
                    _serialPort.Write(code, 0, blocksize);
                }

                // The device echoes the block index modulo 256, e.g. block 300 must answer 44. A
                // mismatch returns 1 and a missing acknowledgement returns 2.
                if (_serialPort.ReadByte() != (i % 256))
                    return 1;

                if (_serialPort.ReadByte() != (byte)Response.RESPONSE_ACK)
                    return 2;

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }


		/// <summary>
		/// Returns the device's reply byte itself rather than a status code, or 1 on an exception.
		/// Only a first block without delay sends the address byte, reads and drops its reply and
		/// sets a 1000 ms timeout. Every first block is preceded by REQUEST_PARAMETERS and a 10 ms
		/// pause.
		/// </summary>
		public int loadStarterOS(byte[] code, bool delay, bool isStart, int blocksize, byte e_address)
        {
            try
            {
                if (isStart)
                {
                    if (!delay)
                    {
                        _serialPort.ReadTimeout = 1000;
                        Thread.Sleep(350);
                        buffer[0] = e_address;
                        _serialPort.Write(buffer, 0, 1);
                        Thread.Sleep(10);
                        _serialPort.ReadByte();
                    }

                    buffer[0] = AdsBootloaderCommand.REQUEST_PARAMETERS;
                    _serialPort.Write(buffer, 0, 1);
                    Thread.Sleep(10);
                    _serialPort.Write(code, 0, blocksize);
                }
                else
                {
                    _serialPort.Write(code, 0, blocksize);
                }
                int ret = _serialPort.ReadByte();

                // Any reply other than 17 sets the read timeout to 500 ms; after 17 the current
                // timeout is kept, e.g. the 1000 ms set above.
                if (ret != 17)
                {
                    _serialPort.ReadTimeout = 500;
                }

                return ret;
            }
            catch (Exception)
            {
                _serialPort.ReadTimeout = 500;
                return 1;
            }
        }
    }


    /// <summary>
    /// Sends REQUEST_PARAMETERS through the frame layer as a frame with no data, waits, then sends
    /// the data bytes as a second frame and returns ReceiveFrame after wait(1), like the
    /// first-block path of loadStarterOS.
    /// </summary>
    internal class StarterUpdate : AdsCommand
    {
        /// <summary>
        /// Milliseconds slept before the command frame and between the command and data frames; the
        /// constructor sets both to 10 again.
        /// </summary>
        private int start_delay = 10;
        private int after_command_delay = 10;
        public int StartDelay { get { return start_delay; } set { start_delay = value; } }
        public int AfterCommandDelay { get { return after_command_delay; } set { after_command_delay = value; } }

        public StarterUpdate(bool framed = false, byte position = 0x00)
        {
            IsFramed = framed;
            ChainPosition = position;
            HexCommand = AdsBootloaderCommand.REQUEST_PARAMETERS;
            StartDelay = 10;
            AfterCommandDelay = 10;
        }

        public override Frame execute(byte[] data)
        {
            Frame send_frame = new Frame();
            Frame data_frame = new Frame();

            Thread.Sleep(StartDelay);

            send_frame.cmd = HexCommand;
            send_frame.dlc = 0x00;
            send(ref send_frame, false);

            Thread.Sleep(AfterCommandDelay);

            // dlc is the number of data bytes copied, and data must fit in data_frame.data.xData
            // or the copy throws.
            data_frame.dlc = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                data_frame.data.xData[i] = data[i];
            }
            send(ref data_frame, true);
            wait(1);
            return ReceiveFrame;
        }
    }

    /// <summary>
    /// Frame-layer exit from high speed. The baud rate drops to LowSpeedBaudRate, after a 10 ms
    /// pause, only when wait(1) returns true; otherwise the connection keeps its current rate.
    /// </summary>
    internal class ExitHighSpeed : AdsCommand
    {
        private int low_speed_baud_rate = AdsPlugin.DEFAULT_LOW_SPEED_BAUDRATE;
        public int LowSpeedBaudRate { get { return low_speed_baud_rate; } set { low_speed_baud_rate = value; } }

        public ExitHighSpeed(bool framed = false, byte position = 0x00)
        {
            IsFramed = framed;
            ChainPosition = position;
            HexCommand = AdsBootloaderCommand.EXIT_HIGH_SPEED;
            LowSpeedBaudRate = AdsPlugin.DEFAULT_LOW_SPEED_BAUDRATE;
        }

        public override Frame execute(byte[] data = null)
        {
            Frame send_frame;
            // Framed mode builds the frame from the chain position, the command and an empty
            // payload; otherwise only the command byte is set.
            if (IsFramed)
            {
                send_frame = new Frame(ChainPosition, HexCommand, new byte[0]);
                send(ref send_frame, false);
            }
            else
            {
                send_frame = new Frame();
                send_frame.cmd = HexCommand;
                send(ref send_frame, false);
            }

            if (wait(1))
            {
                Thread.Sleep(10);
                SerialConnection.BaudRate = LowSpeedBaudRate;
            }
            return ReceiveFrame;
        }
    }
}
