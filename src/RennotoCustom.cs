/*
 * Holds the byte constants of a framed request and response protocol: a frame start byte, paired
 * request and response IDs, the byte length of each message, four key bytes, and status codes, all
 * as compile-time constants visible only inside the assembly.
 */
namespace torvoLio
{
    internal static class RennotoCustom
    {
        //Framing
        internal const byte START_FRAME = 0x09;
        //Supported Commands
        internal const byte INIT_REQUEST_ID = 0x81;
        /// <summary>
        /// Each response ID is its request ID with the high bit cleared, e.g. 0x81 &amp; 0x7F gives
        /// 0x01 for init and 0x8E gives 0x0E for exit.
        /// </summary>
        internal const byte INIT_RESPONSE_ID = 0x01;
        internal const byte READ_REQUEST_ID = 0x82;
        internal const byte READ_RESPONSE_ID = 0x02;
        internal const byte WRITE_REQUEST_ID = 0x83;
        internal const byte WRITE_RESPONSE_ID = 0x03;
        internal const byte EXIT_REQUEST_ID = 0x8E;
        internal const byte EXIT_RESPONSE_ID = 0x0E;
        //Number of bytes per command
        internal const byte INIT_DETECT_PREFIX_LENGTH = 0x08;
        internal const byte INIT_REQUEST_LENGTH = 0x0F;
        internal const byte INIT_RESPONSE_LENGTH = 0x12;
        internal const byte READ_REQUEST_LENGTH = 0x06;
        internal const byte READ_RESPONSE_LENGTH = 0x08;
        internal const byte WRITE_REQUEST_LENGTH = 0x07;
        internal const byte WRITE_RESPONSE_LENGTH = 0x08;
        internal const byte EXIT_REQUEST_LENGTH = 0x05;
        internal const byte EXIT_RESPONSE_LENGTH = 0x06;
        //Security
        internal const byte KEY_1 = 0x6A;
        internal const byte KEY_2 = 0x6B;
        internal const byte KEY_3 = 0x6C;
        internal const byte KEY_4 = 0x61;
        //Status Codes
        internal const byte STATUS_NORMAL = 0x00;
        internal const byte STATUS_FAILURE_MODE = 0x0f;
        internal const byte STATUS_FAILURE_RANGE = 0x0e;
        internal const byte STATUS_FAILURE_ID = 0x0d;
        internal const byte STATUS_FAILURE_CHECKSUM = 0x0c;
        internal const byte STATUS_FAILURE_TIMEOUT = 0x03;
        internal const byte INIT_DETECT_PREFIX = 0xf0;
        
    }
}
