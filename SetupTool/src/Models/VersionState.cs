/*
 * Outcome of checking whether a newer version is available.
 */
namespace SetupTool.Models
{
    public enum VersionState { Unknown, UpToDate, NewVersionAvailable, FailedToCheck }
}
