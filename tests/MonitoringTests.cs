/*
 * Integration tests for USBInterface's device monitoring, run inside a StandInMachine whose disk
 * table file is what the monitor observes here. Each monitoring test subscribes a Recorder to the
 * monitor's events, starts monitoring, edits the table through AddDisk or the Table property, and
 * polls with WaitUntil until the expected event appears before checking the exact event sequence
 * and the device's state. The last test calls the static WMI lookups and the XML export directly,
 * without starting monitoring. The StandInMachine is opened first in each using block, so the
 * monitor is disposed before the machine's directory is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml;
using CAPViewInterface;
using Xunit;

namespace Tests
{
    public class MonitoringTests
    {
        /// <summary>
        /// Keeps each event's name in arrival order and the most recent non-null device, so a test
        /// can assert the full sequence and inspect that device afterwards.
        /// </summary>
        private class Recorder
        {
            /// <summary>
            /// Guarded by a lock in Add and Saw, since the handlers and the polling test may run on
            /// different threads.
            /// </summary>
            public readonly List<string> Events = new List<string>();
            public CAPViewDevice Device;

            public Recorder(USBInterface Monitoring)
            {
                Monitoring.DetectionEvent += d => Add("detected", d);
                Monitoring.InsertionEvent += d => Add("inserted " + d.LogicalDrive, d);
                Monitoring.StallEvent += d => Add("stalled", d);
                Monitoring.RemovalEvent += d => Add("removed", d);
                // Error events carry an exception rather than a device, so they pass null and
                // leave Device unchanged.
                Monitoring.ErrorEvent += e => Add("error " + e.Message, null);
            }

            private void Add(string Event, CAPViewDevice d)
            {
                lock (Events)
                {
                    Events.Add(Event);
                    // Keeps the earlier device when d is null, so a later error does not erase the
                    // device under test.
                    Device = d ?? Device;
                }
            }

            public bool Saw(string Event)
            {
                lock (Events)
                    return Events.Contains(Event);
            }
        }

        [Fact]
        public void CameraAttachedAndRemoved()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                Recorder r = new Recorder(Monitoring);
                // With an empty table and monitoring not yet started, no devices are found.
                Assert.Empty(Monitoring.FindDevices());
                Monitoring.Start();
                // A non-camera disk is added first; the exact list asserted below holds only the
                // camera's two events, so this disk must raise none.
                Machine.AddDisk("F:", @"USBSTOR\DISK&VEN_OTHER&PROD_STICK&REV_1\1&0", "Other USB Device");
                Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                StandInMachine.WaitUntil(() => r.Saw("inserted E:"));
                Assert.Equal(new[] { "detected", "inserted E:" }, r.Events);
                Assert.True(r.Device.IsReady);
                // The reported ID is the table's ID lowercased with backslashes turned into #.
                Assert.Equal(@"usbstor#disk&ven_k&a&prod_cap-view&rev_0316#3e1900061aa4&0", r.Device.PNPDeviceID);

                XmlDocument Doc = new XmlDocument();
                // Only the camera is listed, with its letter and a ready flag written as the
                // string true.
                XmlElement Present = Monitoring.EnumeratePresentDevicesToXml(Doc);
                Assert.Single(Present.ChildNodes);
                Assert.Equal("E:", ((XmlElement)Present.FirstChild).GetAttribute("LogicalDrive"));
                Assert.Equal("true", ((XmlElement)Present.FirstChild).GetAttribute("LogicalReady"));

                // Rewriting the table with only the other disk takes the camera away, which must
                // raise removed and mark the device not ready.
                StandInMachine.Table = "F:\t" + @"USBSTOR\DISK&VEN_OTHER&PROD_STICK&REV_1\1&0" + "\tOther USB Device\n";
                StandInMachine.WaitUntil(() => r.Saw("removed"));
                Assert.False(r.Device.IsReady);
                Assert.Empty(Monitoring.EnumeratePresentDevicesToXml(Doc).ChildNodes);
            }
        }

        [Fact]
        public void DiskWithoutLetterStallsThenBecomesReady()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                Recorder r = new Recorder(Monitoring);
                // A stall timeout of 300 ms makes a disk with no drive letter raise stalled well
                // within the wait limit.
                Monitoring.StallTimeout = 300;
                Monitoring.Start();
                // A drive column of "-" is a disk with no letter; the later Replace gives it one.
                Machine.AddDisk("-", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                StandInMachine.WaitUntil(() => r.Saw("stalled"));
                Assert.False(r.Device.IsReady);

                // Giving the disk a letter turns the stalled device into an inserted one, after
                // detected and stalled in that order.
                StandInMachine.Table = StandInMachine.Table.Replace("-\t", "E:\t");
                StandInMachine.WaitUntil(() => r.Saw("inserted E:"));
                Assert.Equal(new[] { "detected", "stalled", "inserted E:" }, r.Events);
            }
        }

        [Fact]
        public void DiskWithoutLetterFoundByItsContentsOrDropped()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                Recorder r = new Recorder(Monitoring);
                // Short scan and cleanup times let both the dropping of the letterless disk and
                // the later search for a letter finish within the ten-second wait.
                Monitoring.ScanTime = 100;
                Monitoring.CleanupTimeout = 2500;
                Monitoring.Start();
                Machine.AddDisk("-", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                StandInMachine.WaitUntil(() => r.Saw("detected"));
                XmlDocument Doc = new XmlDocument();
                // The device leaves the present list without any removed event, so dropping a
                // letterless disk is not reported as a removal.
                StandInMachine.WaitUntil(() => Monitoring.EnumeratePresentDevicesToXml(Doc).ChildNodes.Count == 0);
                Assert.False(r.Saw("removed"));

                // The drive G:\ holds the older folder layout, Ralvonia\Config.xml.
                Directory.CreateDirectory(@"G:\/Ralvonia");
                File.WriteAllText(@"G:\/Ralvonia\Config.xml", "<Config/>");
                // Clearing the table and changing the instance ID makes the monitor treat the
                // second disk as a new device rather than the dropped one.
                StandInMachine.Table = "";
                Machine.AddDisk("-", StandInMachine.CameraPNP.Replace("3E19", "4E19"), StandInMachine.CameraModel);
                // The table gives no letter, so G: can only come from the folder written there.
                StandInMachine.WaitUntil(() => r.Saw("inserted G:"));
            }
        }

        [Fact]
        public void WMILookUps()
        {
            using (StandInMachine Machine = new StandInMachine())
            {
                Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                // Both the backslash form and the lowercase # form of the ID find the same drive.
                Assert.Equal("E:", USBInterface.GetDrive(StandInMachine.CameraPNP));
                Assert.Equal("E:", USBInterface.GetDrive(StandInMachine.CameraPNP.Replace('\\', '#').ToLowerInvariant()));
                // Unknown IDs give null instead of throwing.
                Assert.Null(USBInterface.GetDrive(@"USBSTOR\NONE"));
                Assert.Equal(@"\\.\PHYSICALDRIVE1", USBInterface.GetPhysicalDrive(StandInMachine.CameraPNP));
                Assert.Null(USBInterface.GetPhysicalDrive(@"USBSTOR\NONE"));

                ManagementClass Disks = new ManagementClass("Win32_DiskDrive");
                XmlDocument Doc = new XmlDocument();
                // The export describes the class's properties and each instance with its own
                // properties and related objects, so the disk's partition shows up under Related.
                XmlElement Xml = USBInterface.EnumerateToXml(Doc, Disks);
                Assert.Equal("Management-Class", Xml.Name);
                Assert.NotNull(Xml.SelectSingleNode("Properties/Property[@Name='PNPDeviceID']"));
                XmlElement Instance = (XmlElement)Xml.SelectSingleNode("Instances/Management-Object");
                Assert.Equal("Win32_DiskDrive", Instance.GetAttribute("Class"));
                Assert.Equal(StandInMachine.CameraModel, Instance.SelectSingleNode("Properties/Property[@Name='Model']").InnerText);
                Assert.Equal("Win32_DiskPartition", ((XmlElement)Instance.SelectSingleNode("Related/Management-Object")).GetAttribute("Class"));

                foreach (ManagementObject Disk in Disks.GetInstances())
                {
                    Assert.Equal(StandInMachine.CameraModel, USBInterface.GetWMIProperty(Disk, "Model"));
                    // A property the object lacks gives null instead of an exception.
                    Assert.Null(USBInterface.GetWMIProperty(Disk, "NoSuchProperty"));
                }
            }
        }
    }
}
