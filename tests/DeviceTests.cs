using System;
using System.IO;
using System.Threading;
using System.Xml;
using CAPViewInterface;
using Xunit;

namespace Tests
{
    /// <summary>The camera as the library sees it, through the Windows API and camera stand-ins.</summary>
    public class DeviceTests
    {
        /// <summary>Starts monitoring and returns the camera once it is ready.</summary>
        private static CAPViewDevice Attach(USBInterface Monitoring, Action Plug)
        {
            // The handler only records the device, and WaitUntil on this thread polls until one
            // arrives; if several are inserted, the last one is kept.
            CAPViewDevice Device = null;
            Monitoring.InsertionEvent += d => Device = d;
            Monitoring.Start();
            Plug();
            StandInMachine.WaitUntil(() => Device != null);
            return Device;
        }

        [Fact]
        public void EjectRemovesTheCamera()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Removed = null;
                Monitoring.RemovalEvent += d => Removed = d;
                CAPViewDevice Device = Attach(Monitoring, Machine.PlugCamera);
                Device.Eject(false);
                // The camera's line is already gone when Eject returns, but the removal event
                // comes later, so the test waits for it and checks that it reports the same device
                // object.
                Assert.Equal("", StandInMachine.Table);
                StandInMachine.WaitUntil(() => Removed == Device);
            }
        }

        [Fact]
        public void EjectOfABusyCameraIsVetoed()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Device = Attach(Monitoring, () => Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel, "\tbusy"));
                Exception Veto = Assert.Throws<Exception>(() => Device.Eject(false));
                // The busy column makes the eject fail with an OutstandingOpen veto that names the
                // removable-media instance, and the disk stays in the table.
                Assert.Equal(UsbEject.Native.VetoToMessage(UsbEject.Native.PNP_VETO_TYPE.OutstandingOpen, @"STORAGE\REMOVABLEMEDIA\3E1900061AA4&0&RM"), Veto.Message);
                Assert.Contains("busy", StandInMachine.Table);

                StandInMachine.Table = "";
                // With the line gone the device can no longer be found, so Eject fails with this
                // message instead of a veto.
                Assert.Equal("Unable to locate device instance handle.", Assert.Throws<Exception>(() => Device.Eject(false)).Message);
            }
        }

        [Fact]
        public void SystemDiagnostics()
        {
            using (StandInMachine Machine = new StandInMachine())
            {
                Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                XmlDocument Doc = new XmlDocument();
                // No monitor is needed here: enumeration reads the machine directly, and the
                // checks walk the tree from Volume-Device-Class through USB-Volume to its
                // removable device and its disk.
                XmlElement Xml = USBInterface.EnumerateSystemToXml(Doc);
                Assert.Equal("Volume-Device-Class", Xml.Name);
                Assert.Equal("53f5630d-b6bf-11d0-94f2-00a0c91efb8b", Xml.GetAttribute("GUID"));
                XmlElement Volume = (XmlElement)Xml.SelectSingleNode("USB-Volume");
                Assert.Equal("Volume", Volume.GetAttribute("class"));
                Assert.Equal("Generic volume", Volume.GetAttribute("description"));
                Assert.Equal("E:", Volume.GetAttribute("volume-logical-drive"));
                Assert.StartsWith(@"\\?\Volume{", Volume.GetAttribute("volume-name"));
                XmlElement Removable = (XmlElement)Volume.SelectSingleNode("Removable-Devices/USB-Device");
                Assert.Equal("USB", Removable.GetAttribute("class"));
                Assert.Equal("Removable", Removable.GetAttribute("capabilities"));
                Assert.Equal("Container is removable.", Removable.InnerText);
                XmlElement Disk = (XmlElement)Volume.SelectSingleNode("Disks/USB-Device");
                Assert.Equal("DiskDrive", Disk.GetAttribute("class"));
                Assert.Equal(StandInMachine.CameraModel, Disk.GetAttribute("friendly-name"));

                Assert.Equal("Path-Mapping", USBInterface.EnumeratePathMappings(Doc).Name);
                // Passes as long as HandleSystemErrors does not throw.
                USBInterface.HandleSystemErrors();
            }
        }

        [Fact]
        public void CommandsAreAnsweredByTheCamera()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Device = Attach(Monitoring, Machine.PlugCamera);
                using (USBCommandManager Channel = Device.OpenChannel())
                {
                    int Waits = 0;
                    // Counts WaitingEvent while Execute waits, so Waits above zero shows that the
                    // reply was not there at once.
                    Channel.WaitingEvent += () => Waits++;
                    Assert.False(Channel.WriteOnly);
                    Channel.Execute("<hide-cdrom/>");
                    Assert.True(Waits > 0);
                    // Ids rise with each message on the channel: hide-cdrom is answered as 3 and
                    // the next command as 4.
                    Assert.Equal("<CAPView-Response id=\"3\"><success/></CAPView-Response>", Channel.RetrieveMessage());

                    XmlElement Response = Channel.ExecuteWithResponse("<clear/>");
                    Assert.Equal("4", Response.GetAttribute("id"));
                    Assert.Equal("success", Response.FirstChild.Name);

                    Assert.Equal("Unknown command 'reboot'.", Assert.Throws<CAPViewException>(() => Channel.ExecuteWithResponse("<reboot/>")).Message);
                    // An error reply from the camera becomes a CAPViewException carrying its
                    // message, from Execute as well as from ExecuteWithResponse.
                    Assert.Equal("Cannot read the time 'noon'.", Assert.Throws<CAPViewException>(() => Channel.Execute("<set-clock to=\"noon\"/>")).Message);
                }
                Assert.Contains("<clear id=\"1\"/>", File.ReadAllText("E:.log"));
            }
        }

        [Fact]
        public void ChannelWithoutRawVolumeIsWriteOnly()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Device = Attach(Monitoring, () =>
                {
                    // Only the folder and the table line are made, with no raw volume, so the
                    // channel is write-only: nothing can be read back, and the command stays
                    // unread in Command.xml.
                    Directory.CreateDirectory(@"E:\Software");
                    Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                });
                using (USBCommandManager Channel = Device.OpenChannel())
                {
                    Assert.True(Channel.WriteOnly);
                    Assert.Null(Channel.RetrieveMessage());
                    Assert.Throws<Exception>(() => Channel.ExecuteWithResponse("<clear/>"));
                }
                Assert.Contains("<clear id=\"2\"/>", File.ReadAllText(@"E:\Software\Command.xml"));
            }
        }

        [Fact]
        public void SendMessageFoldersLimitsAndRetries()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Device = Attach(Monitoring, Machine.PlugCamera);

                // A 450-character message is refused with ArgumentException before anything is
                // written.
                Assert.Throws<ArgumentException>(() => Device.SendMessage(new string('x', 450)));

                Directory.Delete(@"E:\Software");
                string Missing = Assert.Throws<Exception>(() => Device.SendMessage("<clear/>")).Message;
                // With neither folder present, the failure names the older Bullard folder.
                Assert.Equal(@"The directory 'E:\Bullard' does not exist - unable to communicate with device.", Missing);

                Directory.CreateDirectory(@"E:\Bullard");
                using (USBCommandManager Channel = Device.OpenChannel())
                {
                    Channel.Execute("<hide-cdrom/>");
                    // Through the Bullard folder, the reply uses the older response element, and
                    // the log shows the older message element.
                    Assert.Equal("<Ralvonia-Scene-Catcher-Response id=\"3\"><success/></Ralvonia-Scene-Catcher-Response>", Channel.RetrieveMessage());
                }
                Assert.Contains("<Ralvonia-Scene-Catcher-Message", File.ReadAllText("E:.log"));

                Directory.Delete(@"E:\Bullard");
                Device.SendTimeout = 5000;
                // SendTimeout gives SendMessage 5000 ms in which to retry, so the folder created
                // 500 ms later on another thread still lets the message through.
                new Thread(() => { Thread.Sleep(500); Directory.CreateDirectory(@"E:\Software"); }).Start();
                Device.SendMessage("<command id=\"9\"><clear/></command>");
                StandInMachine.WaitUntil(() => File.ReadAllText("E:.log").Contains("<command id=\"9\">"));
            }
        }

        [Fact]
        public void SendMessageBeforeTheDeviceIsReady()
        {
            using (StandInMachine Machine = new StandInMachine())
            using (USBInterface Monitoring = new USBInterface())
            {
                CAPViewDevice Device = null;
                Monitoring.DetectionEvent += d => Device = d;
                Monitoring.Start();
                // A "-" drive makes a disk without a letter: DetectionEvent reports the device,
                // but it cannot send or open a channel yet.
                Machine.AddDisk("-", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                StandInMachine.WaitUntil(() => Device != null);
                Assert.Equal("Cannot send a message until the device is ready.", Assert.Throws<Exception>(() => Device.SendMessage("<clear/>")).Message);
                Assert.Throws<Exception>(() => Device.OpenChannel());

                Assert.Null(Device.LogicalDrive);
                StandInMachine.Table = StandInMachine.Table.Replace("-\t", "E:\t");
                // After the line gets a letter, RefreshDrive reads it again, so LogicalDrive
                // changes from null to E:.
                Device.RefreshDrive();
                Assert.Equal("E:", Device.LogicalDrive);
            }
        }
    }
}
