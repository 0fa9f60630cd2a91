namespace SetupTool
{
    /// <summary>
    /// Specifies Windows version.
    /// </summary>
    public enum WinVersion { Unknown, Win7, Win8, Win81, Win10 }
}
