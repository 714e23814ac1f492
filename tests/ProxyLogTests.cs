using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using ProxyLog;
using Xunit;

namespace TimeClock.Tests
{
    public class ProxyLogTests
    {
        [Fact]
        public void LogMessage_PassesOnlyMessagesWithinTheRunLevel_ToConsoleAndUdp()
        {
            StringWriter console = new StringWriter();
            TextWriter saved = Console.Out;
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Console.SetOut(console);
                DebugLogging.RunLevel = 3;
                DebugLogging.EventLog = null;
                DebugLogging.UDPPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                DebugLogging.EnableUDPPort = true;
                try
                {
                    DebugLogging.LogMessage("too detailed", 4, DebugLogging.LoggingComponent.DATA);
                    DebugLogging.LogMessage("within level", DebugLogging.LoggingComponent.PROTOCOL);
                    DebugLogging.LogEvent("no event log");
                }
                finally
                {
                    DebugLogging.EnableUDPPort = false;
                    Console.SetOut(saved);
                }
                IPEndPoint from = null;
                listener.Client.ReceiveTimeout = 5000;
                Assert.Equal("PROTOCOL --- within level", Encoding.ASCII.GetString(listener.Receive(ref from)));
            }
            Assert.Contains("PROTOCOL --- within level", console.ToString());
            Assert.Contains("EVENT --- no event log", console.ToString());
            Assert.DoesNotContain("too detailed", console.ToString());
        }

        [Fact]
        public void RegistryAccess_GivesDefaults_ThenReadsBackWhatWasWritten()
        {
            Assert.NotNull(Hosts.Root); // Hosts keeps this run's registry in a folder of its own
            Registry.LocalMachine.DeleteSubKeyTree("Software\\ObraTra\\Web Proxy Service", false);
            Assert.True(RegistryAccess.USBEnabled);
            Assert.False(RegistryAccess.SerialEnabled);
            Assert.Equal("COM1", RegistryAccess.SerialPort);
            Assert.Equal(80, RegistryAccess.WebProxyPort);
            Assert.True(RegistryAccess.UseProxyService);
            Assert.Equal("127.0.0.1", RegistryAccess.ProxyBindAddress);

            RegistryAccess.USBEnabled = false;
            RegistryAccess.SerialEnabled = true;
            RegistryAccess.SerialPort = "/dev/ttyS1";
            RegistryAccess.WebProxyPort = 1234;
            RegistryAccess.ProxyMaintPort = 81;
            RegistryAccess.UseProxyService = false;
            Assert.False(RegistryAccess.USBEnabled);
            Assert.True(RegistryAccess.SerialEnabled);
            Assert.Equal("/dev/ttyS1", RegistryAccess.SerialPort);
            Assert.Equal(1234, RegistryAccess.WebProxyPort);
            Assert.Equal(81, RegistryAccess.ProxyMaintPort);
            Assert.False(RegistryAccess.UseProxyService);
        }

        [Fact]
        public void HPTimer_MeasuresASleep()
        {
            HPTimer timer = new HPTimer();
            timer.Start();
            Thread.Sleep(200);
            timer.Stop();
            Assert.InRange(timer.Duration, 0.19, 1.0);
        }
    }
}
