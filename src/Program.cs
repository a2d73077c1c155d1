using System;
using System.IO;
using System.Windows.Forms;

namespace FlashMe
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Options opts = Options.Parse(args);
            Log.Init(Path.Combine(Setup.Dir, opts.Dev ? "flashme-dev.log" : "flashme.log"));

            if (opts.Quit)
            {
                Signals.Send(opts.Profile, "quit");
                return;
            }
            // A copy of this profile already runs: it shows its window instead.
            if (Signals.Send(opts.Profile, "show")) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FlashMeApp(opts));
        }
    }
}
