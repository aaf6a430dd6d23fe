using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace CAPView_Management
{
    /// <summary>
    /// Shows the program's name, version and copyright, read from its assembly.
    /// </summary>
    public class AboutBox : Form
    {
        private Label lblProduct = new Label();
        private Label lblVersion = new Label();
        private Label lblCopyright = new Label();
        private Button btnOK = new Button();

        public AboutBox()
        {
            Assembly ThisAssembly = Assembly.GetExecutingAssembly();
            // Both attributes must be in the assembly: GetCustomAttribute returns null for a
            // missing one, and the lines below read from each result.
            AssemblyProductAttribute Product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(ThisAssembly, typeof(AssemblyProductAttribute));
            AssemblyCopyrightAttribute Copyright = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(ThisAssembly, typeof(AssemblyCopyrightAttribute));

            this.Text = "About " + Product.Product;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(320, 130);
            this.Icon = Program.MainIcon;

            lblProduct.Text = Product.Product;
            lblVersion.Text = "Version " + ThisAssembly.GetName().Version;
            lblCopyright.Text = Copyright.Copyright;
            // Each label goes 24 pixels below the last, so the three sit at 12, 36 and 60, above
            // the button at 95.
            int Top = 12;
            foreach (Label l in new Label[] { lblProduct, lblVersion, lblCopyright })
            {
                l.Location = new Point(12, Top);
                l.Size = new Size(296, 20);
                // The copyright's "K&A" is shown as it is, not as a mnemonic.
                l.UseMnemonic = false;
                this.Controls.Add(l);
                Top += 24;
            }

            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(233, 95);
            // This handler closes the form even when it is shown modeless, where the button's
            // DialogResult alone would not close it.
            btnOK.Click += delegate { this.Close(); };
            this.Controls.Add(btnOK);
            this.AcceptButton = btnOK;
        }
    }
}
