/*
 * Represents one device node held in the device info set of the DeviceClass that created it, and
 * reads the node's registry properties through that set. Parent climbs the device tree through the
 * configuration manager and reopens the parent node in the same DeviceClass. IsUsb and
 * RemovableDevices use Parent to walk upward. The owning DeviceClass must not be disposed while a
 * Device is in use, because every property read passes its DeviceInfoSet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbEject
{
	/// <summary>A node of the Windows device tree.</summary>
	public class Device
	{
		private DeviceClass _deviceClass;
		private Native.SP_DEVINFO_DATA _deviceInfoData;
		private string _path;
		private int _index;

		internal Device(DeviceClass deviceClass, Native.SP_DEVINFO_DATA deviceInfoData, string path, int index)
		{
			_deviceClass = deviceClass;
			_deviceInfoData = deviceInfoData;
			_path = path;
			_index = index;
		}

		public int Index { get { return _index; } }
		public string Path { get { return _path; } }
		public int InstanceHandle { get { return _deviceInfoData.devInst; } }
		public string Class { get { return GetStringProperty(Native.SPDRP_CLASS); } }
		public string ClassGuid { get { return GetStringProperty(Native.SPDRP_CLASSGUID); } }
		public string Description { get { return GetStringProperty(Native.SPDRP_DEVICEDESC); } }
		public string FriendlyName { get { return GetStringProperty(Native.SPDRP_FRIENDLYNAME); } }

		public DeviceCapabilities Capabilities
		{
			get { return (DeviceCapabilities)CAPViewInterface.CAPViewDevice.GetProperty(_deviceClass.DeviceInfoSet, _deviceInfoData, Native.SPDRP_CAPABILITIES, 0); }
		}

		/// <summary>The parent node, or null at the top of the tree.</summary>
		public Device Parent
		{
			get
			{
				int parentInstance = 0;
				// A node with no parent, or any other configuration manager failure here, ends the
				// walk with null rather than an exception.
				if(Native.CM_Get_Parent(ref parentInstance, InstanceHandle, 0) != Native.CR_SUCCESS)
				{
					return null;
				}
				StringBuilder id = new StringBuilder(1024);
				int result = Native.CM_Get_Device_ID(parentInstance, id, id.Capacity, 0);
				if(result != Native.CR_SUCCESS)
				{
					// A failure to read the parent's id throws instead, so callers that walk the
					// tree can receive a CMException.
					throw new CMException(result);
				}
				return _deviceClass.OpenDevice(id.ToString());
			}
		}

		public bool IsUsb
		{
			get
			{
				if(Class == "USB")
				{
					return true;
				}
				Device parent = Parent;
				// This recurses up the tree: a disk whose parent node has class USB is reported as
				// USB.
				return parent != null && parent.IsUsb;
			}
		}

		public bool IsCDROM
		{
			get { return Class == "CDROM" || (_path != null && _path.ToLowerInvariant().Contains("cdrom")); }
		}

		/// <summary>The device itself when it is removable, else its nearest removable ancestor.</summary>
		public List<Device> RemovableDevices
		{
			get
			{
				for(Device d = this; d != null; d = d.Parent)
				{
					if((d.Capabilities & DeviceCapabilities.Removable) != 0)
					{
						// At most one device is returned, because the search stops at the first
						// removable node.
						return new List<Device> { d };
					}
				}
				return new List<Device>();
			}
		}

		private string GetStringProperty(int property)
		{
			const int size = 1024;
			IntPtr native = Marshal.AllocHGlobal(size);
			try
			{
				int type, required;
				if(!Native.SetupDiGetDeviceRegistryProperty(_deviceClass.DeviceInfoSet, _deviceInfoData, property, out type, native, size, out required))
				{
					int error = Marshal.GetLastWin32Error();
					// ERROR_INVALID_DATA is treated as an absent property and gives null. Other
					// failures throw, including a value longer than the 1024-byte buffer, which
					// holds 512 UTF-16 characters.
					if(error != Native.ERROR_INVALID_DATA)
					{
						throw new Win32Exception(error);
					}
					return null;
				}
				return Marshal.PtrToStringUni(native);
			}
			finally
			{
				Marshal.FreeHGlobal(native);
			}
		}
	}
}
