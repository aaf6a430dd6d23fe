/*
 * Drives the tray program's MainForm end to end inside a StandInMachine, calling its private
 * handlers and reading its private fields through reflection. Each test builds a Tray, which shows
 * the form, then triggers menu items or handlers and checks the menu state, the newest balloon
 * text, the text of any message box, the camera's command log and files on the drive. Message
 * boxes are modal, so AnswerMessageBox closes them from a timer while the action is still running.
 * Tray's Dispose exits the program if the test did not, hides the tray icon, disposes every open
 * form, stops monitoring and only then disposes the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CAPView_Management;
using CAPViewInterface;
using Xunit;

namespace Tests
{
    /// <summary>The tray program's jobs, through MainForm in a stand-in machine under Xvfb.</summary>
    public class TrayTests
    {
        /// <summary>
        /// Flags for private instance members, used both on MainForm and on the framework's message
        /// box form.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>The program started in a fresh stand-in machine, and ended afterwards.</summary>
        private sealed class Tray : IDisposable
        {
            /// <summary>
            /// Field initializers run in order, so the fresh working directory is current before
            /// MainForm is constructed.
            /// </summary>
            public readonly StandInMachine Machine = new StandInMachine();
            public readonly MainForm Form = new MainForm();

            public Tray()
            {
                // The tests expect the menu, monitoring and timer to be in place once the form is
                // shown.
                Form.Show();
            }

            public T Get<T>(string Field)
            {
                // A wrong field name makes GetField return null, so the call throws instead of
                // returning a default.
                return (T)typeof(MainForm).GetField(Field, Private).GetValue(Form);
            }

            public object Call(string Method, params object[] Arguments)
            {
                try
                {
                    // DeclaredOnly restricts the lookup to MainForm's own methods; a handler's
                    // exception is unwrapped from TargetInvocationException so tests see its real
                    // type.
                    return typeof(MainForm).GetMethod(Method, Private | BindingFlags.DeclaredOnly).Invoke(Form, Arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }

            public void Click(string Handler)
            {
                // Handlers receive the Tray as sender and empty event args.
                Call(Handler, this, EventArgs.Empty);
            }

            public Menu.MenuItemCollection Menu
            {
                get { return Get<ContextMenu>("TrayMenu").MenuItems; }
            }

            /// <summary>The text of the newest balloon shown by the tray icon.</summary>
            public string LastBalloon
            {
                get
                {
                    // The newest BalloonWindow among open forms is taken as the last balloon; null
                    // when none has been shown.
                    Form Balloon = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow");
                    return Balloon == null ? null : Balloon.Text;
                }
            }

            /// <summary>Runs Action while a timer answers the message box that it shows; returns its caption and text.</summary>
            public static string AnswerMessageBox(Action Action)
            {
                string Seen = null;
                // The timer ticks on the test thread, and it fires while Action is blocked because
                // a modal message box runs its own message loop.
                using (Timer Answer = new Timer { Interval = 100 })
                {
                    Answer.Tick += delegate
                    {
                        Form Box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                        if (Box == null)
                            return;
                        // Reads the box's private msgbox_text field to give "caption: text"; if no
                        // box opens, Seen stays null.
                        Seen = Box.Text + ": " + Box.GetType().GetField("msgbox_text", Private).GetValue(Box);
                        Box.Close();
                    };
                    Answer.Start();
                    Action();
                }
                return Seen;
            }

            /// <summary>Plugs the camera and waits until the program has set it up.</summary>
            public void PlugCamera()
            {
                Machine.PlugCamera();
                // Devices fills only after the program has finished setting up the camera, so this
                // waits for setup and not just insertion.
                StandInMachine.WaitUntil(() => Devices.Count == 1);
            }

            public List<CAPViewDevice> Devices
            {
                get { return Get<List<CAPViewDevice>>("Devices"); }
            }

            public bool[] DeviceItemsEnabled
            {
                // Items 0, 1, 2 and 4 are the device items (videos, images, safe removal and clock
                // sync); item 3 is the separator.
                get { return new[] { Menu[0].Enabled, Menu[1].Enabled, Menu[2].Enabled, Menu[4].Enabled }; }
            }

            public void Dispose()
            {
                // Exit is clicked only if the test has not already ended the program.
                if (!Form.IsDisposed)
                    Click("OnExit");
                // Under Mono a tray icon left visible is removed again by its finalizer, after the
                // display connection is closed.
                Get<NotifyIcon>("NotifyIcon").Visible = false;
                // ToList copies the list first, because disposing a form removes it from OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    f.Dispose();
                // Monitoring is stopped before the machine's directory and disk table are removed.
                Get<USBInterface>("Monitoring").Stop();
                Machine.Dispose();
            }
        }

        [Fact]
        public void StartBuildsTheMenuAndStartsMonitoring()
        {
            using (Tray t = new Tray())
            {
                // The device items start disabled until a camera is set up; the separator,
                // troubleshooting, about and exit are enabled.
                Assert.Equal(new[] { "Open &Videos", "Open &Images", "Safely &Remove", "-", "&Synchronize Clock", "&Troubleshooting", "&About", "E&xit" },
                    t.Menu.Cast<MenuItem>().Select(m => m.Text));
                Assert.Equal(new[] { false, false, false, true, false, true, true, true }, t.Menu.Cast<MenuItem>().Select(m => m.Enabled));
                Assert.NotNull(t.Get<USBInterface>("Monitoring"));
                Assert.True(t.Get<Timer>("Timer").Enabled);
                // A fresh machine has no codec registered, so the check reports NotInstalled and
                // shows the configuration balloon.
                Assert.Equal("NotInstalled", t.Get<object>("XVIDState").ToString());
                Assert.Equal("A configuration problem may prevent the camera's videos from playing. Click here for details.", t.LastBalloon);
            }
        }

        [Fact]
        public void CameraPluggedInIsSetUp()
        {
            using (Tray t = new Tray())
            {
                Directory.CreateDirectory(@"E:\Software");
                Directory.CreateDirectory("E:/FOUND.000");
                // A write list naming one file that will exist and one that will not; setup
                // consumes the list and deletes it.
                File.WriteAllText(@"E:\Software\Writing.xml", "<Writing><File Path=\"Videos/clip1.avi\"/><File Path=\"Videos/gone.avi\"/></Writing>");
                File.WriteAllText(@"E:\Videos\clip1.avi", "");
                t.PlugCamera();

                // Pulls the element name opening each numbered command in the camera's log, giving
                // the commands in the order they were sent.
                string[] Commands = Regex.Matches(File.ReadAllText("E:.log"), "<command id=\"\\d+\">\\s*<([\\w-]+)")
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal(new[] { "clear", "clear", "hide-cdrom", "set-timezone", "set-clock" }, Commands);
                Assert.False(File.Exists(@"E:\Software\Writing.xml"));

                // A timer tick refreshes the menu and reports the incomplete files found during
                // setup.
                t.Click("OnTimerTick");
                Assert.Equal(new[] { true, true, true, true }, t.DeviceItemsEnabled);
                Form Incomplete = Application.OpenForms.Cast<Form>().Single(f => f is IncompleteFilesForm);
                ListBox Files = Incomplete.Controls.OfType<ListBox>().Single();
                // The listed file is the one named in the write list that exists, plus the
                // FOUND.000 folder; gone.avi, which was never written, is absent.
                Assert.Equal(new[] { @"E:\Videos\clip1.avi", Path.GetFullPath("E:/FOUND.000") }, Files.Items.Cast<string>());
            }
        }

        [Fact]
        public void CameraRemovedDisablesItsItems()
        {
            using (Tray t = new Tray())
            {
                t.PlugCamera();
                t.Click("OnTimerTick");
                // Unplugging the camera directly, not through the table, must still empty Devices,
                // and the next tick disables all four device items.
                CameraStandIn.Camera.Unplug("E:");
                StandInMachine.WaitUntil(() => t.Devices.Count == 0);
                t.Click("OnTimerTick");
                Assert.Equal(new[] { false, false, false, false }, t.DeviceItemsEnabled);
            }
        }

        [Fact]
        public void SynchronizeClock()
        {
            using (Tray t = new Tray())
            {
                t.Click("OnSynchronizeClock");
                // With no camera the handler only shows a balloon.
                Assert.Equal("No camera is connected.", t.LastBalloon);

                t.PlugCamera();
                t.Click("OnSynchronizeClock");
                Assert.Equal("The camera was synchronized with this computer's clock.", t.LastBalloon);
                // Two set-clock commands: one sent during setup and one from this click.
                Assert.Equal(2, Regex.Matches(File.ReadAllText("E:.log"), "<set-clock").Count);

                // Removing the Software folder makes the next synchronization fail.
                Directory.Delete(@"E:\Software");
                t.Click("OnSynchronizeClock");
                Assert.Equal("The clock could not be synchronized with the camera.", t.LastBalloon);
            }
        }

        [Fact]
        public void SafelyRemove()
        {
            using (Tray t = new Tray())
            {
                t.Click("OnSafelyRemove");
                Assert.Equal("No camera is connected.", t.LastBalloon);

                t.PlugCamera();
                // Appending a busy column to each table line vetoes the eject for an open handle;
                // the balloon quotes the veto message for the removable media ID.
                StandInMachine.Table = StandInMachine.Table.Replace("\n", "\tbusy\n");
                t.Click("OnSafelyRemove");
                Assert.Equal("The camera could not be removed: " + UsbEject.Native.VetoToMessage(UsbEject.Native.PNP_VETO_TYPE.OutstandingOpen, @"STORAGE\REMOVABLEMEDIA\3E1900061AA4&0&RM"), t.LastBalloon);

                StandInMachine.Table = StandInMachine.Table.Replace("\tbusy", "");
                t.Click("OnSafelyRemove");
                Assert.Equal("The camera can now be unplugged safely.", t.LastBalloon);
                // A successful eject removes the camera's line, leaving the table empty.
                Assert.Equal("", StandInMachine.Table);
            }
        }

        [Fact]
        public void CodecCheckAndItsDialog()
        {
            const string Drivers32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32";
            string ProgramFolder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            // The installer path the program is expected to look for, in its own folder.
            string Installer = ProgramFolder + @"\Xvid-1.2.2-07062009.exe";
            using (Tray t = new Tray())
            {
                // The finally block deletes the installer copy and the registry value so later
                // tests start with no codec registered.
                try
                {
                    Label Message = t.Get<Label>("lblMessage");
                    MouseEventArgs LeftClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
                    // A left click on the tray icon opens the form with the not-installed message.
                    t.Call("OnMouseClick", t.Form, LeftClick);
                    Assert.True(t.Form.Visible);
                    Assert.StartsWith("CAP-View Management Center needs the Xvid codec to\nplay the camera's videos, and it is not installed.\n\nClick", Message.Text);
                    t.Click("btnCancel_Click");
                    Assert.False(t.Form.Visible);
                    // Cancelling hides the form and leaves the menu at eight items.
                    Assert.Equal(8, t.Menu.Count);

                    // Another file registered under the codec's key while the expected file exists
                    // makes the slow timer report Overridden.
                    Microsoft.Win32.Registry.SetValue(Drivers32, "vidc.XVID", "other.dll");
                    File.WriteAllText(@"\xvidvfw.dll", "");
                    t.Click("OnSlowTimerTick");
                    Assert.Equal("Overridden", t.Get<object>("XVIDState").ToString());
                    Assert.Equal("A configuration problem may prevent the camera's videos from playing. Click here for details.", t.LastBalloon);
                    t.Click("OnBalloonClicked");
                    Assert.StartsWith("Another program has replaced", Message.Text);
                    // Proceed rewrites the registry value to the expected file and reports
                    // success; a second Proceed closes the form.
                    t.Click("btnProceed_Click");
                    Assert.Equal("xvidvfw.dll", Microsoft.Win32.Registry.GetValue(Drivers32, "vidc.XVID", null));
                    Assert.Equal("The conflict was resolved successfully.", Message.Text);
                    t.Click("btnProceed_Click");
                    Assert.False(t.Form.Visible);

                    // Once the conflict is resolved, clicking the balloon opens nothing.
                    t.Click("OnBalloonClicked");
                    Assert.False(t.Form.Visible);

                    // Deleting the file gives the missing-file message; with no installer present,
                    // Proceed shows an error box quoting the installer path.
                    File.Delete(@"\xvidvfw.dll");
                    t.Click("OnBalloonClicked");
                    Assert.StartsWith("The Xvid codec is registered, but its file\nis missing.", Message.Text);
                    Assert.Equal("Installation error: The installer could not be found:  " + Installer + "\n\nReinstall CAP-View Management Center to restore it.",
                        Tray.AnswerMessageBox(() => t.Click("btnProceed_Click")));

                    // The installer stand-in, where the program looks, writes the codec's file.
                    File.Copy(Path.Combine(ProgramFolder, "Xvid-1.2.2-07062009.exe"), Installer);
                    t.Click("OnBalloonClicked");
                    // Proceed hides the form at once while the codec file appears later, so the
                    // test polls for it.
                    t.Click("btnProceed_Click");
                    Assert.False(t.Form.Visible);
                    StandInMachine.WaitUntil(() => File.Exists(@"\xvidvfw.dll"));
                }
                finally
                {
                    File.Delete(Installer);
                    using (Microsoft.Win32.RegistryKey Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32", true))
                        Key.DeleteValue("vidc.XVID", false);
                }
            }
        }

        [Fact]
        public void CloseHidesAndExitEnds()
        {
            using (Tray t = new Tray())
            {
                // Closing hides the form without disposing it; only Exit, item 7, disposes it and
                // clears the monitor's LogicalMonitorThread field.
                t.Form.Close();
                Assert.False(t.Form.IsDisposed);
                Assert.False(t.Form.Visible);

                t.Menu[7].PerformClick();
                Assert.True(t.Form.IsDisposed);
                Assert.Null(typeof(USBInterface).GetField("LogicalMonitorThread", Private).GetValue(t.Get<USBInterface>("Monitoring")));
            }
        }

        [Fact]
        public void ErrorsAreLogged()
        {
            // The log sits in the user's application data folder and is deleted first so only this
            // run's entries count.
            string LogFile = CIUtility.StripTrailingSlash(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + "\\CAP-View.log";
            File.Delete(LogFile);
            using (Tray t = new Tray())
            {
                // A disk is listed but no camera is plugged to answer, so setup fails, the failure
                // is logged and no device is added.
                t.Machine.AddDisk("E:", StandInMachine.CameraPNP, StandInMachine.CameraModel);
                StandInMachine.WaitUntil(() => File.Exists(LogFile) && File.ReadAllText(LogFile).Contains("unable to communicate with device"));
                Assert.Empty(t.Devices);
            }
        }

        [Fact]
        public void AboutAndTroubleshooting()
        {
            using (Tray t = new Tray())
            {
                t.Menu[6].PerformClick();
                Form About = Application.OpenForms.Cast<Form>().Single(f => f is AboutBox);
                Assert.Equal(new[] { "CAP-View Management Center", "Version 1.0.0.0", "Copyright © K&A" },
                    About.Controls.OfType<Label>().Select(l => l.Text));
                // Labels must show & as written, not as a mnemonic marker.
                Assert.DoesNotContain(About.Controls.OfType<Label>(), l => l.UseMnemonic);

                // The error box has an empty caption, so the result starts with a colon.
                Assert.Equal(": The troubleshooting document could not be opened.", Tray.AnswerMessageBox(() => t.Menu[5].PerformClick()));
            }
        }
    }
}
