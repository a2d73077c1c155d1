using System;
using System.Drawing;
using System.Windows.Forms;

namespace FlashMe
{
    // The program's window: the pin, the connection, the share link and the
    // test. Its close box only hides it; the program stays in the tray.
    internal sealed class MainWindow : Form
    {
        private readonly Label pinLabel, statusLabel, noticeLabel;
        private readonly Button copyButton, testButton;
        private readonly CheckBox startupBox;
        private readonly Timer noticeTimer = new Timer { Interval = 3000 };
        private bool online, testing, quiet, exiting;

        public event Action CopyClicked;
        public event Action TestClicked;
        public event Action<bool> StartupChanged;

        public MainWindow(bool offerStartup)
        {
            Text = "FlashMe";
            Icon = AppIcons.Window();
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(340, offerStartup ? 250 : 215);
            BackColor = Gfx.Grey(22);
            ForeColor = Gfx.Grey(236);
            Font = new Font("Segoe UI", 9.5f);

            Controls.Add(new Label { Text = "FlashMe", Font = new Font("Segoe UI", 14f, FontStyle.Bold), Location = new Point(20, 14), AutoSize = true });
            statusLabel = new Label { Location = new Point(220, 20), Size = new Size(100, 20), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(statusLabel);
            Controls.Add(new Label { Text = "Il tuo pin", ForeColor = Gfx.Grey(150), Location = new Point(20, 56), AutoSize = true });
            pinLabel = new Label { Font = new Font("Segoe UI", 24f, FontStyle.Bold), Location = new Point(16, 76), Size = new Size(300, 46) };
            Controls.Add(pinLabel);

            copyButton = DarkButton("Copia link", 20);
            copyButton.Click += delegate { Raise(CopyClicked); };
            testButton = DarkButton("Prova", 176);
            testButton.Click += delegate { Raise(TestClicked); };

            int y = 180;
            if (offerStartup)
            {
                startupBox = new CheckBox { Text = "Avvia con Windows", Location = new Point(20, y), AutoSize = true };
                startupBox.CheckedChanged += delegate
                {
                    var handler = StartupChanged;
                    if (!quiet && handler != null) handler(startupBox.Checked);
                };
                Controls.Add(startupBox);
                y += 35;
            }
            noticeLabel = new Label { ForeColor = Gfx.Grey(170), Location = new Point(20, y), Size = new Size(300, 20) };
            Controls.Add(noticeLabel);
            noticeTimer.Tick += delegate { noticeTimer.Stop(); noticeLabel.Text = ""; };

            SetPin(null);
            SetOnline(false);
        }

        private Button DarkButton(string text, int x)
        {
            Button b = new Button { Text = text, Location = new Point(x, 134), Size = new Size(144, 34), FlatStyle = FlatStyle.Flat, BackColor = Gfx.Grey(48) };
            b.FlatAppearance.BorderColor = Gfx.Grey(80);
            Controls.Add(b);
            return b;
        }

        private static void Raise(Action handler)
        {
            if (handler != null) handler();
        }

        public void SetPin(string pin)
        {
            pinLabel.Text = pin ?? "in arrivo…";
            pinLabel.ForeColor = pin == null ? Gfx.Grey(110) : Gfx.Grey(244);
            copyButton.Enabled = pin != null;
        }

        public void SetOnline(bool value)
        {
            online = value;
            statusLabel.Text = value ? "● online" : "● offline";
            statusLabel.ForeColor = value ? Gfx.Grey(244) : Gfx.Grey(110);
            testButton.Enabled = online && !testing;
        }

        public void SetTesting(bool value)
        {
            testing = value;
            testButton.Enabled = online && !testing;
        }

        public void SetStartup(bool on)
        {
            if (startupBox == null) return;
            quiet = true;
            startupBox.Checked = on;
            quiet = false;
        }

        public void ShowCopied() { ShowNotice("Link copiato negli appunti."); }

        public void ShowNotice(string message)
        {
            noticeLabel.Text = message;
            noticeTimer.Stop();
            noticeTimer.Start();
        }

        public void ExitNow()
        {
            exiting = true;
            noticeTimer.Dispose();
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
