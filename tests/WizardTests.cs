using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorrevoWizard;
using ProxyLog;
using UtilityLibrary.Wizards;
using Xunit;

namespace TimeClock.Tests
{
    /// <summary>The setup wizard under Xvfb, driven through its wizard control's buttons.</summary>
    public class WizardTests : IDisposable
    {
        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        static readonly string Shortcut = Path.Combine(Desktop, "Employee Time Clock Login.lnk");
        static readonly string Launcher = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Launcher.exe");
        static readonly string ServiceLock = Path.Combine(Hosts.Root, "WebProxyService.lock");
        frmSetupWizard form;
        string lastMessage;

        public WizardTests()
        {
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(Environment.GetEnvironmentVariable("SERVICE_TABLE"), "WebProxyService\tObraTra USB Web Proxy Server\t" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValmeTia.exe") + "\n");
            File.Delete(Environment.GetEnvironmentVariable("WMI_STATE_FILE"));
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
                form.Dispose();
            File.Delete(Shortcut);
            File.Delete(Launcher);
            if (File.Exists(ServiceLock) && Hosts.WaitFor(TakesStop))
                Process.Start("kill", File.ReadAllText(ServiceLock).Trim()).WaitForExit();
        }

        void Open()
        {
            form = new frmSetupWizard();
            form.Show();
            Assert.True(Pump(() => !Field<Thread>("thrLoadNICs").IsAlive));
        }

        T Field<T>(string name)
        {
            return (T)typeof(frmSetupWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        WizardPageBase Page
        {
            get { NorrevoWizardForm wizard = Field<NorrevoWizardForm>("wizardForm1"); return wizard.Pages[wizard.PageIndex]; }
        }

        /// <summary>Runs the form's messages until condition holds (10 s at most).</summary>
        static bool Pump(Func<bool> condition)
        {
            for (int i = 0; i < 500; i++, Thread.Sleep(20))
            {
                Application.DoEvents();
                if (condition())
                    return true;
            }
            return false;
        }

        /// <summary>Clicks a wizard button; a message box it opens is answered with answer and its caption kept.</summary>
        void Click(string button, string answer = "OK")
        {
            System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 200 };
            answerer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                Button reply = box == null ? null : box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                if (reply != null)
                {
                    lastMessage = box.Text;
                    reply.PerformClick();
                }
            };
            answerer.Start();
            ((Button)Field<NorrevoWizardForm>("wizardForm1").Controls.Find(button, true)[0]).PerformClick();
            Pump(() => true);
            answerer.Dispose();
        }

        void Choose(string option)
        {
            Click("next");
            Assert.Equal(Field<WizardPageBase>("wizChooseYourConnection"), Page);
            Field<RadioButton>(option).Checked = true;
            Click("next");
        }

        static bool ServiceRunning()
        {
            return File.Exists(ServiceLock) && Directory.Exists("/proc/" + File.ReadAllText(ServiceLock).Trim());
        }

        static void RunService()
        {
            Process.Start("mono-service", "-l:" + ServiceLock + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValmeTia.exe")).WaitForExit();
            Assert.True(Hosts.WaitFor(TakesStop));
        }

        /// <summary>Stopped before it catches SIGTERM (SigCgt bit 15), the service would leave its lock file behind.</summary>
        static bool TakesStop()
        {
            return ServiceRunning() && File.ReadAllLines("/proc/" + File.ReadAllText(ServiceLock).Trim() + "/status")
                .Any(line => line.StartsWith("SigCgt:") && (Convert.ToInt64(line.Substring(7).Trim(), 16) & 0x4000) != 0);
        }

        static void Registry(bool useProxyService)
        {
            RegistryAccess.UseProxyService = useProxyService;
            RegistryAccess.USBEnabled = true;
            Hosts.FlushRegistry();
        }

        [Fact]
        public void Opening_StopsTheService_ListsPciAdapters_PicksAFreePort_AndRestoresTheLastChoice()
        {
            Registry(false);
            RunService();
            Open();
            Assert.False(ServiceRunning());
            string[] pciAdapters = Directory.GetDirectories("/sys/class/net").Where(n => Directory.Exists(Path.Combine(n, "device")) && ReadLink(Path.Combine(n, "device")).StartsWith("/sys/devices/pci")).Select(Path.GetFileName).ToArray();
            Assert.Equal(pciAdapters.OrderBy(n => n), Field<ComboBox>("comboNICs").Items.Cast<string>().OrderBy(n => n));
            Assert.Equal(80, Field<int>("proxyPortToUse"));
            Assert.True(Field<RadioButton>("optDirectConnectEthernet").Checked);
            Assert.Equal(Field<WizardPageBase>("wizWelcomePage"), Page);
            Click("next");
            Assert.Equal(Field<WizardPageBase>("wizChooseYourConnection"), Page);
            Click("back");
            Assert.Equal(Field<WizardPageBase>("wizWelcomePage"), Page);
            form.Dispose();

            // Slow WMI: the adapter queries read the state file only when it is written, after Next.
            string state = Environment.GetEnvironmentVariable("WMI_STATE_FILE");
            Process.Start("mkfifo", state).WaitForExit();
            Process.Start("sh", "-c \"sleep 1; : > " + state + "; sleep 0.5; : > " + state + "\"");
            form = new frmSetupWizard();
            form.Show();
            IntPtr comboHandle = Field<ComboBox>("comboNICs").Handle; // made at once, as by a wizard control that holds every page
            Thread ui = Thread.CurrentThread;
            using (new System.Threading.Timer(_ => ui.Interrupt(), null, 20000, Timeout.Infinite))
                Click("next");
            Assert.Equal(Field<WizardPageBase>("wizChooseYourConnection"), Page);
            Assert.Equal(pciAdapters.Length, Field<ComboBox>("comboNICs").Items.Count);
            form.Dispose();
            File.Delete(state);

            Registry(true);
            TcpListener web = new TcpListener(IPAddress.Any, 80);
            web.Start();
            try
            {
                Open();
            }
            finally
            {
                web.Stop();
            }
            Assert.Equal(1234, Field<int>("proxyPortToUse"));
            Assert.True(Field<RadioButton>("optUSB").Checked);
        }

        [Fact]
        public void Cancel_AsksForConfirmation_AndClosesOnYes_RestartingTheServiceStillInUse()
        {
            Registry(true);
            RunService();
            Open();
            Assert.False(ServiceRunning());
            Click("cancel", "No");
            Assert.Equal("Time Clock Setup Wizard", lastMessage);
            Assert.True(form.Visible);
            Click("cancel", "Yes");
            Assert.True(form.IsDisposed || !form.Visible);
            Assert.True(ServiceRunning());
        }

        [Fact]
        public void Network_Finish_TurnsTheProxyOff_AndRemovesTheShortcut()
        {
            Registry(true);
            File.WriteAllText(Shortcut, "");
            Open();
            Choose("optDHCP");
            Assert.Equal(Field<WizardPageBase>("wizDHCP"), Page);
            Click("finish");
            Assert.False(RegistryAccess.UseProxyService);
            Assert.False(File.Exists(Shortcut));
            Assert.True(form.IsDisposed || !form.Visible);
        }

        [Fact]
        public void DirectEthernet_Finish_GivesTheAdapterItsStaticAddress_AndPlacesTheShortcut()
        {
            Registry(true);
            File.WriteAllText(Launcher, "");
            Open();
            ComboBox adapters = Field<ComboBox>("comboNICs");
            Assert.NotEmpty(adapters.Items);
            string adapter = (string)adapters.Items[0];
            string index = File.ReadAllText("/sys/class/net/" + adapter + "/ifindex").Trim();
            form.Dispose();
            // An adapter that already has a static address leaves the direct Ethernet option open.
            File.WriteAllText(Environment.GetEnvironmentVariable("WMI_STATE_FILE"), index + " 192.0.2.50 255.255.255.0\n");
            Open();
            Choose("optDirectConnectEthernet");
            Assert.Equal(Field<WizardPageBase>("wizDirectConnectEthernet"), Page);
            Click("next");
            Assert.Equal(Field<WizardPageBase>("wizDirectConnectEthernet2"), Page);
            Assert.Null(lastMessage);
            Click("next");
            Assert.NotNull(lastMessage); // no adapter chosen: a message, and the page stays
            Assert.Equal(Field<WizardPageBase>("wizDirectConnectEthernet2"), Page);
            Field<ComboBox>("comboNICs").SelectedIndex = 0;
            Click("next");
            Assert.Equal(Field<WizardPageBase>("wizFinishPage"), Page);
            Click("finish");
            Assert.Equal(index + " 172.16.0.2 255.255.255.0", File.ReadAllText(Environment.GetEnvironmentVariable("WMI_STATE_FILE")).Trim());
            Assert.False(RegistryAccess.UseProxyService);
            Assert.Contains("Path=" + Launcher, File.ReadAllText(Shortcut));
        }

        [Fact]
        public void Usb_Finish_WritesTheSettings_PlacesTheShortcut_AndStartsTheService()
        {
            Registry(false);
            RegistryAccess.SerialEnabled = true;
            File.WriteAllText(Launcher, "");
            Open();
            Choose("optUSB");
            Assert.Equal(Field<WizardPageBase>("wizFinishPage"), Page);
            Click("finish");
            Assert.True(RegistryAccess.UseProxyService);
            Assert.True(RegistryAccess.USBEnabled);
            Assert.False(RegistryAccess.SerialEnabled);
            Assert.Equal(Field<int>("proxyPortToUse"), RegistryAccess.WebProxyPort);
            Assert.True(File.Exists(Shortcut));
            Assert.True(ServiceRunning());
        }

        static string ReadLink(string path)
        {
            Process readlink = Process.Start(new ProcessStartInfo("readlink", "-f " + path) { UseShellExecute = false, RedirectStandardOutput = true });
            return readlink.StandardOutput.ReadToEnd().Trim();
        }
    }
}
