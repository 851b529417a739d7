/*
 * Provides an 8-bit two's-complement checksum and a random two-byte session ID.
 */
using System.Security.Cryptography;

namespace torvoLio
{
    /// <summary>
    /// helper funktions
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Sums the bytes modulo 256 and negates the sum, so the data plus the checksum adds to 0
        /// modulo 256. Example: 01 02 sums to 3 and gives FD; empty input gives 0.
        /// </summary>
        public static byte CalculateChecksum(byte[] data)
        {
            byte checksum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                checksum += data[i];
            }
            checksum = (byte)(~checksum);
            checksum += 1;
            return checksum;
        }

        /// <summary>
        /// Draws two bytes from the cryptographic generator, repeating until the pair is neither 00
        /// 00 nor FF FF.
        /// </summary>
        public static byte[] GenerateRandomSessionID()
        {
            byte[] sessionId = new byte[2];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                while (true)
                {
                    random.GetBytes(sessionId);
                    if (sessionId[0] == 0 && sessionId[1] == 0)
                    {
                        continue;
                    }
                    if (sessionId[0] != 255 || sessionId[1] != 255)
                    {
                        break;
                    }
                }
            }
            return sessionId;
        }
    }
}
