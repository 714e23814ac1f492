/*
 * Runs as a Windows service that holds at most one UsbWebServiceHost instance in the proxy field. OnStart
 * starts it only when RegistryAccess.UseProxyService is set. OnStop and suspend notifications
 * release it through StopProxyServer, and resume notifications restart it by stopping and then
 * starting, again only when UseProxyService is set. StartProxyServer and StopProxyServer are the
 * only places that set proxy, and both catch exceptions, so a failing proxy never aborts the
 * service callback; a failed start is written to the event log.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.ServiceProcess;
using ProxyLog;
using UsbWebServiceNS;

namespace ValmeTia
    {
    /// <summary>
    /// Proxy server emulates a classic VelriVik Terminal server webservice
    /// </summary>
    public class WebProxyService : ServiceBase
        {

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Thread object containing the service operations that mostly occur in Serial port communications
        /// with the VelriVik controller
        /// </summary>
        protected Thread threadServiceOperations;

        /// <summary>
        /// The implemented proxy
        /// </summary>
        protected UsbWebServiceHost proxy;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose ( bool disposing )
            {
            if ( disposing && ( components != null ) )
                {
                components.Dispose ( );
                }
            base.Dispose ( disposing );
            }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent ( )
            {
            // 
            // WebProxyService
            // 
            this.ServiceName = "WebProxyService";
            }

        #endregion

        /// <summary>
        /// Constructor for the service
        /// </summary>
        public WebProxyService ( )
            {
            // Sets ServiceName to the same value the installer registers.
            InitializeComponent ( );
            // This service handles Power Mgn conditions, has the ability to
            // be started/stopped/shutdown, and can't be paused (well, we can add pause, but its not very useful)
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.CanStop = true;
            this.CanPauseAndContinue = false;

            }

        /// <summary>
        /// Called when the service is started
        /// </summary>
        /// <param name="args">args for the service</param>
        protected override void OnStart ( string[] args )
            {
            try
                {
                // When this setting is off, the service still runs but proxy stays null, so later
                // stop calls do nothing.
                if ( RegistryAccess.UseProxyService )
                    {
                    StartProxyServer ( );
                    }
                }
            catch ( ThreadAbortException )
                {
                // ignore this
                }
            }

        /// <summary>
        /// Starts the Proxy Server
        /// </summary>
        void StartProxyServer ()
            {
            try
                {
                int port = RegistryAccess.WebProxyPort;
                // This is set before the proxy is created and started, so DebugLogging has the
                // service's event log from the start.
                DebugLogging.EventLog = EventLog;
                // proxy is assigned before startService runs, so if starting throws, the instance
                // is still held and StopProxyServer will call stopService on it.
                proxy = new UsbWebServiceHost ( );
                proxy.startService ( port );
                EventLog.WriteEntry ( "Started Proxy server");
                }
            catch ( Exception e )
                {
                EventLog.WriteEntry ( "Could not start Proxy server: " + e.Message, System.Diagnostics.EventLogEntryType.Error );
                }
            }

        /// <summary>
        /// Stops the Proxy Server
        /// </summary>
        void StopProxyServer ( )
            {
            try
                {
                // proxy is null when the proxy was never started or was already stopped, which
                // makes repeated stops, such as a suspend followed by a shutdown, do nothing.
                if ( proxy != null )
                    {
                    proxy.stopService ( );
                    EventLog.WriteEntry ( "Stopped Proxy server" );
                    // proxy is cleared only after stopService returns; if stopService throws,
                    // proxy stays set and the next stop calls it again.
                    proxy = null;
                    }
                   
                }
            catch ( Exception )
                {
                }
           
            }

        /// <summary>
        /// Called when the service is shutdown
        /// </summary>
        protected override void OnStop ( )
            {
            StopProxyServer ( );
            }

        /// <summary>
        /// Dispatches the specified power status.
        /// </summary>
        /// <param name="powerStatus">The power status.</param>
        /// <returns>True if handled</returns>
        protected override bool OnPowerEvent ( PowerBroadcastStatus powerStatus )
            {
            switch ( powerStatus )
                {
                // On any resume the proxy is stopped first, so a leftover instance is released,
                // and then, as in OnStart, started again only when UseProxyService is set.
                case ( PowerBroadcastStatus.ResumeAutomatic ):
                case ( PowerBroadcastStatus.ResumeCritical ):
                    StopProxyServer ( );
                    if ( RegistryAccess.UseProxyService )
                        {
                        StartProxyServer ( );
                        }
                    break;
                case ( PowerBroadcastStatus.Suspend ):
                    StopProxyServer ( );
                    break;
                // Returning true grants the suspend request without calling the base class, after
                // the proxy has been stopped.
                case ( PowerBroadcastStatus.QuerySuspend ):
                    StopProxyServer ( );
                    return true;

                case ( PowerBroadcastStatus.ResumeSuspend ):
                    StopProxyServer ( );
                    if ( RegistryAccess.UseProxyService )
                        {
                        StartProxyServer ( );
                        }
                    break;
                default:
                    break;
                }
            // Resume, suspend and unlisted statuses fall through to the base implementation, which
            // gives the final result.
            return base.OnPowerEvent ( powerStatus );
            }

        /// <summary>
        /// Service Control Handler for numbered commands. 
        /// From http://msdn.microsoft.com/en-us/library/windows/desktop/ms683254%28v=vs.85%29.aspx
        /// </summary>
        /// <param name="command">number for the command</param>
        protected override void OnCustomCommand ( int command )
            {
            base.OnCustomCommand ( command );
            }
        }
    }
