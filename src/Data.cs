/*
 * Holds a command group, a command and a 500-byte payload. copyTo writes these three, in that
 * order, into a byte array from an offset to the array's end; Frame.computeCRC uses it to build
 * its checksum input.
 */
namespace torvoLio
{
    public class Data
    {
        public byte cmdGrp;
        public byte cmd;
        public byte[] xData;
        public Data()
        {
            this.xData = new byte[500];
        }

        public void copyTo(ref byte[] a_data, int a_offset = 0)
        {
            if (a_offset >= a_data.Length)
            {
                return;
            }
            a_data[0 + a_offset] = this.cmdGrp;
            a_data[1 + a_offset] = this.cmd;
            for (int i = 0; i < a_data.Length - 2 - a_offset; i++)
            {
                a_data[i + a_offset + 2] = this.xData[i];
            }
        }
    }
}
