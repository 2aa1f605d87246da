using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EVRAFEN.Tests
{
    /// <summary>
    /// Two pseudo-terminals linked by socat in a temporary folder, with the device stand-in
    /// (version 2.05, product id 529) on one end unless it is left out
    /// </summary>
    sealed class DeviceLink : IDisposable
    {
        /// <summary>
        /// The end for the program
        /// </summary>
        public readonly string Port;

        /// <summary>
        /// What the device printed; all of it once disposed
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        private string folder;
        private Process socat;
        private Process device;
        private Thread reader;

        public DeviceLink(bool withDevice)
        {
            // A random folder for each link keeps the port names of links in other tests apart.
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Port = Path.Combine(folder, "A");
            string deviceEnd = Path.Combine(folder, "B");
            socat = Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + deviceEnd);
            // socat creates the link files after it starts, so opening Port before they exist
            // would fail.
            while (!File.Exists(Port) || !File.Exists(deviceEnd))
            {
                Thread.Sleep(50);
            }
            if (withDevice)
            {
                // The 2.05 and 529 given here are the values ProductTests expects back.
                device = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe") + " " + deviceEnd + " 2.05 529");
                // The device prints ready only after opening both its streams, so it is listening
                // before any test writes.
                if (device.StandardOutput.ReadLine() != "ready")
                {
                    throw new InvalidOperationException("the device stand-in did not start");
                }
                // its own thread: the thread pool is left to SerialProduct.DispatchPacket
                reader = new Thread(() =>
                {
                    string line;
                    while ((line = device.StandardOutput.ReadLine()) != null)
                    {
                        lock (Lines)
                        {
                            Lines.Add(line);
                        }
                    }
                });
                reader.Start();
            }
        }

        private static Process Start(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public void Dispose()
        {
            // Killing the device closes its output, so ReadLine in the reader returns null and the
            // Join below ends with every line in Lines.
            foreach (Process process in new Process[] { device, socat })
            {
                if (process != null)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            if (reader != null)
            {
                reader.Join();
            }
            Directory.Delete(folder, true);
        }
    }
}
