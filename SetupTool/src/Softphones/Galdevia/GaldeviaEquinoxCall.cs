/*
 * Holds one Equinox call as deserialized from JSON by JsonHelper.FromJson; the property names
 * match the JSON keys read from Equinox messages.
 */
namespace SetupTool.Softphones.Galdevia
{
    public class GaldeviaEquinoxCall
    {
        public uint callId { get; set; }
        public GaldeviaEquinoxCallState callState { get; set; }
        public bool muted { get; set; }
        public bool remote { get; set; }
        public bool remoteIdentityPrivacy { get; set; }
        public string remotePartyName { get; set; }
        public string remotePartyNumber { get; set; }
        public string subject { get; set; }
    }
}
