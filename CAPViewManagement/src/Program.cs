using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CAPView_Management
{
    /// <summary>
    /// Starts the tray program.
    /// </summary>
    public static class Program
    {
        private static ComponentResourceManager Resources = new ComponentResourceManager(typeof(MainForm));

        /// <summary>The icon of the form and the tray.</summary>
        public static Icon MainIcon
        {
            get { return (Icon)Resources.GetObject("$this.Icon"); }
        }

        /// <summary>The picture of the codec dialog.</summary>
        public static Image MainImage
        {
            get { return (Image)Resources.GetObject("MainImageBox.Image"); }
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
