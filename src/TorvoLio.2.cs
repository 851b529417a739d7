using System;
using System.Runtime.InteropServices;

namespace torvoLio
{
    /// <summary>
    /// This is the IDispatch contract script callers bind to; changing the GUID or member order
    /// breaks existing clients.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("94520786-B7DA-4cb3-83EB-5BD00A4EF38C")]
    public interface TorvoLio
    {
        string version { get; }
        string serial { get; }
        int bootloader { get; }
        bool connect { get; }
        bool disconnect { get; }
        int onreadystatechange { get; }
        int status { get; }
        int error { get; }
        string authkey { get; set; }
        /// <summary>
        /// Matches detectDriverInUse's return values.
        /// </summary>
        int driverMode { get; } // [0]:UART Driver Mode, [1]:USB Driver Mode, [-1]:Fail to detect AUDIO


        void flash(string os, int blocksize, int type, string addr);
        bool setport(int type);
        bool setfeature(string addr, int type, string data);
        string getfeature(string addr, int type);
        void startToWrite();
        void keepAlive();
		bool unlockBootLoader(string unlockCode, int delayTime);
    }
}
