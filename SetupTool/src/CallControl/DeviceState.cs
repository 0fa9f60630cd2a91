/*
 * A device's call flags, with nothing added to the shared base.
 */
using Newtonsoft.Json;

namespace SetupTool.CallControl
{
    public class DeviceState : CallStateBase
    {
        public DeviceState() {
           
        }
    }
}
