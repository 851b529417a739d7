using System;
using System.IO.Ports;
using System.Threading;


namespace torvoLio
{
    /// <summary>
    /// Instance fields hold per-session state such as page sizes, frame mode and the last reply.
    /// The port itself is static, so it is shared by every instance.
    /// </summary>
    public class SerialInterfaceAudio
    {
        /// <summary>
        /// Values cast to int by detectDriverInUse: UART gives 0 and USB gives 1. That method
        /// returns -1 when neither driver finds a device.
        /// </summary>
        public enum driver_mode
        {
            UART,
            USB
        };

        /// <summary>
        /// Public status value, zeroed by the constructor and returned by getStarterStatus.
        /// </summary>
        public int starterSatus;
        //public variables
        public string CustomDeviceModelNumber
        {
            get
            {
                return custom_device_model_number;
            }
            set
            {
                custom_device_model_number = value;
            }
        }

        public string CustomDeviceFirmwareVersion
        {
            get
            {
                return custom_device_firmware_version;
            }
            set
            {
                custom_device_firmware_version = value;
            }
        }

        public string CustomDeviceSessionId
        {
            get
            {
                return custom_device_session_id;
            }
            set
            {
                custom_device_session_id = value;
            }
        }

        /// <summary>
        /// Set by initialize and custom_device_initialize from the detection result. It becomes
        /// SerialPort.PortName only while the port is closed, because an open port cannot be
        /// renamed.
        /// </summary>
        public string ComPortDetected
        {
            get 
            {
                return com_port_detected;
            }
            set
            {
                com_port_detected = value;
            }
        }

        /// <summary>
        /// Stays -1 until initialize gets the 0x02 reply and reads the following byte, which is a
        /// value from 0 to 255.
        /// </summary>
        public int BootloaderVersion
        {
            get 
            {
                return bootloader_version;
            }
            set
            {
                bootloader_version = value;
            }
        }

        /// <summary>
        /// getStringSerialNumber appends ten hex characters to this value rather than replacing it.
        /// initialize resets it to an empty string first.
        /// </summary>
        public string SerialNumber
        {
            get 
            {
                return serial_number;
            }
            set
            {
                serial_number = value;
            }
        }

        /// <summary>
        /// Same backing field as chain_position, which most methods pass straight to their command
        /// objects.
        /// </summary>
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

        /// <summary>
        /// Chooses between the framed and single-byte request layouts used in
        /// getStringSerialNumber, module_read_eeprom and sendCodeBlock, and is passed to every
        /// command object. setFramed sets it from the device's reply.
        /// </summary>
        public bool UseFrames
        {
            get
            {
                return use_frames;
            }
            set
            {
                use_frames = value;
            }
        }

        //private variables
        private const int DEFAULT_BAUD_RATE = 9600;

        private const int DEFAULT_BAUD_RATE_CUSTOM_DEVICE = 1200;

        private const int DEFAULT_READ_TIMEOUT = 1000;

        private const int DEFAULT_WRITE_TIMEOUT = 1000;

        /// <summary>
        /// Timeouts in milliseconds that custom_device_initialize applies in place of the 1000 ms
        /// defaults that initialize uses.
        /// </summary>
        private const int DEFAULT_READ_TIMEOUT_CUSTOM_DEVICE = 500;

        private const int DEFAULT_WRITE_TIMEOUT_CUSTOM_DEVICE = 500;

        /// <summary>
        /// Passed as WaitTimeout to each command object; the command classes decide how it is
        /// interpreted.
        /// </summary>
        private const int DEFAULT_WAIT_TIMEOUT = 5;

        private const int DEFAULT_DATABIT = 8;

        /// <summary>
        /// The single byte that raw commands expect back as confirmation. It is compared in
        /// resetUSBModule, keepAlive, readModuleEPROM, EnterHighSpeed, ExitHighSpeed, sendCTR,
        /// sendMAC and loadOS.
        /// </summary>
        private const byte COMMAND_ACKNOWLEDGE = 0x55;

        private int bootloader_version = -1;

        private string serial_number = "";

        private bool use_frames;

        private byte chain_position;

        public int driverInUse = -1;

        private string com_port_detected = "";

        private string custom_device_model_number = "";

        private string custom_device_firmware_version = "";

        private string custom_device_session_id = "";

        /// <summary>
        /// Raw command paths send only data_buffer[0], so the starting length of 1024 matters only
        /// to the methods that fill the array whole.
        /// </summary>
        private byte[] data_buffer = new byte[1024];  // Generic buffer to hold data

        /// <summary>
        /// Null until initialize or custom_device_initialize creates it; after that it is reused
        /// and never replaced. Because it is static, opening, closing or changing the baud rate
        /// through one instance changes it for all of them.
        /// </summary>
        static SerialPort _serialPort;

        //object public variables
        public bool useUSB;

        /// <summary>
        /// Holds the most recent reply from any command object, so callers can inspect it after a
        /// call returns. Each command method starts it as a new Frame and then replaces it with the
        /// result of execute.
        /// </summary>
        public Frame frame_buffer;

        /// <summary>
        /// Begins at 0x10 and is overwritten by a successful unlockBootLoader. EEPROM reads use it
        /// both as the page length and as the index of the acknowledge byte. With a page size of
        /// 16, page data sits in xData[0..15] and the acknowledge in xData[16].
        /// </summary>
        public int eepromPageSize;

        public int totalEepromPage;

        public int flashPageSize;

        public int totalFlashPage;

        public int maxUartSpeed;

        /// <summary>
        /// Resets only the instance state. The static port, and whether it is open, is left as it
        /// was.
        /// </summary>
        public SerialInterfaceAudio()
        {
            ChainPosition = 0;
            UseFrames = false;
            bootloader_version = -1;
            serial_number = "";
            starterSatus = 0;
            driverInUse = -1;
            useUSB = false;
            eepromPageSize = 0x10;
            totalEepromPage = 0;
            flashPageSize = 0;
            totalFlashPage = 0;
            maxUartSpeed = 0;
            data_buffer = new byte[1024];
            frame_buffer = new Frame();

            ComPortDetected = "";
            CustomDeviceFirmwareVersion = "";
            CustomDeviceModelNumber = "";
            CustomDeviceSessionId = "";
        }

        /// <summary>
        /// Opens the port if needed, then sends RESET. It requires the acknowledge byte and then
        /// reads and discards one more byte. It returns 0 on success and 1 on any failure,
        /// including a null port or a read timeout.
        /// </summary>
        public int resetUSBModule()
        {
            int retVal = 0;
            //the bootloader code is started no need to toggle DTR/RTS

            try
            {
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                data_buffer[0] = AdsBootloaderCommand.RESET;
                _serialPort.Write(data_buffer, 0, 1);

                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    throw new Exception("Acknowledge not received");
                }

                //get status if necessary
                _serialPort.ReadByte();

                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }
            return retVal;
        }

        /// <summary>
        /// Sends QUIT_BOOTLOADER without reading any reply, so it returns 0 whenever the one-byte
        /// write does not throw.
        /// </summary>
        public int quitBootLoader()
        {
            int retVal = 0;
            try
            {
                data_buffer[0] = AdsBootloaderCommand.QUIT_BOOTLOADER;
                _serialPort.Write(data_buffer, 0, 1);
                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }
            return retVal;

        }

