/*
 * Finds and tracks USB storage devices of one product on Windows, and writes device, volume and
 * WMI data out as XML for diagnostics. Start fills a static PresentDevices list by scanning the
 * logical drives. It then runs a WMI watcher that reports Win32_DiskDrive creation, modification
 * and deletion to OnDiskEvent, and a worker thread that polls devices with no drive letter yet,
 * finding one through WMI associations or by probing drive contents. FindDevices, both monitor
 * paths and the XML snapshot lock PresentDevices, and they report through the Detection,
 * Insertion, Stall, Removal and Error events. PNP device IDs are normalized everywhere by turning
 * backslashes into '#' and lowercasing before they are compared. Stop ends the thread and the
 * watcher, whether it is called directly, through Dispose or from the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.IO;
using System.Text;
using System.Windows.Forms;
using UsbEject;

namespace CAPViewInterface
{
	/// <summary>
	/// Each instance owns its own watcher, thread and event handlers, but PresentDevices is static,
	/// so several instances share and replace one device list.
	/// </summary>
	public class USBInterface : IDisposable
	{
		/// <summary>
		/// Entry point for the UsbEject volume tree: builds a VolumeDeviceClass and passes it to
		/// the class-level overload, which recurses into every device.
		/// </summary>
		public static System.Xml.XmlElement EnumerateSystemToXml(XmlDocument Doc)
		{
            VolumeDeviceClass dc = new VolumeDeviceClass();
            return EnumerateToXml(Doc, dc);
		}

        /// <summary>
        /// Writes a class element with its GUID and one child per device. Any exception, whether
        /// from listing devices or from the class itself, turns the whole class into a
        /// Class-Enumeration-Error element with the message and full exception text, so the caller
        /// always gets an element back.
        /// </summary>
        private static System.Xml.XmlElement EnumerateToXml(System.Xml.XmlDocument Doc, DeviceClass dc)
        {
            try
            {
                String Name = "Device-Class";
                if (dc is VolumeDeviceClass)
                    Name = "Volume-Device-Class";
                XmlElement DCXml = Doc.CreateElement(Name);
                DCXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "GUID", dc.ClassGuid.ToString()));
                List<Device> dl = dc.Devices;
                if (dl.Count > 0)
                {
                    foreach (Device d in dl)
                        DCXml.AppendChild(EnumerateToXml(Doc, d));
                }
                return DCXml;
            }
            catch (Exception X)
            {
                XmlElement XXml = Doc.CreateElement("Class-Enumeration-Error");
                XXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Message", X.Message));
                XXml.AppendChild(Doc.CreateTextNode(X.ToString()));
                return XXml;
            }
        }

        /// <summary>
        /// Builds one element per device and recurses into its removable devices and, for volumes,
        /// its disks, so the result is a tree. Errors are caught per call: a failing child becomes
        /// an Enumeration-Error element inside its parent while its siblings are still written.
        /// </summary>
        internal static System.Xml.XmlElement EnumerateToXml(System.Xml.XmlDocument Doc, Device d)
        {
            try
            {
                Volume vol = null;

                // The element name encodes the device kind. The CDROM prefix is applied after the
                // USB choice, so a USB CD volume becomes "CDROM-USB-Volume" and a CD device that
                // is not a volume becomes "CDROM-Device".
                String Name = "Device";
                if (d is Volume)
                {
                    Name = "Volume";
                    if (d.IsUsb) Name = "USB-Volume";
                    if (d.IsCDROM) Name = "CDROM-" + Name;
                    vol = d as Volume;
                }
                else
                {
                    if (d.IsUsb) Name = "USB-Device";
                    if (d.IsCDROM) Name = "CDROM-" + Name;
                }

                XmlElement DevXml = Doc.CreateElement(Name);
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "index", d.Index.ToString()));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "path", d.Path));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "class", d.Class));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "class-guid", d.ClassGuid));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "description", d.Description));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "friendly-name", d.FriendlyName));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "capabilities", d.Capabilities.ToString()));
                DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "instance-handle", d.InstanceHandle.ToString()));
                if (d is Volume)
                {
                    DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "volume-name", (d as Volume).VolumeName));
                    DevXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "volume-logical-drive", (d as Volume).LogicalDrive));
                }

                // The removable list can contain the device itself. That entry is written as a
                // text note instead of being recursed into, since recursing would call this method
                // on the same device again without end.
                List<UsbEject.Device> rl = d.RemovableDevices;
                if (rl.Count > 0)
                {
                    bool HadRemovable = false;
                    XmlElement rxml = Doc.CreateElement("Removable-Devices");
                    foreach (UsbEject.Device r in rl)
                    {
                        if (r == d)
                        {
                            DevXml.AppendChild(Doc.CreateTextNode("Container is removable."));
                            continue;
                        }
                        rxml.AppendChild(EnumerateToXml(Doc, r));
                        HadRemovable = true;
                    }
                    // The Removable-Devices wrapper is attached only if at least one entry other
                    // than the device itself was written.
                    if (HadRemovable)
                        DevXml.AppendChild(rxml);
                }

                // vol was set from the same type test above, so it is non-null in this branch.
                if (d is Volume)
                {
                    if (vol.Disks.Count > 0)
                    {
                        XmlElement Disks = Doc.CreateElement("Disks");
                        foreach (UsbEject.Device disk in vol.Disks)
                        {
                            Disks.AppendChild(EnumerateToXml(Doc, disk));
                        }
                        DevXml.AppendChild(Disks);
                    }
                }

                return DevXml;
            }
            catch (Exception X)
            {
                XmlElement DXXml = Doc.CreateElement("Enumeration-Error");
                DXXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Message", X.Message));
                DXXml.AppendChild(Doc.CreateTextNode(X.ToString()));
                return DXXml;
            }
        }

        /// <summary>
        /// Snapshots the present-device list under its lock, so the monitor thread or a WMI event
        /// cannot change the list while the foreach walks it.
        /// </summary>
        public XmlElement EnumeratePresentDevicesToXml(XmlDocument Doc)
        {
            XmlElement PLXml = Doc.CreateElement("Present-Devices");
            lock (PresentDevices)
            {
                foreach (CAPViewDevice d in PresentDevices)
                    PLXml.AppendChild(d.ToXml(Doc));
            }
            return PLXml;
        }

        /// <summary>
        /// Maps each drive root to its volume name through GetVolumeNameForVolumeMountPoint. Drives
        /// for which the call fails are left out. The mount attribute drops backslashes, so "C:\"
        /// is written as "C:".
        /// </summary>
        public static XmlElement EnumeratePathMappings(XmlDocument Doc)
        {
            XmlElement MPXml = Doc.CreateElement("Path-Mapping");

            foreach (string Path in Environment.GetLogicalDrives())
            {
                StringBuilder VolumeBuffer = new StringBuilder(1024);
                // The buffer's capacity is passed as its length, which is the limit the native
                // call writes within.
                if (UsbEject.Native.GetVolumeNameForVolumeMountPoint(Path, VolumeBuffer, VolumeBuffer.Capacity))
                {
                    XmlElement MapXml = Doc.CreateElement("Drive");
                    MapXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Volume-Mount", Path.Replace("\\", "")));
                    MapXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Volume-Name", VolumeBuffer.ToString()));
                    MPXml.AppendChild(MapXml);
                }
            }

            return MPXml;
        }

		/// <summary>
		/// Writes only identifying data: a Path attribute for classes, and the CreationClassName
		/// and Caption properties for objects when they are present. Each property read has its own
		/// catch, because reading a property the object lacks throws, and a missing property just
		/// leaves its attribute out.
		/// </summary>
		public static XmlElement EnumerateSummaryToXml(XmlDocument Doc, ManagementBaseObject mo)
		{
			String Name = "Management-Base-Object";
			// ManagementClass derives from ManagementObject, so a class passes both tests. The
			// later test sets the name, and a class gets its Path and is also tried for Class and
			// Caption.
			if (mo is ManagementObject)
                Name = "Management-Object";
			if (mo is ManagementClass)
                Name = "Management-Class";

			XmlElement MXml = Doc.CreateElement(Name);
			if (mo is ManagementClass)
			{
				MXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Path", (mo as ManagementClass).Path.ToString()));
			}
			if (mo is ManagementObject)
			{
				try
				{
					PropertyData CreationClassAttr = (mo as ManagementObject).Properties["CreationClassName"];
					if (CreationClassAttr != null && CreationClassAttr.Value != null)
						MXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Class", CreationClassAttr.Value.ToString()));
				}
				catch (Exception) { }
				try
				{
					PropertyData CaptionAttr = (mo as ManagementObject).Properties["Caption"];
					if (CaptionAttr != null && CaptionAttr.Value != null)
						MXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Caption", CaptionAttr.Value.ToString()));
				}
				catch (Exception) { }
			}
			return MXml;
		}

		/// <summary>
		/// Full dump: every property, with embedded objects recursed into fully, then a Related
		/// list for objects and an Instances list for classes. Related objects are written only in
		/// summary form, which keeps the walk from following association chains across the WMI
		/// graph. Exceptions from GetRelated or GetInstances are not caught here and reach the
		/// caller.
		/// </summary>
		public static XmlElement EnumerateToXml(XmlDocument Doc, ManagementBaseObject mo)
		{
			XmlElement MXml = EnumerateSummaryToXml(Doc, mo);

			XmlElement Props = Doc.CreateElement("Properties");
			foreach (PropertyData property in mo.Properties)
			{
				XmlElement PXml = Doc.CreateElement("Property");
				PXml.Attributes.Append(CIUtility.CreateAttribute(Doc, "Name", property.Name));
				Props.AppendChild(PXml);
				if (property.Value != null)
				{
					if (property.Value is ManagementBaseObject)
						PXml.AppendChild(EnumerateToXml(Doc, (property.Value as ManagementBaseObject)));
					else
						PXml.AppendChild(Doc.CreateTextNode(property.Value.ToString()));
				}
			}
			MXml.AppendChild(Props);

			// A ManagementClass also enters this branch, being a ManagementObject, so classes get
			// both a Related and an Instances section.
			if (mo is ManagementObject)
			{
				ManagementObject mi = (mo as ManagementObject);
				XmlElement RelatedXml = Doc.CreateElement("Related");
				MXml.AppendChild(RelatedXml);
				foreach (ManagementObject related in mi.GetRelated())
				{
					RelatedXml.AppendChild(EnumerateSummaryToXml(Doc, related));
				}
			}

			if (mo is ManagementClass)
			{
				XmlElement InstancesXml = Doc.CreateElement("Instances");
				MXml.AppendChild(InstancesXml);
				ManagementClass mc = (mo as ManagementClass);
				// Each instance is dumped fully, including its own Related summaries, so a class
				// with many instances yields a large tree.
				foreach (ManagementObject instance in mc.GetInstances())
				{
					InstancesXml.AppendChild(EnumerateToXml(Doc, instance));
				}
			}

			return MXml;
		}

		/// <summary>
		/// Returns the property as a string, or null when the property is missing or its value is
		/// null. Both cases throw inside the try and are caught.
		/// </summary>
		public static string GetWMIProperty(ManagementBaseObject mbo, string Property)
		{
			try
			{
				return mbo[Property].ToString();
			}
			catch (Exception) { return null; }
		}

		/// <summary>
		/// Resolves a disk's PNP device ID to a drive letter by walking WMI associations from the
		/// matching Win32_DiskDrive, through its partitions, to their logical disks. Both IDs are
		/// normalized the same way first, so "USBSTOR\DISK&amp;VEN_X" and "usbstor#disk&amp;ven_x"
		/// match. Returns the first logical-disk DeviceID with a colon at index 1, such as "E:", or
		/// null when no disk matches or it has no lettered volume yet.
		/// </summary>
		public static string GetDrive(string PNPDeviceID)
		{
			ManagementClass diskClass = new ManagementClass("Win32_DiskDrive");
			ManagementObjectCollection disks = diskClass.GetInstances();

			string TargetPNPDeviceID = PNPDeviceID.Replace('\\', '#').ToLowerInvariant();

			foreach (ManagementObject disk in disks)
			{
				string PNPDeviceIDObject = GetWMIProperty(disk, "PNPDeviceID");
				if (PNPDeviceIDObject != null)
				{
					PNPDeviceIDObject = PNPDeviceIDObject.Replace('\\', '#').ToLowerInvariant();
					if (PNPDeviceIDObject == TargetPNPDeviceID)
					{
						ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition");
						foreach (ManagementObject partition in partitions)
						{
							ManagementObjectCollection logicals = partition.GetRelated("Win32_LogicalDisk");
							foreach (ManagementObject logical in logicals)
							{
								string DeviceID = GetWMIProperty(logical, "DeviceID");
								if (DeviceID != null && DeviceID[1] == ':')
								{
									return DeviceID;
								}
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Uses the same disk lookup as GetDrive, but returns the Win32_DiskDrive's own DeviceID
		/// instead of following its partitions.
		/// </summary>
		public static string GetPhysicalDrive(string PNPDeviceID)
		{
			ManagementClass diskClass = new ManagementClass("Win32_DiskDrive");
			ManagementObjectCollection disks = diskClass.GetInstances();

			string TargetPNPDeviceID = PNPDeviceID.Replace('\\', '#').ToLowerInvariant();
			foreach (ManagementObject disk in disks)
			{
				string PNPDeviceIDObject = GetWMIProperty(disk, "PNPDeviceID");
				if (PNPDeviceIDObject != null)
				{
					PNPDeviceIDObject = PNPDeviceIDObject.Replace('\\', '#').ToLowerInvariant();
					if (PNPDeviceIDObject == TargetPNPDeviceID)
					{
						return GetWMIProperty(disk, "DeviceID");
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Builds the PNP fragment expected for the configured product from Customized values, with
		/// spaces turned into underscores and everything lowercased. For example, a short name "My
		/// Maker" and product "Cap Box" give "disk&amp;ven_my_maker&amp;prod_cap_box&amp;rev_0316".
		/// It is compared with normalized IDs, which are lowercase too.
		/// </summary>
		public static string GetExpectedPNPString()
		{
            return "disk&ven_" + Customized.ManufacturerShortName.Replace(' ', '_').ToLowerInvariant() +
			"&prod_" + Customized.Product.Replace(' ', '_').ToLowerInvariant() + "&rev_0316";
		}

        /// <summary>
        /// Sets the process error mode to SEM_FAILCRITICALERRORS. Under this mode Windows returns
        /// critical errors, such as a read from an empty removable drive, to the calling code
        /// instead of showing a system message box, so drive probing fails through exceptions
        /// without prompting the user.
        /// </summary>
        public static void HandleSystemErrors()
        {
            UsbEject.Native.SetErrorMode(UsbEject.Native.ErrorModes.SEM_FAILCRITICALERRORS);
        }

		/// <summary>
		/// Scans every logical drive once and returns the matching devices now present. Devices
		/// already in PresentDevices are reused so their state carries over; new ones are created
		/// and announced through DetectionEvent while the lock is held. The list is then replaced
		/// by the scan result, so a device that no longer has a drive letter is dropped without a
		/// RemovalEvent.
		/// </summary>
		public List<CAPViewDevice> FindDevices()
		{
			List<CAPViewDevice> DevicesPresent = new List<CAPViewDevice>();

			// The PNPSearch constructor queries all disk drives and may retry for several seconds
			// before throwing. This happens before the lock is taken.
			PNPSearch pnpSearch = new PNPSearch();

            lock (PresentDevices)
            {
                foreach (string drive in Environment.GetLogicalDrives())
                {
                    // Keeps only the "X:" part of a root such as "C:\", which is the DeviceID form
                    // Win32_LogicalDisk uses; a shorter root such as "/" has no such part.
                    if (drive.Length < 2)
                        continue;
                    string DriveTemplate = "" + drive[0] + drive[1];
                    string PNPDeviceID = pnpSearch.GetPNPDeviceID(DriveTemplate);
                    if (PNPDeviceID != null)
                    {
                        PNPDeviceID = PNPDeviceID.Replace('\\', '#').ToLowerInvariant();

                        // A drive counts as a device if its normalized ID contains either the
                        // fixed fragment or the one built from the Customized settings.
                        if (PNPDeviceID.Contains("disk&ven_k&a&prod_cap-view&rev_0316") ||
                            PNPDeviceID.Contains(GetExpectedPNPString()))
                        {
                            bool Found = false;
                            foreach (CAPViewDevice device in PresentDevices)
                            {
                                if (device.IsDevice(PNPDeviceID))
                                {
                                    DevicesPresent.Add(device);
                                    Found = true;
                                    break;
                                }
                            }
                            if (!Found)
                            {
                                CAPViewDevice nd = new CAPViewDevice(PNPDeviceID);
                                DevicesPresent.Add(nd);
                                if (DetectionHandlers != null)
                                    DetectionHandlers(nd);
                            }
                        }
                    }
                }

                // Clear and AddRange run inside the same lock, so no other lock holder sees the
                // empty list between them.
                PresentDevices.Clear();
                PresentDevices.AddRange(DevicesPresent);
            }
			return DevicesPresent;
		}

        #region Event Handling

        /// <summary>
        /// The five handler fields back custom event accessors. MethodImpl Synchronized locks the
        /// instance for each add and remove, so concurrent subscriptions do not lose delegates. The
        /// sites that raise the events read the fields directly.
        /// </summary>
        private CAPViewEventHandler DetectionHandlers = null;
        public event CAPViewEventHandler DetectionEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                DetectionHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                DetectionHandlers -= value;
            }
        }

        private CAPViewEventHandler StallHandlers = null;
        public event CAPViewEventHandler StallEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                StallHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                StallHandlers -= value;
            }
        }

        private CAPViewEventHandler InsertionHandlers = null;
        public event CAPViewEventHandler InsertionEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                InsertionHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                InsertionHandlers -= value;
            }
        }

        private CAPViewEventHandler RemovalHandlers = null;
        public event CAPViewEventHandler RemovalEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                RemovalHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                RemovalHandlers -= value;
            }
        }

        private CAPViewErrorHandler ErrorHandlers = null;
        public event CAPViewErrorHandler ErrorEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ErrorHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ErrorHandlers -= value;
            }
        }

        public delegate void CAPViewEventHandler(CAPViewDevice Device);
        public delegate void CAPViewErrorHandler(Exception Error);

        #endregion

        #region Monitor Operation

        /// <summary>
        /// Closing is the stop flag the worker loop checks. Stop sets it and then joins the thread.
        /// </summary>
        private ManagementEventWatcher DiskWatcher;
        private Thread LogicalMonitorThread;
        private bool Closing = false;

        /// <summary>
        /// FindDevices runs first to fill PresentDevices from drives already mounted; the WMI
        /// watcher and the worker thread then keep that list up to date. The query asks WMI for
        /// create, modify and delete events on Win32_DiskDrive, polled within a one-second
        /// interval.
        /// </summary>
        public void Start()
		{
            FindDevices();

            WqlEventQuery DiskQuery = new WqlEventQuery();
            DiskQuery.EventClassName = "__InstanceOperationEvent";
            DiskQuery.WithinInterval = new TimeSpan(0, 0, 1);
            DiskQuery.Condition = "TargetInstance ISA 'Win32_DiskDrive'";

            DiskWatcher = new ManagementEventWatcher(DiskQuery);
            DiskWatcher.EventArrived += new EventArrivedEventHandler(OnDiskEvent);
            DiskWatcher.Start();

            // Closing is reset before the thread starts, so a Start after Stop runs a new loop.
            Closing = false;
            LogicalMonitorThread = new Thread(LogicalMonitorWorkerThread);
            LogicalMonitorThread.Start();
		}

		/// <summary>
		/// Dispose does not suppress finalization, so the finalizer calls Stop again later; by then
		/// both fields are null and it does nothing.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

        private CPU CPUStop = new CPU("USBInterface.Stop()");
		/// <summary>
		/// Joins the worker first. The thread sees Closing at the top of its loop, so it can finish
		/// at most one more pass. The watcher is stopped next. Nulling both fields makes repeated
		/// Stop calls do nothing more.
		/// </summary>
		public void Stop()
		{
            using (Section sStop = new Section(CPUStop))
            {
                Closing = true;
                if (LogicalMonitorThread != null)
                {
                    LogicalMonitorThread.Join();
                    LogicalMonitorThread = null;
                }
                if (DiskWatcher != null)
                {
                    DiskWatcher.Stop();
                    DiskWatcher = null;
                }
            }
		}

		~USBInterface()
		{
			Stop();
		}

        private CPU CPUDiskEvent = new CPU("USBInterface.OnDiskEvent");
		/// <summary>
		/// Runs on a WMI callback thread for each disk-drive event. It first reads Model,
		/// PNPDeviceID and CreationClassName from the event's TargetInstance and returns quietly
		/// for any event that lacks them or is not the product's disk. Creation and modification
		/// add or update a device, and deletion removes it. Every exception is wrapped with a
		/// message naming its stage and passed to ErrorEvent instead of being thrown back into the
		/// watcher.
		/// </summary>
		private void OnDiskEvent(object sender, EventArrivedEventArgs e)
        {
            using (Section sDiskEvent = new Section(CPUDiskEvent))
            {
                try
                {
                    if (e == null)
                        throw new ArgumentException();

                    #region Parsing

                    ManagementBaseObject eo = e.NewEvent;
                    ManagementBaseObject mo = null;
                    String Model = "Unidentified";
                    String PNPDeviceID = "Unidentified";
                    String CreationClassName = "Unidentified";
                    bool OK;
                    try
                    {
                        if (eo == null)
                            return;
                        if (eo["TargetInstance"] == null || !(eo["TargetInstance"] is ManagementBaseObject))
                            return;
                        // If a property read throws, mo is cleared and the check below runs on the
                        // values read so far. CreationClassName is read last and its default is
                        // not "Win32_DiskDrive", so any throw here ends in a failed check and a
                        // quiet return.
                        try
                        {
                            mo = (eo["TargetInstance"] as ManagementBaseObject);

                            if (mo["Model"] == null)
                                return;
                            Model = (String)mo["Model"];

                            if (!(mo["PNPDeviceID"] is String))
                                return;
                            PNPDeviceID = ((String)mo["PNPDeviceID"]).Replace('\\', '#').ToLowerInvariant();

                            if (!(mo["CreationClassName"] is String))
                                return;
                            CreationClassName = (String)mo["CreationClassName"];
                        }
                        catch (Exception)
                        {
                            mo = null;
                        }

                        // Accepts the model string set in Customized, or any model containing
                        // "CAP-View USB", and only for Win32_DiskDrive instances.
                        OK = ((Model == Customized.USBModel || Model.Contains("CAP-View USB")) &&
                            CreationClassName == "Win32_DiskDrive");
                        if (!OK)
                            return;
                    }
                    catch (Exception X)
                    {
                        throw new Exception("While identifying/parsing device information: " + X.Message, X);
                    }
                    #endregion

                    #region Instance Creation/Modification

                    // A modification event takes the same path as creation, so a device first seen
                    // through a change is still created, and a repeated event only refreshes
                    // LogicalDrive. InsertionEvent fires only when LogicalReady turns true, with
                    // the lock held. If the letter is not known yet, the worker thread keeps
                    // looking for it.
                    if (eo.ClassPath.ClassName == "__InstanceCreationEvent" ||
                        eo.ClassPath.ClassName == "__InstanceModificationEvent")
                    {
                        try
                        {
                            CAPViewDevice device = null;
                            lock (PresentDevices)
                            {
                                foreach (CAPViewDevice d in PresentDevices)
                                {
                                    if (d.IsDevice(PNPDeviceID))
                                    {
                                        device = d;
                                        break;
                                    }
                                }
                                if (device == null)
                                {
                                    device = new CAPViewDevice(PNPDeviceID);
                                    PresentDevices.Add(device);
                                    if (DetectionHandlers != null)
                                        DetectionHandlers(device);
                                }

                                // GetDrive runs a WMI query while the lock is held, so the worker
                                // thread and FindDevices wait for it.
                                String LogicalDrive = GetDrive(PNPDeviceID);

                                if (LogicalDrive != null)
                                {
                                    device.LogicalDrive = LogicalDrive;
                                    if (!device.LogicalReady)
                                    {
                                        device.LogicalReady = true;
                                        if (InsertionHandlers != null)
                                            InsertionHandlers(device);
                                    }
                                }
                            }
                        }
                        catch (Exception X)
                        {
                            throw new Exception("During device instance creation processing: " + X.Message, X);
                        }
                    }
                    #endregion

                    #region Instance Deletion
                    // The device is removed under the lock, but RemovalEvent is raised after the
                    // lock is released. A deletion for a device not in the list raises nothing.
                    if (eo.ClassPath.ClassName == "__InstanceDeletionEvent")
                    {
                        try
                        {
                            CAPViewDevice device = null;
                            lock (PresentDevices)
                            {
                                foreach (CAPViewDevice d in PresentDevices)
                                {
                                    if (d.IsDevice(PNPDeviceID))
                                    {
                                        device = d;
                                        break;
                                    }
                                }
                                if (device != null)
                                {
                                    device.LogicalReady = false;
                                    PresentDevices.Remove(device);
                                }
                            }
                            if (device != null)
                            {
                                if (RemovalHandlers != null)
                                    RemovalHandlers(device);
                            }
                        }
                        catch (Exception X)
                        {
                            throw new Exception("During device removal processing: " + X.Message, X);
                        }
                    }
                    #endregion
                }
                catch (Exception X)
                {
                    if (ErrorHandlers != null)
                        ErrorHandlers(X);
                }
            }
        }

        private CPU CPUWorkerThread = new CPU("USBInterface.LogicalMonitorWorkerThread");
        private CPU CPULockAcq = new CPU("USBInterface.LogicalMonitorWorkerThread.Lock Acquisition");
        private CPU CPUPerEntry = new CPU("USBInterface.LogicalMonitorWorkerThread.Per Entry");

        /// <summary>
        /// Timeouts for the worker loop, compared with CIUtility.ElapsedTicks of a device's
        /// CreationTime or LastScan. LastScan is set from Environment.TickCount, which counts
        /// milliseconds.
        /// </summary>
        public int StallTimeout = 20000;
        public int CleanupTimeout = 60000;
        public int ScanTime = 5000;

        private static CPU CPUFindDevices = new CPU("CAPViewInterface.FindDevices()");
        /// <summary>
        /// Static, so all instances share it. It is also the lock object that guards it in
        /// FindDevices, OnDiskEvent, the worker and the XML snapshot.
        /// </summary>
        private static List<CAPViewDevice> PresentDevices = new List<CAPViewDevice>();

        /// <summary>
        /// Polls about every 75 ms. In each pass, while holding the lock, it looks only at devices
        /// whose drive letter is not yet known. Any exception ends the loop after it is reported to
        /// ErrorEvent; the thread is not restarted here.
        /// </summary>
        private void LogicalMonitorWorkerThread()
        {
            try
            {
                while (!Closing)
                {
                    CPUWorkerThread.End();
                    Thread.Sleep(75);
                    CPUWorkerThread.Start();

                    CPULockAcq.Start();
                    lock (PresentDevices)
                    {
                        CPULockAcq.End();
                        for (int i = 0; i < PresentDevices.Count; i++)
                        {
                            using (Section sPerEntry = new Section(CPUPerEntry))
                            {
                                CAPViewDevice d = PresentDevices[i];
                                // Timing for a device that never gets a letter, with the defaults:
                                // StallEvent fires once when the elapsed time passes StallTimeout
                                // (20000), guarded by the Stalled flag. At CleanupTimeout (60000)
                                // the device is removed with no RemovalEvent.
                                if (!d.LogicalReady)
                                {
                                    if (!d.Stalled)
                                    {
                                        if (CIUtility.ElapsedTicks(d.CreationTime) > StallTimeout)
                                        {
                                            d.Stalled = true;
                                            if (StallHandlers != null)
                                                StallHandlers(d);
                                        }
                                    }

                                    if (CIUtility.ElapsedTicks(d.CreationTime) > CleanupTimeout)
                                    {
                                        // RemoveAt(i--) steps the index back so the loop's i++
                                        // lands on the element that moved into slot i. For a list
                                        // [a, b, c], removing b at i=1 leaves i at 1 for c on the
                                        // next pass.
                                        PresentDevices.RemoveAt(i--);
                                        continue;
                                    }

                                    // The WMI lookup runs on every pass. The content probe runs at
                                    // most once per ScanTime (5000), tracked through LastScan,
                                    // since it lists every drive letter from D to Z.
                                    String LogicalDrive = GetDrive(d.PNPDeviceID);
                                    if (LogicalDrive != null)
                                    {
                                        d.LogicalDrive = LogicalDrive;
                                        d.LogicalReady = true;
                                        if (InsertionHandlers != null)
                                            InsertionHandlers(d);
                                    }
                                    else
                                    if (CIUtility.ElapsedTicks(d.LastScan) > ScanTime)
                                    {
                                        d.LastScan = Environment.TickCount;
                                        if ((LogicalDrive = BruteForceDriveSearch(d)) != null)
                                        {
                                            d.LogicalDrive = LogicalDrive;
                                            d.LogicalReady = true;
                                            if (InsertionHandlers != null)
                                                InsertionHandlers(d);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception X)
            {
                if (ErrorHandlers != null)
                    ErrorHandlers(X);
            }
        }

        /// <summary>
        /// Finds a drive by its contents rather than by its hardware ID. It returns the first
        /// letter from D: to Z: that has a Software folder with a DeviceInfo.xml that passes
        /// ValidDeviceCode, or a Ralvonia folder with a Config.xml. A and B are never checked. An
        /// unreadable or missing drive throws, and the catch moves on to the next letter.
        /// </summary>
        private string BruteForceDriveSearch(CAPViewDevice bd)
        {
            for (char current = 'D'; current <= 'Z'; current++)
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(current + ":\\");
                    DirectoryInfo[] directories = di.GetDirectories();

                    foreach (DirectoryInfo directoryInfo in directories)
                    {
                        // The first Software or Ralvonia folder found on a drive decides that
                        // drive. If its expected file is missing or rejected, break skips the
                        // drive's other folders and the search moves to the next letter.
                        if (directoryInfo.Name == "Software")
                        {
                            if (!File.Exists(directoryInfo.FullName + "\\DeviceInfo.xml") ||
                                !ValidDeviceCode(directoryInfo.FullName + "\\DeviceInfo.xml"))
                            {
                                break;
                            }

                            return (current + ":");
                        }
                        else if (directoryInfo.Name == "Ralvonia")
                        {
                            if (!File.Exists(directoryInfo.FullName + "\\Config.xml"))
                                break;

                            return (current + ":");
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Reads the first Configuration element that has a device-code attribute. It accepts when
        /// the code is 0, when Customized.ManufacturerID is 0, or when the two match:
        /// device-code="7" passes with ID 7 or 0 and fails with 8. A file that cannot be loaded,
        /// has no such attribute, or holds a code that is not an integer is accepted, because every
        /// failure falls through to return true.
        /// </summary>
        private bool ValidDeviceCode(string DeviceInfoPath)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(DeviceInfoPath);
                XmlNodeList nodes = document.GetElementsByTagName("Configuration");

                foreach (XmlNode node in nodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null)
                    {
                        XmlAttribute attribute = element.Attributes["device-code"];
                        if (attribute != null)
                        {
                            int DeviceCode = int.Parse(attribute.Value);
                            return (DeviceCode == 0 || Customized.ManufacturerID == 0
                                || (DeviceCode == Customized.ManufacturerID));
                        }
                    }
                }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// True when both strings are short drive roots on the same letter, compared without case,
        /// so "c:\" and "C:" match. Only A must have a colon at index 1. Either string being longer
        /// than three characters, as with "C:\dir", gives false.
        /// </summary>
        private bool IsSameRoots(string A, string B)
        {
            if (A.Length < 2 || B.Length < 2)
                return false;

            if (A.Length > 3 || B.Length > 3)
                return false;

            if (A[1] != ':')
                return false;

            return (Char.ToLowerInvariant(A[0]) == Char.ToLowerInvariant(B[0]));
        }

        #endregion

        #region PNP Search

        /// <summary>
        /// Looks up the PNP device ID behind a drive letter, using the Win32_DiskDrive instances
        /// the constructor fetched once.
        /// </summary>
        public class PNPSearch
        {
            private ManagementClass   DiskDriveClass;
            private ManagementObjectCollection DiskDrives;

            /// <summary>
            /// Accepts "E:" or "E:\" and trims the latter to two characters for the
            /// Win32_LogicalDisk key. It walks from the logical disk to its partitions to their
            /// disk drives, then finds the same DeviceID among the cached drives to read
            /// PnPDeviceID. Any WMI failure, including an unknown drive letter, gives null.
            /// </summary>
            public string GetPNPDeviceID(string Drive)
            {
                try
                {
                    if (Drive.Contains("\\") && Drive.Length >= 3)
                        Drive = "" + Drive[0] + Drive[1];

                    ManagementObject logicalDisk =
                    new ManagementObject("Win32_LogicalDisk.DeviceID='" + Drive + "'");
                    ManagementObjectCollection partitions = logicalDisk.GetRelated("Win32_DiskPartition");

                    foreach (ManagementObject  partition in partitions)
                    {
                        ManagementObjectCollection drives = partition.GetRelated("Win32_DiskDrive");

                        foreach (ManagementObject drive in drives)
                        {
                            foreach (ManagementObject diskDrive in DiskDrives)
                            {
                                if (diskDrive["DeviceID"].ToString() == drive["DeviceID"].ToString())
                                    return diskDrive["PnPDeviceID"].ToString();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                return null;
            }

            /// <summary>
            /// Tries the drive query up to three times and sleeps 2.5 s after each failure. If all
            /// three fail it throws the first error, so the caller can wait about 7.5 s before
            /// seeing the exception.
            /// </summary>
            public PNPSearch()
            {
                Exception FirstError = null;
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        DiskDriveClass = new ManagementClass("Win32_DiskDrive");
                        DiskDrives = DiskDriveClass.GetInstances();
                    }
                    catch (Exception X)
                    {
                        if (FirstError == null)
                            FirstError = X;
                        Thread.Sleep(2500);
                        continue;
                    }
                    return;
                }
                throw FirstError;
            }
        }

        #endregion
    }
}
