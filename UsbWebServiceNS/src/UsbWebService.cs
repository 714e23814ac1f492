/*
 * Launches a helper executable from the current working directory as a hidden, windowless child
 * process with redirected standard streams, and kills it on request. startService first calls
 * stopService, so only the newest child is held in _procInst. stopService kills the child, waits
 * for it to exit, disposes it and clears the field, ignoring any errors, so it can be called when
 * nothing is running.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace UsbWebServiceNS
{
    public class UsbWebService
    {
        private Process _procInst;

        public UsbWebService()
        {

        }

        public void startService()
        {
            try
            {
                // Any earlier child is killed first, so calling startService twice does not leave
                // a running process that nothing refers to.
                stopService();
                string currDir = Directory.GetCurrentDirectory();
                // The path comes from the working directory, not the assembly location, so the
                // executable must sit in whatever directory the host was started from.
                string filePath = currDir + "\\UsbWebProxyApp.exe";
                _procInst = new Process();
                _procInst.StartInfo = new ProcessStartInfo(filePath);
                _procInst.StartInfo.CreateNoWindow = true;
                // The three stream redirections below need UseShellExecute set to false.
                _procInst.StartInfo.UseShellExecute = false;
                _procInst.StartInfo.RedirectStandardError = true;
                _procInst.StartInfo.RedirectStandardInput = true;
                _procInst.StartInfo.RedirectStandardOutput = true;
                _procInst.StartInfo.ErrorDialog = false;
                _procInst.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                _procInst.Start();
                // Read so that the child never blocks on a full pipe.
                _procInst.BeginOutputReadLine();
                _procInst.BeginErrorReadLine();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void stopService()
        {
            try
            {
                if (_procInst != null)
                {
                    _procInst.Kill();
                    // Waits at most 10000 ms; if the child has not exited by then, the method goes
                    // on and disposes it anyway.
                    _procInst.WaitForExit(10000);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_procInst != null)
                    _procInst.Dispose();
                _procInst = null;
            }
        }
    }
}
