using System;
using System.Threading;
using WelroRia;

namespace HsHid
{
    /// <summary>
    /// A headset base opened over HID: mails are framed with Eap on the way out and taken back out of
    /// the input reports. Several instances may open one base at once; each sees every input report.
    /// </summary>
    public class HsHidDevice : UsbHid.HidDevice
    {
        public delegate void ErrorCallbackDelegate(string error, UsbHidErrorCodeType code, HsHidDevice device);
        public delegate void MailReceivedDelegate(byte[] data, HsHidDevice device);

        public event ErrorCallbackDelegate MailSendErrorEvent;
        public event MailReceivedDelegate MailReceivedEvent;

        public string DevType;
        public int deviceIndex;

        private readonly Eap eap = new Eap();
        private readonly object writeLock = new object();

        public bool Initialize()
        {
            return Open();
        }

        public bool Write(byte dstTask, byte programId, byte[] mail)
        {
            // The Eap sequence counter is shared, and the ping timer writes from another thread.
            lock (writeLock)
            {
                byte[] frame = eap.CreateFrame(dstTask, programId, mail);
                for (int offset = 0; offset < frame.Length; offset += ReportSize)
                {
                    byte[] report = new byte[ReportSize];
                    Array.Copy(frame, offset, report, 0, Math.Min(ReportSize, frame.Length - offset));
                    if (!WriteReport(report))
                    {
                        MailSendErrorEvent?.Invoke("Writing to device " + serialNumber + " failed", UsbHidErrorCodeType.DEVICE_REMOVED, this);
                        return false;
                    }
                }
                return true;
            }
        }

        protected override void OnReport(byte[] report)
        {
            byte[] mail = eap.GetFramePayload(report);
            // Raised off the read thread: a handler may send a mail and wait for its answer, which
            // arrives on this same path.
            if (mail != null)
                ThreadPool.QueueUserWorkItem(_ => MailReceivedEvent?.Invoke(mail, this));
        }

        protected override void OnDeviceRemoved()
        {
            MailSendErrorEvent?.Invoke("Device " + serialNumber + " removed", UsbHidErrorCodeType.DEVICE_REMOVED, this);
        }
    }

    public class HidDeviceEventArgs : EventArgs
    {
        public string serialNumber;
        public string devicePath;
        public bool enumDone;

        public HidDeviceEventArgs(ref HsHidMonitor.HidDeviceEntryType entry)
        {
            string serial = new string(Array.ConvertAll(entry.Serial ?? new ushort[0], c => (char)c));
            int end = serial.IndexOf('\0');
            serialNumber = end >= 0 ? serial.Substring(0, end) : serial;
            devicePath = entry.DevPath;
        }
    }
}
