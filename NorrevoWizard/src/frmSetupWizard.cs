/*
 * Walks the user through choosing how the time clock reaches this PC, then applies that choice. A
 * background thread queries WMI for PCI network adapters and their configurations. It fills the
 * adapter list and two flags that decide which connection options stay enabled, and page handlers
 * join that thread before relying on either. Next and Back handlers set the chosen mode and jump
 * between pages by offsets computed from the page list. The proxy service is stopped when the form
 * is built and, for USB or serial, restarted on Finish after the choice is written to the registry
 * and the desktop shortcut is placed; direct Ethernet instead gives the chosen adapter a static
 * address. A wizard closed another way restarts it when the registry still uses the proxy.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Management;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using UtilityLibrary;

namespace NorrevoWizard
{
	/// <summary>
	/// Setup wizard that connects the time clock to this PC.
	/// </summary>
	public class frmSetupWizard : System.Windows.Forms.Form
	{
		/// <summary>
		/// Connection mode chosen on the selection page; COMM_UNKNOWN means no choice yet, and
		/// Finish does nothing while it holds.
		/// </summary>
		private enum CommunicationMode
		{
			COMM_DHCP,
			COMM_ETHERNET_DIRECT,
			COMM_USB,
			COMM_RS232,
			COMM_UNKNOWN
		}
		
		private const string SHORT_CUT_NAME = "Employee Time Clock Login";
		private const string LAUNCHER_EXE = "Launcher.exe"; 

		/// <summary>
		/// Static address given to the chosen adapter on Finish for direct Ethernet.
		/// </summary>
		protected System.Net.IPAddress ipDirectConnectPC = new System.Net.IPAddress(new byte[] {172,16,0,2});
		protected System.Net.IPAddress ipDirectConnectPCMask = new System.Net.IPAddress(new byte[] {255,255,0,0});
		protected System.Net.IPAddress ipDirectConnectClock = new System.Net.IPAddress(new byte[] {172,16,0,1});
		
		protected System.Net.IPAddress ipProxyIP = System.Net.IPAddress.Loopback;
		
		#region Instance Variables

		protected ManagementObject chosenNIC;
		protected System.Threading.Thread thrLoadNICs;

        /// <summary>
        /// Manual-reset gate, closed before the async configuration query starts and opened once
        /// htComboManagement is filled. Every ObjectReady callback waits for the full adapter
        /// table, and once the gate is open all later callbacks pass without waiting.
        /// </summary>
        protected EventWaitHandle networkDetectLock = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Auto-reset signal set by watcher_Completed. SetupNICList waits on it so the loader
        /// thread ends only after the configuration query has finished, which is why joining
        /// thrLoadNICs means both flags are final.
        /// </summary>
        protected EventWaitHandle networkDetectDoubleLock = new EventWaitHandle(false, EventResetMode.AutoReset);

		/// <summary>
		/// Set by watcher_ObjectReady: blnEthernetEnabled when some listed adapter has both DHCP
		/// and IP on, blnDirectConnectEnabled when some listed adapter lacks either; both start
		/// false and nothing here clears them.
		/// </summary>
		protected bool blnDirectConnectEnabled, blnEthernetEnabled;
		private CommunicationMode ComMode = CommunicationMode.COMM_UNKNOWN;

		/// <summary>
		/// Kept open while the header image is in use, because Image.FromStream needs its stream
		/// for the image's lifetime; it is closed only when the wizard closes.
		/// </summary>
		private System.IO.Stream imgStream;

		// Used when Syncronizing NIC List
		protected delegate int ComboNICAddItemsDelegate(string ItemToAdd);
		protected delegate void ComboNICClearItemsDelegate();

		/// <summary>
		/// Replaced in the constructor by the port FindPortNumber picks.
		/// </summary>
		private int proxyPortToUse = 80;
        /// <summary>
        /// Maps a comboNICs item index (int) to that adapter's WMI Index, so a selection can be
        /// matched with its Win32_NetworkAdapterConfiguration row.
        /// </summary>
        private Hashtable htComboManagement = new Hashtable();
		

		#endregion


		#region Form Setup

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
        private NorrevoWizardForm wizardForm1;
		private NorrevoWelcomePage wizWelcomePage;
		private UtilityLibrary.Wizards.WizardPageBase wizChooseYourConnection;
		private UtilityLibrary.Wizards.WizardPageBase wizDirectConnectEthernet;
		private UtilityLibrary.Wizards.WizardPageBase wizUSB;
		private UtilityLibrary.Wizards.WizardPageBase wizRS232;
		private UtilityLibrary.Wizards.WizardPageBase wizDirectConnectEthernet2;
		private UtilityLibrary.Wizards.WizardPageBase wizFinishPage;
		private System.Windows.Forms.RadioButton optUSB;
		private System.Windows.Forms.RadioButton optDirectConnectEthernet;
		private RadioButton optDHCP;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private ComboBox comboSerialPorts;
		private Label label5;
		private ComboBox comboNICs;
		private Label label6;
        private UtilityLibrary.Wizards.WizardPageBase wizDHCP;
		private Label lblWorkToDo;
		private System.Windows.Forms.Label label7;

		/// <summary>
		/// Order matters here. The NIC thread starts before the slow proxy shutdown so adapter
		/// discovery overlaps it, and SetupComList must fill the serial combo before
		/// SetupFormFromRegistry looks there for the saved port.
		/// </summary>
		public frmSetupWizard()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			wizWelcomePage.Description = "This wizard will guide you through the process of connecting your Employee Time Clock to your PC using Ethernet, or a USB connection.";
			wizWelcomePage.Title = "Employee Time Clock Driver Setup";
            label6.Text = "Choose a network adapter that you will use to connect to your Employee Time Clock directly.";

			this.Text = "ObraTra Employee Time Clock Setup Wizard";

			System.Reflection.Assembly assemblyCurrent = System.Reflection.Assembly.GetExecutingAssembly();
			imgStream = assemblyCurrent.GetManifestResourceStream("NorrevoWizard.norrevoclock.jpg");
			if (imgStream != null)
			{
				System.Drawing.Image imgOut = System.Drawing.Image.FromStream(imgStream);
				wizWelcomePage.HeaderImage = imgOut;
			}

			wizardForm1.WizardButtons = (UtilityLibrary.Wizards.WizardForm.TWizardsButtons.wbBack | 
										 UtilityLibrary.Wizards.WizardForm.TWizardsButtons.wbCancel |
										 UtilityLibrary.Wizards.WizardForm.TWizardsButtons.wbNext);

			// Adapter discovery runs off the UI thread; every reader of its results first joins
			// thrLoadNICs.
			thrLoadNICs = new System.Threading.Thread(new ThreadStart(SetupNICList));
			thrLoadNICs.Start();
			ShutdownProxyService();
			
			wizardForm1.Next += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(wizardForm1_Next);
			wizardForm1.Back += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(wizardForm1_Back);
			wizardForm1.Cancel += new UtilityLibrary.Wizards.WizardForm.WizardCancelEventHandler(wizardForm1_Cancel);
			wizardForm1.ShowCancelConfirm = true;
			wizardForm1.WizardClosed += new EventHandler(wizardForm1_WizardClosed);
			wizardForm1.Finish += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(wizardForm1_Finish);
			wizardForm1.PageShown += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(wizardForm1_PageShown);

			SetupComList();

			proxyPortToUse = FindPortNumber();

			SetupFormFromRegistry();						
		}


		/// <summary>
		/// Stops every installed service named WebProxyService that is running or starting, waiting
		/// up to one minute for each. A timeout is ignored, so the method can return while the
		/// service is still stopping.
		/// </summary>
		protected void ShutdownProxyService()
		{
			ServiceController[] serviceList = ServiceController.GetServices();
			for (int i = 0; i < serviceList.Length; i++)
			{
				if (serviceList[i].ServiceName == "WebProxyService")
				{
					if (serviceList[i].Status == ServiceControllerStatus.Running || serviceList[i].Status == ServiceControllerStatus.StartPending)
					{
						serviceList[i].Stop();
						try
						{
							serviceList[i].WaitForStatus(ServiceControllerStatus.Stopped, new System.TimeSpan(0, 1, 0));
						}
						catch(System.ServiceProcess.TimeoutException)
						{
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Starts the proxy service only if it is currently stopped, then polls in five-second
		/// waits until it reports Running. A poll that times out and finds it Stopped again shows
		/// an error and gives up.
		/// </summary>
		protected void StartProxyService()
		{
			ServiceController[] serviceList = ServiceController.GetServices();
			bool success = false;
			bool failure = false;
			for (int i = 0; i < serviceList.Length; i++)
			{
				if (serviceList[i].ServiceName == "WebProxyService" &&
					serviceList[i].Status == ServiceControllerStatus.Stopped)
				{
					serviceList[i].Start();
					// Keeps waiting while the service stays in a pending state; only a fall back
					// to Stopped ends the loop without success.
					while(!success && !failure)
					{
						try
						{
							serviceList[i].WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 5));
							success = true;
						}
						catch(System.ServiceProcess.TimeoutException)
						{
							serviceList[i].Refresh();
							if (serviceList[i].Status == ServiceControllerStatus.Stopped)
							{
								MessageBox.Show("An error occured while trying to start the " + serviceList[i].DisplayName);
								failure = true;
							}
						}						
					}
				}
			}
		}		


		#endregion


		#region Load Keys from Registry

		/// <summary>
		/// Restores the earlier choice. Proxy mode with USB or serial enabled selects the USB
		/// option, and non-proxy mode selects direct Ethernet; proxy mode with neither flag keeps
		/// the designer default, Network. The saved serial port is selected only if that port still
		/// exists.
		/// </summary>
		protected void SetupFormFromRegistry()
		{
			if (ProxyLog.RegistryAccess.UseProxyService)
			{
				if (ProxyLog.RegistryAccess.USBEnabled ||
					ProxyLog.RegistryAccess.SerialEnabled)
				{
					optUSB.Checked = true;
				}				
			}
			else
			{
				optDirectConnectEthernet.Checked = true;
			}

			if (comboSerialPorts.Items.Contains(ProxyLog.RegistryAccess.SerialPort))
			{
				comboSerialPorts.SelectedItem = ProxyLog.RegistryAccess.SerialPort;
			}
		}


		protected int FindPortNumber()
		{
			System.Collections.ArrayList listPorts = new ArrayList();
			System.Diagnostics.Process pr = new System.Diagnostics.Process();
			System.Diagnostics.ProcessStartInfo prs = new System.Diagnostics.ProcessStartInfo("netstat", "-a -n");
			prs.RedirectStandardOutput = true;
			prs.UseShellExecute = false;
			prs.CreateNoWindow = true;

			pr.StartInfo = prs;
			pr.Start();

			string sLine = "";
			while (!pr.StandardOutput.EndOfStream)
			{
				sLine = pr.StandardOutput.ReadLine();
				sLine = sLine.Trim();
				if (sLine.EndsWith("LISTENING"))
				{
					sLine = sLine.Substring(0, sLine.Length - 9);
					sLine = sLine.Trim();
					if (sLine.StartsWith("TCP"))
					{
						sLine = sLine.Substring(3, sLine.Length - 3).Trim();
						// Only IPv4 wildcard and loopback listeners count; IPv6 lines and sockets
						// bound to a specific address are skipped.
						if (sLine.StartsWith("0.0.0.0") || 
							sLine.StartsWith("127.0.0.1"))
						{
							// Takes the five characters after the first colon and trims them: "135
							// " becomes 135, while a five-digit port such as 49664 fills all five.
							int posColon = sLine.IndexOf(":") + 1;
							string sPort = sLine.Substring(posColon, 5).Trim();
							int iPortNum = Convert.ToInt32(sPort);
							listPorts.Add(iPortNum);
						}
					}
				}
			}

			listPorts.Sort();

			// Output is read to the end before waiting, so netstat cannot block on a full output
			// pipe.
			pr.WaitForExit();

			int portNumberToUse = 80;
			
			if (listPorts.Contains(80))
			{
				portNumberToUse = 1234;
				if (listPorts.Contains(1234))
				{
					portNumberToUse = 5678;
					if (listPorts.Contains(5678))
					{
						do
						{
							System.Random r = new Random();
							portNumberToUse = r.Next(1024, 65535);
						} while (listPorts.Contains(portNumberToUse));
					}
				}
			}

			return portNumberToUse;
		}

		#endregion

		
		#region Form Event Handlers

		/// <summary>
		/// Applies the chosen mode. Network mode only turns the proxy off and removes the shortcut.
		/// Direct Ethernet sets a static address on chosenNIC, which the Next handler on the
		/// adapter page must already have set. USB and serial store their flags, place the shortcut
		/// and start the proxy. A failed address change leaves the wizard open; every other path
		/// closes the form.
		/// </summary>
		private void wizardForm1_Finish(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			// Make sure we are clear to do something.
			if (ComMode == CommunicationMode.COMM_UNKNOWN)
			{
				return;
			}
			
			if (ComMode == CommunicationMode.COMM_DHCP)
			{
                ProxyLog.RegistryAccess.UseProxyService = false;
				DestroyDesktopShortcut();
			}
			else if (ComMode == CommunicationMode.COMM_ETHERNET_DIRECT)
			{
				// WMI EnableStatic takes arrays of addresses and masks, and only a return of 0 is
				// accepted here. The mask passed is the literal 255.255.255.0.
				int result = Convert.ToInt32(chosenNIC.InvokeMethod("EnableStatic", new object[] { new string[] { ipDirectConnectPC.ToString() }, new string[] { "255.255.255.0" } }).ToString());
				if (result != 0)
				{
					MessageBox.Show("There seems to be a problem configuring your Network Interface Adapter, Make sure you have the time clock connected to the PC and the time clock is powered on.");
					// An offset of 0 points at the current page, so the wizard stays put and the
					// user can retry Finish.
					e.Step = 0;
					return;
				}
				
                ProxyLog.RegistryAccess.UseProxyService = false;
				CreateDesktopShortcut();
			}
			else 
			{
                // The registry is written before StartProxyService runs.
                ProxyLog.RegistryAccess.UseProxyService = true;
                ProxyLog.RegistryAccess.WebProxyPort = proxyPortToUse;
				switch (ComMode)
				{
					case CommunicationMode.COMM_USB:
                        ProxyLog.RegistryAccess.USBEnabled = true;
                        ProxyLog.RegistryAccess.SerialEnabled = false;
                        ProxyLog.RegistryAccess.SerialPort = "";
						break;
                    case CommunicationMode.COMM_RS232:
                        ProxyLog.RegistryAccess.USBEnabled = false;
                        ProxyLog.RegistryAccess.SerialEnabled = true;
                        ProxyLog.RegistryAccess.SerialPort = (string)comboSerialPorts.SelectedItem;	
						break;
				}

				CreateDesktopShortcut();
				StartProxyService();
			}
			Close();
		}

		/// <summary>
		/// Creates the desktop shortcut only when Launcher.exe sits beside the running executable,
		/// returning false otherwise. An existing shortcut of the same name is removed first so the
		/// new one replaces it.
		/// </summary>
		private bool CreateDesktopShortcut()
		{
			// First see if the file we are going to link to is there.
			string exeFile = System.Windows.Forms.Application.ExecutablePath;
			string exeDir = Path.GetDirectoryName(exeFile);
			string launcherExe = Path.Combine(exeDir, LAUNCHER_EXE);
			if (File.Exists(launcherExe))
			{
				string sDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				string sShortCutFile = Path.Combine(sDesktopPath, SHORT_CUT_NAME + ".lnk");
				
				// Delete the file if it exists
				DestroyDesktopShortcut();
				
				// create a shortcut to the launcher
				ShellShortcut myShortcut = new ShellShortcut(sShortCutFile); 
				myShortcut.WorkingDirectory = exeDir; 
				myShortcut.Path = launcherExe;
				myShortcut.Save();
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// File.Delete raises no error when the shortcut is already absent, so this also runs on a
		/// desktop without one.
		/// </summary>
		private void DestroyDesktopShortcut()
		{
			string sDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			string sShortCutFile = Path.Combine(sDesktopPath, SHORT_CUT_NAME + ".lnk");
			File.Delete(sShortCutFile);
		}

		/// <summary>
		/// The adapter page waits for the loader thread so comboNICs is complete before the user
		/// picks; the finish page fills in the shortcut text.
		/// </summary>
		private void wizardForm1_PageShown(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			if (e.CurrentPage == wizDirectConnectEthernet2)
			{
				thrLoadNICs.Join();
			}
			else if (e.CurrentPage == wizFinishPage)
			{
				lblWorkToDo.Text = @"After clicking Finish, a shortcut, '"+SHORT_CUT_NAME+@"' will be placed on your desktop.  Click on this shortcut to access the login page of your Employee Time Clock.  Make sure your Employee Time Clock is connected to your PC before clicking on the shortcut.";
			}
		}


		/// <summary>
		/// Joins the loader thread, then disables options the detected adapters do not support,
		/// first moving the check mark off an option about to be disabled. With one PCI adapter
		/// that has DHCP and IP enabled, blnDirectConnectEnabled stays false, so a checked direct
		/// Ethernet option moves to Network and direct Ethernet is greyed out. With no adapters at
		/// all, both are disabled and USB is checked.
		/// </summary>
		protected void SetupChooseYourConnectionPage()
		{
			// The form's messages run while it waits, so the loader thread's Invoke calls on
			// comboNICs can finish.
			while (!thrLoadNICs.Join(50))
			{
				Application.DoEvents();
			}

			if (!blnEthernetEnabled)
			{
				if (optDHCP.Checked)
				{
					optDirectConnectEthernet.Checked = true;
				}
				optDHCP.Enabled = false;
			}

			if (!blnDirectConnectEnabled)
			{
				if (optDirectConnectEthernet.Checked)
				{
					if (optDHCP.Enabled)
					{
						optDHCP.Checked = true;
					}
					else
					{
						optUSB.Checked = true;
					}

				}
				optDirectConnectEthernet.Enabled = false;
			}
		}
		

		#endregion


		#region Combobox Stuff

		/// <summary>
		/// Lists the serial port names the system reports; the list is filled once, in the
		/// constructor.
		/// </summary>
		private void SetupComList()
		{
            comboSerialPorts.Items.Clear();
		    string[] portnames = System.IO.Ports.SerialPort.GetPortNames();
		    
            if (portnames.Length > 0)
		    {
                for (int i = 0; i < portnames.Length; i++)
                {
                    comboSerialPorts.Items.Add(portnames[i]);
                }
		    }
		}

		/// <summary>
		/// Marshals the add to the UI thread when called from another thread, and returns the new
		/// item's index either way.
		/// </summary>
		private int ComboNICItemAdd(string ItemToAdd)
		{
			if (this.comboNICs.InvokeRequired)
			{
                ComboNICAddItemsDelegate del = new ComboNICAddItemsDelegate(this.ComboNICItemAdd);
				return (int)this.comboNICs.Invoke(del, new object[] { ItemToAdd });
			}
			else
			{
				return this.comboNICs.Items.Add(ItemToAdd);
			}
		}

		/// <summary>
		/// Clears comboNICs on the UI thread; SetupNICList calls it from the loader thread.
		/// </summary>
		private void ComboNICClearItems()
		{
			if (this.comboNICs.InvokeRequired)
			{
				ComboNICClearItemsDelegate del = new ComboNICClearItemsDelegate(this.ComboNICClearItems);
				this.comboNICs.Invoke(del);
			}
			else
			{
				this.comboNICs.Items.Clear();
			}
		}


		/// <summary>
		/// Runs on thrLoadNICs. It starts the Win32_NetworkAdapterConfiguration query
		/// asynchronously, then synchronously lists Win32_NetworkAdapter rows, recording each kept
		/// adapter's combo index against its WMI Index. Opening networkDetectLock releases the
		/// waiting ObjectReady callbacks, and the thread then blocks until the configuration query
		/// completes.
		/// </summary>
		private void SetupNICList()
		{
            ManagementScope scope = new ManagementScope();
            ObjectQuery oqPhysical = new ObjectQuery("select Name,PNPDeviceID,Index from Win32_NetworkAdapter");
            ObjectQuery oqConfiguration = new ObjectQuery("Select * from Win32_NetworkAdapterConfiguration");
            ManagementObjectSearcher searchPhysical = new ManagementObjectSearcher(scope, oqPhysical);
            ManagementObjectSearcher searchConfiguration = new ManagementObjectSearcher(scope, oqConfiguration);
            ManagementOperationObserver watcher = new ManagementOperationObserver();
			watcher.Completed +=new CompletedEventHandler(watcher_Completed);
			watcher.ObjectReady +=new ObjectReadyEventHandler(watcher_ObjectReady);
			// Closed before the query starts so no callback can read htComboManagement while it is
			// still being filled.
			networkDetectLock.Reset();
			searchConfiguration.Get(watcher);
            ManagementObjectCollection mocPhysical = searchPhysical.Get();
			ComboNICClearItems();
            foreach (ManagementObject moPhysical in mocPhysical)
			{
				if (moPhysical.Properties["PNPDeviceID"].Value != null)
				{
                    // Only adapters whose Plug and Play ID starts with PCI are offered; others,
                    // including those with no ID, are left out.
                    if (moPhysical.Properties["PNPDeviceID"].Value.ToString().StartsWith(@"PCI"))
					{
                        htComboManagement.Add(ComboNICItemAdd((string)moPhysical.Properties["Name"].Value), moPhysical.Properties["Index"].Value);
					}
				}
			}
			networkDetectLock.Set();
			networkDetectDoubleLock.WaitOne();
		}


		/// <summary>
		/// Called for each configuration row of the async query. After waiting for the adapter
		/// table, it looks for the row's adapter among the listed ones and sets blnEthernetEnabled
		/// if DHCP and IP are both on, otherwise blnDirectConnectEnabled. Rows for unlisted
		/// adapters change nothing, and any exception while reading a row is ignored.
		/// </summary>
		private void watcher_ObjectReady(object sender, ObjectReadyEventArgs e)
		{
            try
            {
                networkDetectLock.WaitOne();
                if (htComboManagement.Count > 0)
                {
                    IDictionaryEnumerator x = htComboManagement.GetEnumerator();
                    while (x.MoveNext())
                    {
                        // WMI reports Index as uint32, so both sides are unboxed as uint.
                        if ((uint)x.Value == (uint)e.NewObject.Properties["Index"].Value)
                        {
                            if ((bool)e.NewObject["DHCPEnabled"] && (bool)e.NewObject["IPEnabled"])
                            {
                                blnEthernetEnabled = true;
                                break;
                            }
                            else
                            {
                                blnDirectConnectEnabled = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This is because a device has been deactivated.
            }
		}


		/// <summary>
		/// Lets SetupNICList return, which ends thrLoadNICs.
		/// </summary>
		private void watcher_Completed(object sender, CompletedEventArgs e)
		{
			networkDetectDoubleLock.Set();
		}



		#endregion


		#region Wizard Events

		/// <summary>
		/// Closes the header image stream opened in the constructor before closing the form.
		/// </summary>
		private void wizardForm1_WizardClosed(object sender, System.EventArgs e)
		{
			if (imgStream != null)
			{
				imgStream.Close();
			}
			Close();
		}

		/// <summary>
		/// However the wizard closes, the service it stopped on opening runs again while the
		/// registry still says the proxy is used; after a USB Finish it is already running.
		/// </summary>
		protected override void OnClosed(System.EventArgs e)
		{
			if (ProxyLog.RegistryAccess.UseProxyService)
			{
				StartProxyService();
			}
			base.OnClosed(e);
		}

		/// <summary>
		/// Supplies the text of the cancel confirmation, which appears because ShowCancelConfirm is
		/// set.
		/// </summary>
		private void wizardForm1_Cancel(object sender, UtilityLibrary.Wizards.WizardForm.EventWizardCancelArgs e)
		{			
			e.Message = "Are you sure you want to exit?";
			e.Title = "Time Clock Setup Wizard";			
		}	

		/// <summary>
		/// Back retraces the forward jumps with reversed offsets: the direct Ethernet, USB and
		/// serial pages return to the selection page, and the second adapter page returns to the
		/// first. The finish page returns to the page the current mode came from. Leaving the
		/// selection page backwards clears the mode, and pages leading back to it re-run
		/// SetupChooseYourConnectionPage so disabled options stay consistent.
		/// </summary>
		private void wizardForm1_Back(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			if (e.CurrentPage == wizChooseYourConnection)
			{
				ComMode = CommunicationMode.COMM_UNKNOWN;
			}
			else if (e.CurrentPage == wizDirectConnectEthernet)
			{
				// Reset anything on the welcome page - may have been changed if they went auto, or went back.
				SetupChooseYourConnectionPage();
				e.Step = SetNextWizardForm(e.CurrentPage, wizChooseYourConnection, true);
			}
			else if (e.CurrentPage == wizDirectConnectEthernet2)
			{
				e.Step = SetNextWizardForm(e.CurrentPage, wizDirectConnectEthernet, true);
			}
			else if (e.CurrentPage == wizUSB)
			{
				SetupChooseYourConnectionPage();
				e.Step = SetNextWizardForm(e.CurrentPage, wizChooseYourConnection, true);
			}
			else if (e.CurrentPage == wizRS232)
			{
				SetupChooseYourConnectionPage();
				e.Step = SetNextWizardForm(e.CurrentPage, wizChooseYourConnection, true);
			}
			else if (e.CurrentPage == wizFinishPage)
			{
				switch(ComMode)
				{
					case CommunicationMode.COMM_ETHERNET_DIRECT:
						e.Step = SetNextWizardForm(e.CurrentPage, wizDirectConnectEthernet2, true);
						break;					
					case CommunicationMode.COMM_USB:
						// USB skips straight from the selection page to the finish page, so Back
						// returns there.
						e.Step = SetNextWizardForm(e.CurrentPage, wizChooseYourConnection, true);
						break;
					case CommunicationMode.COMM_RS232:
						e.Step = SetNextWizardForm(e.CurrentPage, wizRS232, true);
						break;

					case CommunicationMode.COMM_UNKNOWN:
						SetupChooseYourConnectionPage();
						e.Step = SetNextWizardForm(e.CurrentPage, wizChooseYourConnection, true);
						break;
					// COMM_DHCP does not reach the finish page, since its own page is marked as a
					// finish page; Step is left unchanged.
					default:
						break;
				}
			}
		}

		/// <summary>
		/// On the selection page, records the chosen mode and jumps to that mode's page, with USB
		/// going straight to the finish page. The serial and adapter pages are validated before the
		/// wizard moves on.
		/// </summary>
		private void wizardForm1_Next(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{			
			if (e.CurrentPage == wizWelcomePage)
			{
				// The wait cursor covers SetupChooseYourConnectionPage, which may block until
				// adapter discovery ends.
				Cursor.Current = Cursors.WaitCursor;
				SetupChooseYourConnectionPage();
				Cursor.Current = Cursors.Arrow;
			}
			// Not an else branch: the welcome test and the page tests below are independent, and
			// only one page can be current.
			if (e.CurrentPage == wizChooseYourConnection) 
			{
				if (optDHCP.Checked)
				{
					ComMode = CommunicationMode.COMM_DHCP;
					e.Step = SetNextWizardForm(e.CurrentPage, wizDHCP);
				}
				else if (optDirectConnectEthernet.Checked)
				{
					ComMode = CommunicationMode.COMM_ETHERNET_DIRECT;
					e.Step = SetNextWizardForm(e.CurrentPage, wizDirectConnectEthernet);
				}
				else if (optUSB.Checked)
				{
					ComMode = CommunicationMode.COMM_USB;
					e.Step = SetNextWizardForm(e.CurrentPage, wizFinishPage);
				}
				else
				{
					ComMode = CommunicationMode.COMM_UNKNOWN;
					// Reached only when no enabled option is checked; 0 keeps the wizard on this
					// page.
					e.Step = 0;
					MessageBox.Show("You must select an option");
				}
			}
			else if (e.CurrentPage == wizRS232)
			{
				if (comboSerialPorts.SelectedItem == null ||
					((string)comboSerialPorts.SelectedItem) == "")
				{

					MessageBox.Show("Please select a COM port from the drop down.");
					e.Step = 0;
				}
				else
				{
					e.Step = SetNextWizardForm(e.CurrentPage, wizFinishPage);
				}
			}
			else if (e.CurrentPage == wizUSB)
			{
				e.Step = SetNextWizardForm(e.CurrentPage, wizFinishPage);
			}
			else if (e.CurrentPage == wizDirectConnectEthernet)
			{
				e.Step = SetNextWizardForm(e.CurrentPage, wizDirectConnectEthernet2);
			}
			else if (e.CurrentPage == wizDirectConnectEthernet2)
			{
				if (comboNICs.SelectedItem == null ||
					((string)comboNICs.SelectedItem) == "")
				{

					MessageBox.Show("Please select a Network Interface Card.");
					e.Step = 0;
				}
				else
				{
					// The key is the selected combo index, matching the int that Items.Add
					// returned in SetupNICList.
					string index = htComboManagement[comboNICs.SelectedIndex].ToString();
					if (chosenNIC != null)
					{
						try
						{
							chosenNIC.Dispose();
						}
						catch(Exception)
						{
							// Disposing isn't nessesary.
						}
						chosenNIC = null;
					}
                    ManagementScope scope = new ManagementScope();
					// Re-reads just the selected adapter's configuration by its WMI Index.
					ObjectQuery oqConfiguration = new ObjectQuery("select DHCPEnabled,IPEnabled,Index from Win32_NetworkAdapterConfiguration where Index=" + index);
                    ManagementObjectSearcher searchConfiguration = new ManagementObjectSearcher(scope, oqConfiguration);
					ManagementObjectCollection mocConfiguration = searchConfiguration.Get();
                    foreach (ManagementObject moConfiguration in mocConfiguration)
					{
						// An adapter without TCP/IP bound gets no static address, so the user is
						// held on this page.
						if ((bool)moConfiguration.Properties["IPEnabled"].Value == false)
						{
							MessageBox.Show("TCP/IP is not active on that adapter.  Make sure that the clock is connected and powered on.");
							e.Step = 0;
						}
						else
						{
							this.chosenNIC = moConfiguration;
						}
					}
					// If no configuration row came back and no earlier message set Step to 0,
					// chosenNIC is still null and the user is held here.
					if ((this.chosenNIC == null) && (e.Step != 0))
					{
						// The nic wasn't found.
						MessageBox.Show("Unable to find network interface card.");
						e.Step = 0;
					}
				}
			}
			// No else here because the the final page doesn't have a NEXT button.
		}

		/// <summary>
		/// Forward form: returns the offset from CurrentPage to NextPage.
		/// </summary>
		protected int SetNextWizardForm(UtilityLibrary.Wizards.WizardPageBase CurrentPage, UtilityLibrary.Wizards.WizardPageBase NextPage)
		{
			return SetNextWizardForm(CurrentPage, NextPage, false);
		}

		/// <summary>
		/// Finds both pages in wizardForm1.Pages and returns NextPage's position minus
		/// CurrentPage's, or the reverse when Reverse is set, which is how Back handlers reach an
		/// earlier page. For example, Next from the selection page (1) to the finish page (7) gives
		/// 6, and Back from the finish page (7) to the serial page (5) gives 2. Throws if either
		/// page is missing, including when both arguments are the same page.
		/// </summary>
		protected int SetNextWizardForm(UtilityLibrary.Wizards.WizardPageBase CurrentPage, UtilityLibrary.Wizards.WizardPageBase NextPage, bool Reverse)
		{
			int posCurrent = -1;
			int posNext = -1;
			for (int i = 0; i < wizardForm1.Pages.Count; i++)
			{
				if (wizardForm1.Pages[i] == CurrentPage)
				{
					posCurrent = i;
				}
				else if (wizardForm1.Pages[i] == NextPage)
				{
					posNext = i;
				}
				if (posCurrent >= 0 && posNext >= 0)
				{
					break;
				}
			}
			if (posCurrent < 0 || posNext < 0)
			{
				throw new System.ArgumentException("CurrentPage or NextPage not found");
			}
			if (Reverse)
			{
				return posCurrent - posNext;
			}
			return posNext - posCurrent;
		}

		#endregion


		#region Dispose and InitializeComponent

		/// <summary>
		/// Disposes designer components; imgStream is closed in wizardForm1_WizardClosed rather
		/// than here.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetupWizard));
            this.wizardForm1 = new NorrevoWizardForm();
            this.wizWelcomePage = new NorrevoWelcomePage();
            this.wizChooseYourConnection = new UtilityLibrary.Wizards.WizardPageBase();
            this.optDHCP = new System.Windows.Forms.RadioButton();
            this.optUSB = new System.Windows.Forms.RadioButton();
            this.optDirectConnectEthernet = new System.Windows.Forms.RadioButton();
            this.wizDHCP = new UtilityLibrary.Wizards.WizardPageBase();
            this.label7 = new System.Windows.Forms.Label();
            this.wizDirectConnectEthernet = new UtilityLibrary.Wizards.WizardPageBase();
            this.label1 = new System.Windows.Forms.Label();
            this.wizUSB = new UtilityLibrary.Wizards.WizardPageBase();
            this.label2 = new System.Windows.Forms.Label();
            this.wizRS232 = new UtilityLibrary.Wizards.WizardPageBase();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.comboSerialPorts = new System.Windows.Forms.ComboBox();
            this.wizDirectConnectEthernet2 = new UtilityLibrary.Wizards.WizardPageBase();
            this.comboNICs = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.wizFinishPage = new UtilityLibrary.Wizards.WizardPageBase();
            this.lblWorkToDo = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.wizChooseYourConnection.SuspendLayout();
            this.wizDHCP.SuspendLayout();
            this.wizDirectConnectEthernet.SuspendLayout();
            this.wizUSB.SuspendLayout();
            this.wizRS232.SuspendLayout();
            this.wizDirectConnectEthernet2.SuspendLayout();
            this.wizFinishPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardForm1
            // 
            this.wizardForm1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardForm1.Location = new System.Drawing.Point(0, 0);
            this.wizardForm1.Margin = new System.Windows.Forms.Padding(2);
            this.wizardForm1.Name = "wizardForm1";
            this.wizardForm1.PageIndex = 7;
            this.wizardForm1.Pages.AddRange(new UtilityLibrary.Wizards.WizardPageBase[] {
            this.wizWelcomePage,
            this.wizChooseYourConnection,
            this.wizDHCP,
            this.wizDirectConnectEthernet,
            this.wizUSB,
            this.wizRS232,
            this.wizDirectConnectEthernet2,
            this.wizFinishPage});
            this.wizardForm1.Size = new System.Drawing.Size(467, 347);
            this.wizardForm1.TabIndex = 0;
            // 
            // wizWelcomePage
            // 
            this.wizWelcomePage.BackColor = System.Drawing.Color.White;
            this.wizWelcomePage.Description = "This wizard will guide your throw process of ...";
            this.wizWelcomePage.Description2 = "";
            this.wizWelcomePage.Index = 0;
            this.wizWelcomePage.Margin = new System.Windows.Forms.Padding(2);
            this.wizWelcomePage.Name = "wizWelcomePage";
            this.wizWelcomePage.Size = new System.Drawing.Size(467, 300);
            this.wizWelcomePage.TabIndex = 0;
            this.wizWelcomePage.Title = "Welcome to ...";
            this.wizWelcomePage.WizardPageParent = this.wizardForm1;
            // 
            // wizChooseYourConnection
            // 
            this.wizChooseYourConnection.Controls.Add(this.optDHCP);
            this.wizChooseYourConnection.Controls.Add(this.optUSB);
            this.wizChooseYourConnection.Controls.Add(this.optDirectConnectEthernet);
            this.wizChooseYourConnection.Description = "";
            this.wizChooseYourConnection.Index = 1;
            this.wizChooseYourConnection.Name = "wizChooseYourConnection";
            this.wizChooseYourConnection.Size = new System.Drawing.Size(451, 236);
            this.wizChooseYourConnection.TabIndex = 0;
            this.wizChooseYourConnection.Title = "Please choose your connection type.";
            this.wizChooseYourConnection.WizardPageParent = this.wizardForm1;
            // 
            // optDHCP
            // 
            this.optDHCP.AutoSize = true;
            this.optDHCP.Checked = true;
            this.optDHCP.Location = new System.Drawing.Point(68, 27);
            this.optDHCP.Name = "optDHCP";
            this.optDHCP.Size = new System.Drawing.Size(146, 17);
            this.optDHCP.TabIndex = 3;
            this.optDHCP.TabStop = true;
            this.optDHCP.Text = "Network (Recommended)";
            this.optDHCP.UseVisualStyleBackColor = true;
            // 
            // optUSB
            // 
            this.optUSB.AutoSize = true;
            this.optUSB.Location = new System.Drawing.Point(68, 138);
            this.optUSB.Name = "optUSB";
            this.optUSB.Size = new System.Drawing.Size(47, 17);
            this.optUSB.TabIndex = 1;
            this.optUSB.Text = "USB";
            this.optUSB.UseVisualStyleBackColor = true;
            // 
            // optDirectConnectEthernet
            // 
            this.optDirectConnectEthernet.AutoSize = true;
            this.optDirectConnectEthernet.Location = new System.Drawing.Point(68, 81);
            this.optDirectConnectEthernet.Name = "optDirectConnectEthernet";
            this.optDirectConnectEthernet.Size = new System.Drawing.Size(168, 17);
            this.optDirectConnectEthernet.TabIndex = 0;
            this.optDirectConnectEthernet.Text = "Ethernet Port (Recommended)";
            this.optDirectConnectEthernet.UseVisualStyleBackColor = true;
            // 
            // wizDHCP
            // 
            this.wizDHCP.Controls.Add(this.label7);
            this.wizDHCP.Description = "";
            this.wizDHCP.FinishPage = true;
            this.wizDHCP.Index = 2;
            this.wizDHCP.Name = "wizDHCP";
            this.wizDHCP.Size = new System.Drawing.Size(451, 236);
            this.wizDHCP.TabIndex = 0;
            this.wizDHCP.Title = "Network Connection";
            this.wizDHCP.WizardPageParent = this.wizardForm1;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(23, 11);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(400, 216);
            this.label7.TabIndex = 0;
            this.label7.Text = resources.GetString("label7.Text");
            // 
            // wizDirectConnectEthernet
            // 
            this.wizDirectConnectEthernet.Controls.Add(this.label1);
            this.wizDirectConnectEthernet.Description = null;
            this.wizDirectConnectEthernet.Index = 3;
            this.wizDirectConnectEthernet.Name = "wizDirectConnectEthernet";
            this.wizDirectConnectEthernet.Size = new System.Drawing.Size(451, 236);
            this.wizDirectConnectEthernet.TabIndex = 0;
            this.wizDirectConnectEthernet.Title = "Direct connect ethernet";
            this.wizDirectConnectEthernet.WizardPageParent = this.wizardForm1;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(56, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(353, 175);
            this.label1.TabIndex = 1;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // wizUSB
            // 
            this.wizUSB.Controls.Add(this.label2);
            this.wizUSB.Description = null;
            this.wizUSB.Index = 4;
            this.wizUSB.Name = "wizUSB";
            this.wizUSB.Size = new System.Drawing.Size(451, 236);
            this.wizUSB.TabIndex = 0;
            this.wizUSB.Title = "USB Connection";
            this.wizUSB.WizardPageParent = this.wizardForm1;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(57, 11);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(457, 243);
            this.label2.TabIndex = 2;
            // 
            // wizRS232
            // 
            this.wizRS232.Controls.Add(this.label4);
            this.wizRS232.Controls.Add(this.label3);
            this.wizRS232.Controls.Add(this.comboSerialPorts);
            this.wizRS232.Description = null;
            this.wizRS232.Index = 5;
            this.wizRS232.Name = "wizRS232";
            this.wizRS232.Size = new System.Drawing.Size(451, 236);
            this.wizRS232.TabIndex = 0;
            this.wizRS232.Title = "Serial Port Connection";
            this.wizRS232.WizardPageParent = this.wizardForm1;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(61, 17);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(329, 44);
            this.label4.TabIndex = 2;
            this.label4.Text = "Please choose a Serial port.  If your computer only has one Serial Port, it is use" +
                "ally COM1.";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(61, 78);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Com Port:";
            // 
            // comboSerialPorts
            // 
            this.comboSerialPorts.FormattingEnabled = true;
            this.comboSerialPorts.Location = new System.Drawing.Point(137, 75);
            this.comboSerialPorts.Name = "comboSerialPorts";
            this.comboSerialPorts.Size = new System.Drawing.Size(121, 21);
            this.comboSerialPorts.TabIndex = 0;
            // 
            // wizDirectConnectEthernet2
            // 
            this.wizDirectConnectEthernet2.Controls.Add(this.comboNICs);
            this.wizDirectConnectEthernet2.Controls.Add(this.label6);
            this.wizDirectConnectEthernet2.Description = null;
            this.wizDirectConnectEthernet2.Index = 6;
            this.wizDirectConnectEthernet2.Name = "wizDirectConnectEthernet2";
            this.wizDirectConnectEthernet2.Size = new System.Drawing.Size(451, 236);
            this.wizDirectConnectEthernet2.TabIndex = 0;
            this.wizDirectConnectEthernet2.Title = "Direct Connect Ethernet";
            this.wizDirectConnectEthernet2.WizardPageParent = this.wizardForm1;
            // 
            // comboNICs
            // 
            this.comboNICs.FormattingEnabled = true;
            this.comboNICs.Location = new System.Drawing.Point(64, 51);
            this.comboNICs.Name = "comboNICs";
            this.comboNICs.Size = new System.Drawing.Size(257, 21);
            this.comboNICs.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(61, 7);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(332, 41);
            this.label6.TabIndex = 0;
            // 
            // wizFinishPage
            // 
            this.wizFinishPage.Controls.Add(this.lblWorkToDo);
            this.wizFinishPage.Controls.Add(this.label5);
            this.wizFinishPage.Description = "This wizard is ready to alter your system.";
            this.wizFinishPage.FinishPage = true;
            this.wizFinishPage.Index = 7;
            this.wizFinishPage.Name = "wizFinishPage";
            this.wizFinishPage.Size = new System.Drawing.Size(451, 236);
            this.wizFinishPage.TabIndex = 0;
            this.wizFinishPage.Title = "Setup Complete";
            this.wizFinishPage.WizardPageParent = this.wizardForm1;
            // 
            // lblWorkToDo
            // 
            this.lblWorkToDo.Location = new System.Drawing.Point(63, 54);
            this.lblWorkToDo.Name = "lblWorkToDo";
            this.lblWorkToDo.Size = new System.Drawing.Size(330, 167);
            this.lblWorkToDo.TabIndex = 1;
            this.lblWorkToDo.Text = "label6";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(60, 7);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(300, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Congratulations, you have completed the configuration wizard.";
            // 
            // frmSetupWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(467, 347);
            this.Controls.Add(this.wizardForm1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSetupWizard";
            this.wizChooseYourConnection.ResumeLayout(false);
            this.wizChooseYourConnection.PerformLayout();
            this.wizDHCP.ResumeLayout(false);
            this.wizDirectConnectEthernet.ResumeLayout(false);
            this.wizUSB.ResumeLayout(false);
            this.wizRS232.ResumeLayout(false);
            this.wizRS232.PerformLayout();
            this.wizDirectConnectEthernet2.ResumeLayout(false);
            this.wizFinishPage.ResumeLayout(false);
            this.wizFinishPage.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		#endregion
	}
}
