/*
 * Hands one WebProxyService instance to the service control manager; ServiceBase.Run blocks until
 * the service stops.
 */
using System.ServiceProcess;

namespace ValmeTia
    {
    static class Program
        {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main ()
            {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
                {
                new WebProxyService()
                };
            ServiceBase.Run ( ServicesToRun );
            }
        }
    }
