/*
 * Runs a tray-resident manager for CAPView devices: it watches USB insertion and removal through
 * USBInterface and keeps a locked Devices list that the tray menu, clock sync and safe removal all
 * act on. On insertion it pushes time zone and clock to the device and queues leftover files,
 * which a 500 ms timer hands to an IncompleteFilesForm. An 8 s timer re-runs DetectXVIDStatus,
 * which reads a codec driver registry value and the system directory to choose an XVIDStates
 * value; a change raises a balloon tip. Clicking that balloon, or left-clicking the icon, shows
 * the window with a Proceed action for the current state. Closing only ends the program once
 * PermitClosing is set or the close reason comes from outside the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;

using Microsoft.Win32;

using CAPViewInterface;
using CAPView_Management.Languages;

namespace CAPView_Management
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Codec readiness as judged by DetectXVIDStatus and acted on by OnBalloonClicked and
        /// btnProceed_Click.
        /// </summary>
        private enum XVIDStates
        {
            /// <summary>
            /// The registry value is absent, or it names another driver and xvidvfw.dll is not in
            /// the system directory.
            /// </summary>
            NotInstalled,
            /// <summary>
            /// The registry value names another driver while xvidvfw.dll is present, so
            /// FixXVIDOverride can repair it by rewriting the value.
            /// </summary>
            Overridden,
            Outdated,
            /// <summary>
            /// The registry value is right but xvidvfw.dll is gone from the system directory.
            /// </summary>
            Missing,
            /// <summary>
            /// Set only by FixXVIDOverride; DetectXVIDStatus returns at once in this state, so
            /// periodic checks stop until Proceed turns it back into Ok.
            /// </summary>
            Fixed,
            Ok,
        }

        #region Distributed Methods
        /// <summary>
        /// Release Resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // components holds the designer-created NotifyIcon and both timers, so disposing it
            // releases the tray icon and stops the timers.
            if (disposing && (components != null)) 
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
#endregion

#region Private Data

        /// <summary>An instance of the USBInterface class.</summary>
        private USBInterface Monitoring;

        /// <summary>A list of all connected devices.</summary>
        private List<CAPViewDevice> Devices = new List<CAPViewDevice>();

        /// <summary>A list of unfinished files.</summary>
        private List<string> UnfinishedFiles = new List<string>();

        /// <summary>Ralvonia Scene Catcher Management application installation key.</summary>
        private string AppRegistryKey = @"HKEY_LOCAL_MACHINE\" + Customized.AppRegKey;

        /// <summary>Component list.</summary>
        private IContainer components;

        /// <summary>The system tray context menu.</summary>
        private ContextMenu TrayMenu = new ContextMenu();

        /// <summary>A timer for background processing.</summary>
        private System.Windows.Forms.Timer Timer;

        /// <summary>A timer for slow background processing.</summary>
        private System.Windows.Forms.Timer SlowTimer;

        /// <summary>
        /// Window content used as a prompt: lblMessage describes the problem and btnProceed runs
        /// the action for the current XVIDState.
        /// </summary>
        private Label lblMessage;
        private Button btnProceed;
        private Button btnCancel;
        private PictureBox MainImageBox;

        /// <summary>True indicates GUI needs updating</summary>
        private bool UpdateGUI = true;

        /// <summary>Interval timer.</summary>
        private CAPViewInterface.CPU CPUTimerTick = new CAPViewInterface.CPU("MainForm.OnTimerTick()");
        /// <summary>
        /// Tray icon; its menu, balloon tips and left clicks are the program's main user interface
        /// while the form stays hidden.
        /// </summary>
        private NotifyIcon NotifyIcon;

        /// <summary>
        /// Starts as Ok, so the first detection that finds a problem differs from it and raises a
        /// balloon tip.
        /// </summary>
        private XVIDStates XVIDState = XVIDStates.Ok;

        /// <summary>Slow interval timer.</summary>
        private CAPViewInterface.CPU CPUSlowTimerTick = new CAPViewInterface.CPU("OnSlowTimerTick");

        /// <summary>
        /// The balloon tip being shown now; OnTimerTick drives it with Process until Done, and
        /// OnBalloonShown or a newer tip replaces it.
        /// </summary>
        private PendingBalloonTip PendingTip;

        /// <summary>
        /// Limits the detection error balloon to one per run, while every error is still logged.
        /// </summary>
        private bool ErrorReported;
        /// <summary>
        /// While false, OnFormClosing turns user close requests into hiding to the tray; the error
        /// paths and OnExit set it before calling Close.
        /// </summary>
        private bool PermitClosing;

        #endregion

        #region Construction and Initialization Code

        /// <summary>
        /// Sets up controls and localized text but leaves device monitoring to OnLoad; only error
        /// handling for system errors is switched on here.
        /// </summary>
        public MainForm()
        {
            // Any failure here is fatal: it is logged, shown, and the form closes with
            // PermitClosing set so OnFormClosing does not cancel it.
            try
            {
                StartPosition = FormStartPosition.CenterScreen;
                
                //Initialize App Icon
                this.InitializeComponent();
                // Program.MainIcon and Program.MainImage override the resource images that
                // InitializeComponent assigned just before.
                this.NotifyIcon.Icon = this.Icon = Program.MainIcon;
                this.MainImageBox.Image = Program.MainImage;

                //Set the application strings
                this.Text = Language.BSCM;
                this.btnCancel.Text = Language.Cancel;
                this.btnProceed.Text = Language.Proceed;
                this.NotifyIcon.Text = Language.TrayIcon_Name;
                this.NotifyIcon.Visible = true;

                // Initialize the device interface to receive system errors.
                USBInterface.HandleSystemErrors();
            }
            catch (Exception e)
            {
                LogError(e);
                MessageBox.Show(Language.BSCM_Encountered_Following_Error_And_Will_Close + "\n\n" + e.Message);
                PermitClosing = true;
                Close();
            }
        }
        #endregion 

        /// <summary>
        /// Minimizes before hiding so that OnResize and the taskbar agree the window is gone;
        /// ShowForm undoes these steps in reverse order.
        /// </summary>
        private void HideToTray()
        {
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;
            this.Visible = false;
            this.Hide();
        }

        /// <summary>
        /// Restores the window to Normal after showing it; setting a non-minimized state while
        /// hidden would not bring it up.
        /// </summary>
        private void ShowForm()
        {
            this.Show();
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            this.ShowInTaskbar = true;
        }

        /// <summary>
        /// Initial handler after window is loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoad(object sender, EventArgs e)
        {
            // Mono raises Load again whenever the handle is made anew; the menu and monitor are set up once.
            this.Load -= new EventHandler(this.OnLoad);
            // Setup failures here end the program the same way as in the constructor.
            try
            {
                // Hide the window immediately upon load (otherwise it will popup briefly)
                Hide();

                // Menu positions are fixed: indexes 0, 1, 2 and 4 need a device and start
                // disabled, index 3 is a separator; OnTimerTick toggles the same indexes, so
                // reordering items means changing both places.
                int Item = 0;
                // Initialize tray menu event handlers
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.OpenVideos, new EventHandler(this.OnOpenVideos)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.OpenImages, new EventHandler(this.OnOpenImages)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.Safely_Remove, new EventHandler(this.OnSafelyRemove)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem("-"));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.Synchronize_Clock, new EventHandler(this.OnSynchronizeClock)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.Menu_Troubleshooting, new EventHandler(this.OnTroubleshooting)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.About, new EventHandler(this.OnAboutBox)));
                TrayMenu.MenuItems.Add(Item++, new MenuItem(Language.Exit, new EventHandler(this.OnExit)));
                TrayMenu.MenuItems[0].Enabled = false;
                TrayMenu.MenuItems[1].Enabled = false;
                TrayMenu.MenuItems[2].Enabled = false;
                TrayMenu.MenuItems[4].Enabled = false;
                NotifyIcon.ContextMenu = TrayMenu;
                NotifyIcon.Visible = true;

                // Initialize the device interface to receive device notifications.
                Exception Error = null;
                // Tries to start monitoring up to three times, stopping the half-built monitor and
                // waiting one second after each failure; the first exception is kept and rethrown
                // if no attempt succeeds.
                for (int Retry = 0; Retry < 3; Retry++)
                {
                    try
                    {
                        Monitoring = new USBInterface();
                        Monitoring.InsertionEvent += new USBInterface.CAPViewEventHandler(this.OnDeviceInserted);
                        Monitoring.RemovalEvent += new USBInterface.CAPViewEventHandler(this.OnDeviceRemoved);
                        Monitoring.ErrorEvent += new USBInterface.CAPViewErrorHandler(this.OnDeviceError);
                        Monitoring.Start();
                        // Clears the error so a retry that succeeds after earlier failures is not
                        // reported.
                        Error = null;
                        break;
                    }
                    catch (Exception Ex)
                    {
                        if (Monitoring != null)
                        {
                            Monitoring.Stop();
                        }
                        if (Error == null)
                        {
                            Error = Ex;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                if (Error != null)
                {
                    throw Error;
                }

                // The /FirstRun switch makes DetectXVIDStatus open the setup window directly
                // instead of only showing a balloon.
                bool FirstRun = false;
                string[] Arguments = System.Environment.GetCommandLineArgs();
                foreach (string Argument in Arguments)
                {
                    if (Argument == "/FirstRun")
                    {
                        FirstRun = true;
                    }
                }

                DetectXVIDStatus(FirstRun);

                // Timers start only after monitoring and the first detection succeed, so
                // OnTimerTick never runs with an empty menu.
                Timer.Enabled = true;
                SlowTimer.Enabled = true;

            }
            catch (Exception Err)
            {
                LogError(Err);
                MessageBox.Show(Language.BSCM_Encountered_Following_Error_And_Will_Close + "\n\n" + Err.Message);
                PermitClosing = true;
                Close();
            }
        }

        /// <summary>
        /// Invoked when a device is removed.
        /// </summary>
        /// <param name="Device"></param>
        private void OnDeviceRemoved(CAPViewDevice Device)
        {
            // Devices is locked everywhere it is read or changed, since device events and the UI
            // handlers both touch it.
            lock (Devices)
            {
                Devices.Remove(Device);
            }
            // The flag defers menu updates to OnTimerTick.
            UpdateGUI = true;
        }

        /// <summary>
        /// Invoked when a new device is detected.
        /// </summary>
        /// <param name="Device"></param>
        private void OnDeviceInserted(CAPViewDevice Device)
        {
            // A device is added to Devices only after its setup commands and the file scan
            // succeed; any exception leaves it out of the list.
            try
            {

                using (USBCommandManager c = Device.OpenChannel())
                {
                    // The channel is disposed at the end of the using block, so all three commands
                    // go over one open channel.
                    c.Execute("<hide-cdrom/>");
                    c.Execute("<set-timezone>" + new CAPViewTimeZone(TimeZone.CurrentTimeZone) + "</set-timezone>");
                    // Local offset from UTC in whole seconds, for example 3600 for UTC+1 or -18000
                    // for UTC-5; the cast drops any fraction.
                    int BiasSeconds = (int)(DateTime.Now - DateTime.UtcNow).TotalSeconds;
                    // The clock is sent as UTC in the round-trip "o" (ISO 8601) format together
                    // with the bias, so the device can rebuild local time.
                    c.Execute("<set-clock to=\"" + DateTime.UtcNow.ToString("o") + "\" utc-bias=\"" + BiasSeconds + "\" />");
                }
                // UnfinishedFiles is locked because OnTimerTick hands it off and clears it.
                lock (UnfinishedFiles)
                {
                    string LogicalDrive = CIUtility.StripTrailingSlash(Device.LogicalDrive);
                    if (LogicalDrive != null && LogicalDrive.Length > 0)
                    {
                        // Writing.xml lists files that were still being written; each File
                        // element's Path attribute is resolved against the drive, with / turned
                        // into \, so Path="Videos/a.avi" on drive E: becomes E:\Videos\a.avi.
                        string Filename = LogicalDrive + "\\Software\\Writing.xml";
                        if (File.Exists(Filename))
                        {
                            using (XmlTextReader Reader = new XmlTextReader(Filename))
                            {
                                while (Reader.Read())
                                {
                                    if (Reader.NodeType == XmlNodeType.Element && 
                                        Reader.Name == "File")
                                    {
                                        while (Reader.MoveToNextAttribute())
                                        {
                                            if (Reader.Name == "Path")
                                            {
                                                string FilePath = LogicalDrive + "\\" + Reader.Value.Replace('/', '\\');
                                                // Only paths that still exist are queued; listed
                                                // files that are gone are skipped.
                                                if (File.Exists(FilePath))
                                                {
                                                    UnfinishedFiles.Add(FilePath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The list is deleted once read, so the same files are not reported
                            // again on the next insertion.
                            File.Delete(Filename);
                        }

                        // Any top-level directory whose name contains "found." in any case is also
                        // queued as unfinished.
                        DirectoryInfo MediaDir = new DirectoryInfo(LogicalDrive);
                        DirectoryInfo[] SubDirs = MediaDir.GetDirectories();
                        foreach (DirectoryInfo SubDir in SubDirs)
                        {
                            if (SubDir.Name.ToLowerInvariant().Contains("found."))
                            {
                                UnfinishedFiles.Add(SubDir.FullName);
                            }
                        }
                    }
                }

                // Update information tray
                lock (Devices)
                {
                    // Added last, so the menu only enables device actions for a device that
                    // finished setup.
                    Devices.Add(Device);
                }
                UpdateGUI = true;
            }
            catch (FileNotFoundException)
            {
                // This should not happen due to handshake, but just in case
                // It is a non-critical error, therefore no reporting is needed
            }
            catch (Exception e)
            {
                // All other exceptions should be reported as problems
                LogError(e);
            }
        }

        /// <summary>
        /// Invoked when a device-related error has occurred.
        /// </summary>
        /// <param name="Error"></param>
        private void OnDeviceError(Exception Error)
        {
            // Device errors are only logged; the user is not told.
            LogError(Error);
        }

        /// <summary>
        /// Invoked when the window is resized (we're interested in when the window is minimized).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnResize(object sender, EventArgs e)
        {
            // Minimizing hides the window completely, leaving just the tray icon.
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        /// <summary>
        /// Invoked when the user clicks a mouse button over the program system tray region.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            // Right is ignored because it will invoke the context menu.
            if (e.Button == MouseButtons.Left)
            {
                // A left click behaves like clicking the balloon: it re-checks the codec state and
                // shows the window only if there is a problem.
                OnBalloonClicked(null, null);
            }
        }

        /// <summary>
        /// Invoked when the user requests Synchronize Clock on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSynchronizeClock(object sender, System.EventArgs e)
        {
            // Each device is synced on its own channel; one failing device is logged and counted
            // but does not stop the others.
            try
            {
                int Success = 0;
                int Failed = 0;
                lock (Devices)
                {
                    foreach (CAPViewDevice Device in Devices)
                    {
                        try
                        {
                            using (USBCommandManager c = Device.OpenChannel())
                            {
                                // Same commands as on insertion, except that the time zone is
                                // formatted with ToString(2).
                                c.Execute("<set-timezone>" + new CAPViewTimeZone(TimeZone.CurrentTimeZone).ToString(2) + "</set-timezone>");
                                int BiasSeconds = (int)(DateTime.Now - DateTime.UtcNow).TotalSeconds;
                                c.Execute("<set-clock to=\"" + DateTime.UtcNow.ToString("o") + "\" utc-bias=\"" + BiasSeconds + "\" />");
                            }
                            Success++;
                        }
                        catch (Exception E)
                        {
                            Failed++;
                            LogError(E);
                        }
                    }
                }

                // Outcome examples: 2 ok and 0 failed gives the multiple-success text; 1 ok and 1
                // failed gives a warning; 0 ok and 2 failed gives an error; no devices at all
                // gives the no-device message.
                if (Success > 1 && Failed == 0)
                {
                    ShowBalloonTip(8000, Language.Clock_Synchronized, Success + " " + Language.ClockSyncMultipleSuccess, ToolTipIcon.None);
                }
                else if (Success > 0 && Failed > 0)
                {
                    ShowBalloonTip(8000, Language.Clock_Synchronized, Success + " " + Language.ClockSyncMixedResults, ToolTipIcon.Warning);
                }
                else if (Success == 1 && Failed == 0)
                {
                    ShowBalloonTip(8000, Language.Clock_Synchronized, Language.ClockSyncSingleSucess, ToolTipIcon.None);
                }
                else if (Failed > 0)
                {
                    ShowBalloonTip(8000, Language.Clock_Synchronized, Language.ClockSyncFailure, ToolTipIcon.Error);
                }
                else
                {
                    ShowBalloonTip(8000, Language.Clock_Synchronized_Error, Language.ClockSyncNoDevice, ToolTipIcon.None);
                }
                return;
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Invoked when the user requests Open Videos on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOpenVideos(object sender, System.EventArgs e)
        {
            // Opens the Videos folder of the first device in the list only, through the shell's
            // default handler for the path.
            lock (Devices)
            {
                foreach (CAPViewDevice Device in Devices)
                {
                    System.Diagnostics.Process.Start(Device.LogicalDrive + "\\Videos");
                    break; // We only open the first one
                }
            }
        }

        /// <summary>
        /// Invoked when the user requests Open Images on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOpenImages(object sender, System.EventArgs e)
        {
            // Same as OnOpenVideos but for the Images folder.
            lock (Devices)
            {
                foreach (CAPViewDevice Device in Devices)
                {
                    System.Diagnostics.Process.Start(Device.LogicalDrive + "\\Images");
                    break; // We only open the first one
                }
            }
        }

        /// <summary>
        /// Invoked when the user requests Safely remove on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSafelyRemove(object sender, System.EventArgs e)
        {
            // Ejects every listed device; removal is left to OnDeviceRemoved when the monitor
            // reports it.
            try
            {
                int Success = 0;
                int Failed = 0;
                string LastError = null;
                lock (Devices)
                {
                    foreach (CAPViewDevice Device in Devices)
                    {
                        try
                        {
                            Device.Eject(false);
                            Success++;
                        }
                        catch (Exception E)
                        {
                            Failed++;
                            // Only the last failure's message is kept, and it is shown only when
                            // exactly one device failed and none succeeded.
                            LastError = E.Message;
                        }
                    }
                }

                // Example: 1 ejected with 0 failures gives the single-success text, while 0
                // ejected with 1 failure shows the single-failure text plus that device's error
                // message.
                if (Success > 1 && Failed == 0)
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveMultipleSuccess, ToolTipIcon.None);
                }
                else if (Success > 0 && Failed > 0)
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveMixedResults, ToolTipIcon.Warning);
                }
                else if (Success == 1 && Failed == 0)
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveSingleSuccess, ToolTipIcon.None);
                }
                else if (Failed == 1)
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveSingleFailure + " " + LastError, ToolTipIcon.Error);
                }
                else if (Failed > 0)
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveMultipleFailure, ToolTipIcon.Error);
                }
                else
                {
                    ShowBalloonTip(8000, Language.Safe_Removal, Language.SafelyRemoveNoDevice, ToolTipIcon.None);
                }
                return;
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Invoked when the user requests About on the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAboutBox(object sender, System.EventArgs e)
        {
            // Each click opens a new, separate AboutBox.
            AboutBox About = new AboutBox();
            About.Show();
        }

        /// <summary>
        /// Looks for the FAQ next to the executable, first in a folder named after the full culture
        /// (such as fr-CA), then the two-letter language (fr), then en-US, and finally in the
        /// executable's own folder; that last path is opened without an existence check.
        /// </summary>
        private void OnTroubleshooting(object sender, System.EventArgs e)
        {
            try
            {
                CultureInfo Info = CultureInfo.CurrentCulture;
                string Directory = CIUtility.StripTrailingSlash(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                string Filename = Customized.FAQFilename;
                string FAQFile;

                FAQFile = Directory + "\\" + Info.Name + "\\" + Filename;
                if (File.Exists(FAQFile))
                {
                    Process.Start(FAQFile);
                    return;
                }
                FAQFile = Directory + "\\" + Info.TwoLetterISOLanguageName + "\\" + Filename;
                if (File.Exists(FAQFile))
                {
                    Process.Start(FAQFile);
                    return;
                }
                FAQFile = Directory + "\\en-US\\" + Filename;
                if (File.Exists(FAQFile))
                {
                    Process.Start(FAQFile);
                    return;
                }
                FAQFile = Directory + "\\" + Filename;
                Process.Start(FAQFile);
            }
            catch (Exception)
            {
                MessageBox.Show(Language.Error_FAQOpen);
            }
        }

        /// <summary>
        /// Invoked when user clicks to exit the program.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnExit(object sender, EventArgs e)
        {
            try
            {
                // Set before Close so OnFormClosing does not cancel the user's exit.
                PermitClosing = true;
                Monitoring.Stop();
                Close();
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Invoked on timer tick to do background processing . . .
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimerTick(object sender, EventArgs e)
        {
            // Section times the tick body against CPUTimerTick.
            using (new CAPViewInterface.Section(CPUTimerTick))
            {
                try
                {
                    // The pending balloon is driven from this 500 ms tick until it reports Done,
                    // then released.
                    if (PendingTip != null)
                    {
                        if (!PendingTip.Done)
                        {
                            PendingTip.Process();
                        }
                        else
                        {
                            PendingTip = null;
                        }
                    }

                    // UpdateGUI is set by insertion and removal, so the menu and the
                    // unfinished-files check only run after a device change.
                    if (UpdateGUI)
                    {
                        lock (Devices)
                        {
                            // Indexes 0, 1, 2 and 4 are the device actions built in OnLoad; they
                            // are enabled once at least one device is listed.
                            TrayMenu.MenuItems[0].Enabled = Devices.Count >= 1;
                            TrayMenu.MenuItems[1].Enabled = Devices.Count >= 1;
                            TrayMenu.MenuItems[2].Enabled = Devices.Count >= 1;
                            TrayMenu.MenuItems[4].Enabled = Devices.Count >= 1;
                        }
                        UpdateGUI = false;

                        lock (UnfinishedFiles)
                        {
                            if (UnfinishedFiles.Count > 0)
                            {
                                // The form receives the same list object that is cleared next;
                                // files queued after this point start a new batch.
                                IncompleteFilesForm Incomplete = new IncompleteFilesForm(UnfinishedFiles);

                                // Clear entries before anyone accesses it, but after we pass it . . .
                                UnfinishedFiles.Clear();

                                // Show the form (which will take over the list until it closes)
                                Incomplete.Show();
                            }
                        } // Unlock UnfinishedFiles List
                    }
                }
                catch (Exception Err)
                {
                    LogError(Err);
                    throw Err;
                }
            }
        }

        /// <summary>
        /// Only one tip is tracked: a pending one is closed before the new one is created and
        /// started.
        /// </summary>
        private void ShowBalloonTip(int Timeout, string Title, string Text, ToolTipIcon Icon)
        {
            try
            {
                if (PendingTip != null)
                {
                    PendingTip.Close();
                }
                PendingTip = new PendingBalloonTip(NotifyIcon, Timeout, Title, Text, Icon);
                // Clicking this tip runs the same handler as the NotifyIcon's BalloonTipClicked.
                PendingTip.OnBalloonClick += new EventHandler(OnBalloonClicked);
                PendingTip.Go();
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Runs every 8000 ms, so a codec problem that appears while running is noticed within
        /// about eight seconds.
        /// </summary>
        private void OnSlowTimerTick(object sender, EventArgs e)
        {
            using (new CAPViewInterface.Section(CPUSlowTimerTick))
            {
                this.DetectXVIDStatus(false);
            }
        }

        /// <summary>
        /// Sets XVIDState from the Drivers32 registry value and whether xvidvfw.dll exists in the
        /// system directory; a balloon is raised only when the new state differs, so repeated
        /// checks of the same problem stay quiet.
        /// </summary>
        private void DetectXVIDStatus(bool FirstRun)
        {
            try
            {
                // Fixed must survive until the user presses Proceed, which turns it into Ok.
                if (XVIDState == XVIDStates.Fixed)
                {
                    // This means we have fixed the state and must intentionally know the difference.
                    return;
                }

                // NT version 6.1 or later (major 6 minor 1, or any major above 6) skips all checks
                // and counts as Ok.
                if (System.Environment.OSVersion.Platform == PlatformID.Win32NT &&
                    (System.Environment.OSVersion.Version.Major > 6 ||
                     (System.Environment.OSVersion.Version.Major == 6 &&
                      System.Environment.OSVersion.Version.Minor >= 1)))
                {
                    // XVID is not required for Windows 7
                    XVIDState = XVIDStates.Ok;
                    return;
                }

                // Look to see what is registered for display driver
                object DisplayDriver = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32", "vidc.XVID", null);
                // Registry value missing gives NotInstalled; a different value gives Overridden if
                // the DLL exists, else NotInstalled; the expected value (compared
                // case-insensitively) with no DLL gives Missing.
                XVIDStates NewState = XVIDStates.Ok;

                if (DisplayDriver == null)
                {
                    NewState = XVIDStates.NotInstalled;
                }
                else if (!(DisplayDriver is string) || ((string)DisplayDriver).ToLowerInvariant() != "xvidvfw.dll")
                {
                    if (File.Exists(System.Environment.SystemDirectory + "\\xvidvfw.dll"))
                    {
                        NewState = XVIDStates.Overridden;
                    }
                    else
                    {
                        NewState = XVIDStates.NotInstalled;
                    }
                }
                else
                {
                    // The expected value with the DLL present is Ok, returned early so no balloon
                    // or window appears.
                    if (!File.Exists(System.Environment.SystemDirectory + "\\xvidvfw.dll"))
                    {
                        NewState = XVIDStates.Missing;
                    }
                    else
                    {
                        this.XVIDState = XVIDStates.Ok;
                        return;
                    }
                }

                // On first run the state is stored and the window is opened at once rather than
                // via a balloon.
                if (FirstRun)
                {
                    // The user just installed, so we don't need to notice that XVID wasn't there (but now it is)
                    XVIDState = NewState;
                    this.OnBalloonClicked(null, null);
                }
                else if (NewState != XVIDState)
                {
                    XVIDState = NewState;
                    // Example: going from Ok to Missing raises this balloon; the next tick still
                    // finds Missing, matches the stored state, and stays quiet.
                    this.ShowBalloonTip(15000, Language.BSC_Configuration_Issue, Language.Configuration_Problem_Prevent_Proper_Playback_Click_Here, ToolTipIcon.Warning);
                }
            }
            catch (Exception Err)
            {
                LogError(Err);
                // Detection errors are logged every time but shown as a balloon once per run.
                if (!this.ErrorReported)
                {
                    this.ShowBalloonTip(8000, Language.BSCM, Language.Error_Verify_Configuration + " " + Err.Message, ToolTipIcon.Error);
                    this.ErrorReported = true;
                }
            }
        }

        /// <summary>
        /// Invoked when the setup or update balloon is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBalloonClicked(object sender, EventArgs e)
        {
            try
            {
                // Re-checks first so the window reflects the codec state at the moment of the
                // click.
                DetectXVIDStatus(false);

                switch (XVIDState)
                {
                    case XVIDStates.NotInstalled:
                        // The localized texts store line breaks as the two characters \n, which
                        // Replace turns into real newlines.
                        lblMessage.Text = Language.BSCM_Requires_XVID_To_Begin_Click_Proceed.Replace("\\n", "\n");
                        btnCancel.Visible = true;
                        btnProceed.Text = Language.Proceed;
                        btnProceed.Visible = true;
                        break;
                    case XVIDStates.Missing:
                        lblMessage.Text = Language.BSCM_Requires_XVID_To_Reinstall_Click_Proceed.Replace("\\n", "\n");
                        btnCancel.Visible = true;
                        btnProceed.Text = Language.Proceed;
                        btnProceed.Visible = true;
                        break;
                    case XVIDStates.Overridden:
                        lblMessage.Text = Language.BSCM_Requires_XVID_To_Repair_Click_Proceed.Replace("\\n", "\n");
                        btnCancel.Visible = true;
                        btnProceed.Text = Language.Proceed;
                        btnProceed.Visible = true;
                        break;
                    case XVIDStates.Outdated:
                        lblMessage.Text = Language.BSCM_Requires_XVID_To_Update_Click_Proceed.Replace("\\n", "\n");
                        btnCancel.Visible = true;
                        btnProceed.Text = Language.Proceed;
                        btnProceed.Visible = true;
                        break;
                    // For Fixed and Ok the buttons are reset but the method returns before
                    // ShowForm, so the window stays as it is.
                    case XVIDStates.Fixed:
                    case XVIDStates.Ok:
                        btnCancel.Visible = false;
                        btnProceed.Text = Language.Close;
                        btnProceed.Visible = true;
                        return;
                }
                ShowForm();
            }
            catch (Exception Err)
            {
                LogError(Err);
                this.Close();
            }
        }

        /// <summary>
        /// Parses the FileVersion string of the file's version resource into a Version; a string
        /// that Version cannot parse throws.
        /// </summary>
        public Version GetFileVersion(string Path)
        {
            return new Version(FileVersionInfo.GetVersionInfo(Path).FileVersion);
        }

        private void btnProceed_Click(object sender, EventArgs e)
        {
            try
            {
                // Dispatches on the state that OnBalloonClicked displayed; Overridden keeps the
                // window open to show the repair result.
                switch (XVIDState)
                {
                    case XVIDStates.NotInstalled:
                    case XVIDStates.Outdated:
                    case XVIDStates.Missing:
                        HideToTray();
                        InstallXVID();
                        break;
                    case XVIDStates.Overridden:
                        FixXVIDOverride();
                        break;
                    case XVIDStates.Fixed:
                        XVIDState = XVIDStates.Ok;
                        HideToTray();
                        break;
                    case XVIDStates.Ok:
                        HideToTray();
                        break;
                }
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Launches the bundled installer from the executable's folder without waiting for it;
        /// XVIDState is left unchanged, so the slow timer later sees the new state.
        /// </summary>
        private void InstallXVID()
        {
            try
            {
                Assembly ThisAssembly = Assembly.GetExecutingAssembly();
                string BasePath = Path.GetDirectoryName(ThisAssembly.Location);
                string InstallerPath = BasePath + "\\Xvid-1.2.2-07062009.exe";
                if (!File.Exists(InstallerPath))
                {
                    System.Windows.Forms.MessageBox.Show(Language.MissingInstallFilesA + "  " + InstallerPath + "\n\n" + Language.MissingInstallFilesB, Language.Installation_Error, System.Windows.Forms.MessageBoxButtons.OK);
                    return;
                }

                Process Installer = new Process();
                Installer.StartInfo.FileName = InstallerPath;
                Installer.Start();
            }
            catch (Exception Err)
            {
                LogError(Err);
                throw Err;
            }
        }

        /// <summary>
        /// Writes the expected driver name into Drivers32 under HKEY_LOCAL_MACHINE and switches the
        /// window to a closing message; Fixed then stops detection until Proceed is pressed.
        /// </summary>
        private void FixXVIDOverride()
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32", "vidc.XVID", "xvidvfw.dll", RegistryValueKind.String);
                lblMessage.Text = Language.Conflict_Resolved_Successfully;
                btnProceed.Text = Language.Close;
                btnCancel.Visible = false;
                XVIDState = XVIDStates.Fixed;
            }
            catch (Exception Err)
            {
                // On failure the state stays Overridden and the error text is shown in the window
                // instead of being logged.
                lblMessage.Text = Language.Error_XVID_ConflictA.Replace("\\n", "\n") + Err.Message + Language.Error_XVID_ConflictB.Replace("\\n", "\n");
                btnProceed.Text = Language.Close;
                btnCancel.Visible = false;
            }
        }

        /// <summary>
        /// Cancel only hides the window; the state is kept, so the next click or state change
        /// brings the prompt back.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.HideToTray();
        }

        /// <summary>
        /// Balloon no longer pending, so release reference.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBalloonShown(object sender, EventArgs e)
        {
            // Releasing the tip here means OnTimerTick stops calling Process on it.
            PendingTip = null;
        }

        /// <summary>
        /// Unless PermitClosing is set, user closes and any other unlisted reason are cancelled and
        /// the form hides to the tray; shutdown, task manager, MDI parent, owner and
        /// Application.Exit closes go ahead.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (PermitClosing)
            {
                return;
            }
            switch (e.CloseReason)
            {
                case CloseReason.None:
                default:
                    e.Cancel = true;
                    this.HideToTray();
                    break;
                case CloseReason.WindowsShutDown:                   
                case CloseReason.MdiFormClosing:                    
                case CloseReason.TaskManagerClosing:                    
                case CloseReason.FormOwnerClosing:
                case CloseReason.ApplicationExitCall:
                    break;
            }
        }

        /// <summary>
        /// Append an error to the log file.
        /// </summary>
        /// <param name="Error"></param>
        public static void LogError(Exception Error)
        {
            // Errors go to CAP-View.log in the user's application data folder.
            string AppDataFolder = CIUtility.StripTrailingSlash(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
            string LogFile = AppDataFolder + "\\CAP-View.log";
            bool Append = true;
            try
            {
                if (File.Exists(LogFile))
                {
                    FileInfo Info = new FileInfo(LogFile);
                    // 2 << 13 is 16384, so a log larger than 16384 bytes is overwritten from the
                    // start instead of growing.
                    if (Info.Length > (2 << 13))
                    {
                        Append = false;
                    }
                }
            }
            catch (Exception)
            {
                Append = true;
            }

            using (StreamWriter w = new StreamWriter(LogFile, Append))
            {
                // Each entry is a timestamped header line followed by the exception's full
                // ToString text, including its stack trace.
                w.Write("--- Error Condition occurred at {0} ---\r\n", DateTime.Now.ToString());
                w.WriteLine(Error.ToString());
            }
        }


#region Form Designer Code (Do not modify)
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.Timer = new System.Windows.Forms.Timer(this.components);
            this.SlowTimer = new System.Windows.Forms.Timer(this.components);
            this.lblMessage = new System.Windows.Forms.Label();
            this.btnProceed = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.MainImageBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.MainImageBox)).BeginInit();
            this.SuspendLayout();
            // 
            // NotifyIcon
            // 
            this.NotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("NotifyIcon.Icon")));
            this.NotifyIcon.Text = "Ralvonia SceneCatcher";
            this.NotifyIcon.BalloonTipClicked += new System.EventHandler(this.OnBalloonClicked);
            this.NotifyIcon.BalloonTipShown += new System.EventHandler(this.OnBalloonShown);
            this.NotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnMouseClick);
            // 
            // Timer
            // 
            this.Timer.Interval = 500;
            this.Timer.Tick += new System.EventHandler(this.OnTimerTick);
            // 
            // SlowTimer
            // 
            this.SlowTimer.Interval = 8000;
            this.SlowTimer.Tick += new System.EventHandler(this.OnSlowTimerTick);
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(362, 10);
            this.lblMessage.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(35, 13);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "label1";
            // 
            // btnProceed
            // 
            this.btnProceed.Location = new System.Drawing.Point(574, 344);
            this.btnProceed.Margin = new System.Windows.Forms.Padding(2);
            this.btnProceed.Name = "btnProceed";
            this.btnProceed.Size = new System.Drawing.Size(122, 42);
            this.btnProceed.TabIndex = 2;
            this.btnProceed.Text = "&Proceed >>";
            this.btnProceed.UseVisualStyleBackColor = true;
            this.btnProceed.Click += new System.EventHandler(this.btnProceed_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(410, 344);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(122, 42);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // MainImageBox
            // 
            this.MainImageBox.Image = ((System.Drawing.Image)(resources.GetObject("MainImageBox.Image")));
            this.MainImageBox.Location = new System.Drawing.Point(9, 10);
            this.MainImageBox.Margin = new System.Windows.Forms.Padding(2);
            this.MainImageBox.Name = "MainImageBox";
            this.MainImageBox.Size = new System.Drawing.Size(338, 376);
            this.MainImageBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.MainImageBox.TabIndex = 1;
            this.MainImageBox.TabStop = false;
            // 
            // RalvoniaForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(748, 396);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnProceed);
            this.Controls.Add(this.MainImageBox);
            this.Controls.Add(this.lblMessage);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "RalvoniaForm";
            this.ShowInTaskbar = false;
            this.Text = "CAP-View Management Center";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.OnLoad);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.Resize += new System.EventHandler(this.OnResize);
            ((System.ComponentModel.ISupportInitialize)(this.MainImageBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
#endregion
    }
}
