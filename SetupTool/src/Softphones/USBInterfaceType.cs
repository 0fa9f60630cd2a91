/*
 * Names the two USB interface kinds the tool can use.
 */
using SetupTool.Helpers;
using System.Collections.Concurrent;

namespace SetupTool.Softphones
{
    public enum USBInterfaceType { HSAPI, HIDAPI }
}
