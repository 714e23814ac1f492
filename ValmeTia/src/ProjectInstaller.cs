/*
 * Registers the service with Windows when an installer tool runs this assembly. The RunInstaller
 * attribute lets the tool find the class, and InitializeComponent builds a process installer and a
 * service installer and adds both to Installers. The service runs as LocalSystem and starts
 * automatically.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ValmeTia
{
    [RunInstaller( true )]
    public  class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        protected override void Dispose ( bool disposing )
            {
            if ( disposing && ( components != null ) )
                {
                components.Dispose ( );
                }
            base.Dispose ( disposing );
            }

        private void InitializeComponent ( )
            {
            // The process installer sets the account the whole process runs under, and the service
            // installer sets the per-service name, text and start mode.
            this.serviceProcessInstaller1 = new ServiceProcessInstaller ( );
            this.serviceInstaller1 = new ServiceInstaller ( );
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Provides a Web Proxy for communications to an ObraTra timeclock via Serial or USB.";
            this.serviceInstaller1.DisplayName = "ObraTra USB/Serial Web Proxy Server";
            // This is the same ServiceName that WebProxyService assigns to itself.
            this.serviceInstaller1.ServiceName = "WebProxyService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange ( new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1} );
            }
        public ProjectInstaller ( )
            {
            InitializeComponent ( );
            // These run after InitializeComponent, so they replace the designer's description and
            // display name, and these are the values written at install.
            serviceInstaller1.Description = "Provides a Web Proxy for communications to an ObraTra timeclock via USB.";
            serviceInstaller1.DisplayName = "ObraTra USB Web Proxy Server";

            }
        }
    }
