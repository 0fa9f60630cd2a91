/*
 * Declares one handler delegate per event of the headset interface's interop event interface. Each
 * takes a connection id, except the mute handler, which takes a mute value.
 */
using System.Runtime.InteropServices;

namespace HeadSetInterfaceLib
{
    /// <summary>
    /// TypeIdentifier gives each delegate a type library scope and a full name, so the runtime
    /// treats it as equivalent to the matching embedded interop type. Changing either string breaks
    /// that match.
    /// </summary>
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler")]
    public delegate void
      _IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler([In]short nConnectionId);
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler")]
    public delegate void
      _IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler([In]short nConnectionId);
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler")]
    public delegate void
      _IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler([In]short nConnectionId);
    /// <summary>
    /// Unlike the other handlers, this one receives an unsigned mute value instead of a signed
    /// connection id.
    /// </summary>
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler")]
    public delegate void
        _IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler([In]ushort nMute);
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler")]
    public delegate void
      _IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler([In]short nConnectionId);
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler")]
    public delegate void
        _IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler([In]short nConnectionId);
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6",
    "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler")]
    public delegate void
        _IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler([In]short nConnectionId);
}
