namespace SetupTool.Providers
{
    /// <summary>
    /// Abstraction over choosing a file, so callers can swap the source.
    /// </summary>
    public interface IFilesProvider
    {
        /// <summary>
        /// Opens file
        /// </summary>
        /// <returns>Opened file</returns>
        string Open();
    }
}
