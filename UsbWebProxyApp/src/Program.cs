/*
 * The program that UsbWebService launches from its current directory: it runs the USB web proxy on
 * the registry's WebProxyPort, as the service does, until it is killed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using ProxyLog;
using UsbWebServiceNS;

namespace UsbWebProxyApp
    {
    static class Program
        {
        static void Main ()
            {
            // UsbWebService starts "<folder>\UsbWebProxyApp.exe"; Mono then takes the folder above as
            // the application base, so the libraries are loaded from the folder that holds this program.
            string folder = Path.GetDirectoryName ( Assembly.GetEntryAssembly ( ).Location.Replace ( '\\', '/' ) );
            AppDomain.CurrentDomain.AssemblyResolve += ( sender, e ) => Assembly.LoadFrom ( Path.Combine ( folder, new AssemblyName ( e.Name ).Name + ".dll" ) );
            Run ( );
            }

        [MethodImpl ( MethodImplOptions.NoInlining )]
        static void Run ()
            {
            UsbWebServiceHost proxy = new UsbWebServiceHost ( );
            proxy.startService ( RegistryAccess.WebProxyPort );
            Thread.Sleep ( Timeout.Infinite );
            }
        }
    }
