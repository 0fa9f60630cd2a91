/*
 * Names installer stages: detection results, applying, and the final applied or failed outcome.
 */
namespace InstallerUI
{
    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Applying,
        Applied,
        Failed
    }
}
