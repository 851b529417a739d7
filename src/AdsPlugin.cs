/*
 * Holds the shared configuration for a device-programming plugin: named default values, a settable
 * property for each tunable value, and the enums and delegate types used for state, errors, module
 * kinds and callbacks. Each setting lives in a protected field that is initialized from its
 * default constant when an instance is constructed. A fresh object therefore starts with the
 * defaults, and callers or subclasses change them through the public properties. The setters store
 * whatever they are given without range checks, so any bounds a setting needs must be enforced by
 * the code that reads it.
 */
using System;
using System.Collections;

namespace torvoLio
{
    /// <summary>
    /// Being abstract, it is used only through derived classes, which inherit the protected fields
    /// and can read or change them directly without going through the properties.
    /// </summary>
    public abstract class AdsPlugin
    {
        protected const string
        DEFAULT_SERIAL_NUMBER = "0000000000";

        /// <summary>
        /// Protected constants are visible only inside the class hierarchy; a C# const is copied
        /// into each compiled use, so changing one affects only code that is rebuilt against the
        /// new value.
        /// </summary>
        protected const int
        DEFAULT_WRITE_START_DELAY = 350,
        DEFAULT_STARTER_WRITE_DELAY = 350,
        DEFAULT_TIMER_DUE_TIME = 500,
        DEFAULT_TIMER_PERIOD = 500,
        DEFAULT_UNLOCK_DELAY = 0,
        DEFAULT_UART_OPEN_DELAY = 200,
        DEFAULT_EEPROM_PAGE_SIZE = 16,
        DEFAULT_EEPROM_WRITE_DELAY = 10,
        DEFAULT_EEPROM_RESET_DELAY = 2000,
        DEFAULT_FLASH_STARTER_READ_TIMEOUT = 1000,
        DEFAULT_FLASH_READ_TIMEOUT = 5000,
        DEFAULT_MAX_BLOCKSIZE = 256,
        DEFAULT_UNLOCK_CODE_LENGTH = 32,
        DEFAULT_CHAIN_POSITION = 0,
        DEFAULT_COMMAND_TIMEOUT = 2,
        DEFAULT_UNLOCK_READ_TIMEOUT = 1000;

        protected const bool
        DEFAULT_FLASH_STARTER_DELAY = true,
        DEFAULT_USE_FRAMES = false,
        DEFAULT_I2C_ALLOWED = false,
        DEFAULT_PADDED_CODE = true;

        protected const byte
        DEFAULT_OVERRIDE_COMMAND = 0xFF;

        protected const int
        DEFAULT_STARTER_WAIT = 500;

        /// <summary>
        /// These two are public, so code outside the hierarchy can read the baud rate defaults, for
        /// example to restore LowSpeedBaudRate or HighSpeedBaudRate; as public consts their values
        /// are compiled into any other assembly that uses them.
        /// </summary>
        public const int
        DEFAULT_LOW_SPEED_BAUDRATE = 9600,
        DEFAULT_HIGH_SPEED_BAUDRATE = 57600;

        /// <summary>
        /// OverrideCommand starts at DEFAULT_OVERRIDE_COMMAND and, as a byte, accepts any value
        /// from 0 to 255.
        /// </summary>
        public byte OverrideCommand
        {
            set 
            { 
                override_command = value;
            }
            get
            {
                return override_command;
            }
        }

        /// <summary>
        /// OverrideUnlockReadTimeout reads and writes unlock_read_timeout, the same field that
        /// starts at DEFAULT_UNLOCK_READ_TIMEOUT; there is no separate override value, so setting
        /// it replaces the default outright.
        /// </summary>
        public int OverrideUnlockReadTimeout
        {
            set
            {
                unlock_read_timeout = value;
            }
            get
            {
                return unlock_read_timeout;
            }
        }

        public int ChainPosition
        {
            set
            {
                chain_position = value;
            }
            get
            {
                return chain_position;
            }
        }

        /// <summary>
        /// OverrideCommandTimeout is likewise backed by command_timeout, the field initialized from
        /// DEFAULT_COMMAND_TIMEOUT, so the override and the default share one storage slot.
        /// </summary>
        public int OverrideCommandTimeout
        {
            set
            {
                command_timeout = value;
            }
            get
            {
                return command_timeout;
            }
        }

        public bool PaddedCode
        {
            set
            {
                padded_code = value;
            }
            get
            {
                return padded_code;
            }
        }

        public bool I2cAllowed
        {
            set
            {
                i2c_allowed = value;
            }
            get
            {
                return i2c_allowed;
            }
        }

        public bool UseFrames
        {
            set
            {
                use_frames = value;
            }
            get
            {
                return use_frames;
            }
        }

        /// <summary>
        /// UnlockCodeLength starts at DEFAULT_UNLOCK_CODE_LENGTH (32); the setter accepts zero or
        /// negative lengths without complaint.
        /// </summary>
        public int UnlockCodeLength
        {
            get 
            {
                return unlock_code_length;
            }
            set
            {
                unlock_code_length = value;
            }
        }

