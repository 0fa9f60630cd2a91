/*
 * Which identifier, SN or IPUI, serves as a device key.
 */
namespace SetupTool.Updates
{
    public enum DeviceKeyType { SN, IPUI }
}
