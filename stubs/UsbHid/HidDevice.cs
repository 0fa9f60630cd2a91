// Stand-in for the USB HID device layer (UsbHid.HidDevice). No base station is attached to these machines:
// the bases are listed in the device file named by the HS_DEVICE_FILE environment variable (one base a line:
// serial, VID, PID, audio endpoint name) and simulated by libHidSim (stubs/native), which carries the 63-byte
// reports to and from an opened base.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace UsbHid
{
    public class HidDevice
    {
        public const int ReportSize = 63;

        public string serialNumber;
        public string devicePath;

        private int handle = -1;
        private Thread readThread;

        [DllImport("HidSim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int HidSim_Open(string serial);
        [DllImport("HidSim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int HidSim_Write(int h, byte[] report, int len);
        [DllImport("HidSim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int HidSim_Read(int h, byte[] buf, int len, int timeoutMs);
        [DllImport("HidSim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void HidSim_Close(int h);

        /// <summary>
        /// Creates a new instance of t for every listed base with this VID and PID, without opening it.
        /// </summary>
        public static IEnumerable FindDevice(int vid, int pid, Type t)
        {
            string file = Environment.GetEnvironmentVariable("HS_DEVICE_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                yield break;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Trim().Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3 || f[0].StartsWith("#")
                    || int.Parse(f[1], NumberStyles.HexNumber) != vid || int.Parse(f[2], NumberStyles.HexNumber) != pid)
                    continue;
                var device = (HidDevice)Activator.CreateInstance(t);
                device.serialNumber = f[0];
                device.devicePath = "sim:" + f[0];
                yield return device;
            }
        }

        protected bool Open()
        {
            lock (this)
            {
                if (handle >= 0)
                    return true;
                handle = HidSim_Open(serialNumber);
                if (handle < 0)
                    return false;
                int h = handle;
                readThread = new Thread(() => ReadLoop(h)) { IsBackground = true, Name = "HidRead " + serialNumber };
                readThread.Start();
                return true;
            }
        }

        protected bool WriteReport(byte[] report)
        {
            int h = handle;
            return h >= 0 && HidSim_Write(h, report, report.Length) == 1;
        }

        private void ReadLoop(int h)
        {
            var buf = new byte[ReportSize];
            int n;
            while ((n = HidSim_Read(h, buf, buf.Length, 500)) >= 0)
            {
                if (n > 0)
                    OnReport(buf.Take(n).ToArray());
            }
            if (handle == h)
                OnDeviceRemoved();
        }

        /// <summary>Called on the read thread for every input report of the opened base.</summary>
        protected virtual void OnReport(byte[] report) { }

        /// <summary>Called on the read thread when the opened base is unplugged.</summary>
        protected virtual void OnDeviceRemoved() { }

        public virtual void Close()
        {
            int h;
            lock (this)
            {
                h = handle;
                handle = -1;
            }
            if (h >= 0)
                HidSim_Close(h);
        }
    }
}