        public int FlashStarterReadTimeout
        {
            get
            {
                return flash_starter_read_timeout;
            }
            set
            {
                flash_starter_read_timeout = value;
            }
        }

        public int FlashReadTimeout
        {
            get
            {
                return flash_read_timeout;
            }
            set
            {
                flash_read_timeout = value;
            }
        }

        public int LowSpeedBaudRate
        {
            get 
            {
                return low_speed_baud_rate;
            }
            set
            {
                low_speed_baud_rate = value;
            }
        }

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

        /// <summary>
        /// HighSpeedModeAllowed is the one setting here whose starting value, true, comes from a
        /// literal rather than a named default constant.
        /// </summary>
        public bool HighSpeedModeAllowed
        {
            get
            {
                return high_speed_mode_allowed;
            }
            set
            {
                high_speed_mode_allowed = value;
            }
        }

        public int EepromResetDelay
        {
            get
            {
                return eeprom_reset_delay;
            }
            set
            {
                eeprom_reset_delay = value;
            }
        }

        public int EepromWriteDelay
        {
            get
            {
                return eeprom_write_delay;
            }
            set
            {
                eeprom_write_delay = value;
            }
        }

        public bool FlashStarterDelay
        {
            get
            {
                return flash_starter_delay;
            }
            set
            {
                flash_starter_delay = value;
            }
        }

        /// <summary>
        /// EepromPageSize starts at DEFAULT_EEPROM_PAGE_SIZE (16); nothing here stops a caller from
        /// setting zero or a negative size.
        /// </summary>
        public int EepromPageSize
        {
            get
            {
                return eeprom_page_size;
            }
            set
            {
                eeprom_page_size = value;
            }
        }

        public int StarterWriteDelay
        {
            get
            {
                return starter_write_delay;
            }
            set
            {
                starter_write_delay = value;
            }
        }

        public int WriteStartDelay
        {
            get
            {
                return write_start_delay;
            }
            set
            {
                write_start_delay = value;
            }
        }

        public int UartOpenDelay
        {
            get
            {
                return uart_open_delay;
            }
            set
            {
                uart_open_delay = value;
            }
        }

        /// <summary>
        /// Field initializers run before any constructor body, so every instance, including each
        /// subclass instance, starts with these defaults, and a derived constructor can overwrite
        /// them afterwards.
        /// </summary>
        protected int due_time = DEFAULT_TIMER_DUE_TIME;
        protected int period = DEFAULT_TIMER_PERIOD;
        protected int eeprom_page_size = DEFAULT_EEPROM_PAGE_SIZE;
        protected bool high_speed_mode_allowed = true;
        protected int write_start_delay = DEFAULT_WRITE_START_DELAY;
        protected int uart_open_delay = DEFAULT_UART_OPEN_DELAY;
        protected int starter_write_delay = DEFAULT_STARTER_WRITE_DELAY;
        protected int eeprom_write_delay = DEFAULT_EEPROM_WRITE_DELAY;
        protected int eeprom_reset_delay = DEFAULT_EEPROM_RESET_DELAY;
        protected bool flash_starter_delay = DEFAULT_FLASH_STARTER_DELAY;
        protected int flash_read_timeout = DEFAULT_FLASH_READ_TIMEOUT;
        protected int flash_starter_read_timeout = DEFAULT_FLASH_STARTER_READ_TIMEOUT;
        protected int unlock_read_timeout = DEFAULT_UNLOCK_READ_TIMEOUT;
        protected int high_speed_baud_rate = DEFAULT_HIGH_SPEED_BAUDRATE;
        protected int low_speed_baud_rate = DEFAULT_LOW_SPEED_BAUDRATE;
        protected int max_blocksize = DEFAULT_MAX_BLOCKSIZE;  
        protected int unlock_code_length = DEFAULT_UNLOCK_CODE_LENGTH;  
        protected byte override_command = DEFAULT_OVERRIDE_COMMAND;
        /// <summary>
        /// detected_module_type has no initializer, so it starts at 0, which is NO_DEVICE when cast
        /// to module_type because that is the enum's first member.
        /// </summary>
        protected int detected_module_type;
        protected bool use_frames = DEFAULT_USE_FRAMES;
        protected int chain_position = DEFAULT_CHAIN_POSITION;
        protected bool padded_code = DEFAULT_PADDED_CODE;
        protected int starter_wait = DEFAULT_STARTER_WAIT;
        protected bool i2c_allowed = DEFAULT_I2C_ALLOWED;
        protected int command_timeout = DEFAULT_COMMAND_TIMEOUT;

        /// <summary>
        /// TimerDueTime and TimerPeriod expose due_time and period, whose property names differ
        /// from the fields; both start at 500 from DEFAULT_TIMER_DUE_TIME and DEFAULT_TIMER_PERIOD.
        /// </summary>
        public int TimerDueTime
        {
            get
            {
                return due_time;
            }
            set
            {
                due_time = value;
            }
        }

