/*
 * Groups per-call states under one state. AddState appends each one without checking for null or
 * duplicates.
 */
using System.Collections.Generic;

namespace SetupTool.CallControl
{
    public class SoftphoneMultiCallState : SoftphoneCallState
    {
        public List<SoftphoneCallState> CallStates { get; set; }

        public SoftphoneMultiCallState() {
            this.CallStates = new List<SoftphoneCallState>();
        }

        public void AddState(SoftphoneCallState callState) {
            this.CallStates.Add(callState);
        }
    }
}
