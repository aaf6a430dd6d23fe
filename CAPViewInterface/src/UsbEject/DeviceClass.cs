/*
 * Opens a device info set for one interface class GUID, limited to present devices, and keeps the
 * set until Dispose. Devices enumerates the interfaces once and reads each one's path and device
 * data. It builds a Device for each through the virtual CreateDevice, which VolumeDeviceClass
 * overrides to build Volume objects. OpenDevice opens any node by instance id inside the same set,
 * which is how Device.Parent reaches nodes outside the class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace UsbEject
{
	/// <summary>The present devices that expose an interface of one class.</summary>
	public class DeviceClass : IDisposable
	{
		private IntPtr _deviceInfoSet;
		private Guid _classGuid;
		private List<Device> _devices;

		protected DeviceClass(Guid classGuid)
		{
			_classGuid = classGuid;
			_deviceInfoSet = Native.SetupDiGetClassDevs(ref _classGuid, 0, IntPtr.Zero, Native.DIGCF_DEVICEINTERFACE | Native.DIGCF_PRESENT);
			if(_deviceInfoSet.ToInt32() == Native.INVALID_HANDLE_VALUE)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		public Guid ClassGuid
		{
			get { return _classGuid; }
		}

		internal IntPtr DeviceInfoSet
		{
			get { return _deviceInfoSet; }
		}

		public List<Device> Devices
		{
			get
			{
				// The list is enumerated once and cached, so devices that arrive or leave later
				// are not seen by this instance.
				if(_devices == null)
				{
					_devices = new List<Device>();
					for(int index = 0; ; index++)
					{
						Native.SP_DEVICE_INTERFACE_DATA iface = new Native.SP_DEVICE_INTERFACE_DATA();
						iface.cbSize = (uint)Marshal.SizeOf(iface);
						if(!Native.SetupDiEnumDeviceInterfaces(_deviceInfoSet, IntPtr.Zero, ref _classGuid, (uint)index, ref iface))
						{
							int error = Marshal.GetLastWin32Error();
							// ERROR_NO_MORE_ITEMS marks the end of the list. Any other error
							// aborts the whole enumeration, and nothing is cached for that call.
							if(error == Native.ERROR_NO_MORE_ITEMS)
							{
								break;
							}
							throw new Win32Exception(error);
						}
						_devices.Add(ReadInterface(ref iface, index));
					}
				}
				return _devices;
			}
		}

		private Device ReadInterface(ref Native.SP_DEVICE_INTERFACE_DATA iface, int index)
		{
			uint size = 0;
			// This first call only asks for the required size, so it is expected to fail with
			// ERROR_INSUFFICIENT_BUFFER; any other error is thrown.
			if(!Native.SetupDiGetDeviceInterfaceDetail(_deviceInfoSet, ref iface, IntPtr.Zero, 0, ref size, IntPtr.Zero))
			{
				int error = Marshal.GetLastWin32Error();
				if(error != Native.ERROR_INSUFFICIENT_BUFFER)
				{
					throw new Win32Exception(error);
				}
			}

			Native.SP_DEVINFO_DATA data = new Native.SP_DEVINFO_DATA();
			data.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA));
			IntPtr dataBuffer = Marshal.AllocHGlobal(data.cbSize);
			IntPtr detailBuffer = Marshal.AllocHGlobal((int)size + 8192);
			try
			{
				Marshal.StructureToPtr(data, dataBuffer, false);
				Native.SP_DEVICE_INTERFACE_DETAIL_DATA detail = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();
				// cbSize must be the size of the fixed header that the API checks, not the size of
				// the buffer. That is 8 on 64-bit, and on 32-bit it is 4 plus one character, which
				// is 6 for Unicode.
				detail.cbSize = (IntPtr.Size == 8) ? 8 : 4 + Marshal.SystemDefaultCharSize;
				Marshal.StructureToPtr(detail, detailBuffer, false);

				if(!Native.SetupDiGetDeviceInterfaceDetail(_deviceInfoSet, ref iface, detailBuffer, size, ref size, dataBuffer))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				data = (Native.SP_DEVINFO_DATA)Marshal.PtrToStructure(dataBuffer, typeof(Native.SP_DEVINFO_DATA));
				detail = (Native.SP_DEVICE_INTERFACE_DETAIL_DATA)Marshal.PtrToStructure(detailBuffer, typeof(Native.SP_DEVICE_INTERFACE_DETAIL_DATA));
				return CreateDevice(data, detail.DevicePath, index);
			}
			finally
			{
				Marshal.FreeHGlobal(dataBuffer);
				Marshal.FreeHGlobal(detailBuffer);
			}
		}

		/// <summary>
		/// A factory hook called once per enumerated interface, so a subclass can return its own
		/// Device type with the same data, path and index.
		/// </summary>
		internal virtual Device CreateDevice(Native.SP_DEVINFO_DATA deviceInfoData, string path, int index)
		{
			return new Device(this, deviceInfoData, path, index);
		}

		/// <summary>Opens a device of any class by its instance id, or returns null.</summary>
		internal Device OpenDevice(string instanceId)
		{
			Native.SP_DEVINFO_DATA data = new Native.SP_DEVINFO_DATA();
			data.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA));
			if(!Native.SetupDiOpenDeviceInfo(_deviceInfoSet, instanceId, IntPtr.Zero, 0, data))
			{
				return null;
			}
			// Devices opened here carry no path and an index of -1. They are plain Device objects
			// even in VolumeDeviceClass, because CreateDevice is not called here.
			return new Device(this, data, null, -1);
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			// Zeroing the handle makes repeated Dispose calls do nothing.
			if(_deviceInfoSet != IntPtr.Zero)
			{
				Native.SetupDiDestroyDeviceInfoList(_deviceInfoSet);
				_deviceInfoSet = IntPtr.Zero;
			}
		}

		~DeviceClass()
		{
			Dispose();
		}
	}

	/// <summary>The volumes of the system.</summary>
	public class VolumeDeviceClass : DeviceClass
	{
		public VolumeDeviceClass() : base(new Guid("53f5630d-b6bf-11d0-94f2-00a0c91efb8b"))
		{
		}

		internal override Device CreateDevice(Native.SP_DEVINFO_DATA deviceInfoData, string path, int index)
		{
			return new Volume(this, deviceInfoData, path, index);
		}
	}
}
