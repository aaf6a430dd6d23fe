/*
 * Declares the Windows interop that the UsbEject types rely on. That covers constants and
 * structures for enumerating devices with setupapi, configuration manager calls for walking and
 * ejecting nodes, and kernel32 calls for raw file and volume access. VetoToMessage turns the veto
 * reason returned by CM_Request_Device_Eject into a sentence, and CMException carries a
 * configuration manager return code. The caller must set the cbSize field of each structure that
 * has one before passing it in, as DeviceClass does.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbEject
{
	/// <summary>The Windows API calls of setupapi, cfgmgr32 and kernel32 that the library uses.</summary>
	public static class Native
	{
		/// <summary>
		/// The CM_ functions return one of these CR codes instead of setting the last error, which
		/// is why they are declared without SetLastError.
		/// </summary>
		public const int CR_SUCCESS = 0;
		public const int DIGCF_PRESENT = 0x00000002;
		public const int DIGCF_DEVICEINTERFACE = 0x00000010;
		/// <summary>
		/// DeviceClass compares its handle with this value after SetupDiGetClassDevs to detect
		/// failure.
		/// </summary>
		public const int INVALID_HANDLE_VALUE = -1;
		public const int SPDRP_DEVICEDESC = 0x00000000;
		public const int SPDRP_CLASS = 0x00000007;
		public const int SPDRP_CLASSGUID = 0x00000008;
		public const int SPDRP_FRIENDLYNAME = 0x0000000C;
		public const int SPDRP_CAPABILITIES = 0x0000000F;
		public const int ERROR_INVALID_DATA = 13;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		public const int ERROR_NO_MORE_ITEMS = 259;

		/// <summary>
		/// Declared as a class so that passing it to the [In, Out] parameters below hands Windows a
		/// pointer and copies the filled fields back into the same object.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SP_DEVINFO_DATA
		{
			public int cbSize;
			public Guid classGuid;
			/// <summary>
			/// The device instance handle, which the CM_ calls take as dnDevInst.
			/// </summary>
			public int devInst;
			public IntPtr reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SP_DEVICE_INTERFACE_DATA
		{
			public uint cbSize;
			public Guid InterfaceClassGuid;
			public uint Flags;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			/// <summary>
			/// The caller sets this to the header size the API expects, not to the size of the
			/// whole structure; DeviceClass.ReadInterface shows how.
			/// </summary>
			public int cbSize;
			/// <summary>
			/// Marshaled as an inline UTF-16 buffer of 256 characters when the structure is read
			/// back from unmanaged memory.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string DevicePath;
		}

		/// <summary>
		/// These values come straight from CM_Request_Device_Eject through pVetoType, so each
		/// number must stay as it is.
		/// </summary>
		public enum PNP_VETO_TYPE
		{
			Ok = 0,
			TypeUnknown = 1,
			LegacyDevice = 2,
			PendingClose = 3,
			WindowsApp = 4,
			WindowsService = 5,
			OutstandingOpen = 6,
			Device = 7,
			Driver = 8,
			IllegalDeviceRequest = 9,
			InsufficientPower = 10,
			NonDisableable = 11,
			LegacyDriver = 12,
			InsufficientRights = 13,
		}

		[Flags]
		public enum EFileAttributes : uint
		{
			Normal = 0x00000080,
			NoBuffering = 0x20000000,
		}

		public enum EMoveMethod : uint
		{
			Begin = 0,
			Current = 1,
			End = 2,
		}

		[Flags]
		public enum ErrorModes : uint
		{
			/// <summary>
			/// Passed to SetErrorMode so that Windows does not show its critical-error message box,
			/// for example when a drive is not ready. SetErrorMode returns the previous mode, so
			/// the caller can restore it.
			/// </summary>
			SEM_FAILCRITICALERRORS = 0x0001,
		}

		/// <summary>Says in one sentence what refused the removal.</summary>
		public static string VetoToMessage(PNP_VETO_TYPE VetoType, string Name)
		{
			// Ok and TypeUnknown have no case of their own and fall to the default message.
			// Example: WindowsApp with Name 'viewer' produces the sentence naming 'viewer' as the
			// application using the device.
			switch(VetoType)
			{
				case PNP_VETO_TYPE.LegacyDevice: return "The device '" + Name + "' is a legacy device and cannot be removed.";
				case PNP_VETO_TYPE.PendingClose: return "The device '" + Name + "' is waiting for open handles to close.";
				case PNP_VETO_TYPE.WindowsApp: return "The application '" + Name + "' is using the device.";
				case PNP_VETO_TYPE.WindowsService: return "The service '" + Name + "' is using the device.";
				case PNP_VETO_TYPE.OutstandingOpen: return "The device '" + Name + "' is still in use: files or programs on it are open.";
				case PNP_VETO_TYPE.Device: return "The device '" + Name + "' refused the removal.";
				case PNP_VETO_TYPE.Driver: return "The driver '" + Name + "' refused the removal.";
				case PNP_VETO_TYPE.IllegalDeviceRequest: return "The device '" + Name + "' does not support removal.";
				case PNP_VETO_TYPE.InsufficientPower: return "Removing '" + Name + "' would leave too little power for other devices.";
				case PNP_VETO_TYPE.NonDisableable: return "The device '" + Name + "' cannot be disabled.";
				case PNP_VETO_TYPE.LegacyDriver: return "The legacy driver '" + Name + "' refused the removal.";
				case PNP_VETO_TYPE.InsufficientRights: return "You do not have the rights to remove '" + Name + "'.";
				default: return "The removal of '" + Name + "' was refused for an unknown reason.";
			}
		}

		/// <summary>
		/// An Enumerator of 0 passes a null enumerator string, so devices are not filtered by
		/// enumerator; only the class GUID and the flags narrow the set.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, int Enumerator, IntPtr hwndParent, int Flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

		[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);

		[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, [In, Out] SP_DEVINFO_DATA DeviceInfoData, int Property, out int PropertyRegDataType, IntPtr PropertyBuffer, int PropertyBufferSize, out int RequiredSize);

		[DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDeviceInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetupDiOpenDeviceInfo(IntPtr DeviceInfoSet, string DeviceInstanceId, IntPtr hwndParent, int OpenFlags, [In, Out] SP_DEVINFO_DATA DeviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// Writes the parent's instance handle into pdnDevInst and returns a CR code, leaving the
		/// last error untouched.
		/// </summary>
		[DllImport("cfgmgr32.dll")]
		public static extern int CM_Get_Parent(ref int pdnDevInst, int dnDevInst, int ulFlags);

		[DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
		public static extern int CM_Get_Device_ID(int dnDevInst, StringBuilder Buffer, int BufferLen, int ulFlags);

		/// <summary>
		/// pszVetoName receives the name reported with the veto, and ulNameLength must give its
		/// capacity in characters.
		/// </summary>
		[DllImport("cfgmgr32.dll", EntryPoint = "CM_Request_Device_EjectW", CharSet = CharSet.Unicode)]
		public static extern int CM_Request_Device_Eject(int dnDevInst, out PNP_VETO_TYPE pVetoType, StringBuilder pszVetoName, int ulNameLength, int ulFlags);

		/// <summary>The same entry point without a veto buffer, so that Windows shows its own UI.</summary>
		[DllImport("cfgmgr32.dll", EntryPoint = "CM_Request_Device_EjectW", CharSet = CharSet.Unicode)]
		public static extern int CM_Request_Device_Eject_ToUi(int dnDevInst, IntPtr pVetoType, string pszVetoName, int ulNameLength, int ulFlags);

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint SetFilePointer(SafeFileHandle hFile, int lDistanceToMove, out int lpDistanceToMoveHigh, EMoveMethod dwMoveMethod);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(SafeFileHandle hObject);

		[DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);

		[DllImport("kernel32.dll")]
		public static extern ErrorModes SetErrorMode(ErrorModes uMode);
	}

	/// <summary>A configuration manager (CM_) call returned something other than CR_SUCCESS.</summary>
	public class CMException : Exception
	{
		/// <summary>
		/// The CR code for a removal refused by a veto, for comparing with Code.
		/// </summary>
		public const int CR_REMOVE_VETOED = 0x17;

		public readonly int Code;

		/// <summary>
		/// Example: code 0x17 gives "Configuration manager error 0x17." and code 5 gives "0x05".
		/// Codes above 0xFF print with more digits.
		/// </summary>
		public CMException(int code) : base(string.Format("Configuration manager error 0x{0:X2}.", code))
		{
			Code = code;
		}
	}
}