        public int TimerPeriod
        {
            get
            {
                return period;
            }
            set
            {
                period = value;
            }
        }

        /// <summary>
        /// ModuleType is a plain int rather than module_type, so it can hold values outside the
        /// enum; callers convert with a cast, for example (module_type)3 is STARTER_WITH_BLADE.
        /// </summary>
        public int ModuleType
        {
            get
            {
                return detected_module_type;
            }
            set
            {
                detected_module_type = value;
            }
        }    
        
        /// <summary>
        /// MaxBlocksize starts at DEFAULT_MAX_BLOCKSIZE (256), and its setter accepts any int,
        /// including zero or a negative number.
        /// </summary>
        public int MaxBlocksize
        {
            get
            {
                return max_blocksize;
            }
            set
            {
                max_blocksize = value;
            }
        }

        public int StarterWait
        {
            get
            {
                return starter_wait;
            }
            set
            {
                starter_wait = value;
            }
        }

        /// <summary>
        /// Members take implicit values counting from 0 in declaration order, so INITIALIZED is 0
        /// and is also default(plugin_state); inserting or reordering members shifts the numbers of
        /// all members that follow.
        /// </summary>
        public enum plugin_state
        {
            INITIALIZED,
            NOT_USED,
            FIRMWARE_RECEIVED,
            LOADING_FIRMWARE,
            FIRMWARE_LOAD_COMPLETE,
            FIRMWARE_FLASHED_FAILED
        }

        /// <summary>
        /// NO_ERROR is 0 and therefore the default value of an unassigned plugin_error field; the
        /// numbering runs to CHAIN_BOOTLOADER_VERSION_FAILED, the last of 33 members, at 32, and
        /// reordering changes any stored integer codes.
        /// </summary>
        public enum plugin_error
        {
            NO_ERROR,
            WEBLINK_CABLE_NOT_DETECTED,
            MODULE_NOT_DETECTED,
            ACTIVEX_PROGRAMMING_ERROR,
            INVALID_MODULE_TYPE, 
            INVALID_SOFTWARE_LENGTH, 
            INVALID_CTR, 
            FLASH_ERROR,
            MAC_FAILED,
            BLOCKSIZE_NOT_SUPPORTED,
            UNLOCK_FAILED,
            FEATURE_READ_ERROR,
            FEATURE_WRITE_ERROR,
            WRITE_KEY_ERROR,
            READ_KEY_ERROR,
            STARTER_FEATURE_READ_ERROR,
            STARTER_FEATURE_WRITE_ERROR,
            SERIAL_KEEP_ALIVE_FAILED,
            SERIAL_READ_ERROR,
            BOOTLOADER_UNLOCK_FAILED,
            INVALID_UNLOCK_KEY,
            FRAME_NOT_ENABLED,
            CUSTOM_SPEED_CHANGE_ERROR,
            INVALID_CUSTOM_SPEED,
            GET_CHAIN_FAILED,
            STARTER_INIT_FAILED,
            INVALID_ADDRESS,
            CUSTOM_DEVICE_MODULE_MODE_ERROR,
            CUSTOM_DEVICE_MODULE_VALUE_OUT_OF_RANGE,
            CUSTOM_DEVICE_MODULE_INVALID_SESSION_ID,
            CUSTOM_DEVICE_MODULE_CHECKSUM_ERROR,
            CUSTOM_DEVICE_MODULE_SESSION_TIMEOUT,
            CHAIN_BOOTLOADER_VERSION_FAILED
        }

        /*
        * This enum gives the various module types.
        */
        public enum module_type
        {
            /// <summary>
            /// Values run from NO_DEVICE = 0 to DATABYPASS = 8, so an int ModuleType outside 0 to 8
            /// casts to no named member.
            /// </summary>
            NO_DEVICE,                  // No device enumerated
            BYPASS,
            AUDIO,
            STARTER_WITH_BLADE,         // Blade
            STARTER_WITHOUT_BLADE,      // No Blade
            DATASTARTER,                // Data Starter
            CUSTOM_DEVICE,
            DATABLADE,                  // Data blade
            DATABYPASS                  // Data bypass
        }

        /// <summary>
        /// HIGHEST is 0 and LOWEST is 2, so sorting by the underlying value puts HIGHEST first.
        /// </summary>
        public enum OBSERVERPRIORITY
        {
            HIGHEST,
            NORMAL,
            LOWEST
        }

        /// <summary>
        /// The callback delegates differ only in their single argument; voidArrayListCallback uses
        /// the untyped System.Collections.ArrayList, so a handler must cast each element itself.
        /// </summary>
        public delegate void voidStringCallback(string a_string);
        public delegate void voidArrayListCallback(ArrayList a_arrayList);
        public delegate void voidIntCallback(int a_int);
        public delegate void voidNoParamsCallback();

        public delegate void adsVoidDelegate();

        /// <summary>
        /// Boolean is the same type as bool, so any method taking a single bool matches this
        /// delegate.
        /// </summary>
        public delegate void adsOneBoolDelegate(Boolean a_bool);
    }
}
