using System;
using System.Drawing;
using System.Windows.Forms;

namespace FlashMe
{
    // A white screen-filling window, one per screen, not taking focus and
    // ignored by the mouse.
    internal sealed class FlashForm : Form
    {
        private const int WS_EX_LAYERED = 0x00080000;

        public FlashForm(Rectangle bounds)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Text = "FlashMe";
            Bounds = bounds;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT | WS_EX_LAYERED;
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetAlpha(255);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
        }

        public void SetAlpha(byte alpha)
        {
            if (IsHandleCreated) Native.SetLayeredWindowAttributes(Handle, 0, alpha, Native.LWA_ALPHA);
        }

        public void Reveal()
        {
            Rectangle b = Bounds;
            Show();
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height, Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE);
        }
    }
}
