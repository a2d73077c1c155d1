using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace FlashMe
{
    // Where the program lives, its version, and its entry among the programs
    // that start with Windows.
    internal static class Setup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "FlashMe";

        private static string Exe { get { return Assembly.GetExecutingAssembly().Location; } }

        public static string Dir { get { return Path.GetDirectoryName(Exe); } }

        public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        private static string Command { get { return "\"" + Exe + "\" -background"; } }

        public static bool Autostart
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && string.Equals(key.GetValue(RunName) as string, Command, StringComparison.OrdinalIgnoreCase);
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) key.SetValue(RunName, Command);
                    else key.DeleteValue(RunName, false);
                }
            }
        }
    }
}
