using System;
using System.Windows.Forms;

using CAPViewInterface;

namespace CAPView_Management
{
    /// <summary>
    /// A tray balloon that is shown again on each Process until the tray reports it shown or its
    /// time runs out, and that reports a click on it.
    /// </summary>
    public class PendingBalloonTip
    {
        private NotifyIcon Icon;
        private int Timeout;
        private string Title;
        private string Text;
        private ToolTipIcon TipIcon;
        private int StartTick;
        private bool Shown;

        /// <summary>Raised when the user clicks the balloon.</summary>
        public event EventHandler OnBalloonClick;

        public PendingBalloonTip(NotifyIcon Icon, int Timeout, string Title, string Text, ToolTipIcon TipIcon)
        {
            this.Icon = Icon;
            this.Timeout = Timeout;
            this.Title = Title;
            this.Text = Text;
            this.TipIcon = TipIcon;
        }

        /// <summary>True once the balloon was shown, its time ran out, or it was closed.</summary>
        public bool Done { get; private set; }

        public void Go()
        {
            StartTick = Environment.TickCount;
            Icon.BalloonTipShown += OnShown;
            Icon.BalloonTipClicked += OnClicked;
            Icon.BalloonTipClosed += OnClosed;
            Icon.ShowBalloonTip(Timeout, Title, Text, TipIcon);
        }

        public void Process()
        {
            if (Shown || CIUtility.ElapsedTicks(StartTick) > Timeout)
            {
                Done = true;
                return;
            }
            Icon.ShowBalloonTip(Timeout, Title, Text, TipIcon);
        }

        /// <summary>Stops the balloon, as when another one replaces it.</summary>
        public void Close()
        {
            Done = true;
            Release();
        }

        private void OnShown(object sender, EventArgs e)
        {
            Shown = true;
        }

        private void OnClicked(object sender, EventArgs e)
        {
            Release();
            if (OnBalloonClick != null)
            {
                OnBalloonClick(this, e);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Release();
        }

        private void Release()
        {
            Icon.BalloonTipShown -= OnShown;
            Icon.BalloonTipClicked -= OnClicked;
            Icon.BalloonTipClosed -= OnClosed;
        }
    }
}
