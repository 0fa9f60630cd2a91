/*
 * Defines the kinds of value carried by the event argument classes and taken by the audio-device
 * lookups on IDeviceDataProvider.
 */
namespace DeviceDataProvider
{
    public enum ConfigMessageType
     {
         SmartReleaseStatus = 0,
         WirelessHeadsetStatus,
         RegistrationsStatus,
         SyncTimeDateRequest,
         ConfigSettingChanged,
         BatteryChargeStatusUpdated
     }

    public enum HeadsetEventType
    {
        HookOn,
        HookOff,
        Reject,
        Hold,
        Unhold,
        HoldAndAccept,
        EndAndAccept,
        CallSwap,
        Redial,
        MuteOn,
        MuteOff,
        Ignore,
        CommandAccepted,
        CommandRejected,
        QdConnected,
        QdDisconnected
    }

    /// <summary>
    /// Shares names with HeadsetEventType but not numbers: HookOn is 3 here and 0 there, so casting
    /// one enum to the other changes the meaning.
    /// </summary>
    public enum HeadsetCommandType
    {
        ApiVersionRequest = 0,
        RingOn,
        RingOff,
        HookOn,
        HookOff,
        MuteOn,
        MuteOff,
        Hold,
        Unhold,
        MusicOn,
        MusicPaused,
        MusicOff
    }

    public enum HeadsetStatusEventType
    {
        MuteOn,
        MuteOff
    }

    public enum AudioDeviceType
    {
        PlaybackDevice,
        RecordingDevice
    }
}
