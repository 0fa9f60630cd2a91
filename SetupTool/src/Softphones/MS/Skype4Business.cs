/*
 * Polls the Lync client model and reports the softphone as connected while the client is signed
 * in. Connected and disconnected events are raised only when that state changes.
 */
using SetupTool.Properties;
using System.Threading;

namespace SetupTool.Softphones.MS
{
    public class Skype4Business : SoftphoneBase
    {
        public const string SoftphoneName = "Microsoft Lync & Skype for Business";

        public override string Name => SoftphoneName;

        public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

        private Microsoft.Lync.Model.LyncClient client = null;

        protected override void ConnectToSoftphone()
        {

            try
            {
                // The client is fetched when none is held or the held one has become Invalid;
                // otherwise the cached one is reused across passes.
                if (client == null || client.State == Microsoft.Lync.Model.ClientState.Invalid)
                {
                    client = Microsoft.Lync.Model.LyncClient.GetClient();
                }

                Microsoft.Lync.Model.ClientState clientState = client.State;

                if (clientState == Microsoft.Lync.Model.ClientState.SignedIn && !Connected)
                {
                    RaiseConnectedEvent();
                }
                else if (clientState != Microsoft.Lync.Model.ClientState.SignedIn && Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            catch
            {
                // A failure while connected reports a disconnect and drops the cached client, so
                // the next pass fetches a fresh one.
                if (Connected)
                {
                    RaiseDisconnectedEvent();
                    client = null;
                }
            }
            finally
            {
                if (!ShutDownMode)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Disable calls this before joining the worker, so a later Enable starts with a fresh
        /// GetClient.
        /// </summary>
        protected override void BeforeStayingConnectedStopped()
        {
            RaiseDisconnectedEvent();
            client = null;
        }
    }
}
