// Stand-in for WMI's System.Management, built off Windows only (see README.md).
// It serves Win32_DiskDrive, Win32_DiskPartition and Win32_LogicalDisk from the stand-in
// machine's table, attached-disks.txt in the working directory: one line per USB disk,
// "drive<TAB>PNP device ID<TAB>model[<TAB>busy]", drive "-" for a disk without a letter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementPath
	{
		public string ClassName { get; private set; }
		public string Path { get; private set; }

		public ManagementPath(string className, string path)
		{
			ClassName = className;
			Path = path;
		}

		public override string ToString()
		{
			return Path;
		}
	}

	public class PropertyData
	{
		public string Name { get; private set; }
		public object Value { get; private set; }

		internal PropertyData(string name, object value)
		{
			Name = name;
			Value = value;
		}
	}

	public class PropertyDataCollection : IEnumerable
	{
		private readonly List<PropertyData> Items;

		internal PropertyDataCollection(List<PropertyData> items)
		{
			Items = items;
		}

		/// <summary>Names are matched without regard to case, as WMI does.</summary>
		public PropertyData this[string name]
		{
			get
			{
				foreach (PropertyData p in Items)
					if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
						return p;
				throw new ManagementException("Not found: property " + name);
			}
		}

		public IEnumerator GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		internal string Class;
		internal List<PropertyData> Values = new List<PropertyData>();

		internal ManagementBaseObject(string className)
		{
			Class = className;
		}

		internal void Set(string name, object value)
		{
			Values.Add(new PropertyData(name, value));
		}

		internal virtual void Bind()
		{
		}

		public object this[string name]
		{
			get { return Properties[name].Value; }
		}

		public PropertyDataCollection Properties
		{
			get
			{
				Bind();
				return new PropertyDataCollection(Values);
			}
		}

		public ManagementPath ClassPath
		{
			get { return new ManagementPath(Class, @"\\.\root\cimv2:" + Class); }
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		private string ObjectPath;
		internal Machine.Disk Disk;

		internal ManagementObject(string className, Machine.Disk disk) : base(className)
		{
			Disk = disk;
		}

		/// <summary>A path such as Win32_LogicalDisk.DeviceID='E:'; it is looked up on first use.</summary>
		public ManagementObject(string path) : base(path.Split('.')[0])
		{
			ObjectPath = path;
		}

		internal override void Bind()
		{
			if (ObjectPath == null)
				return;
			// The key's name is ignored here: whatever follows the first '=' is always matched
			// against DeviceID, while WMI looks up the key property that the path names.
			string key = ObjectPath.Substring(ObjectPath.IndexOf('=') + 1).Trim('\'', '"').Replace(@"\\", @"\");
			foreach (ManagementObject o in Machine.Objects(Class))
			{
				if (string.Equals((string)o["DeviceID"], key, StringComparison.OrdinalIgnoreCase))
				{
					Disk = o.Disk;
					Values = o.Values;
					ObjectPath = null;
					return;
				}
			}
			throw new ManagementException("Not found: " + ObjectPath);
		}

		public ManagementObjectCollection GetRelated()
		{
			return GetRelated(null);
		}

		/// <summary>Disks relate to their partition, partitions to both, logical disks to their partition.</summary>
		public ManagementObjectCollection GetRelated(string relatedClass)
		{
			Bind();
			List<ManagementBaseObject> related = new List<ManagementBaseObject>();
			if (Disk != null)
			{
				foreach (string c in Machine.Associations(Class, Disk))
					if (relatedClass == null || string.Equals(c, relatedClass, StringComparison.OrdinalIgnoreCase))
						related.Add(Machine.Create(c, Disk));
			}
			return new ManagementObjectCollection(related);
		}
	}

	public class ManagementClass : ManagementObject
	{
		public ManagementClass(string className) : base(className, null)
		{
			foreach (string name in Machine.PropertyNames(className))
				Set(name, null);
		}

		public ManagementPath Path
		{
			get { return ClassPath; }
		}

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectCollection(Machine.Objects(Class));
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementBaseObject> Items;

		internal ManagementObjectCollection(List<ManagementBaseObject> items)
		{
			Items = items;
		}

		public int Count
		{
			get { return Items.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}

	public class WqlEventQuery
	{
		public string EventClassName { get; set; }
		public TimeSpan WithinInterval { get; set; }
		/// <summary>
		/// This stub's watcher reads only WithinInterval, so EventClassName and Condition change
		/// nothing and every disk change raises an event, unlike WMI, which raises only the events
		/// the query selects.
		/// </summary>
		public string Condition { get; set; }
	}

	public class EventArrivedEventArgs : EventArgs
	{
		public ManagementBaseObject NewEvent { get; private set; }

		internal EventArrivedEventArgs(ManagementBaseObject newEvent)
		{
			NewEvent = newEvent;
		}
	}

	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	/// <summary>
	/// Re-reads the table every WithinInterval on a thread of its own and raises an
	/// __InstanceCreationEvent, __InstanceDeletionEvent or __InstanceModificationEvent for each disk
	/// that changed since Start, with the disk as TargetInstance.
	/// </summary>
	public class ManagementEventWatcher
	{
		private readonly WqlEventQuery Query;
		private Thread Worker;
		private volatile bool Stopping;

		public event EventArrivedEventHandler EventArrived;

		public ManagementEventWatcher(WqlEventQuery query)
		{
			Query = query;
		}

		public void Start()
		{
			Dictionary<string, string> before = Snapshot();
			Stopping = false;
			Worker = new Thread(() => Watch(before));
			Worker.IsBackground = true;
			Worker.Start();
		}

		public void Stop()
		{
			Stopping = true;
			if (Worker != null && Worker != Thread.CurrentThread)
				Worker.Join();
			Worker = null;
		}

		/// <summary>Each disk's PNP device ID with the values of its Win32_DiskDrive object.</summary>
		private static Dictionary<string, string> Snapshot()
		{
			Dictionary<string, string> disks = new Dictionary<string, string>();
			foreach (Machine.Disk d in Machine.ReadTable())
				disks[d.PNPDeviceID] = d.Number + "\t" + d.Model;
			return disks;
		}

		private void Watch(Dictionary<string, string> before)
		{
			while (!Stopping)
			{
				Thread.Sleep(Query.WithinInterval);
				if (Stopping)
					break;
				Dictionary<string, string> now;
				try
				{
					now = Snapshot();
				}
				catch (IOException)
				{
					continue;
				}
				foreach (KeyValuePair<string, string> d in before)
				{
					if (!now.ContainsKey(d.Key))
						Raise("__InstanceDeletionEvent", d.Key, d.Value);
				}
				foreach (KeyValuePair<string, string> d in now)
				{
					string old;
					if (!before.TryGetValue(d.Key, out old))
						Raise("__InstanceCreationEvent", d.Key, d.Value);
					else if (old != d.Value)
						Raise("__InstanceModificationEvent", d.Key, d.Value);
				}
				before = now;
			}
		}

		private void Raise(string eventClass, string pnpDeviceID, string values)
		{
			string[] fields = values.Split('\t');
			Machine.Disk disk = new Machine.Disk { Number = int.Parse(fields[0]), PNPDeviceID = pnpDeviceID, Model = fields[1] };
			// Only TargetInstance is set in this stub, while WMI's event objects also carry
			// TIME_CREATED, and its modification events carry a PreviousInstance.
			ManagementBaseObject e = new ManagementBaseObject(eventClass);
			e.Set("TargetInstance", Machine.Create("Win32_DiskDrive", disk));
			EventArrivedEventHandler handler = EventArrived;
			if (handler != null)
				handler(this, new EventArrivedEventArgs(e));
		}
	}

	/// <summary>The stand-in machine's disks and the WMI objects made from them.</summary>
	internal static class Machine
	{
		internal class Disk
		{
			public int Number;
			public string Drive;
			public string PNPDeviceID;
			public string Model;
		}

		private const string TableFile = "attached-disks.txt";

		internal static List<Disk> ReadTable()
		{
			List<Disk> disks = new List<Disk>();
			string text;
			try
			{
				using (StreamReader reader = new StreamReader(new FileStream(TableFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
					text = reader.ReadToEnd();
			}
			catch (FileNotFoundException)
			{
				return disks;
			}
			string[] lines = text.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string[] fields = lines[i].TrimEnd('\r').Split('\t');
				if (fields.Length < 3)
					continue;
				disks.Add(new Disk { Number = i + 1, Drive = fields[0] == "-" ? null : fields[0], PNPDeviceID = fields[1], Model = fields[2] });
			}
			return disks;
		}

		internal static string[] PropertyNames(string className)
		{
			switch (className)
			{
				// Each class here has only these few properties, far fewer than WMI gives, and
				// asking for any other throws; any class not listed is refused, though WMI serves
				// many more.
				case "Win32_DiskDrive": return new[] { "Caption", "CreationClassName", "DeviceID", "Model", "PNPDeviceID" };
				case "Win32_DiskPartition": return new[] { "Caption", "CreationClassName", "DeviceID", "DiskIndex" };
				case "Win32_LogicalDisk": return new[] { "Caption", "CreationClassName", "DeviceID" };
				default: throw new ManagementException("Invalid class " + className);
			}
		}

		internal static ManagementObject Create(string className, Disk d)
		{
			ManagementObject o = new ManagementObject(className, d);
			switch (className)
			{
				case "Win32_DiskDrive":
					o.Set("Caption", d.Model);
					o.Set("CreationClassName", className);
					o.Set("DeviceID", @"\\.\PHYSICALDRIVE" + d.Number);
					o.Set("Model", d.Model);
					o.Set("PNPDeviceID", d.PNPDeviceID);
					break;
				case "Win32_DiskPartition":
					// Every disk here gets exactly one partition, numbered 0, whereas WMI lists
					// each partition a disk really has.
					string partition = "Disk #" + d.Number + ", Partition #0";
					o.Set("Caption", partition);
					o.Set("CreationClassName", className);
					o.Set("DeviceID", partition);
					o.Set("DiskIndex", (uint)d.Number);
					break;
				case "Win32_LogicalDisk":
					o.Set("Caption", d.Drive);
					o.Set("CreationClassName", className);
					o.Set("DeviceID", d.Drive);
					break;
			}
			return o;
		}

		internal static List<ManagementBaseObject> Objects(string className)
		{
			PropertyNames(className);
			List<ManagementBaseObject> objects = new List<ManagementBaseObject>();
			foreach (Disk d in ReadTable())
				if (className != "Win32_LogicalDisk" || d.Drive != null)
					objects.Add(Create(className, d));
			return objects;
		}

		internal static IEnumerable<string> Associations(string className, Disk d)
		{
			if (className == "Win32_DiskDrive" || className == "Win32_LogicalDisk")
				return new[] { "Win32_DiskPartition" };
			if (className == "Win32_DiskPartition")
				return d.Drive != null ? new[] { "Win32_DiskDrive", "Win32_LogicalDisk" } : new[] { "Win32_DiskDrive" };
			return new string[0];
		}
	}
}
