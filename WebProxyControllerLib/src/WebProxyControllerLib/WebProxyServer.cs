/*
 * Accepts TCP connections on a configured port on its own listener thread and hands each socket to
 * a SocketProxyManager, which assigns a connection number and runs the proxy for it. Before each
 * accept the listener waits until the manager reports a free slot. After accepting, it keeps the
 * socket only while the controller's USB link reports connected, and closes it otherwise. start_up
 * starts the manager before the listener thread. shut_down sets _bShuttingDown first, so the
 * listener's catch and finally blocks treat the resulting exceptions as an orderly stop rather
 * than a listener failure.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using ZenbeRex;

namespace WebProxyControllerLib
{
    public class WebProxyServer
    {
        #region public data
        public SocketProxyManager SockProxyMgr
        {
            get { return _objManager; } 
        }
        #endregion
        #region private data
        /// <summary>
        /// Created with the server and set to null at the end of shut_down, which is why
        /// numConnectionsUsed and systemInfo test it before use.
        /// </summary>
        private SocketProxyManager _objManager = new SocketProxyManager();
        private int _httpPort = 80;                        // Local PROXY Server TCPIP Listen port
        private Thread _threadvarListenSocketConns = null;
        private TcpListener _tcpListener = null;
        private WebProxyController _wpcontroller;
        /// <summary>
        /// Read by the listener loop and its handlers; once true, exceptions are not logged and
        /// tcpListenerDied is not raised.
        /// </summary>
        private bool    _bShuttingDown  = false;
        #endregion
        #region public methods
        public WebProxyServer(int port, WebProxyController wpc)
        {
            _httpPort = port;
            _wpcontroller = wpc;
        }

        /// <summary>
        /// method: start_up
        /// </summary>
        public void start_up()
        {
            GVars.PrintDebugMsg("  Starting up webproxyserver!!!! ");

            _objManager.start_up();

            start_tcp_listener_thread();
        }

        /// <summary>
        /// method: shut_down
        /// </summary>
        public void shut_down()
        {
            // Must be set before the listener is stopped: stopping it makes a blocked AcceptSocket
            // throw, and the handlers read this flag to tell that apart from a failure.
            _bShuttingDown = true;
            // shut_down SocketProxyMgr
            _objManager.shut_down();

            // shut_down TCPListers
            if (_tcpListener != null) { _tcpListener.Stop(); }
            if (_threadvarListenSocketConns != null)
            {
                // Abort also reaches a listener blocked outside AcceptSocket, for example in
                // wait_connection_slot_avail. Join waits at most 200 ms. The field is cleared here
                // because the thread's finally clears it only when not shutting down.
                _threadvarListenSocketConns.Abort();
                _threadvarListenSocketConns.Join(200);
                _threadvarListenSocketConns = null;
                GVars.PrintDebugMsg("Thread TCP Listener Exiting!");
            }
            _objManager = null;
        }

        /// <summary>
        /// method: systemInfo
        /// </summary>
        public void systemInfo()
        {
            if (_threadvarListenSocketConns != null && _threadvarListenSocketConns.IsAlive == true)
            {
                GVars.PrintDebugMsg("WPServer::Thread TCP SOCKET LISTENER is Running!");
            }
            else
            {
                GVars.PrintDebugMsg("WPServer::Thread TCP SOCKET LISTENER is NOT Alive !!");
            }
            
            string info = String.Format("WPServer:: Number Socket Connections USED: {0}", numConnectionsUsed());
            GVars.PrintDebugMsg(info );

            if (_objManager != null)
            {
                _objManager.systemInfo();
            }
            else
            {
                GVars.PrintDebugMsg("WPServer:: Object Proxy Manager NOT Setup YET !!");
            }
        }

        #endregion
        #region private methods
        /// <summary>
        /// method: start_tcp_listener_thread
        /// </summary>
        public void start_tcp_listener_thread()
        {
            _threadvarListenSocketConns = new Thread(threadfnListenSocketConnections);
            _threadvarListenSocketConns.Name = "WPSListenSocketConns";
            _threadvarListenSocketConns.Start();
        }
        #endregion
        #region threads
        /// <summary>
        /// method: numConnectionsUsed
        /// </summary>
        public int numConnectionsUsed()
        {
            // Gives 0 before the manager exists or after shut_down has released it.
            if (_objManager == null)
            {
                return 0;
            }
            return _objManager.numConnectionsInUse();
        }

        #region listensocketThread
        // Notes : (Assume TCP Connected) handle a single request, from a browser-based client
        // Take data from there and dump them onto the single, serial line
        // Deal with per-request data security at higher levels
        private void threadfnListenSocketConnections()
        {
            try
            {
                // Built on the listener thread and bound to every local interface. If binding
                // fails, control goes to the catch, and the finally then raises tcpListenerDied.
                _tcpListener = new TcpListener(IPAddress.Any, _httpPort);
                _tcpListener.Start();

                while (_bShuttingDown == false )
                {
                    // Blocks until the manager can hold another connection, so a connection is
                    // never accepted without a slot for it.
                    _objManager.wait_connection_slot_avail();
                    // end up in here when a user setups up a connection
                    Socket objSocket = _tcpListener.AcceptSocket();
                    // Connections that arrive while the USB link is down are closed at once
                    // instead of being set up.
                    if (_wpcontroller._usbComm.is_connected() == true) 
                    {
                        UInt32 connectionNum = _objManager.setup_socket(objSocket);                        
                        // A return of 0 means no connection number was assigned, so the socket is
                        // neither announced nor started here.
                        if (connectionNum > 0)
                        {
                            // send connect event to others that's interested.
                            WpcEventNotifier.notifyEvent_socketConnected (connectionNum);
                            // Delay to ensure event is received
                            Thread.Sleep(10);
                            // The proxy starts reading only after the connected event, so
                            // receivers learn the number before any data event for it.
                            _objManager.start_socket_proxy(connectionNum);
                        }
                    }
                    else 
                    {
                        objSocket.Close();
                        objSocket = null;
                    }
                } //while
            }
            catch (ThreadAbortException)
            {
                // An abort during shut_down is expected, so only an unexpected one is logged.
                if (_bShuttingDown == false)
                {
                    GVars.PrintDebugMsg("listensocket() threadabortexception");
                }
            }
            catch (Exception )
            {
                if (_bShuttingDown == false)
                {
                    GVars.PrintDebugMsg("listensocket() exception");
                }
            }
            finally
            {
                if (_tcpListener != null)
                {
                    _tcpListener.Stop();
                    _tcpListener = null;
                 }

                // Only an unplanned exit clears the thread field and reports the listener as dead;
                // during shut_down the shutting-down code clears the field itself.
                if (_bShuttingDown == false)
                {
                    _threadvarListenSocketConns = null;
                    WpcEventNotifier.notifyEvent_tcpListenerDied();
                }

                GVars.PrintDebugMsg("**** THREAD LISTEN SOCKET dIED!!!");
            }

        }  // listensocketThreaqd
    	#endregion listensocketthread
        #endregion threads
    } //WebProxyServer



} // namespace WebProxyControllerLib
