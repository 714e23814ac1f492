using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using UsbWebServiceNS;
using WebProxyControllerLib;
using Xunit;
using ZenbeRex;

namespace TimeClock.Tests
{
    /// <summary>The proxy over USB, started as the service starts it, with the device plugged in.</summary>
    public class ProxyTests : IDisposable
    {
        readonly List<string> printed = new List<string>();
        readonly UsbWebServiceHost host = new UsbWebServiceHost();
        readonly int port = Hosts.FreePort();
        Process device;

        public ProxyTests()
        {
            GVars._guiPrintHandler = message => { lock (printed) printed.Add(message); };
            device = Hosts.PlugDevice();
            host.startService(port);
        }

        public void Dispose()
        {
            host.stopService();
            GVars._guiPrintHandler = null;
            Hosts.Unplug(device);
        }

        bool Printed(string message)
        {
            return Hosts.WaitFor(() => { lock (printed) return printed.Contains(message); });
        }

        /// <summary>Waits until the proxy has been started count times and serves its listener.</summary>
        bool Started(int count)
        {
            return Hosts.WaitFor(() => { lock (printed) return printed.Count(m => m.EndsWith("Start Service")) == count && printed.Count(m => m.StartsWith("  Starting up webproxyserver")) == count; });
        }

        [Fact]
        public async Task Get_ReturnsTheClocksPageByteForByte_OnSeveralConnectionsAtOnce()
        {
            Assert.True(Hosts.Serves(port));
            byte[][] pages = await Task.WhenAll(Enumerable.Range(0, 3).Select(i => Task.Run(() => Hosts.Get(port, "big.bin"))));
            Assert.All(pages, page => Assert.Equal(Hosts.BigPage, page));
        }

        [Fact]
        public void Unplug_ClosesTheListener_AndPluggingBackInRestartsTheProxy()
        {
            Assert.True(Hosts.Serves(port));
            Hosts.Unplug(device);
            Assert.True(Printed("Thread TCP Listener Exiting!"));
            Assert.False(Hosts.CanConnect(port));
            device = Hosts.PlugDevice();
            Assert.True(Printed("Got Event: OnEVent_Device CONNect"));
            Assert.True(Started(2));
            Assert.True(Hosts.Serves(port));
        }

        [Fact]
        public void ClockSessionRestart_MakesTheHostRestartTheProxy()
        {
            Assert.True(Hosts.Serves(port));
            Hosts.Signal(device, "USR1");
            Assert.True(Printed("******************* OnPeerSessionRestarted!"));
            Assert.True(Started(2));
            Assert.True(Hosts.Serves(port));
        }

        [Fact]
        public void AReportWithBadMarkerBytes_IsSkipped_AndTheProxyGoesOnServing()
        {
            // The controller alone: no host restarts it on the error.
            host.stopService();
            Hosts.Unplug(device);
            device = Hosts.PlugDevice(Hosts.NoisyDevice());
            WebProxyController proxy = new WebProxyController(port);
            proxy.startService();
            try
            {
                Assert.True(Hosts.WaitFor(() => Hosts.CanConnect(port)));
                Assert.True(Printed("ErrorOccur: get_packet_report() return 0"));
                Assert.Equal(Hosts.BigPage, Hosts.Get(port, "big.bin"));
            }
            finally
            {
                proxy.stopService();
            }
        }

        [Fact]
        public void GetServiceInfo_ReportsRunningThreadsAndConnectionsInUse()
        {
            TcpClient client = null;
            Assert.True(Hosts.WaitFor(() => Hosts.CanConnect(port, out client)));
            using (client)
            {
                Assert.True(Hosts.WaitFor(() => { lock (printed) return printed.Any(m => m.StartsWith("New Socket Connection")); }));
                host.getServiceInfo();
                lock (printed)
                {
                    Assert.Contains("WPC::Thread Event Processing Running!", printed);
                    Assert.Contains("USBComm:: CHAnnel CONNECTED!", printed);
                    Assert.Contains("WPServer::Thread TCP SOCKET LISTENER is Running!", printed);
                    Assert.Contains("WPServer:: Number Socket Connections USED: 1", printed);
                    Assert.Single(printed, m => m.EndsWith("is USED"));
                }
            }
        }
    }
}
