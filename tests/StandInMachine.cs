/*
 * Gives each test a fresh temporary directory as the working directory, where the file
 * attached-disks.txt lists one disk per line as drive, device ID and model separated by tabs.
 * Tests add disks or rewrite the table through the static Table property and poll for results with
 * WaitUntil; Dispose deletes the table, restores the earlier working directory and removes the
 * folder. The assembly attribute turns off parallel test runs, which the process-wide working
 * directory and static Table require.
 */
using System;
using System.IO;
using System.Threading;
using CameraStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh stand-in machine directory, made the working directory for one test.</summary>
    public sealed class StandInMachine : IDisposable
    {
        public const string CameraPNP = @"USBSTOR\DISK&VEN_K&A&PROD_CAP-VIEW&REV_0316\3E1900061AA4&0";
        public const string CameraModel = "K&A CAP-View USB Device";
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory that
        /// was current before it is changed.
        /// </summary>
        private readonly string Previous = Environment.CurrentDirectory;
        /// <summary>
        /// A new GUID in the name keeps each test's directory distinct.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), "capview-" + Guid.NewGuid().ToString("N"));

        public StandInMachine()
        {
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;
        }

        /// <summary>Plugs the camera stand-in as E: and lets it answer on a thread of its own.</summary>
        public void PlugCamera()
        {
            Camera.Plug("E:", "3E1900061AA4");
            // Serve runs on a background thread, so it does not keep the test process alive after
            // the tests end.
            new Thread(() => Camera.Serve("E:")) { IsBackground = true }.Start();
        }

        public void AddDisk(string Drive, string PNPDeviceID, string Model, string Extra = "")
        {
            // Extra is appended right after the model with no separator, so a caller supplies any
            // tab it needs; += reads and then rewrites the whole file.
            Table += Drive + "\t" + PNPDeviceID + "\t" + Model + Extra + "\n";
        }

        /// <summary>The disk table; it is replaced at once, as the stand-ins read it from other threads.</summary>
        public static string Table
        {
            // A missing file reads as an empty table.
            get { return File.Exists("attached-disks.txt") ? File.ReadAllText("attached-disks.txt") : ""; }
            set
            {
                File.WriteAllText("attached-disks.new", value);
                if (File.Exists("attached-disks.txt"))
                    File.Replace("attached-disks.new", "attached-disks.txt", null);
                else
                    File.Move("attached-disks.new", "attached-disks.txt");
            }
        }

        /// <summary>
        /// Polls every 50 ms up to Milliseconds, ten seconds by default, and fails the test through
        /// Assert when time runs out; DoEvents lets form timers and events on this thread run while
        /// it waits.
        /// </summary>
        public static void WaitUntil(Func<bool> Condition, int Milliseconds = 10000)
        {
            int Start = Environment.TickCount;
            while (!Condition())
            {
                Assert.True(Environment.TickCount - Start < Milliseconds, "timed out waiting");
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The table is deleted first and the short sleep gives threads reading it time to
            // notice before the working directory changes.
            File.Delete("attached-disks.txt");
            Thread.Sleep(150);
            Environment.CurrentDirectory = Previous;
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
