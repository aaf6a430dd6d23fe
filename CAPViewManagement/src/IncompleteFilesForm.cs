/*
 * Shows a fixed message above a list box filled from the given paths, with a Close button that the
 * Escape key also triggers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CAPView_Management
{
    /// <summary>
    /// Lists the unfinished files and folders found on a camera. It keeps its own copy of the list.
    /// </summary>
    public class IncompleteFilesForm : Form
    {
        private Label lblMessage = new Label();
        private ListBox lstFiles = new ListBox();
        private Button btnClose = new Button();

        public IncompleteFilesForm(List<string> Files)
        {
            this.Text = "Incomplete Files";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(480, 260);
            this.Icon = Program.MainIcon;

            lblMessage.Text = "These files or folders on the camera were not finished:";
            lblMessage.Location = new Point(12, 12);
            lblMessage.Size = new Size(456, 20);

            lstFiles.Location = new Point(12, 36);
            lstFiles.Size = new Size(456, 180);
            // A null Files makes the List constructor throw ArgumentNullException, and an empty
            // one leaves the box empty.
            lstFiles.Items.AddRange(new List<string>(Files).ToArray());

            btnClose.Text = "&Close";
            btnClose.Location = new Point(393, 225);
            btnClose.Click += delegate { this.Close(); };

            this.Controls.Add(lblMessage);
            this.Controls.Add(lstFiles);
            this.Controls.Add(btnClose);
            // As CancelButton, btnClose is clicked by Escape, and its handler closes the form; the
            // ampersand in its text also makes Alt+C a shortcut.
            this.CancelButton = btnClose;
        }
    }
}
