/*
 * Wraps the native MediaStatusProvider library. Creating an instance registers two logging
 * delegates with it, one for narrow strings and one for wide strings. Static imports look up an
 * audio device's serial from its friendly name, or the default audio device for a data flow, by
 * writing into a caller-sized StringBuilder. The delegates are kept in instance fields so the
 * garbage collector does not reclaim them while native code may still call them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HeadsetApi
{
    /// <summary>
    /// Interface for the Media Status API that enables a Host SW to get media status
    /// </summary>
    public class HsMediaStatus : HsCommunication
	{
		// Imported c-functions from MediaStatusProvider.dll

		// Import SetLogCallBackFunction
		[DllImport("MediaStatusProvider.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SetLogCallBackFunction(LogCallbackType handler);

		// Import WSetLogCallBackFunction
		[DllImport("MediaStatusProvider.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void WSetLogCallBackFunction(WLogCallbackType wHandler);

		// Import GetSerialFromFriendlyName
		[DllImport("MediaStatusProvider.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
			CallingConvention = CallingConvention.Cdecl)]
		public static extern int GetSerialFromFriendlyName(String friendlyName, EDataFlow dataFlow,
			StringBuilder serialBuffer, UInt32 bufferLength);

		// Import GetDefaultAudioDevice
		[DllImport("MediaStatusProvider.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
			CallingConvention = CallingConvention.Cdecl)]
		public static extern int GetDefaultAudioDevice(EDataFlow dataFlow, StringBuilder nameBuffer, UInt32 bufferLength);

		private LogCallbackType mInstance;
		private WLogCallbackType mWInstance;

		private static readonly System.Object mediaIndicationLock = new System.Object();

		/// <summary>
		/// Each new instance registers its own pair of handlers with the native library again.
		/// </summary>
		public HsMediaStatus()
		{
			mInstance = new LogCallbackType(LoggingCallBackHandler);
			SetLogCallBackFunction(mInstance);

			mWInstance = new WLogCallbackType(WLoggingCallBackHandler);
			WSetLogCallBackFunction(mWInstance);
		}
	}
}
