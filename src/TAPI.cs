/*
 * Declares the Windows telephony lineInitialize entry point, the error codes it can return and its
 * callback delegate signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Linear.AccessBase.FirmwareUpdate
{
	public class TAPI
	{
		#region TAPI constants

		public enum LineInitializeResult : uint
		{
			LINEERR_INVALAPPNAME  = 0x80000015,
			LINEERR_INVALPARAM	  = 0x80000032,
			LINEERR_OPERATIONFAILED  = 0x80000048,
			LINEERR_INIFILECORRUPT  = 0x8000000E,
			LINEERR_RESOURCEUNAVAIL  = 0x8000004B,
			LINEERR_INVALPOINTER  = 0x80000035,
			LINEERR_REINIT  = 0x80000052,
			LINEERR_NODRIVER  = 0x80000043,
			LINEERR_NODEVICE  = 0x80000042,
			LINEERR_NOMEM  = 0x80000044,
			LINEERR_NOMULTIPLEINSTANCE  = 0x80000056
		}
	

		#endregion // TAPI constants

		#region TAPI DLL Contructors
		/// <summary>
		/// The handle and device-count outputs are passed as raw pointers, so the caller must
		/// supply writable memory for them. The application name is marshalled as an ANSI string.
		/// </summary>
		[DllImport("tapi32.dll")] 
		public static extern uint lineInitialize( 
			IntPtr lphLineApp, 
			IntPtr hInstance, 
			LineCallbackFunc lpfnCallback, 
			[MarshalAs(UnmanagedType.LPStr)] 
			string lpszAppName, 
			UIntPtr lpdwNumDevs); 
			/// <summary>
			/// A delegate passed to unmanaged code must stay referenced for as long as that code
			/// can call it.
			/// </summary>
			public delegate void LineCallbackFunc( 
			IntPtr hDevice, 
			uint dwMsg, 
			uint dwCallbackInstance, 
			uint dwParam1, 
			uint dwParam2, 
			uint dwParam3);

		#endregion // TAPI DLL Contructors

	}
}
