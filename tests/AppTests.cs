using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using FlashServer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashMe.Tests
{
    public class AppTests
    {
        // Waits for the condition, letting the forms of this thread run.
        internal static bool Until(Func<bool> condition, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void ConfigKeepsPinForItsServerOnly()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Options a = Options.Parse(new[] { "-dev", "http://localhost:1/" });
            Config.Load(dir, a).Set("123456", "tok");

            Config again = Config.Load(dir, a);
            Assert.Equal("123456", again.Pin);
            Assert.Equal("tok", again.Token);
            Assert.Equal("http://localhost:1/123456", again.ShareLink);

            Config other = Config.Load(dir, Options.Parse(new[] { "-dev", "http://localhost:2" }));
            Assert.Null(other.Pin);
            Assert.Null(other.Token);
        }

        [Fact]
        public void AutostartWritesAndRemovesTheEntry()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Setup.Autostart = true;
            Assert.True(Setup.Autostart);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                Assert.EndsWith("FlashMe.exe\" -background", (string)key.GetValue("FlashMe"));

            Setup.Autostart = false;
            Assert.False(Setup.Autostart);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(key.GetValue("FlashMe"));
        }

        [Fact]
        public void SignalReachesTheListenerOfItsProfile()
        {
            Assert.False(Signals.Send("FlashMe-test", "show"));
            using (var listener = Signals.Listen("FlashMe-test", "show"))
            {
                Assert.False(listener.WaitOne(0));
                Assert.True(Signals.Send("FlashMe-test", "show"));
                Assert.True(listener.WaitOne(1000));
            }
        }

        [Fact]
        public void FlashCoversEachScreenAndStartsOverMidFade()
        {
            using (Flasher flasher = new Flasher { Mute = true })
            {
                DateTime finished = DateTime.MinValue;
                flasher.Finished += delegate { finished = DateTime.Now; };
                flasher.Fire();
                Assert.Equal(Screen.AllScreens.Length, Application.OpenForms.OfType<FlashForm>().Count(f => f.Visible));

                Until(() => false, 2000);            // into the fade
                DateTime again = DateTime.Now;
                flasher.Fire();
                Assert.True(Until(() => finished != DateTime.MinValue, 8000));
                Assert.True((finished - again).TotalMilliseconds >= 3900);
                Assert.Empty(Application.OpenForms.OfType<FlashForm>());
            }
        }

        [Fact]
        public void SwitchRaisesStartupChangedOnlyWhenClicked()
        {
            using (MainWindow window = new MainWindow(true))
            {
                bool? changed = null;
                window.StartupChanged += delegate(bool on) { changed = on; };
                window.SetStartup(true);
                Assert.Null(changed);

                CheckBox box = window.Controls.OfType<CheckBox>().Single();
                Assert.True(box.Checked);
                box.Checked = false;                 // as a click does
                Assert.False(changed);
            }
            using (MainWindow dev = new MainWindow(false))
                Assert.Empty(dev.Controls.OfType<CheckBox>());
        }

        [Fact]
        public void CloseBoxHidesAndRelaunchShowsUntilQuit()
        {
            int port = LinkTests.FreePort();
            Options opts = Options.Parse(new[] { "-dev", "http://localhost:" + port });
            using (FlashMeApp app = new FlashMeApp(opts))
            {
                MainWindow window = Application.OpenForms.OfType<MainWindow>().Single();
                Assert.True(Until(() => window.Visible));

                window.Close();
                Assert.False(window.Visible);
                Assert.False(window.IsDisposed);

                Assert.True(Signals.Send(opts.Profile, "show"));  // what a second launch does
                Assert.True(Until(() => window.Visible));

                Assert.True(Signals.Send(opts.Profile, "quit"));
                Assert.True(Until(() => window.IsDisposed));
            }
        }

        [Fact]
        public void OnlineWindowCopiesTheLinkAndAFlashWhitesOut()
        {
            int port = LinkTests.FreePort();
            Server server = new Server(port);
            server.Start();
            Options opts = Options.Parse(new[] { "-dev", "http://localhost:" + port, "-mute" });
            try
            {
                using (FlashMeApp app = new FlashMeApp(opts))
                {
                    MainWindow window = Application.OpenForms.OfType<MainWindow>().Single();
                    Button copy = window.Controls.OfType<Button>().Single(b => b.Text == "Copia link");
                    Assert.True(Until(() => copy.Enabled));
                    copy.PerformClick();
                    string link = Clipboard.GetText();
                    Assert.Matches("^http://localhost:" + port + "/[0-9]+$", link);

                    Assert.Equal(HttpStatusCode.OK, LinkTests.Send("POST", link));
                    Assert.True(Until(() => Application.OpenForms.OfType<FlashForm>().Any()));

                    Signals.Send(opts.Profile, "quit");
                    Assert.True(Until(() => window.IsDisposed));
                }
            }
            finally { server.Stop(); }
        }
    }
}
