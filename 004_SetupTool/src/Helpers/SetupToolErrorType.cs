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

namespace SetupTool.Helpers
{
    /// <summary>
    /// ERROR_UNKNOWN is the first member and so the default value.
    /// </summary>
    public enum SetupToolErrorType
    {
        ERROR_UNKNOWN,
        ERROR_SOFTPHONE_NOT_ENABLED,
        /// <summary>
        /// The FWU entries cover firmware update signature checks: one for a failed check, one for
        /// a missing signature file.
        /// </summary>
        ERROR_FWU_VERIFICATION_FAIL,
        ERROR_FWU_MISSING_SIGNATURE_FILE,
    }
}
