/*
 * What the tests run beside the project's code: a registry, an event log and a device folder of
 * their own, a local web server that plays the clock's pages, and the time clock stand-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeClock.Tests
{
    public static class Hosts
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "timeclock-tests");
        public static readonly string Repo = FindRepo();
        public static readonly string Pages = Path.Combine(Root, "www");
        public static readonly string EventLogDir = Path.Combine(Root, "eventlog");
        public static readonly byte[] BigPage = new byte[20000];
        static Process webServer;
        static int webPort;

        static Hosts()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Pages);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Environment.SetEnvironmentVariable("HID_DEVICE_DIR", Path.Combine(Root, "devices"));
            Environment.SetEnvironmentVariable("SERVICE_TABLE", Path.Combine(Root, "services.table"));
            Environment.SetEnvironmentVariable("WMI_STATE_FILE", Path.Combine(Root, "wmi.state"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "netstat") + ":" + Environment.GetEnvironmentVariable("PATH"));
            new Random(7).NextBytes(BigPage);
            File.WriteAllBytes(Path.Combine(Pages, "big.bin"), BigPage);
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Saves this process's registry writes now; Mono saves them 3 s later, and other processes read the file.</summary>
        public static void FlushRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\ObraTra\\Web Proxy Service"))
                key.Flush();
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the web server once, then the time clock stand-in (plugged in), or script, which runs it.</summary>
        public static Process PlugDevice(string script = null)
        {
            if (webServer == null)
            {
                webPort = FreePort();
                // The web server ends with this process: it serves until its standard input closes.
                webServer = Process.Start(new ProcessStartInfo("python3", "-c \"import functools, http.server, sys, threading; server = http.server.ThreadingHTTPServer(('127.0.0.1', " + webPort + "), functools.partial(http.server.SimpleHTTPRequestHandler, directory='" + Pages + "')); threading.Thread(target=server.serve_forever, daemon=True).start(); sys.stdin.read()\"") { UseShellExecute = false, RedirectStandardInput = true });
                WaitFor(() => CanConnect(webPort));
            }
            Process device = Process.Start(new ProcessStartInfo("python3", (script ?? Path.Combine(Repo, "stubs", "timeclock_device.py")) + " 127.0.0.1:" + webPort) { UseShellExecute = false });
            WaitFor(() => File.Exists(Path.Combine(Root, "devices", "04d8_fdf1.sock")));
            return device;
        }

        /// <summary>A time clock that sends one report with bad marker bytes just before it acknowledges the proxy's first RESTART.</summary>
        public static string NoisyDevice()
        {
            string script = Path.Combine(Root, "noisy_device.py");
            File.WriteAllText(script, "import sys\nsys.path.insert(0, '" + Path.Combine(Repo, "stubs") + "')\nimport timeclock_device as device\n\n"
                + "class Noisy(device.TimeClock):\n    noisy = True\n\n    def received(self, packet):\n"
                + "        if self.noisy and packet[4] == device.RESTART:\n            self.noisy = False\n"
                + "            self.send(bytes([0x01, 0x38, 0x00, 0x00]) + bytes(57))\n        super().received(packet)\n\n"
                + "device.TimeClock = Noisy\ndevice.main()\n");
            return script;
        }

        /// <summary>Stops the time clock stand-in as an unplug does.</summary>
        public static void Unplug(Process device)
        {
            Signal(device, "TERM");
            device.WaitForExit(5000);
        }

        public static void Signal(Process process, string signal)
        {
            Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
        }

        public static bool CanConnect(int port)
        {
            TcpClient client;
            bool connected = CanConnect(port, out client);
            if (connected)
                client.Close();
            return connected;
        }

        public static bool CanConnect(int port, out TcpClient client)
        {
            client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                client.Close();
                return false;
            }
        }

        public static byte[] Get(int port, string page)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/" + page);
            request.Timeout = request.ReadWriteTimeout = 10000;
            using (WebResponse response = request.GetResponse())
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        /// <summary>Waits up to 20 s for condition; false when it never held.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        /// <summary>Waits until the proxy on port serves the big page byte for byte.</summary>
        public static bool Serves(int port)
        {
            return WaitFor(() =>
            {
                try
                {
                    return Get(port, "big.bin").SequenceEqual(BigPage);
                }
                catch (Exception e) when (e is WebException || e is IOException)
                {
                    return false;
                }
            });
        }
    }
}
