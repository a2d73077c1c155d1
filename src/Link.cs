using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FlashMe
{
    // The connection to the server, its background thread, and its retry.
    // The event stream is long lived; a read is given up after 50 seconds
    // without data, while the other requests keep their own short timeouts.
    internal sealed class Link
    {
        private readonly Config config;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly object gate = new object();
        private HttpWebRequest current;
        private volatile bool stopped, paused;
        private volatile bool online;
        private int backoff = 1000;

        public event Action<bool> OnlineChanged;
        public event Action<string> PinChanged;
        public event Action<bool> FlashReceived;

        public Link(Config config) { this.config = config; }

        public bool Online { get { return online; } }
        private static string Agent { get { return "FlashMe/" + Setup.Version; } }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "flashme-link" }.Start();
        }

        public void Stop()
        {
            stopped = true;
            Abort();
            wake.Set();
        }

        public void Pause()
        {
            paused = true;
            Abort();
        }

        public void Resume()
        {
            paused = false;
            backoff = 1000;
            wake.Set();
        }

        private void Abort()
        {
            lock (gate)
            {
                try { if (current != null) current.Abort(); }
                catch (WebException) { }
            }
        }

        private void Run()
        {
            while (!stopped)
            {
                if (paused) { SetOnline(false); wake.WaitOne(); continue; }

                try
                {
                    if (string.IsNullOrEmpty(config.Token)) Register();
                    if (!paused) Listen();
                }
                catch (WebException e) when (Status(e) == 401)
                {
                    Log.Write("token rejected, new registration");
                    e.Response.Close();
                    config.Set(null, null);
                    continue;               // re-register without the backoff
                }
                catch (Exception e)
                {
                    if (!stopped && !paused) Log.Write("link: " + e.Message);
                    WebException web = e as WebException;
                    if (web != null && web.Response != null) web.Response.Close();
                }

                SetOnline(false);
                if (stopped) break;
                if (paused) continue;

                wake.WaitOne(backoff);
                backoff = Math.Min(backoff * 2, 30000);
            }
            SetOnline(false);
        }

        // Asks the server for a new pin and token.
        private void Register()
        {
            Dictionary<string, object> reply = json.Deserialize<Dictionary<string, object>>(Post("/api/register", null, "{}"));
            config.Set((string)reply["pin"], (string)reply["token"]);
            Log.Write("registered, pin " + config.Pin);
            var handler = PinChanged;
            if (handler != null) handler(config.Pin);
        }

        private void Listen()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.Server + "/api/stream");
            request.Method = "GET";
            request.Accept = "text/event-stream";
            request.UserAgent = Agent;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + config.Token;
            request.Timeout = 15000;        // connecting
            request.ReadWriteTimeout = 50000;
            request.KeepAlive = true;
            request.AllowReadStreamBuffering = false;
            lock (gate) current = request;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string evt = null;
                    StringBuilder data = new StringBuilder();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (stopped || paused) return;
                        if (line.Length == 0)
                        {
                            if (evt != null) Dispatch(evt, data.ToString());
                            evt = null;
                            data.Clear();
                            continue;
                        }
                        if (line[0] == ':') continue;   // comment, the keep alive

                        int i = line.IndexOf(':');
                        string field = i < 0 ? line : line.Substring(0, i);
                        string value = i < 0 ? "" : line.Substring(i + 1);
                        if (value.StartsWith(" ")) value = value.Substring(1);
                        if (field == "event") evt = value;
                        else if (field == "data")
                        {
                            if (data.Length > 0) data.Append('\n');
                            data.Append(value);
                        }
                    }
                }
            }
            finally { lock (gate) current = null; }
        }

        private void Dispatch(string evt, string data)
        {
            Dictionary<string, object> obj = json.Deserialize<Dictionary<string, object>>(data);
            if (evt == "hello")
            {
                string pin = obj.ContainsKey("pin") ? obj["pin"] as string : null;
                if (pin != null && pin != config.Pin)
                {
                    config.Set(pin, config.Token);
                    var handler = PinChanged;
                    if (handler != null) handler(pin);
                }
                backoff = 1000;
                SetOnline(true);
            }
            else if (evt == "flash")
            {
                string id = obj.ContainsKey("id") ? obj["id"] as string : null;
                bool test = obj.ContainsKey("test") && obj["test"] is bool && (bool)obj["test"];
                Log.Write(test ? "flash (prova)" : "flash");
                var handler = FlashReceived;
                if (handler != null) handler(test);
                if (id != null) ThreadPool.QueueUserWorkItem(delegate { Ack(id); });
            }
        }

        private void Ack(string id)
        {
            try { Post("/api/ack", config.Token, json.Serialize(new Dictionary<string, object> { { "id", id } })); }
            catch (Exception e)
            {
                Log.Write("ack: " + e.Message);
                WebException web = e as WebException;
                if (web != null && web.Response != null) web.Response.Close();
            }
        }

        // Claims a test ticket and gives the address to open in the browser.
        public string CreateTestUrl()
        {
            Dictionary<string, object> reply = json.Deserialize<Dictionary<string, object>>(Post("/api/ticket", config.Token, "{}"));
            return config.Server + "/prova/" + (string)reply["ticket"];
        }

        private string Post(string path, string token, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.Server + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = Agent;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static int Status(WebException e)
        {
            HttpWebResponse response = e.Response as HttpWebResponse;
            return response == null ? 0 : (int)response.StatusCode;
        }

        private void SetOnline(bool value)
        {
            if (online == value) return;
            online = value;
            Log.Write(value ? "online" : "offline");
            var handler = OnlineChanged;
            if (handler != null) handler(value);
        }
    }
}
