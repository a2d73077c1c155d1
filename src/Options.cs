using System;

namespace FlashMe
{
    // The command line: -background, -mute, -quit and -dev <address>.
    internal sealed class Options
    {
        private const string Production = "https://flashme.example";

        public bool Dev { get; private set; }
        public string Server { get; private set; }
        public bool Mute { get; private set; }
        public bool Background { get; private set; }
        public bool Quit { get; private set; }

        // A dev copy runs beside the normal one, so it has signals of its own.
        public string Profile { get { return Dev ? "FlashMe-dev" : "FlashMe"; } }

        public static Options Parse(string[] args)
        {
            Options o = new Options { Server = Production };
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-background": o.Background = true; break;
                    case "-mute": o.Mute = true; break;
                    case "-quit": o.Quit = true; break;
                    case "-dev":
                        if (i + 1 < args.Length)
                        {
                            o.Dev = true;
                            o.Server = args[++i].TrimEnd('/');
                        }
                        break;
                }
            }
            return o;
        }
    }
}
