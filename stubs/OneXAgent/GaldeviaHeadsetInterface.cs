// Stands in for the one-X Agent headset COM type library (HeadSetInterfaceLib): the members of its
// GaldeviaHeadsetInterface that the setup tool's GaldeviaOneXAgent calls. The setup tool embeds the
// library's event delegates itself (src/HeadSetInterfaceLib/HeadSetInterfaceLib.cs), so this file
// is compiled into the setup tool beside them rather than built as a library of its own. No one-X
// Agent (the COM server behind the interface) is installed on these machines: creating it from its
// class id fails and the softphone reports that it could not be enabled.
namespace HeadSetInterfaceLib
{
    public interface GaldeviaHeadsetInterface
    {
        void Register();
        void Unregister();
        void AnswerCall(short nConnectionId);
        void HangupCall(short nConnectionId);
        void MuteCall(short nMute, short nConnectionId);
        void UnmuteCall(short nMute, short nConnectionId);
        void HoldCall(short nConnectionId);
        void UnholdCall(short nConnectionId);
        void IgnoreCall(short nConnectionId, short nReason);

        event _IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler EstablishedEvent;
        event _IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler HeldEvent;
        event _IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler IncomingSessionEvent;
        event _IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler MuteStateEvent;
        event _IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler SessionCreatedEvent;
        event _IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler SessionEndedEvent;
        event _IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler UnheldEvent;
    }
}
