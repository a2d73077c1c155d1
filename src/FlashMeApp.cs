using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FlashMe
{
    // The running program: the notification icon, the window, and the events
    // between them.
    internal sealed class FlashMeApp : ApplicationContext
    {
        private readonly Options opts;
        private readonly Config config;
        private readonly Link link;
        private readonly Flasher flasher;
        private readonly MainWindow window;
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem testItem;
        private readonly Icon onIcon, offIcon;
        private readonly EventWaitHandle showSignal, quitSignal;
        private readonly RegisteredWaitHandle showWait, quitWait;
        private bool locked, testing, closing;

        public FlashMeApp(Options opts)
        {
            this.opts = opts;
            config = Config.Load(Setup.Dir, opts);

            flasher = new Flasher();
            flasher.Mute = opts.Mute;

            window = new MainWindow(!opts.Dev);
            IntPtr forceHandle = window.Handle;        // before any background thread can ask
            window.SetPin(config.Pin);
            window.SetStartup(!opts.Dev && Setup.Autostart);
            window.CopyClicked += CopyLink;
            window.TestClicked += StartTest;
            window.StartupChanged += SetStartup;

            int small = SystemInformation.SmallIconSize.Width;
            onIcon = AppIcons.Tray(small, true);
            offIcon = AppIcons.Tray(small, false);

            ContextMenuStrip menu = new ContextMenuStrip
            {
                Renderer = new DarkMenuRenderer(),
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9.5f),
            };
            ToolStripMenuItem openItem = new ToolStripMenuItem("Apri FlashMe", null, delegate { ShowWindow(); });
            openItem.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            testItem = new ToolStripMenuItem("Prova", null, delegate { StartTest(); });
            testItem.Enabled = false;
            menu.Items.Add(openItem);
            menu.Items.Add(testItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Esci", null, delegate { Quit(); }));

            tray = new NotifyIcon();
            tray.Icon = offIcon;
            tray.Text = "FlashMe";
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowWindow();
            };

            link = new Link(config);
            link.OnlineChanged += delegate(bool value) { Ui(delegate { SetOnline(value); }); };
            link.PinChanged += delegate(string pin) { Ui(delegate { window.SetPin(pin); }); };
            link.FlashReceived += delegate(bool test) { Ui(flasher.Fire); };

            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // The relaunch asks us to show ourselves; -quit ends a running copy.
            showSignal = Signals.Listen(opts.Profile, "show");
            quitSignal = Signals.Listen(opts.Profile, "quit");
            showWait = ThreadPool.RegisterWaitForSingleObject(showSignal,
                delegate { Ui(ShowWindow); }, null, Timeout.Infinite, false);
            quitWait = ThreadPool.RegisterWaitForSingleObject(quitSignal,
                delegate { Ui(Quit); }, null, Timeout.Infinite, false);

            link.Start();
            if (!opts.Background) ShowWindow();

            Log.Write("started " + Setup.Version + (opts.Dev ? " on " + opts.Server : ""));
        }

        // Background threads call in here to run the action on the window's thread.
        private void Ui(Action action)
        {
            if (closing) return;
            if (window.IsDisposed || !window.IsHandleCreated) return;
            try { window.BeginInvoke(action); }
            catch (InvalidOperationException) { } // the window has gone since the check
        }

        private void SetOnline(bool value)
        {
            window.SetOnline(value);
            testItem.Enabled = value;
            tray.Icon = value ? onIcon : offIcon;
            tray.Text = value ? "FlashMe: online" : "FlashMe: offline";
        }

        // Also covers a second launch, which only asks for the window to appear.
        private void ShowWindow()
        {
            if (closing) return;
            if (!window.Visible) window.Show();
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.Activate();
        }

        private void CopyLink()
        {
            string link = config.ShareLink;
            if (link == null) return;
            try { Clipboard.SetText(link); window.ShowCopied(); }
            catch (ExternalException) { window.ShowNotice("Appunti occupati. Riprova."); }
        }

        private void StartTest()
        {
            if (testing || !link.Online) return;
            testing = true;
            window.SetTesting(true);
            Task.Run(delegate { return link.CreateTestUrl(); }).ContinueWith(delegate(Task<string> task)
            {
                testing = false;
                window.SetTesting(false);
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    try { Process.Start(new ProcessStartInfo(task.Result) { UseShellExecute = true }); }
                    catch (Exception e) { Log.Write("browser: " + e.Message); }
                }
                else
                {
                    Log.Write("test link: " + (task.Exception == null ? null : task.Exception.GetBaseException().Message));
                    WebException web = task.Exception == null ? null : task.Exception.GetBaseException() as WebException;
                    if (web != null && web.Response != null) web.Response.Close();
                    window.ShowNotice("Server non raggiungibile.");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SetStartup(bool on)
        {
            try { Setup.Autostart = on; }
            catch (Exception e)
            {
                Log.Write("autostart: " + e.Message);
                window.SetStartup(Setup.Autostart); // put the switch back
            }
        }

        // Screensaver and fast user switching both lock the session.
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                    locked = true;
                    link.Pause();
                    break;
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                    locked = false;
                    link.Resume();
                    break;
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend) link.Pause();
            else if (e.Mode == PowerModes.Resume && !locked) link.Resume();
        }

        private void Quit()
        {
            if (closing) return;
            closing = true;
            Log.Write("quit");
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            showWait.Unregister(null);
            quitWait.Unregister(null);
            link.Stop();
            tray.Visible = false;
            tray.Dispose();
            flasher.Dispose();
            window.ExitNow();
            ExitThread();
        }
    }
}