        public int getBootloader()
        {
            return bootloader_version;
        }

        public int getStarterStatus()
        {
            return starterSatus;
        }
        /// <summary>
        /// Holds 0x10 from the constructor until unlockBootLoader replaces it. totalEepromPages,
        /// flash page size, total flash pages and maximum UART speed stay 0 until that same call
        /// succeeds.
        /// </summary>
        public int getEepromPageSize()
        {
            return eepromPageSize;
        }

        public int getTotalEepromPages()
        {
            return totalEepromPage;
        }
        public int getFlashPageSize()
        {
            return flashPageSize;
        }

        public int getTotalFlashPages()
        {
            return totalFlashPage;
        }

        public int getMaxUartSpeed()
        {
            return maxUartSpeed;
        }

        /// <summary>
        /// Checks for a null or closed port before writing, so that case returns 1 without raising
        /// an exception. A missing acknowledge or a timeout also gives 1.
        /// </summary>
        public int keepAlive()
        {
            int retVal = 0;
            if (_serialPort is null ||
                !_serialPort.IsOpen)
            {
                retVal = 1;
                return retVal;
            }

            try
            {
                data_buffer[0] = AdsBootloaderCommand.KEEP_ALIVE;
                _serialPort.Write(data_buffer, 0, 1);

                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    throw new Exception("Acknowledge not received");
                }
                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }
            return retVal;
        }

        /// <summary>
        /// Over USB it sends a framed Reset and then runs resetUARTPort, which ends with the port
        /// closed and settings restored. Over UART it only closes the port. Every exception is
        /// swallowed, including a null port, so the caller gets no failure signal.
        /// </summary>
        public void shutdown(int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {             
            try
            {
                if (_serialPort.IsOpen)
                {
                    if (useUSB)
                    {

                        Reset reset_instance = new Reset(UseFrames, 0);
                        reset_instance.SerialConnection = _serialPort;
                        reset_instance.WaitTimeout = wait_timeout;

                        frame_buffer = new Frame();
                        frame_buffer = reset_instance.execute(null);

                        resetUARTPort();
                        
                    }
                    else
                    {
                        _serialPort.Close();
                       
                    }
                }
            }
            catch (Exception ex)
            {}
        }

        /// <summary>
        /// Reads EEPROM page 0 through ReadEEPROM and turns reply bytes 1 to 5 into hex text. It
        /// returns 0 on success and 1 if the acknowledge or the new-frame flag is missing. There is
        /// no try block, so exceptions from execute reach the caller.
        /// </summary>
        public int getStringSerialNumber(ref string serialNumber, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;

            frame_buffer = new Frame();

            ReadEEPROM eeprom_instance = new ReadEEPROM(UseFrames, ChainPosition, eepromPageSize);
            eeprom_instance.SerialConnection = _serialPort;
            eeprom_instance.WaitTimeout = wait_timeout;

            if (UseFrames)
            {
                data_buffer = new byte[4];  // Address (2); data length (2)

                data_buffer[0] = 0x00;      // starting address
                data_buffer[1] = 0x00;
                // On a little-endian machine GetBytes puts the low byte first, so bytes[1] is the
                // high byte and the length goes out big-endian. For example, a page size of 16
                // becomes 0x00, 0x10.
                byte[] bytes = BitConverter.GetBytes(eepromPageSize); // data length
                data_buffer[2] = bytes[1];
                data_buffer[3] = bytes[0];

                frame_buffer = eeprom_instance.execute(data_buffer);
            }
            else
            {
                // The unframed request is just the command byte; it carries no address.
                data_buffer = new byte[1];
                data_buffer[0] = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE;

                frame_buffer = eeprom_instance.execute(data_buffer);
            }
            
            // The acknowledge byte comes right after the page data, at the index equal to the page
            // size.
            if ((frame_buffer.data.xData[eepromPageSize] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
            {
                retVal = 1;
                return retVal;
            }
            // Each byte becomes two uppercase hex digits. For example, reply bytes 0x12, 0x34,
            // 0xAB, 0x00 and 0x0F append "1234AB000F".
            SerialNumber += frame_buffer.data.xData[1].ToString("X2");
            SerialNumber += frame_buffer.data.xData[2].ToString("X2");
            SerialNumber += frame_buffer.data.xData[3].ToString("X2");
            SerialNumber += frame_buffer.data.xData[4].ToString("X2");
            SerialNumber += frame_buffer.data.xData[5].ToString("X2");

            serialNumber = SerialNumber;

            retVal = 0;
            return retVal;
        }
        
        /// <summary>
        /// Raw page read: it writes 0x00, then the address, then reads exactly 16 bytes into data,
        /// then expects the acknowledge. data must hold at least 16 bytes; otherwise the index
        /// error is caught and 1 is returned. Bytes read before a timeout remain in data.
        /// </summary>
        public int readModuleEPROM(byte address, ref byte[] data)
        {
            int retVal = 0;
            try
            {
                data_buffer[0] = 0x00;
                _serialPort.Write(data_buffer, 0, 1);
                data_buffer[0] = address;
                _serialPort.Write(data_buffer, 0, 1);
                for (int i = 0; i < 0x10; i++)
                {
                    data[i] = (byte)_serialPort.ReadByte();
                }
                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    retVal = 1;
                }
                else
                {
                    retVal = 0;
                }
            }
            catch (Exception ex)
            {
                retVal = 1;
            }
            return retVal;
        }

        /// <summary>
        /// Waits t ms, sends RESET, waits 10 ms and reads one byte. There is no try block, so a
        /// closed port or a read timeout throws to the caller.
        /// </summary>
        public void waitMe(int t)
        {

            System.Threading.Thread.Sleep(t);
            data_buffer[0] = AdsBootloaderCommand.RESET;
            _serialPort.Write(data_buffer, 0, 1);
            System.Threading.Thread.Sleep(10);
            _serialPort.ReadByte(); // DO not remove, this clears the ACK from USB
        }

        /// <summary>
        /// USB detection runs first, so when both drivers find a device the result is USB (1). It
        /// sets only useUSB; the detected port name is discarded, and ComPortDetected and
        /// driverInUse are not touched.
        /// </summary>
        public int detectDriverInUse()
        {
            int retVal = 0;
            try
            {
                //check USB drivers
                string detected_com_port = "";
                string detected_device_type = "";
                useUSB = false;
                DetectUSBDevice driver_usb = new DetectUSBDevice();
                if (driver_usb.DetectDevice(ref detected_com_port, ref detected_device_type))
                {
                    useUSB = true;
                    retVal = (int)driver_mode.USB;
                    return retVal; 
                }

                //check UART (Webbrowser) driver
                DetectWebLinkDevice driver_uart = new DetectWebLinkDevice();
                if (driver_uart.DetectDevice(ref detected_com_port, ref detected_device_type))
                {
                    //the COM port is detected at this time
                    retVal = (int)driver_mode.UART;
                    return retVal;
                }

                //the driver does not exists or the USB converter is not connected
                retVal = -1;
            }
            catch (Exception ex)
            {
                retVal = -1;
            }
            return retVal;
        }

        /// <summary>
        /// Closes the port, drops RTS and DTR, opens it for open_delay ms, then closes it again
        /// with the lines raised. The port is left closed. The default settings are applied outside
        /// the try, so an error there propagates.
        /// </summary>
        private void resetUARTPort(int open_delay = 250)
        {
            //Toggle RTS and DTR to reset the COMM port communication
            try
            {
                _serialPort.Close();
                _serialPort.RtsEnable = false;
                _serialPort.DtrEnable = false;
                _serialPort.Open();
                Thread.Sleep(open_delay);
                _serialPort.Close();
                _serialPort.RtsEnable = true;
                _serialPort.DtrEnable = true;
            }
            catch(Exception e)
            {
            }
            //set default baud rate, parity, data bits
            _serialPort.BaudRate = DEFAULT_BAUD_RATE;
            // Same framing as initialize: 9600 baud, 8 data bits, no parity, two stop bits and
            // 1000 ms timeouts.
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = DEFAULT_DATABIT;
            _serialPort.StopBits = StopBits.Two;
            _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
            _serialPort.WriteTimeout = DEFAULT_WRITE_TIMEOUT;
            _serialPort.Handshake = Handshake.None;
            
        }

        /// <summary>
        /// Returns 0 on success, 1 when neither driver finds a device, 2 when the version request
        /// gets a nonzero reply other than 0x02, and 4 on any exception. On an exception it also
        /// lowers RTS and closes the port. It must run before the raw or framed command methods,
        /// because it is the step that creates and opens the port.
        /// </summary>
        public int initialize(int uart_open_delay = 200)
        {
            try
            {                
                SerialNumber = "";
                BootloaderVersion = -1;
                useUSB = false;


                // Created once and kept, so later calls reuse the same object and its open state.
                if (_serialPort == null)
                {
                    _serialPort = new SerialPort();
                }

                string detected_com_port = "";
                string detected_device_type = "";

                //check USB drivers
                DetectUSBDevice driver_usb = new DetectUSBDevice();
                if (driver_usb.DetectDevice(ref detected_com_port, ref detected_device_type))
                {
                    useUSB = true;
                }
                else
                {
                    //if not found USB drivers, check the WebBrowser drivers
                    DetectWebLinkDevice driver_uart = new DetectWebLinkDevice();
                    //detect the COM port
                    if (!driver_uart.DetectDevice(ref detected_com_port, ref detected_device_type))
                    {
                        //the webbrowser driver is not installed or the convertor is not connected
                        //send a respond to the calling app
                        return 1;
                    }
                }

                ComPortDetected = detected_com_port;

                // Set the default settings; an open port can't be renamed, and is reset below
                if (!_serialPort.IsOpen)
                {
                    _serialPort.PortName = ComPortDetected;
                }

                // These settings apply whether or not the port is already open. Unlike PortName, a
                // SerialPort accepts them while open.
                _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = DEFAULT_DATABIT;
                _serialPort.StopBits = StopBits.Two;
                _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
                _serialPort.WriteTimeout = DEFAULT_WRITE_TIMEOUT;
                _serialPort.RtsEnable = true;
                _serialPort.DtrEnable = true;
                _serialPort.Handshake = Handshake.None;

                

                // Over USB an already open port is kept as it is. Over UART the lines are pulsed
                // and the port reopened, so the device sees a fresh connection.
                if (useUSB)
                {                    
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }
                }
                else
                {
                    // Mirrors resetUARTPort, but waits uart_open_delay ms. The port ends closed,
                    // so the Open call below can succeed.
                    if(_serialPort.IsOpen)
                    {
                        _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                        _serialPort.Close();
                        _serialPort.RtsEnable = false;
                        _serialPort.DtrEnable = false;
                        _serialPort.Open();
                        Thread.Sleep(uart_open_delay);
                        _serialPort.Close();
                        _serialPort.RtsEnable = true;
                        _serialPort.DtrEnable = true;
                        _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                    }
                    _serialPort.Open();
                    //first check if the modules are in the starter mode
                    byte data_read = 0x00;
                    // Drains up to 10 bytes left on the line after opening. It stops early on a
                    // 0x00 when nothing more is waiting, or when a read times out.
                    for (int i = 0; i < 0x0a; i++)
                    {
                        try
                        {
                            // A TimeoutException here means the line is quiet, which ends the
                            // drain normally.
                            data_read = (byte)_serialPort.ReadByte();
                        }
                        catch (TimeoutException)
                        {
                            break;
                        }
                        if (data_read == 0x00)
                        {
                            //if the port was open too fast
                            try
                            {
                                if (_serialPort.BytesToRead == 0x00)
                                {
                                    //no data waiting, time to end
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                //the port was close unexpectidly
                                break;
                            }
                        }
                    }
                }

                // Sends the version request up to ten times. A 0x00 reply triggers a resend, 0x02
                // ends the loop, and any other byte returns 2. If all ten replies are 0x00, the
                // loop runs out and the next byte is still read as the version. A read timeout
                // throws and gives 4.
                data_buffer[0] = AdsBootloaderCommand.NORMAL_GET_BOOTLOADER_VERSION;
                byte reply = 0x00;
                for (int i = 0; i < 10; i++)
                {
                    _serialPort.Write(data_buffer, 0, 1);
                    reply = (byte)_serialPort.ReadByte();
                    if (reply != 0x00)
                    {
                        if (reply == 0x02)
                        {
                            //bootloader acknowledge
                            break;
                        }
                        else
                        {
                            return 2;
                        }
                    }                    
                }

                // ReadByte returns an int from 0 to 255 here, so BootloaderVersion is never -1
                // after this line runs.
                BootloaderVersion = _serialPort.ReadByte();
            }
            catch (Exception ee)
            {
                _serialPort.RtsEnable = false;
                _serialPort.Close();
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Pulses RTS low, then high, then low, with timeFrame ms between steps, and leaves RTS
        /// low. For example, a timeFrame of 100 takes about 200 ms. It has no null check or try
        /// block.
        /// </summary>
        public void PowerCycle(int timeFrame)
        {
            _serialPort.RtsEnable = false;
            System.Threading.Thread.Sleep(timeFrame);
            _serialPort.RtsEnable = true;
            System.Threading.Thread.Sleep(timeFrame);
            _serialPort.RtsEnable = false;
        }


        /// <summary>
        /// Reads the acknowledge at the current baud rate before switching the host port. Changing
        /// the speed first would make the acknowledge unreadable. It returns 1 for a null port, a
        /// missing acknowledge or any exception, including writing to a closed port.
        /// </summary>
        public int EnterHighSpeed (int high_speed_baud_rate = AdsPlugin.DEFAULT_HIGH_SPEED_BAUDRATE)
        {
            int retVal = 0;

            if (_serialPort is null)
            {
                retVal = 1;
                return retVal;
            }

            try
            {
                data_buffer[0] = AdsBootloaderCommand.ENTER_HIGH_SPEED;
                _serialPort.Write(data_buffer, 0, 1);

                //wait for acknowledge
                if(_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    throw new Exception("Acknowledge was not received");
                }

                //change speed
                _serialPort.BaudRate = high_speed_baud_rate;

                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }

            return retVal;
        }

        /// <summary>
        /// The reverse of EnterHighSpeed: the acknowledge arrives at the high speed, and only then
        /// does the host drop to low_speed_baud_rate, which defaults to 9600.
        /// </summary>
        public int ExitHighSpeed(int low_speed_baud_rate = DEFAULT_BAUD_RATE)
        {
            int retVal = 0;

            if (_serialPort is null)
            {
                retVal = 1;
                return retVal;
            }

            try
            {
                data_buffer[0] = AdsBootloaderCommand.EXIT_HIGH_SPEED;
                _serialPort.Write(data_buffer, 0, 1);

                //wait for acknowledge
                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    throw new Exception("Acknowledge was not received");
                }

                //change speed
                _serialPort.BaudRate = low_speed_baud_rate;

                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }

            return retVal;
        }


        /// <summary>
        /// Changes only the host's baud rate and sends nothing to the device. A value SerialPort
        /// rejects, such as zero or a negative number, throws inside the try and returns 1.
        /// </summary>
        public int SetCOMSpeed(int Speed)
        {
            int retVal = 0;
            //COM object of the instance
            
            if (_serialPort is null ||
                !_serialPort.IsOpen)
            {
                retVal = 1;
                return retVal;
            }

            try
            {
                _serialPort.BaudRate = Speed;
               
                retVal = 0;
            }
            catch (Exception ex)
            {
                retVal = 1;
            }

            return retVal;

        }

        /// <summary>
        /// Sends the command byte and then the whole CTR array, and waits up to read_timeout ms
        /// (5000 by default) for the acknowledge. The read timeout goes back to 1000 ms on both the
        /// success and the failure path.
        /// </summary>
        public int sendCTR(byte[] CTR, int read_timeout = 5000)
        {
            int retVal = 0;
            try
            {
                //start updating
                data_buffer[0] = AdsBootloaderCommand.ALL_SEND_CTR;
                _serialPort.Write(data_buffer, 0, 1);

                _serialPort.Write(CTR, 0, CTR.Length);
                _serialPort.ReadTimeout = read_timeout;
                //wait for acknowledge
                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    throw new Exception("Acknowledge was not received");
                }
                _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
                retVal = 0;
            }
            catch (Exception ex)
            {
                _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
                retVal = 1;
            }

            return retVal;

        }

        /// <summary>
        /// Sends the command byte, then the MAC array, then reads two replies. The first must be
        /// 0x66 and the second the acknowledge. It returns 1 if the first check fails or anything
        /// throws, 2 if only the acknowledge is missing, and 0 otherwise.
        /// </summary>
        public int sendMAC(byte[] MAC)
        {
            int retVal = 0;
            try
            {
                data_buffer[0] = AdsBootloaderCommand.SEND_MAC;
                _serialPort.Write(data_buffer, 0, 1);

                _serialPort.Write(MAC, 0, MAC.Length);

                if (_serialPort.ReadByte() != 0x66)
                {
                    retVal = 1;
                    return retVal;
                }

                if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                {
                    retVal = 2;
                }
                else
                {
                    retVal = 0;
                }
                
            }
            catch (Exception ex)
            {
                retVal = 1;
            }

            return retVal;
        }

        /// <summary>
        /// Sends e_address as a single byte, then blocksize bytes of code. The device must echo the
        /// low byte of the block counter i; for i = 300 that is 300 % 256 = 44. The acknowledge
        /// must follow. It returns 1 for a wrong echo or an exception, 2 for a missing acknowledge,
        /// and 0 otherwise. code must hold at least blocksize bytes.
        /// </summary>
        public int loadOS(byte[] code, int i, int blocksize, byte e_address)
        {
            int retVal = 0;
            try
            {
                data_buffer[0] = e_address;
                _serialPort.Write(data_buffer, 0, 1);

                //to fix problem with USB-converter, it will divide code into chunks
                int chunk_size = 32; // size of code block sent @ a time
                // Over USB, the block goes out in 32-byte writes, then the rest. For example, a
                // blocksize of 100 gives 32, 32, 32 and 4 bytes.
                if ((useUSB) && (blocksize > chunk_size))
                {
                    int loops = blocksize / chunk_size;

                    for (int j = 0; j < loops; j++)
                    {
                        _serialPort.Write(code, j * chunk_size, chunk_size);
                    }
                    // When blocksize is an exact multiple of 32 this write sends zero bytes. For
                    // example, 64 goes out as 32 and 32, then an empty write.
                    _serialPort.Write(code, loops * chunk_size, blocksize % chunk_size);
                }
                else
                {
                    _serialPort.Write(code, 0, blocksize);
                }

                if ((byte)_serialPort.ReadByte() != (i % 0x100))
                {
                    retVal = 1;
                }
                else
                {
                    if (_serialPort.ReadByte() != COMMAND_ACKNOWLEDGE)
                    {
                        retVal = 2;
                    }
                    else
                    {
                        retVal = 0;
                    }
                }

            }
            catch (Exception ex)
            {
                retVal = 1;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the raw reply byte, or 1 on an exception. With isStart set and delay clear, it
        /// first applies read_timeout, waits write_delay ms, sends e_address and discards one reply
        /// byte. Any start then sends REQUEST_PARAMETERS and, after 10 ms, the block. A
        /// continuation sends only the block.
        /// </summary>
        public int loadStarterOS(byte[] code, bool delay, bool isStart, int blocksize, byte e_address, int read_timeout = 1000, int write_delay = 350)
        {
            try
            {
                if (isStart)
                {
                    if (!delay)
                    {
                        _serialPort.ReadTimeout = read_timeout;
                        Thread.Sleep(write_delay);
                        data_buffer[0] = e_address;
                        _serialPort.Write(data_buffer, 0, 1);
                        Thread.Sleep(10);
                        _serialPort.ReadByte();
                    }
                    data_buffer[0] = AdsBootloaderCommand.REQUEST_PARAMETERS;
                    _serialPort.Write(data_buffer, 0, 1);
                    Thread.Sleep(10);
                    _serialPort.Write(code, 0, blocksize);
                }
                else
                {
                    _serialPort.Write(code, 0, blocksize);
                }

                int reply = _serialPort.ReadByte();
                // A reply of 0x11 keeps the current read timeout for the next block. Any other
                // reply restores the 1000 ms default.
                if (reply != 0x11)
                {
                     _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
                }

                return reply;

            }
            catch (Exception ex)
            {
                _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
                return 1;
            }
        }

        /// <summary>
        /// Returns 0 when the reply is accepted, 1 when it is rejected, and 2 on any exception,
        /// including an empty or null lockCode. On success it reads the device's memory geometry
        /// from the reply. The reply must have xData[0] equal to 0x00 and the acknowledge at
        /// xData[10]. Bytes 1 to 8 hold four 16-bit big-endian values, and byte 9 holds
        /// maxUartSpeed.
        /// </summary>
        public int unlockBootLoader(byte[] lockCode, int read_time_out = 1000, byte command = AdsBootloaderCommand.UNLOCK, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;

            try
            {
                //Create a local holder for the lock code
                if (lockCode.Length > 0)
                {
                    // A copy, so later commands that reuse data_buffer leave the caller's code
                    // as it was.
                    data_buffer = (byte[])lockCode.Clone();
                }
                else
                {
                    throw new Exception("Unlock Code was empty");
                }

                _serialPort.ReadTimeout = read_time_out;

                frame_buffer = new Frame();

                Unlock unlock_instance = new Unlock(UseFrames, chain_position);
                unlock_instance.SerialConnection = _serialPort;
                unlock_instance.HexCommand = command;
                unlock_instance.WaitTimeout = wait_timeout;

                frame_buffer = unlock_instance.execute(data_buffer);

                if ((frame_buffer.data.xData[0] != 0x00) ||
                (frame_buffer.data.xData[10] != (byte)Response.RESPONSE_ACK) ||
                (!frame_buffer.isNewFrame))
                {
                    retVal = 1;
                }
                else
                {
                    retVal = 0;

                    // The two upper bytes stay zero, so each result is a 16-bit value from 0 to
                    // 65535. For example, xData[1] = 0x00 and xData[2] = 0x40 give an
                    // eepromPageSize of 64 on a little-endian machine.
                    byte[] bytes = new byte[4];
                    bytes[2] = 0;
                    bytes[3] = 0;
                    int index = 1;
                    bytes[1] = frame_buffer.data.xData[index++];
                    bytes[0] = frame_buffer.data.xData[index++];
                    eepromPageSize = BitConverter.ToInt32(bytes, 0);

                    bytes[1] = frame_buffer.data.xData[index++];
                    bytes[0] = frame_buffer.data.xData[index++];
                    totalEepromPage = BitConverter.ToInt32(bytes, 0);

                    bytes[1] = frame_buffer.data.xData[index++];
                    bytes[0] = frame_buffer.data.xData[index++];
                    flashPageSize = BitConverter.ToInt32(bytes, 0);

                    bytes[1] = frame_buffer.data.xData[index++];
                    bytes[0] = frame_buffer.data.xData[index++];
                    totalFlashPage = BitConverter.ToInt32(bytes, 0);

                    // Stored as the raw byte value, without any scaling.
                    maxUartSpeed = Convert.ToInt32(frame_buffer.data.xData[index]);
                }
                _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
            }
            catch (Exception ex)
            {
                retVal = 2;
            }

            return retVal;
        }

        /// <summary>
        /// UseFrames becomes true only when the reply carries the acknowledge at xData[0] and is a
        /// new frame. A rejection (1) or an exception (2) sets it to false. The SetFramed request
        /// itself is built with the mode that was in force before this call.
        /// </summary>
        public int setFramed(byte command = AdsBootloaderCommand.FRAMED_MODE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;
            

            try
            {
                frame_buffer = new Frame();

                SetFramed set_framed_instance = new SetFramed(UseFrames, chain_position);
                set_framed_instance.SerialConnection = _serialPort;
                set_framed_instance.WaitTimeout = wait_timeout;
                set_framed_instance.HexCommand = command;

                frame_buffer = set_framed_instance.execute(null);


                if ((frame_buffer.data.xData[0] != (byte)Response.RESPONSE_ACK) ||
                (!frame_buffer.isNewFrame))
                {
                    retVal = 1;
                    UseFrames = false;
                }
                else
                {
                    retVal = 0;
                    UseFrames = true;
                }
            }
            catch (Exception ex)
            {
                retVal = 2;
                UseFrames = false;
            }

            return retVal;
        }

        public int setCustomSpeed(int new_speed, byte command = AdsBootloaderCommand.SET_CUSTOM_SPEED, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;
            //COM object of the instance
            try
            {
                frame_buffer = new Frame();

                SetCustomSpeed set_speed_instance = new SetCustomSpeed(new_speed, UseFrames, chain_position);
                set_speed_instance.SerialConnection = _serialPort;
                set_speed_instance.WaitTimeout = wait_timeout;
                set_speed_instance.HexCommand = command;

                // The device receives the speed as a multiple of 9600, truncated and cast to a
                // byte. For example, 115200 gives 12, 57600 gives 6 and 10000 gives 1. Values from
                // 2457600 upward pass 255 and wrap when cast.
                byte uart_speed = (byte)(new_speed / DEFAULT_BAUD_RATE);

                data_buffer = new byte[1];
                data_buffer[0] = uart_speed;

                // Only the device is told the new speed; the host port's BaudRate is not changed
                // in this method.
                frame_buffer = set_speed_instance.execute(data_buffer);


                if ((frame_buffer.data.xData[0] != (byte)Response.RESPONSE_ACK) ||
                (!frame_buffer.isNewFrame))
                {
                    retVal = 1;
                }
                else
                {
                    retVal = 0;
                }
            }
            catch (Exception ex)
            {
                retVal = 2;
            }

            return retVal;
        }

        /// <summary>
        /// Sets the port's read timeout to read_timeout for the InitUpdate exchange and restores
        /// 1000 ms afterwards. It returns true only when the acknowledge is at xData[0] and the
        /// frame is new. There is no try block, so exceptions reach the caller.
        /// </summary>
        public bool initUpdate(byte[] ctr, int read_timeout, byte command = AdsBootloaderCommand.FRAMED_CHAIN_SEND_CTR, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;
            frame_buffer = new Frame();

            InitUpdate init_update_instance = new InitUpdate(UseFrames, chain_position);
            _serialPort.ReadTimeout = read_timeout;
            init_update_instance.SerialConnection = _serialPort;
            init_update_instance.HexCommand = command;
            init_update_instance.WaitTimeout = wait_timeout;

            frame_buffer = init_update_instance.execute(ctr);

            if ((frame_buffer.data.xData[0] != (byte)Response.RESPONSE_ACK) ||
            (!frame_buffer.isNewFrame))
            {                
                retVal = false;                
            }
            else
            {
                retVal = true;
            }
            _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT;
            return retVal;
        }

        /// <summary>
        /// Success needs the acknowledge at xData[1] and a new frame. The reply frame goes back
        /// through end_frame whether or not it succeeded, so the caller can inspect a rejection.
        /// </summary>
        public bool endUpdate(byte[] mac, ref Frame end_frame, byte command = AdsBootloaderCommand.SEND_MAC, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;

            frame_buffer = new Frame();

            EndUpdate end_update_instance = new EndUpdate(UseFrames, chain_position);
            end_update_instance.SerialConnection = _serialPort;
            end_update_instance.HexCommand = command;
            end_update_instance.WaitTimeout = wait_timeout;

            frame_buffer = end_update_instance.execute(mac);

            if ((frame_buffer.data.xData[1] != (byte)Response.RESPONSE_ACK) ||
            (!frame_buffer.isNewFrame))
            {
                retVal = false;
            }
            else
            {
                retVal = true;
            }
            end_frame = frame_buffer;
            return retVal;
        }
        /// <summary>
        /// The reply is not checked; it is only stored in frame_buffer for the caller to look at.
        /// </summary>
        public void newQuitBootloader(byte command = AdsBootloaderCommand.QUIT_BOOTLOADER, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            frame_buffer = new Frame();

            QuitBootloader quit_instance = new QuitBootloader(UseFrames, chain_position);
            quit_instance.SerialConnection = _serialPort;
            quit_instance.HexCommand = command;
            quit_instance.WaitTimeout = wait_timeout;

            frame_buffer = quit_instance.execute(null);
        }


        /// <summary>
        /// The acknowledge position depends on the mode. Framed replies need the acknowledge at
        /// xData[3] and 0x00 at xData[2]; unframed replies need the acknowledge at xData[1]. Either
        /// case also needs a new frame. It returns 0 or 1, and exceptions propagate.
        /// </summary>
        public int sendCodeBlock(byte[] code, byte command = AdsBootloaderCommand.FRAMED_CHAIN_WRITE_FLASH_PAGE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {

            int retVal = 0;
            frame_buffer = new Frame();

            Update frame_instance = new Update(UseFrames, chain_position);
            frame_instance.SerialConnection = _serialPort;
            frame_instance.HexCommand = command;
            frame_instance.WaitTimeout = wait_timeout;

            frame_buffer = frame_instance.execute(code);

            if (UseFrames)
            { 
                if ((frame_buffer.data.xData[3] != (byte)Response.RESPONSE_ACK) ||
                (!frame_buffer.isNewFrame)||
                (frame_buffer.data.xData[2] != 0x00))
                {
                    retVal = 1;
                }
                else
                {
                    retVal = 0;
                }
            }
            else
            {
                if ((frame_buffer.data.xData[1] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
                {
                    retVal = 1;
                }
                else
                {
                    retVal = 0;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns xData[0] from an acknowledged new frame, or -1 on rejection or exception, so any
        /// chain value from 0 to 255 can be told apart from failure.
        /// </summary>
        public int getChain(byte command = AdsBootloaderCommand.GET_CHAIN, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;

            frame_buffer = new Frame();

            GetChain frame_instance = new GetChain(UseFrames, chain_position);
            frame_instance.SerialConnection = _serialPort;
            frame_instance.HexCommand = command;
            frame_instance.WaitTimeout = wait_timeout;

            try
            {
                frame_buffer = frame_instance.execute(null);

                if ((frame_buffer.data.xData[1] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
                {
                    retVal = -1;
                }
                else
                {
                    retVal = frame_buffer.data.xData[0];
                }
            }
            catch (Exception ex)
            {
                retVal = -1;
            }

            return retVal;
        }

        /// <summary>
        /// Sends data as a single byte through StarterInit. It returns reply byte xData[0] when the
        /// acknowledge is at xData[1], and 0 otherwise, so a reply value of 0 looks the same as a
        /// failure.
        /// </summary>
        public int starterInit(byte command = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE, byte data = 0xD0, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;

            frame_buffer = new Frame();

            StarterInit init_instance = new StarterInit(UseFrames, chain_position);
            init_instance.SerialConnection = _serialPort;
            init_instance.HexCommand = command;
            init_instance.WaitTimeout = wait_timeout;

            data_buffer = new byte[1];
            data_buffer[0] = data;

            frame_buffer = init_instance.execute(data_buffer);

            if ((frame_buffer.data.xData[1] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
            {
                retVal = 0;
            }
            else
            {
                retVal = frame_buffer.data.xData[0];
            }

            return retVal;
        }

        /// <summary>
        /// Sends one StarterReadEeprom request per entry in data and stores each reply's xData[0]
        /// at the same index of data_read. It stops at the first failure and returns false, keeping
        /// the values already read. An empty data array returns false and an empty data_read.
        /// </summary>
        public bool starter_read_eeprom(byte[] data, ref byte[] data_read, byte command = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;

            frame_buffer = new Frame();

            StarterReadEeprom read_instance = new StarterReadEeprom(UseFrames, chain_position);
            read_instance.SerialConnection = _serialPort;
            read_instance.HexCommand = command;
            read_instance.WaitTimeout = wait_timeout;

            data_buffer = new byte[1];
            data_read = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                data_buffer[0] = data[i];
                frame_buffer = read_instance.execute(data_buffer);

                if ((frame_buffer.data.xData[1] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
                {
                    retVal = false;
                    break;
                }
                data_read[i] = frame_buffer.data.xData[0];
                retVal = true;

            }
            return retVal;
        }

        /// <summary>
        /// Like the start branch of loadStarterOS but without the address prefix. It returns the
        /// raw reply byte, or 1 on an exception. A reply other than 0x11, or an exception, sets the
        /// read timeout to 500 ms rather than the 1000 ms default.
        /// </summary>
        public int flash_starter_os(byte[] code, int blocksize, bool send_start_command, int send_start_command_delay = 10, byte command = AdsBootloaderCommand.REQUEST_PARAMETERS)
        {
            int retVal = 0;

            try
            {
                if (send_start_command)
                {
                    data_buffer[0] = command;
                    _serialPort.Write(data_buffer, 0, 1);
                    Thread.Sleep(send_start_command_delay);
                    _serialPort.Write(code, 0, blocksize);
                }
                else
                {
                    _serialPort.Write(code, 0, blocksize);
                }

                retVal = _serialPort.ReadByte();
                if (retVal != 0x11)
                {
                    _serialPort.ReadTimeout = 500;
                }
            }
            catch (Exception ex)
            {
                _serialPort.ReadTimeout = 500;
                retVal = 1;
            }

            return retVal;
        }

        /// <summary>
        /// Reads one page per address and places page i at offset i times eepromPageSize in
        /// data_read. For example, addresses {2, 5} with 16-byte pages fill 0..15 from page 2 and
        /// 16..31 from page 5. It stops at the first rejected page and returns false; pages already
        /// copied remain. There is no try block.
        /// </summary>
        public bool module_read_eeprom(byte[] address, ref byte[] data_read, byte command = AdsBootloaderCommand.ALL_READ_EEPROM_PAGE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;

            frame_buffer = new Frame();

            ReadEEPROM read_instance = new ReadEEPROM(UseFrames, chain_position, eepromPageSize);
            read_instance.SerialConnection = _serialPort;
            read_instance.WaitTimeout = wait_timeout;
            data_read = new byte[address.Length*eepromPageSize];

            for (int i = 0; i < address.Length; i++)
            {
                if (UseFrames)
                {
                    data_buffer = new byte[4];  // Address (2); data length (2)

                    // A byte widened to short is never above 255, so the high address byte sent is
                    // always 0x00.
                    byte[] add_bytes = BitConverter.GetBytes((short)address[i]);
                    data_buffer[0] = add_bytes[1];
                    data_buffer[1] = add_bytes[0];
                    byte[] bytes = BitConverter.GetBytes(eepromPageSize); // data length
                    data_buffer[2] = bytes[1];
                    data_buffer[3] = bytes[0];

                    frame_buffer = read_instance.execute(data_buffer);
                }
                else
                {
                    data_buffer = new byte[1];
                    data_buffer[0] = address[i];

                    frame_buffer = read_instance.execute(data_buffer);
                }

                if ((frame_buffer.data.xData[eepromPageSize] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
                {
                    retVal = false;
                    break;
                }
                for (int j = 0; j < eepromPageSize; j++)
                {
                    data_read[(i * eepromPageSize) + j] = frame_buffer.data.xData[j];
                }
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Writes pairs one at a time: addresses[i] with data_write[i], each as a two-byte request.
        /// data_write must be at least as long as addresses. It stops at the first reply without
        /// the acknowledge at xData[0], and an empty addresses array returns false.
        /// </summary>
        public bool starter_write_eeprom(byte[] addresses, byte[] data_write, byte command = AdsBootloaderCommand.WRITE_EEPROM_PAGE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;

            frame_buffer = new Frame();

            StarterWriteEeprom starter_write_instance = new StarterWriteEeprom(UseFrames, chain_position);
            starter_write_instance.SerialConnection = _serialPort;
            starter_write_instance.HexCommand = command;
            starter_write_instance.WaitTimeout = wait_timeout;

            data_buffer = new byte[2];
            for (int i = 0; i < addresses.Length; i++)
            {
                data_buffer[0] = addresses[i];
                data_buffer[1] = data_write[i];

                frame_buffer = starter_write_instance.execute(data_buffer);

                if ((frame_buffer.data.xData[0] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
                {
                    retVal = false;
                    break;
                }
                retVal = true;

            }
            return retVal;
        }

        /// <summary>
        /// Sends a single request whose first byte is the address, followed by all of data_write.
        /// For example, address 0x10 with data {0xA1, 0xB2} sends {0x10, 0xA1, 0xB2}.
        /// </summary>
        public bool module_write_eeprom(byte address, byte[] data_write, byte command = AdsBootloaderCommand.WRITE_EEPROM_PAGE, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            bool retVal = false;

            frame_buffer = new Frame();

            WriteEEPROM write_instance = new WriteEEPROM(UseFrames, chain_position);
            write_instance.SerialConnection = _serialPort;
            write_instance.HexCommand = command;
            write_instance.WaitTimeout = wait_timeout;

            data_buffer = new byte[data_write.Length + 1];
            data_buffer[0] = address;
            for (int i = 1; i < data_write.Length + 1; i++)
            {
                data_buffer[i] = data_write[i - 1];
            }

            frame_buffer = write_instance.execute(data_buffer);

            if ((frame_buffer.data.xData[0] != (byte)Response.RESPONSE_ACK) || (!frame_buffer.isNewFrame))
            {
                retVal = false;
            }
            else
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Uses only DetectWebLinkDevice and sets one stop bit with 500 ms timeouts, where
        /// initialize uses two stop bits and 1000 ms. It returns 0 on success, 1 when no device is
        /// found or no new frame arrives, the status byte xData[3] when the device reports one, and
        /// 4 on an exception, which also lowers RTS and closes the port.
        /// </summary>
        public int custom_device_initialize(int uart_open_delay = 400, int starter_wait = 500)
        {
            int retVal = 1;

            CustomDeviceFirmwareVersion = "";
            CustomDeviceModelNumber = "";
            CustomDeviceSessionId = "";

            try
            {
                if (_serialPort == null)
                {
                    _serialPort = new SerialPort();
                }

                string detected_com_port = "";
                string detected_device_type = "";

                //check UART (Webbrowser) driver
                DetectWebLinkDevice driver_uart = new DetectWebLinkDevice();
                if (driver_uart.DetectDevice(ref detected_com_port, ref detected_device_type))
                {
                    
                    ComPortDetected = detected_com_port;

                    // Set the default settings; an open port can't be renamed, and is reset below
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.PortName = ComPortDetected;
                    }

                    _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                    _serialPort.Parity = Parity.None;
                    _serialPort.DataBits = DEFAULT_DATABIT;
                    _serialPort.StopBits = StopBits.One;
                    _serialPort.ReadTimeout = DEFAULT_READ_TIMEOUT_CUSTOM_DEVICE;
                    _serialPort.WriteTimeout = DEFAULT_WRITE_TIMEOUT_CUSTOM_DEVICE;
                    _serialPort.RtsEnable = true;
                    _serialPort.DtrEnable = true;
                    _serialPort.Handshake = Handshake.None;

                    

                    if (_serialPort.IsOpen)
                    {
                        _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                        _serialPort.Close();
                        _serialPort.RtsEnable = false;
                        _serialPort.DtrEnable = false;
                        _serialPort.Open();
                        Thread.Sleep(uart_open_delay);
                        _serialPort.Close();
                        _serialPort.RtsEnable = true;
                        _serialPort.DtrEnable = true;
                        _serialPort.BaudRate = DEFAULT_BAUD_RATE;
                    }
                    
                    _serialPort.Open();
                    // Waits starter_wait ms after opening before anything is sent.
                    Thread.Sleep(starter_wait);

                    // The packet is INIT_DETECT_PREFIX_LENGTH prefix bytes, then seven body bytes,
                    // then the checksum, so the prefix can be at most 8 bytes long. With a shorter
                    // prefix the trailing elements stay 0x00 and are sent as well.
                    byte[] init_packet = new byte[16];
                    int i;
                    for (i = 0; i < RennotoCustom.INIT_DETECT_PREFIX_LENGTH; i++)
                    {
                        init_packet[i] = RennotoCustom.INIT_DETECT_PREFIX;
                    }

                    init_packet[i++] = RennotoCustom.START_FRAME;
                    init_packet[i++] = 0x07;
                    init_packet[i++] = RennotoCustom.INIT_REQUEST_ID;
                    init_packet[i++] = RennotoCustom.KEY_1;
                    init_packet[i++] = RennotoCustom.KEY_2;
                    init_packet[i++] = RennotoCustom.KEY_3;
                    init_packet[i++] = RennotoCustom.KEY_4;

                    byte[] packet_we_care_about = new byte[7];
                    // The checksum covers only the seven body bytes after the prefix; the prefix
                    // bytes are excluded.
                    Array.Copy(init_packet, RennotoCustom.INIT_DETECT_PREFIX_LENGTH, packet_we_care_about, 0, packet_we_care_about.Length);
                    byte checksum = Utils.CalculateChecksum(packet_we_care_about);
                    init_packet[i++] = checksum;

                    frame_buffer = new Frame();

                    CustomDeviceInitSession init_instance = new CustomDeviceInitSession(false, 0x00);
                    init_instance.SerialConnection = _serialPort;
                    data_buffer = new byte[init_packet.Length];
                    for (int j = 0; j < init_packet.Length; j++)
                    {
                        data_buffer[j] = init_packet[j];
                    }

                    frame_buffer = init_instance.execute(data_buffer);

                    if ((frame_buffer.data.xData[3] != RennotoCustom.STATUS_NORMAL) ||
                    (!frame_buffer.isNewFrame))
                    {
                        if (!frame_buffer.isNewFrame)
                        {
                            retVal = 1;
                        }
                        else
                        {
                            retVal = frame_buffer.data.xData[3];
                        }
                    }
                    else
                    {
                        // On success the reply lays out the model number in xData[6..15], 20 hex
                        // characters in total, the session id in xData[4..5] and the firmware
                        // version in xData[16..17]. For example, session bytes 0x01 and 0xA2 give
                        // "01A2".
                        for (int j = 6; j <= 15; j++)
                        {
                            CustomDeviceModelNumber += frame_buffer.data.xData[j].ToString("X2");
                        }

                        CustomDeviceSessionId += frame_buffer.data.xData[4].ToString("X2");
                        CustomDeviceSessionId += frame_buffer.data.xData[5].ToString("X2");

                        CustomDeviceFirmwareVersion += frame_buffer.data.xData[16].ToString("X2");
                        CustomDeviceFirmwareVersion += frame_buffer.data.xData[17].ToString("X2");

                        retVal = 0;
                    }
                }
                else
                {
                    retVal = 1;
                }
            }
            catch (Exception ee)
            {
                _serialPort.RtsEnable = false;
                _serialPort.Close();
                retVal = 4;
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0, 1 when no new frame arrives, or the status byte xData[3]. There is no try
        /// block, so a session id that is not hex, or a missing port, throws to the caller.
        /// </summary>
        public int exit_session_custom_device()
        {
            int retVal = 0;

            frame_buffer = new Frame();

            CustomDeviceExitSession exit_session = new CustomDeviceExitSession(false, 0x00);
            exit_session.SerialConnection = _serialPort;

            // Padding makes sure there are four characters to split into two hex bytes: "1A2"
            // becomes "01A2", which gives 0x01 then 0xA2. For longer strings only the first four
            // characters are used.
            CustomDeviceSessionId = CustomDeviceSessionId.PadLeft(4,'0');

            byte[] exit_packet = new byte[6];
            exit_packet[0] = RennotoCustom.START_FRAME;
            exit_packet[1] = RennotoCustom.EXIT_REQUEST_LENGTH;
            exit_packet[2] = RennotoCustom.EXIT_REQUEST_ID;
            exit_packet[3] = Convert.ToByte(CustomDeviceSessionId.Substring(0, 2),16); //Session_Id MSB
            exit_packet[4] = Convert.ToByte(CustomDeviceSessionId.Substring(2,2), 16); //Session_Id LSB

            byte[] packet_we_care_about = new byte[5];
            // The checksum covers the five bytes before it: start, length, request id and the two
            // session bytes.
            Array.Copy(exit_packet, packet_we_care_about, 5);

            byte checksum = Utils.CalculateChecksum(packet_we_care_about);
            exit_packet[5] = checksum;

            data_buffer = new byte[exit_packet.Length];
            for (int i = 0; i < exit_packet.Length; i++)
            {
                data_buffer[i] = exit_packet[i];
            }

            frame_buffer = exit_session.execute(data_buffer);

            if ((frame_buffer.data.xData[3] != RennotoCustom.STATUS_NORMAL) ||
            (!frame_buffer.isNewFrame))
            {
                if (!frame_buffer.isNewFrame)
                {
                    retVal = 1;
                }
                else
                {
                    retVal = frame_buffer.data.xData[3];
                }
            }
            else
            {
                retVal = 0;
            }

            return retVal;
        }

        /// <summary>
        /// Sends one seven-byte request per address in data, recomputing the checksum over the
        /// first six bytes each time, and stores each reply's xData[7] in data_read. retVal starts
        /// at 1, so an empty data array returns 1. A failure stops the loop and returns 1 or the
        /// status byte.
        /// </summary>
        public int custom_device_read_eeprom(byte[] data, ref byte[] data_read)
        {
            int retVal = 1;

            frame_buffer = new Frame();
            CustomDeviceReadEeprom read_instance = new CustomDeviceReadEeprom(false, 0x00);
            read_instance.SerialConnection = _serialPort;

            CustomDeviceSessionId = CustomDeviceSessionId.PadLeft(4, '0');

            data_read = new byte[data.Length];
            
            data_buffer = new byte[7];
            data_buffer[0] = RennotoCustom.START_FRAME;
            data_buffer[1] = RennotoCustom.READ_REQUEST_LENGTH;
            data_buffer[2] = RennotoCustom.READ_REQUEST_ID;
            data_buffer[3] = Convert.ToByte(CustomDeviceSessionId.Substring(0, 2), 16); //Session_Id MSB
            data_buffer[4] = Convert.ToByte(CustomDeviceSessionId.Substring(2, 2), 16); //Session_Id LSB

            byte[] packet_we_care_about = new byte[6];
            Array.Copy(data_buffer, packet_we_care_about, 6);
            byte checksum = 0x00;

            for (int i = 0; i < data.Length; i++)
            {
                data_buffer[5] = data[i];
                packet_we_care_about = new byte[6];

                Array.Copy(data_buffer, packet_we_care_about, 6);
                checksum = Utils.CalculateChecksum(packet_we_care_about);
                data_buffer[6] = checksum;
                frame_buffer = read_instance.execute(data_buffer);

                if ((frame_buffer.data.xData[3] != RennotoCustom.STATUS_NORMAL) ||
                (!frame_buffer.isNewFrame))
                {
                    if (!frame_buffer.isNewFrame)
                    {
                        retVal = 1;
                        break;
                    }
                    else
                    {
                        retVal = frame_buffer.data.xData[3];
                        break;
                    }
                }

                data_read[i] = frame_buffer.data.xData[7];

                retVal = 0;
            }

            return retVal;
        }

        /// <summary>
        /// The write counterpart of custom_device_read_eeprom. Each request is eight bytes: the
        /// header, the session bytes, the address, the value and a checksum over the first seven.
        /// data_write must be at least as long as addresses. An empty addresses array returns 1.
        /// </summary>
        public int custom_device_write_eeprom(byte[] addresses, byte[] data_write)
        {
            int retVal = 1;

            frame_buffer = new Frame();

            CustomDeviceWriteEeprom write_instance = new CustomDeviceWriteEeprom(false,0x00);
            write_instance.SerialConnection = _serialPort;

            CustomDeviceSessionId = CustomDeviceSessionId.PadLeft(4, '0');

            data_buffer = new byte[8];
            data_buffer[0] = RennotoCustom.START_FRAME;
            data_buffer[1] = RennotoCustom.WRITE_REQUEST_LENGTH;
            data_buffer[2] = RennotoCustom.WRITE_REQUEST_ID;
            data_buffer[3] = Convert.ToByte(CustomDeviceSessionId.Substring(0, 2), 16); //Session_Id MSB
            data_buffer[4] = Convert.ToByte(CustomDeviceSessionId.Substring(2, 2), 16); //Session_Id LSB

            byte[] packet_we_care_about = new byte[6];
            Array.Copy(data_buffer, packet_we_care_about, 6);
            byte checksum = 0x00;

            for (int i = 0; i < addresses.Length; i++)
            {
                data_buffer[5] = addresses[i];
                data_buffer[6] = data_write[i];
                packet_we_care_about = new byte[7];

                Array.Copy(data_buffer, packet_we_care_about, 7);
                checksum = Utils.CalculateChecksum(packet_we_care_about);
                data_buffer[7] = checksum;

                frame_buffer = write_instance.execute(data_buffer);

                if ((frame_buffer.data.xData[3] != RennotoCustom.STATUS_NORMAL) ||
                (!frame_buffer.isNewFrame))
                {
                    if (!frame_buffer.isNewFrame)
                    {
                        retVal = 1;
                        break;
                    }
                    else
                    {
                        retVal = frame_buffer.data.xData[3];
                        break;
                    }
                }

                retVal = 0;
            }

            return retVal;
        }

        /// <summary>
        /// Success needs 0x02 at xData[0] and a new frame, and then returns xData[1]. A rejection
        /// or exception returns 0, the same as a version byte of 0.
        /// </summary>
        public int getChainBootloader(byte command = AdsBootloaderCommand.ALL_GET_BOOTLOADER_VERSION, int wait_timeout = DEFAULT_WAIT_TIMEOUT)
        {
            int retVal = 0;

            frame_buffer = new Frame();

            GetChainBootloader frame_instance = new GetChainBootloader(UseFrames, chain_position);
            frame_instance.SerialConnection = _serialPort;
            frame_instance.HexCommand = command;
            frame_instance.WaitTimeout = wait_timeout;

            try
            {
                frame_buffer = frame_instance.execute(null);

                if ((frame_buffer.data.xData[0] != 0x02) || (!frame_buffer.isNewFrame))
                {
                    retVal = 0;
                }
                else
                {
                    retVal = frame_buffer.data.xData[1];
                }
            }
            catch (Exception ex)
            {
                retVal = 0;
            }

            return retVal;
        }
    }
}
