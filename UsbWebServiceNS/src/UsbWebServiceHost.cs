/*
 * Keeps a WebProxyController running on a chosen HTTP port and replaces it when the controller
 * reports certain events. The controller's callback only queues event ids under _qlock and signals
 * an AutoResetEvent. A dedicated worker thread drains that queue and, for peer-session restarts,
 * device connections and errors, stops the current controller and starts a new one on the same
 * port while holding _wpcLock. stopService takes the same lock to abort the worker and stop the
 * controller, so shutdown never interleaves with a restart.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace UsbWebServiceNS
{
    public class UsbWebServiceHost
    {
        private WebProxyControllerLib.WebProxyController _wpc;

        // For managing Event Handling
        private Thread _threadvarEventProc;
        /// <summary>
        /// Each Set wakes the worker once, and the worker drains the whole queue per wake, so
        /// several events queued between wakes are all still handled.
        /// </summary>
        private AutoResetEvent _areEventProcessing = new AutoResetEvent(false);
        private Queue<int> _eventQ = new Queue<int>();
        private Object _qlock = new Object();
        private Object _wpcLock = new Object();     // held while the proxy restarts or stops

        /// <summary>
        /// Kept so every restart in processEvent reuses the port given to startService.
        /// </summary>
        private int _httpPort = 80;

        public UsbWebServiceHost()
        {
        }

        private void processEvent(int eventId)
        {
            switch (eventId)
            {
                // Any other event id is dequeued and ignored.
                case WebProxyControllerLib.WebProxyController.EVNT_PEER_SESSION_RESTARTED:
                case WebProxyControllerLib.WebProxyController.EVNT_USBDEV_CONNECTED:
                case WebProxyControllerLib.WebProxyController.EVNT_ERROR_OCCURS:
                    lock (_wpcLock)
                    {
                        // stopWebProxy detaches the handler before stopping, so the old controller
                        // cannot queue more events into this host.
                        stopWebProxy();
                        startWebProxy();
                    }
                    break;
            }
        }

        private void threadfnEventProc()
        {
            int eventId = 0;
            try
            {
                while (true)
                {
                    _areEventProcessing.WaitOne();
                    // Loops until the queue is empty; eventId is only overwritten when an item was
                    // actually dequeued.
                    while (dequeueEvent(ref eventId))
                    {
                        try
                        {
                            processEvent(eventId);
                        }
                        catch (Exception)   // a failed restart does not end event handling
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs when the loop ends, for example after Abort from stopService, so the field
                // no longer refers to a finished thread.
                _threadvarEventProc = null;
            }
        }

        private void startWebProxy()
        {            
            _wpc = new WebProxyControllerLib.WebProxyController(_httpPort);
            // The callback is hooked up before the controller starts, so events raised during
            // startup still reach the queue.
            _wpc._usbSysEventHandler = new WebProxyControllerLib.WebProxyController.UsbSysEventDel(eventFromWPC);
            _wpc.startService();
        }

        private void stopWebProxy()
        {
            if (_wpc != null)
            {
                _wpc._usbSysEventHandler = null;     // Remove event handler
                _wpc.stopService();
                _wpc = null;
            }
        }

        public void startService(int httpPort)
        {
            _httpPort = httpPort;
            // The proxy starts before the worker thread; an event raised in between leaves the
            // AutoResetEvent signalled, so the worker handles it as soon as it first waits.
            startWebProxy();        // start Proxy app
            _threadvarEventProc = new Thread(new ThreadStart(threadfnEventProc));
            _threadvarEventProc.Start();
        }

        public void stopService()
        {
            lock (_wpcLock)
            {
                if (_threadvarEventProc != null)
                {
                    // Because this runs under _wpcLock, a worker that is in the middle of a
                    // restart finishes it before the abort is reached.
                    _threadvarEventProc.Abort();
                    _threadvarEventProc = null;
                }

                stopWebProxy();
            }
        }

        public void getServiceInfo()
        {
            // Does nothing when no controller is running, such as before startService or after
            // stopService.
            if (_wpc != null)
                _wpc.systemInfo();
        }
        private void enqueueEvent(int eventId)
        {
            lock (_qlock)
            {
                _eventQ.Enqueue(eventId);
                _areEventProcessing.Set();
            }
        }

        /// <summary>
        /// Returns false and leaves ev unchanged when the queue is empty.
        /// </summary>
        private bool dequeueEvent(ref int ev)
        {
            bool retVal = false;

            lock (_qlock)
            {
                if (_eventQ.Count > 0)
                {
                    ev = _eventQ.Dequeue();
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Only queues the id, so the restart runs on the worker thread rather than inside the
        /// controller's own callback.
        /// </summary>
        public void eventFromWPC(int eventId)
        {
            enqueueEvent(eventId);
        }
    }
}
