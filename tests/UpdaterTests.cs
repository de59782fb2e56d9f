using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Binarnik.Tests
{
    // The hourly update check of the service, against an updates folder served on 127.0.0.1.
    public class UpdaterTests
    {
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly List<string> asked = new List<string>();

        /// <summary>
        /// HttpListener needs a concrete port in its prefix. A free one is found by binding port 0
        /// and releasing it. Every requested name is recorded in order.
        /// </summary>
        string Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    string name = c.Request.Url.AbsolutePath.TrimStart('/');
                    lock (asked) asked.Add(name);
                    byte[] body = files[name];
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void OnlyANewerSignedVersionIsTaken()
        {
            Host.Reset();
            Environment.SetEnvironmentVariable("BINARNIK_UPDATE_URL", Serve());
            string saved = Path.Combine(Path.Combine(Paths.DataDir, "update"), "binarnik.exe");
            var random = new Random();
            // Random bytes cannot carry a valid signature, so any newer version here must be
            // refused.
            byte[] exe = new byte[4096], sig = new byte[384];
            random.NextBytes(exe);
            random.NextBytes(sig);
            files["binarnik.exe"] = exe;
            files["binarnik.exe.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(sig));

            files["version.txt"] = Encoding.ASCII.GetBytes("0.9\n");
            Updater.Check();
            // A version that is not newer stops after version.txt, and nothing else is fetched.
            Assert.Equal(new[] { "version.txt" }, asked.ToArray());

            files["version.txt"] = Encoding.ASCII.GetBytes("99.0\n");
            Exception refused = Assert.ThrowsAny<Exception>(() => Updater.Check());
            Assert.Equal("версия 99.0 с неверной подписью — не ставлю", refused.Message);
            // The signature is fetched and checked before anything is saved to the update folder.
            Assert.Contains("binarnik.exe.sig", asked);
            Assert.False(File.Exists(saved));

            // not fetched again
            asked.Clear();
            // A version refused once is not downloaded again on the next check.
            Updater.Check();
            Assert.Equal(new[] { "version.txt" }, asked.ToArray());
            // Cleared so that other tests use the default address.
            Environment.SetEnvironmentVariable("BINARNIK_UPDATE_URL", null);
        }
    }
}
