using System;
using System.Management;
using Microsoft.Win32.SafeHandles;


namespace UsbEject
{
	/// <summary>
	/// From MSDN
	/// </summary>
	[Flags]
		public enum DeviceCapabilities : int
	{ 
		Unknown           = 0, 
		LockSupported     = 0x00000001, //The device can be locked.
		EjectSupported    = 0x00000002, //The device can be ejected.
		/// <summary>
		/// Used to find the removable ancestor to eject.
		/// </summary>
		Removable         = 0x00000004, //The device is removable.
		DockDevice        = 0x00000008, //The device is a docking device.
		UniqueId          = 0x00000010, //The device has a unique ID.
		SilentInstall     = 0x00000020, //The device can install silently.
		RawDeviceOk       = 0x00000040, //The device is a raw device-supported disk, such as cd-rom RAW mode, tape, floppy, and optical disk.
		SurpriseRemovalOk = 0x00000080, //The device can be removed without prior notification to the parent bus driver.
		HardwareDisabled  = 0x00000100, //Do not disable or re-enable the device programmatically.
		/// <summary>
		/// Values are bit flags and may be combined.
		/// </summary>
		NonDynamic        = 0x00000200   //Static enumeration.  No future hardware actions.
	} 
}
