// Stands in for the Lync / Skype for Business client SDK (Microsoft.Lync.Model): the running client
// and its sign-in state. The client's state is the ClientState name written in the file that the
// LYNC_CLIENT_STATE_FILE environment variable names, read at each State call. With no such file
// no client is running: GetClient throws and a client already got reports Invalid.
using System;
using System.IO;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid = -1,
        Uninitialized = 0,
        SignedOut,
        SigningIn,
        SignedIn,
        SigningOut,
        ShuttingDown,
        Initializing
    }

    public class LyncClient
    {
        private static string StateFile => Environment.GetEnvironmentVariable("LYNC_CLIENT_STATE_FILE");

        private LyncClient()
        {
        }

        public static LyncClient GetClient()
        {
            if (string.IsNullOrEmpty(StateFile) || !File.Exists(StateFile))
            {
                throw new InvalidOperationException("The Lync client is not running.");
            }
            return new LyncClient();
        }

        public ClientState State
        {
            get
            {
                string file = StateFile;
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    return ClientState.Invalid;
                }
                return (ClientState)Enum.Parse(typeof(ClientState), File.ReadAllText(file).Trim());
            }
        }
    }
}
