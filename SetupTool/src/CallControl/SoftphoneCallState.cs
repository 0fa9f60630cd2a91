/*
 * Ties the shared call flags to a call UID and its softphone. It adds value equality, a copy
 * constructor and a readable dump of the state.
 */
using Newtonsoft.Json;
using SetupTool.Softphones;

namespace SetupTool.CallControl
{
    public class SoftphoneCallState: CallStateBase
    {
        public string UID { get; set; }

        /// <summary>
        /// Kept out of JSON, so only the UID and the flags serialize. Equals ignores it as well.
        /// </summary>
        [JsonIgnore]
        public SoftphoneBase Softphone { get; set; } = null;

        protected SoftphoneCallState() {

        }

        public SoftphoneCallState(string uid, SoftphoneBase softphone)
        {
            this.UID = uid;
            this.Softphone = softphone;
        }

        /// <summary>
        /// Copies every flag and the UID. The Softphone reference is shared with the source object,
        /// not cloned.
        /// </summary>
        public SoftphoneCallState(SoftphoneCallState fromState)
        {
            Ringing = fromState.Ringing;
            InCall = fromState.InCall;
            Outgoing = fromState.Outgoing;
            Muted = fromState.Muted;
            Held = fromState.Held;
            Ended = fromState.Ended;
            UID = fromState.UID;
            Softphone = fromState.Softphone;
        }

        public override bool Equals(object obj)
        {
            SoftphoneCallState other = obj as SoftphoneCallState;
            if (other == null)
            {
                return false;
            }

            // Two states match when the UID and all six flags agree. Priority is derived from
            // those flags, so it adds no further condition.
            return
                (this.UID == other.UID) &&
                (this.Ringing == other.Ringing) &&
                (this.InCall == other.InCall) &&
                (this.Outgoing == other.Outgoing) &&
                (this.Muted == other.Muted) &&
                (this.Held == other.Held) &&
                (this.Ended == other.Ended) &&
                (this.Priority == other.Priority);
        }

        public override string ToString()
        {
            // A ringing call with UID a1 gives "a1: Ringing, !InCall, !Outgoing, !Muted, !Held,
            // !Ended, Priority 1".
            return UID + ": "
              + (Ringing ? "Ringing, " : "!Ringing, ")
              + (InCall ? "InCall, " : "!InCall, ")
              + (Outgoing ? "Outgoing, " : "!Outgoing, ")
              + (Muted ? "Muted, " : "!Muted, ")
              + (Held ? "Held, " : "!Held, ")
              + (Ended ? "Ended, " : "!Ended, ")
              + "Priority " + Priority;
        }
    }
}
