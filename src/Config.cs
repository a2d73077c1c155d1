using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace FlashMe
{
    // Pin and token, kept as JSON in the program's folder; the dev server
    // has a file of its own.
    internal sealed class Config
    {
        private readonly string path;
        public readonly string Server;
        public string Pin { get; private set; }
        public string Token { get; private set; }
        private readonly object gate = new object();

        private Config(string path, string server)
        {
            this.path = path;
            Server = server;
        }

        public static Config Load(string dir, Options opts)
        {
            Config c = new Config(Path.Combine(dir, opts.Dev ? "config-dev.json" : "config.json"), opts.Server);
            try
            {
                if (File.Exists(c.path))
                {
                    Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(c.path));
                    object server;
                    // Another server's stored pin must not be reused here.
                    if (data != null && data.TryGetValue("server", out server) &&
                        string.Equals(server as string, c.Server, StringComparison.OrdinalIgnoreCase))
                    {
                        object pin, token;
                        c.Pin = data.TryGetValue("pin", out pin) ? pin as string : null;
                        c.Token = data.TryGetValue("token", out token) ? token as string : null;
                    }
                }
            }
            catch (Exception e) { Log.Write("config: " + e.Message); }
            return c;
        }

        // Pin and token change together; the file is replaced through a
        // temporary copy.
        public void Set(string pin, string token)
        {
            lock (gate)
            {
                Pin = pin;
                Token = token;
                try
                {
                    string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "server", Server }, { "pin", pin }, { "token", token },
                    });
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (Exception e) { Log.Write("config save: " + e.Message); }
            }
        }

        public string ShareLink { get { return Pin == null ? null : Server + "/" + Pin; } }
    }
}
