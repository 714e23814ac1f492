using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using ProxyLog;
using UsbWebServiceNS;
using ValmeTia;
using Xunit;

namespace TimeClock.Tests
{
    /// <summary>The service under mono-service, its power events, its installer, and the proxy program.</summary>
    public class ServiceTests : IDisposable
    {
        readonly int port = Hosts.FreePort();
        readonly Process device = Hosts.PlugDevice();
        readonly string lockFile = Path.Combine(Hosts.Root, "service.lock");

        public ServiceTests()
        {
            RegistryAccess.WebProxyPort = port;
            RegistryAccess.UseProxyService = true;
            Hosts.FlushRegistry();
            if (Directory.Exists(Hosts.EventLogDir))
                Directory.Delete(Hosts.EventLogDir, true);
        }

        public void Dispose()
        {
            Hosts.Unplug(device);
        }

        static int Logged(string message)
        {
            return Directory.Exists(Hosts.EventLogDir) ? Directory.GetFiles(Hosts.EventLogDir, "*", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains(message)) : 0;
        }

        void RunService()
        {
            Process.Start("mono-service", "-l:" + lockFile + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValmeTia.exe")).WaitForExit();
            Assert.True(Hosts.WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0));
        }

        void KillService()
        {
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(Hosts.WaitFor(() => !File.Exists(lockFile)));
        }

        [Fact]
        public void Service_StartsTheProxy_AndStopsItOnKill()
        {
            RunService();
            Assert.True(Hosts.Serves(port));
            Assert.True(Hosts.WaitFor(() => Logged("Started Proxy server") == 1));
            KillService();
            Assert.False(Hosts.CanConnect(port));
            Assert.Equal(1, Logged("Stopped Proxy server"));
        }

        [Fact]
        public void Service_WithUseProxyServiceOff_RunsWithoutAProxy()
        {
            RegistryAccess.UseProxyService = false;
            Hosts.FlushRegistry();
            RunService();
            System.Threading.Thread.Sleep(2000);
            Assert.False(Hosts.CanConnect(port));
            KillService();
            Assert.Equal(0, Logged("Started Proxy server"));
        }

        class PoweredService : WebProxyService
        {
            public bool Power(PowerBroadcastStatus status) { return OnPowerEvent(status); }
            public void Start() { OnStart(null); }
            public new void Stop() { OnStop(); }
        }

        [Fact]
        public void PowerEvents_StopTheProxyOnSuspend_AndRestartItOnResume()
        {
            PoweredService service = new PoweredService();
            service.Start();
            Assert.True(Hosts.Serves(port));
            Assert.True(service.Power(PowerBroadcastStatus.QuerySuspend));
            Assert.False(Hosts.CanConnect(port));
            service.Power(PowerBroadcastStatus.ResumeSuspend);
            Assert.True(Hosts.Serves(port));
            service.Power(PowerBroadcastStatus.Suspend);
            Assert.False(Hosts.CanConnect(port));
            service.Power(PowerBroadcastStatus.ResumeAutomatic);
            Assert.True(Hosts.Serves(port));
            service.Stop();
            Assert.False(Hosts.CanConnect(port));
            Assert.Equal(3, Logged("Started Proxy server"));
            Assert.Equal(3, Logged("Stopped Proxy server"));

            // A resume with UseProxyService off starts no proxy.
            RegistryAccess.UseProxyService = false;
            service.Power(PowerBroadcastStatus.ResumeAutomatic);
            service.Stop();
            Assert.Equal(3, Logged("Started Proxy server"));
        }

        [Fact]
        public void Installer_RegistersWebProxyService_AsLocalSystemWithAutomaticStart()
        {
            Installer[] installers = new ProjectInstaller().Installers.Cast<Installer>().ToArray();
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("WebProxyService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void UsbWebService_LaunchesTheProxyProgram_AndKillsIt()
        {
            UsbWebService launcher = new UsbWebService();
            string saved = Directory.GetCurrentDirectory();
            try
            {
                // A folder without UsbWebProxyApp.exe: the start fails for the caller to see.
                Directory.SetCurrentDirectory(Hosts.Root);
                Assert.Throws<Win32Exception>(() => launcher.startService());
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                launcher.startService();
            }
            finally
            {
                Directory.SetCurrentDirectory(saved);
            }
            Assert.True(Hosts.Serves(port));
            launcher.stopService();
            Assert.False(Hosts.CanConnect(port));
        }
    }
}
