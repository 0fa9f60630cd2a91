/*
 * Defines the softphone event kinds and the call states an Equinox softphone reports, together
 * with the text each state uses in serialized data.
 */
using NLog;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using SetupTool.Helpers;
using SetupTool.Softphones.Galdevia;

namespace SetupTool.Softphones
{
    /// <summary>
    /// Events a softphone can raise, from ringing and hook changes to mute, hold and rejection.
    /// </summary>
    public enum SoftphoneEventType { Deactivated, RingOn, RingOff, HookOn, HookOff, MuteOn, MuteOff, Hold, Unhold, Reject, Ignore }

    namespace Galdevia
    {
        /// <summary>
        /// EnumMember values let a data contract serializer, such as DataContractJsonSerializer,
        /// map text like "far-end renegotiating" to these members. The strings must match the
        /// incoming text exactly, spaces and hyphens included.
        /// </summary>
        public enum GaldeviaEquinoxCallState
        {
            [EnumMember(Value = "alerting")]
            Alerting,
            [EnumMember(Value = "transferred")]
            Transferred,
            [EnumMember(Value = "ended")]
            Ended,
            [EnumMember(Value = "ending")]
            Ending,
            [EnumMember(Value = "established")]
            Established,
            [EnumMember(Value = "far-end renegotiating")]
            FarEndRenegotiating,
            [EnumMember(Value = "held")]
            Held,
            [EnumMember(Value = "holding")]
            Holding,
            [EnumMember(Value = "idle")]
            Idle,
            [EnumMember(Value = "ignored")]
            Ignored,
            [EnumMember(Value = "initiating")]
            Initiating,
            [EnumMember(Value = "remote alerting")]
            RemoteAlerting,
            [EnumMember(Value = "renegotiating")]
            Renegotiating,
            [EnumMember(Value = "transferring")]
            Transferring,
            [EnumMember(Value = "unholding")]
            Unholding,
            [EnumMember(Value = "video updating")]
            VideoUpdating,
        }
    }
}
