using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torvoLio.Tests
{
    /// <summary>
    /// Starts stubs/device.py as the device behind the given cable ("usb", "uart" or "none" for
    /// no device), names its port to the setupapi stand-in, and collects the lines it prints.
    /// </summary>
    internal sealed class DeviceStandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public DeviceStandIn(string cable, params string[] options)
        {
            Environment.SetEnvironmentVariable("TORVOLIO_PORTS", cable == "uart" ? "USB Serial Port (COM7)" : "WEBLINK (COM7)");
            if (cable == "none")
            {
                return;
            }
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "device.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            ProcessStartInfo start = new ProcessStartInfo("python3", "-u " + Path.Combine(dir, "stubs", "device.py") + " --cable " + cable + " " + string.Join(" ", options));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = Environment.CurrentDirectory;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } };
            process.BeginOutputReadLine();
            WaitFor("ready");
        }

        /// <summary>
        /// The first line printed so far that starts with prefix, waiting up to five seconds.
        /// </summary>
        public string WaitFor(string prefix)
        {
            for (int i = 0; i < 500; i++)
            {
                lock (lines)
                {
                    string line = lines.Find(l => l.StartsWith(prefix));
                    if (line != null)
                    {
                        return line;
                    }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("device printed no line starting with " + prefix);
        }

        /// <summary>
        /// Every line printed so far that starts with prefix.
        /// </summary>
        public List<string> Lines(string prefix)
        {
            lock (lines)
            {
                return lines.FindAll(l => l.StartsWith(prefix));
            }
        }

        public void Dispose()
        {
            new SerialInterfaceAudio().shutdown(1);
            if (process != null)
            {
                process.Kill();
                process.WaitForExit();
            }
            File.Delete("COM7");
        }
    }
}
