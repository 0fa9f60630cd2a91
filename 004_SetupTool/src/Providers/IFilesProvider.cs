using CefSharp.WinForms;
using DeviceDataProvider;
using NLog;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Security.Principal;
using CefSharp;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;
using SetupTool.Helpers;
using System.Security.Cryptography;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio;
using System.Windows.Forms;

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
