using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;
using System.Windows.Forms;

namespace FlashMe
{
    // The flash: one second at full brightness, the sound starting with it,
    // then three seconds of fading out.
    internal sealed class Flasher : IDisposable
    {
        private const double HoldMs = 1000, FadeMs = 3000;

        private readonly Timer timer = new Timer { Interval = 10 };
        private readonly Stopwatch clock = new Stopwatch();
        private readonly SoundPlayer player;
        private List<FlashForm> forms;
        private bool fineTimer;

        public bool Mute { get; set; }
        public event Action Finished;   // raised when the fade has ended

        public Flasher()
        {
            player = new SoundPlayer(typeof(Flasher).Assembly.GetManifestResourceStream("FlashMe.flashbang.wav"));
            player.Load();
            timer.Tick += delegate { Tick(); };
        }

        // A flash arriving mid-fade starts over rather than waiting it out.
        public void Fire()
        {
            if (forms == null)
            {
                forms = new List<FlashForm>();
                foreach (Screen screen in Screen.AllScreens)
                {
                    FlashForm form = new FlashForm(screen.Bounds);
                    forms.Add(form);
                    form.Reveal();
                }
            }
            else
            {
                foreach (FlashForm form in forms) form.SetAlpha(255);
            }

            if (!Mute)
            {
                try
                {
                    player.Stop();
                    player.Play();
                }
                catch (Exception e) { Log.Write("sound: " + e.Message); }
            }

            if (!fineTimer) { Native.timeBeginPeriod(1); fineTimer = true; }
            clock.Restart();
            timer.Start();
        }

        private void Tick()
        {
            double t = clock.Elapsed.TotalMilliseconds;
            if (t >= HoldMs + FadeMs) { End(); return; }

            double brightness = t < HoldMs
                ? 1
                : 0.5 * (1 + Math.Cos(Math.PI * (t - HoldMs) / FadeMs));
            byte alpha = (byte)Math.Round(brightness * 255);
            foreach (FlashForm form in forms) form.SetAlpha(alpha);
        }

        private void End()
        {
            timer.Stop();
            if (forms != null)
            {
                foreach (FlashForm form in forms) form.Close();
                forms = null;
            }
            if (fineTimer) { Native.timeEndPeriod(1); fineTimer = false; }
            var done = Finished;
            if (done != null) done();
        }

        public void Dispose()
        {
            if (forms != null) End();
            timer.Dispose();
            player.Dispose();
        }
    }
}
