/*
 * Runs the control from a console the way a hosting page would. It creates one TorvoLioPlugin and
 * asks through IObjectSafety whether the untrusted-caller and untrusted-data options are supported
 * and can be set for the TorvoLio interface; if not, it exits with 1. Each argument is then one
 * call: a name, optionally a colon and comma-separated values. The calls run in order against the
 * same instance, so connection and firmware state carry from one call to the next. After each call
 * it prints the result with error and status decoded as their enums. An unknown name ends the run
 * with 1.
 */
using System;
using System.IO;
using System.Threading;
using torvoLio;

namespace torvoLioHost
{
    /// <summary>
    /// Does what the page and the browser do: creates the control, asks it whether it is safe
    /// for scripting, then runs the page calls given on the command line in order, e.g.
    /// setport:2 connect unlock:HEX,0 flash:FILE,128,2,02 write getfeature:00,2 disconnect
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            TorvoLioPlugin plugin = new TorvoLioPlugin();
            IObjectSafety safety = plugin;
            Guid iid = typeof(TorvoLio).GUID;
            int supported, enabled;
            // Both options must be reported as supported and must be accepted by
            // SetInterfaceSafetyOptions, which returns 0 on success; failing either ends the run
            // before any page call.
            int safe = (int)(ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA);
            safety.GetInterfaceSafetyOptions(ref iid, out supported, out enabled);
            if ((supported & safe) != safe || safety.SetInterfaceSafetyOptions(ref iid, safe, safe) != 0)
            {
                Console.WriteLine("the control is not safe for scripting");
                return 1;
            }
            Console.WriteLine("control " + plugin.version + ", safe for scripting");
            foreach (string call in args)
            {
                // The split stops at two parts, so only the first colon separates the name. For
                // example "flash:FILE,128,2,02" gives the name "flash" and a = {FILE, 128, 2, 02}.
                string[] parts = call.Split(new[] { ':' }, 2);
                string[] a = parts.Length > 1 ? parts[1].Split(',') : new string[0];
                object result;
                switch (parts[0])
                {
                    case "drivermode": result = plugin.driverMode; break;
                    case "setport": result = plugin.setport(int.Parse(a[0])); break;
                    // Reading connect is what opens the link; bootloader and serial are
                    // concatenated after it, left to right, so they show what that connect found.
                    case "connect": result = plugin.connect + ", bootloader " + plugin.bootloader + ", serial " + plugin.serial; break;
                    case "unlock": result = plugin.unlockBootLoader(a[0], int.Parse(a[1])); break;
                    case "flash":
                        // The file holds the image as hex text; Trim drops surrounding whitespace
                        // such as a final newline before flash converts it.
                        plugin.flash(File.ReadAllText(a[0]).Trim(), int.Parse(a[1]), int.Parse(a[2]), a[3]);
                        result = "";
                        break;
                    case "write":
                        // startToWrite returns at once and the write runs on a worker, so status
                        // is polled every 100 ms until it leaves LOADING_FIRMWARE before the next
                        // argument runs. If flash was rejected, startToWrite does nothing and the
                        // loop never waits.
                        plugin.startToWrite();
                        while (plugin.status == (int)AdsPlugin.plugin_state.LOADING_FIRMWARE)
                        {
                            Thread.Sleep(100);
                        }
                        result = plugin.onreadystatechange + "%";
                        break;
                    case "getfeature": result = plugin.getfeature(a[0], int.Parse(a[1])); break;
                    case "setfeature": result = plugin.setfeature(a[0], int.Parse(a[1]), a[2]); break;
                    case "keepalive":
                        plugin.keepAlive();
                        result = "";
                        break;
                    case "disconnect": result = plugin.disconnect; break;
                    default:
                        Console.WriteLine("unknown call " + call);
                        return 1;
                }
                Console.WriteLine("{0} -> {1} (error {2}, status {3})", call, result,
                    (AdsPlugin.plugin_error)plugin.error, (AdsPlugin.plugin_state)plugin.status);
            }
            return 0;
        }
    }
}
