using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FlashServer;
using Xunit;

namespace FlashMe.Tests
{
    // Link against the server's stand-in, as FlashMeApp joins it.
    public class LinkTests : IDisposable
    {
        private readonly int port = FreePort();
        private readonly string url;
        private Server server;
        private readonly Link link;
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();

        public LinkTests()
        {
            url = "http://localhost:" + port;
            server = new Server(port);
            server.Start();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            link = new Link(Config.Load(dir, Options.Parse(new[] { "-dev", url })));
            link.OnlineChanged += delegate(bool on) { events.Add(on ? "online" : "offline"); };
            link.PinChanged += delegate(string pin) { events.Add("pin " + pin); };
            link.FlashReceived += delegate(bool test) { events.Add(test ? "test flash" : "flash"); };
            link.Start();
        }

        public void Dispose()
        {
            link.Stop();
            server.Stop();
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private string Next()
        {
            string e;
            Assert.True(events.TryTake(out e, 15000), "no event from Link");
            return e;
        }

        internal static HttpStatusCode Send(string method, string address)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = method;
            if (method == "POST") request.ContentLength = 0;
            try { using (HttpWebResponse r = (HttpWebResponse)request.GetResponse()) return r.StatusCode; }
            catch (WebException e) { return ((HttpWebResponse)e.Response).StatusCode; }
        }

        private string Registered()
        {
            string pin = Next();
            Assert.StartsWith("pin ", pin);
            Assert.Equal("online", Next());
            return pin.Substring(4);
        }

        [Fact]
        public void RegistersFlashesAndAcks()
        {
            string pin = Registered();
            Assert.Equal(HttpStatusCode.OK, Send("POST", url + "/" + pin));
            Assert.Equal("flash", Next());
            Assert.True(AppTests.Until(() => server.Acks.Count == 1, 5000));
        }

        [Fact]
        public void TestUrlBringsATestFlash()
        {
            Registered();
            string address = link.CreateTestUrl();
            Assert.StartsWith(url + "/prova/", address);
            Assert.Equal(HttpStatusCode.OK, Send("GET", address));
            Assert.Equal("test flash", Next());
        }

        [Fact]
        public void ServerGoneGoesOfflineAndRefusedTokenRegistersAnew()
        {
            string pin = Registered();
            server.Stop();
            Assert.Equal("offline", Next());

            server = new Server(port);               // it knows no token
            server.Start();
            string again = Registered();
            Assert.NotEqual(pin, again);
        }

        [Fact]
        public void PauseGoesOfflineAndResumeComesBack()
        {
            Registered();
            link.Pause();
            Assert.Equal("offline", Next());
            link.Resume();
            Assert.Equal("online", Next());
        }
    }
}
