/*
 * Treats Microsoft Teams as connected while at least one process named Teams is running. Each
 * worker pass checks for the process once and raises a connected or disconnected event only when
 * that presence changes.
 */
using DeviceDataProvider;
using SetupTool.Properties;
using System.Diagnostics;
using System.Threading;

namespace SetupTool.Softphones.MS
{
    class MSTeams : SoftphoneBase
    {
        public const string SoftphoneName = "Microsoft Teams";

        private const string PROCESS_NAME = "Teams";

        public override string Name => SoftphoneName;

        public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

        protected override void ConnectToSoftphone()
        {

            try
            {
                // Only the number of returned processes is used, so each handle is disposed before
                // the check.
                Process[] processes = Process.GetProcessesByName(PROCESS_NAME);
                foreach (var process in processes)
                    process.Dispose();
                if (processes.Length > 0 && !Connected)
                {
                    RaiseConnectedEvent();
                }
                else if (processes.Length == 0 && Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            catch
            {
                if (Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            finally
            {
                // The five-second sleep sets the polling interval. It is skipped once shutdown
                // mode is set, so a pass that ends during shutdown returns at once.
                if (!ShutDownMode)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            RaiseDisconnectedEvent();
        }
    }
}
