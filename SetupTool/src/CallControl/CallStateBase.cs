/*
 * Holds the call flags shared by device and softphone call states. Priority ranks a state from
 * those flags alone.
 */
using Newtonsoft.Json;
using SetupTool.Softphones;

namespace SetupTool.CallControl
{
    public abstract class CallStateBase
    {
        public bool Ringing { get; set; }
        public bool Outgoing { get; set; }
        public bool InCall { get; set; }
        public bool Muted { get; set; }
        public bool Held { get; set; }
        public bool Ended { get; set; }

        /// <summary>
        /// The checks run in order, so ringing wins. A call that is both ringing and in a call
        /// gives 1, an active unheld call gives 2, a held call gives 3, and anything else gives 4.
        /// </summary>
        public int Priority
        {
            get
            {
                if (Ringing)
                {
                    return 1;
                }
                else if (InCall && !Held)
                {
                    return 2;
                }
                else if (InCall)
                {
                    return 3;
                }
                return 4;
            }
        }

        protected CallStateBase()
        {
        }
    }
}
