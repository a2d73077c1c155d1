using System;
using System.IO;

namespace FlashMe
{
    // Appends to a log file, which is started afresh once it passes 256 KB.
    internal static class Log
    {
        private static readonly object gate = new object();
        private static string file;

        public static void Init(string path)
        {
            file = path;
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.Exists && info.Length > 256 * 1024) info.Delete();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public static void Write(string message)
        {
            if (file == null) return;
            lock (gate)
            {
                try
                {
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
