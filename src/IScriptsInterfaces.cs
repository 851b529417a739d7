/*
 * Declares shared types for the namespace: an observer priority scale running from HIGHEST at 0 to
 * LOWEST at 2, callback and delegate signatures taking nothing, a string, an ArrayList, an int or
 * a bool, and three starting values a CRC computation may use.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.IO.Ports;

using torvoLio;

namespace torvoLio
{
    public enum OBSERVERPRIORITY
    {
        HIGHEST = 0,
        NORMAL = 1,
        LOWEST = 2
    }

    public delegate void voidNoParamsCallback();

    public delegate void voidStringCallback(String a_string);
    public delegate void voidArrayListCallback(ArrayList a_arrayList);
    public delegate void voidIntCallback(int a_int);

    public delegate void adsOneBoolDelegate(bool a_bool);

    public delegate void adsVoidDelegate();

    internal enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1d0f
    }
}
