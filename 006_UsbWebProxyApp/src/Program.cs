/*
 * The program that UsbWebService launches from its current directory: it runs the USB web proxy on
 * the registry's WebProxyPort, as the service does, until it is killed.
 */
using System.Threading;
using ProxyLog;
using UsbWebServiceNS;

namespace UsbWebProxyApp
    {
    static class Program
        {
        static void Main ()
            {
            UsbWebServiceHost proxy = new UsbWebServiceHost ( );
            proxy.startService ( RegistryAccess.WebProxyPort );
            Thread.Sleep ( Timeout.Infinite );
            }
        }
    }
