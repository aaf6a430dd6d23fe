using System;
using System.Collections.Generic;
using System.Text;

namespace UsbEject
{
	/// <summary>A volume device, with its mount name, drive letter and disks.</summary>
	public class Volume : Device
	{
		internal Volume(DeviceClass deviceClass, Native.SP_DEVINFO_DATA deviceInfoData, string path, int index)
			: base(deviceClass, deviceInfoData, path, index)
		{
		}

		/// <summary>The volume's GUID name, such as \\?\Volume{...}\, or null.</summary>
		public string VolumeName
		{
			get { return GetVolumeName(Path + "\\"); }
		}

		/// <summary>The drive letter ("E:") whose mount point is this volume, or null.</summary>
		public string LogicalDrive
		{
			get
			{
				string volumeName = VolumeName;
				if(volumeName == null)
				{
					return null;
				}
				for(char letter = 'A'; letter <= 'Z'; letter++)
				{
					if(GetVolumeName(letter + ":\\") == volumeName)
					{
						return letter + ":";
					}
				}
				return null;
			}
		}

		/// <summary>The disk drives that hold this volume, found among its ancestors.</summary>
		public List<Device> Disks
		{
			get
			{
				List<Device> disks = new List<Device>();
				for(Device d = Parent; d != null; d = d.Parent)
				{
					if(d.Class == "DiskDrive")
					{
						disks.Add(d);
					}
				}
				return disks;
			}
		}

		private static string GetVolumeName(string mountPoint)
		{
			StringBuilder name = new StringBuilder(1024);
			if(!Native.GetVolumeNameForVolumeMountPoint(mountPoint, name, name.Capacity))
			{
				return null;
			}
			return name.ToString();
		}
	}
}
