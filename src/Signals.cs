using System;
using System.Threading;

namespace FlashMe
{
    // Named events between copies of the program, one set per profile.
    internal static class Signals
    {
        private static string Name(string profile, string name) { return profile + "-" + name; }

        public static EventWaitHandle Listen(string profile, string name)
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, Name(profile, name));
        }

        // Sets the running copy's event; false when no copy listens.
        public static bool Send(string profile, string name)
        {
            EventWaitHandle handle;
            if (!EventWaitHandle.TryOpenExisting(Name(profile, name), out handle)) return false;
            using (handle) handle.Set();
            return true;
        }
    }
}
