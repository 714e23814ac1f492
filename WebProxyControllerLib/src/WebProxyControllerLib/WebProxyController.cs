using System;
using System.Collections.Generic;
using System.Threading;
using ZenbeRex;
using ProxyLog;

namespace WebProxyControllerLib
{
    public struct WpcEvent
    {
        public WpcEvent(uint eventType, uint eventData)
        {
            _evType = eventType;
            _evData = eventData;
        }
        public uint _evType;
        public uint _evData;
    }

    public class WebProxyController
    {
        const int EVNT_SOCKET_CONNECTED             = 1;
        const int EVNT_SOCKET_CLOSED                = 2;
        const int EVNT_SOCKET_HAS_DATA              = 3;
        const int EVNT_USB_HAS_DATA                 = 4;
        public const int  EVNT_PEER_SESSION_RESTARTED = 5;
        const int EVNT_NOTIFY_RESTART               = 6;
        public const int EVNT_USBDEV_CONNECTED      = 7;
        const int EVNT_USBDEV_DISCONNECTED          = 8;
        const int EVNT_TCP_LISTENER_DIED            = 11;
        const int EVNT_RESTART_USB_PROCESSING_THREAD = 12;
        public const int EVNT_ERROR_OCCURS          = 13;
        const int EVNT_STARTUP_USB_CONNECTED        = 14;

        public delegate void UsbSysEventDel(int eventId);

        private AutoResetEvent _areEventProcessing = new AutoResetEvent(false);
        private AutoResetEvent _areSocketDataProcessing = new AutoResetEvent(false);
        private AutoResetEvent _areUsbDataProcessing = new AutoResetEvent(false);
        private Queue<WpcEvent> _eventQ = new Queue<WpcEvent>();

        public UsbComm _usbComm = null;
        private Int32 _httpPort;
        private WebProxyServer _webProxyServer;

        private Thread _threadvarEventProcessing = null;
        private Thread _threadvarSocketDataProcessing = null;
        private Thread _threadvarUsbDataProcessing = null;

        public Boolean _bShuttingDown = false;
        public Boolean _bDeviceDisconnect = false;

        public UsbSysEventDel _usbSysEventHandler = null;

        public WebProxyController(Int32 httpPort)
        {
            _httpPort = httpPort;
        }

        public void shut_down()
        {
            // turn off WPC_EventNotifier
            _bShuttingDown = true;
            WpcEventNotifier.unset_wpc();

            if (_threadvarEventProcessing != null)
            {
                _threadvarEventProcessing.Abort();
                _threadvarEventProcessing.Join(250);
                _threadvarEventProcessing = null;
            }

            if (_threadvarSocketDataProcessing != null)
            {
                _threadvarSocketDataProcessing.Abort();
                if (_threadvarSocketDataProcessing != null)
                {
                    _threadvarSocketDataProcessing?.Join(250);
                    _threadvarSocketDataProcessing = null;
                }
            }
            if (_webProxyServer != null)
            {
                _webProxyServer.shut_down();
            }

            if (_threadvarUsbDataProcessing != null)
            {
                _threadvarUsbDataProcessing.Abort();
                if (_threadvarUsbDataProcessing != null)
                {
                    _threadvarUsbDataProcessing?.Join(250);
                    _threadvarUsbDataProcessing = null;
                }
            }
            if (_usbComm != null)
            {
                _usbComm.shut_down();
                _usbComm = null;
            }

            _webProxyServer = null;
        }

        public void start_up()
        {
            _bShuttingDown = false;
            _bDeviceDisconnect = false;

            WpcEventNotifier.unset_wpc();

            _threadvarEventProcessing= new Thread(new ThreadStart(threadfnEventProcessing));

            _usbComm = new UsbComm(this);
            _usbComm.eventUsbDataAvail += new EventHandler(onEvent_UsbDataAvail);
            _usbComm.eventDeviceConnected += new EventHandler(onEvent_DeviceConnected);
            _usbComm.eventDeviceDisconnected += new EventHandler(onEvent_DeviceDisconnected);
            _usbComm.eventErrorHappened += new EventHandler(onEvent_ErrorHappened);

            _threadvarEventProcessing.Start();

            _usbComm.start_up();

            WpcEventNotifier.set_wpc(this);
            WpcEventNotifier.setNotifySocketClosed(true);

            if (_usbComm.is_connected())
            {
                enqueueEvent(EVNT_STARTUP_USB_CONNECTED, 0);
            }
        }

        public void startService()
        {
            GVars.PrintDebugMsg("$$$$$$$$$$$$$!!!! Start Service");
            start_up();
        }

        public void stopService()
        {
            GVars.PrintDebugMsg("$$$$$$$$$$$!!@@$$ STOP Service");
            shut_down();
        }


        public void systemInfo()
        {
            GVars.PrintDebugMsg("================= SYSTEM INFO ===================");
            if (_threadvarEventProcessing != null && _threadvarEventProcessing.IsAlive)
            {
                GVars.PrintDebugMsg("WPC::Thread Event Processing Running!");
            } else
            {
                GVars.PrintDebugMsg("WPC::Thread Event Processing NOT Alive !!");
            }

            if (_threadvarUsbDataProcessing != null && _threadvarUsbDataProcessing.IsAlive)
            {
                GVars.PrintDebugMsg("WPC::Thread USB DATA Processing Running!");
            }
            else
            {
                GVars.PrintDebugMsg("WPC::Thread USB DATA Processing NOT Alive !!");
            }

            if (_threadvarSocketDataProcessing != null && _threadvarSocketDataProcessing.IsAlive)
            {
                GVars.PrintDebugMsg("WPC::Thread Socket Processing Running!");
            }
            else
            {
                GVars.PrintDebugMsg("WPC::Thread Socket Processing NOT Alive !!");
            }

            if (_usbComm != null)
            {
                _usbComm.systemInfo();
            } else
            {
                GVars.PrintDebugMsg("UsbComm NOT SET YET!");
            }

            if (_webProxyServer != null)
            {
                _webProxyServer.systemInfo();
            } else
            {
                GVars.PrintDebugMsg("WEb Proxy SErver Not SET YET !!");
            }
        }

        private void OnStartupUsbConnected()
        {
            _areSocketDataProcessing.Reset();
            _areUsbDataProcessing.Reset();

            GVars.PrintDebugMsg("***************** OnStartUpUsbConnected!");
            _webProxyServer = new WebProxyServer(_httpPort, this);
            _webProxyServer.start_up();

            _threadvarUsbDataProcessing = new Thread(new ThreadStart(threadfnUsbDataProcessing));
            _threadvarUsbDataProcessing.Start();

            _threadvarSocketDataProcessing = new Thread(new ThreadStart(threadfnSocketDataProcessing));
            _threadvarSocketDataProcessing.Start();

            clearEvents();
            enqueueEvent(EVNT_NOTIFY_RESTART, 0);
        }

        private void OnDeviceConnected()
        {
            // Inform GUI Device Connected
            if (_usbSysEventHandler != null)
            {
                _usbSysEventHandler(EVNT_USBDEV_CONNECTED);
            }
        }

        private void OnEventErrorHappened()
        {
            if (_usbSysEventHandler != null)
            {
                _usbSysEventHandler(EVNT_ERROR_OCCURS);
            }
            
        }

        private void OnDeviceDisconnect()
        {
            GVars.PrintDebugMsg("******************* OnDeviceDisConnect!");
            _bDeviceDisconnect = true;

            if (_threadvarSocketDataProcessing != null)
            {
                _threadvarSocketDataProcessing.Abort();
                if (_threadvarSocketDataProcessing != null)
                {
                    _threadvarSocketDataProcessing?.Join(250);
                    _threadvarSocketDataProcessing = null;
                }
            }

            WpcEventNotifier.unset_wpc();
            _webProxyServer.shut_down();
            WpcEventNotifier.set_wpc(this);

            if (_threadvarUsbDataProcessing != null)
            {
                _threadvarUsbDataProcessing.Abort();
                if (_threadvarUsbDataProcessing != null)
                {
                    _threadvarUsbDataProcessing?.Join(250);
                    _threadvarUsbDataProcessing = null;
                }
            }

            // let usb_comm shutdown, onDeviceDisconnect
            _usbComm.on_device_disconnect();

            _webProxyServer = null;
            _bDeviceDisconnect = false;
        }

        private void OnPeerSessionRestarted()
        {
            GVars.PrintDebugMsg("******************* OnPeerSessionRestarted!");
            if (_usbSysEventHandler != null)
            {
                _usbSysEventHandler(EVNT_PEER_SESSION_RESTARTED);
            }
        }

        private void RestartTcpListenerThread()
        {
            _webProxyServer.start_tcp_listener_thread();
        }

        int processEvent(WpcEvent ev)
        {
            int errCode = 0;

            switch (ev._evType)
            {
                case EVNT_SOCKET_CONNECTED:
                    // set stream to read and write and proceed to send data
                    _usbComm.write_msg(GVars.PACKET_TYPE_OPEN_STREAM, (byte)ev._evData);
                    break;
                case EVNT_SOCKET_CLOSED:

                    GVars.PrintDebugMsg(" *** Processing EVNT SOCKET CLOSED ***");
                    if (_usbComm.is_connected())
                    {
                        string msg = string.Format("processing event: socket closed, conn: {0}", ev._evData);
                        GVars.PrintDebugMsg(msg);
                        _usbComm.write_msg(GVars.PACKET_TYPE_CLOSE_STREAM, (byte)ev._evData);
                    }
                    break;
                case EVNT_NOTIFY_RESTART:
                    _usbComm.write_msg(GVars.PACKET_TYPE_RESTART, 0);
                    break;
                case EVNT_SOCKET_HAS_DATA:
                    _areSocketDataProcessing.Set();
                    break;
                case EVNT_USB_HAS_DATA:
                    _areUsbDataProcessing.Set();
                    break;
                case EVNT_USBDEV_CONNECTED:
                    OnDeviceConnected();
                    break;
                case EVNT_USBDEV_DISCONNECTED:
                    OnDeviceDisconnect();
                    break;
                case EVNT_PEER_SESSION_RESTARTED:
                    OnPeerSessionRestarted();
                    break;
                case EVNT_TCP_LISTENER_DIED:
                    GVars.PrintDebugMsg("*** RESTARTING SOCKET LISTENER THREAD!!!");
                    RestartTcpListenerThread();
                    break;
                case EVNT_RESTART_USB_PROCESSING_THREAD:
                    GVars.PrintDebugMsg(" *** RESTARTING USB PROCESSNG Thread!");
                    _threadvarUsbDataProcessing = new Thread(new ThreadStart(threadfnUsbDataProcessing));
                    _areUsbDataProcessing.Reset();
                    _threadvarUsbDataProcessing.Start();
                    break;
                case EVNT_STARTUP_USB_CONNECTED:
                    OnStartupUsbConnected();
                    break;
                case EVNT_ERROR_OCCURS:
                    OnEventErrorHappened();
                    break;
            }
            return errCode;
        }

        int processUsbPacket(ref InboundPacketT packet)
        {
            int errCode = 0;

            switch (packet.packetType)
            {
                case GVars.PACKET_TYPE_DATA:
                    byte[] bytarrData = packet.data;
                    if (packet.data.Length != packet.dataLen)
                    {
                        // trim to the reported data length
                        bytarrData = new byte[packet.dataLen];
                        Buffer.BlockCopy(packet.data, 0, bytarrData, 0, packet.dataLen);
                    }

                    // send o ut through http socket
                    if (_webProxyServer.SockProxyMgr.connection_exist(packet.streamId))
                    {
                        _webProxyServer.SockProxyMgr.send_socket_data(packet.streamId, bytarrData);
                    }

                    break;
                case GVars.PACKET_TYPE_CLOSE_STREAM:
                    _webProxyServer.SockProxyMgr.close_socket(packet.streamId);
                    break;
                case GVars.PACKET_TYPE_RESTART:
                    clearEvents();
                    enqueueEvent(EVNT_PEER_SESSION_RESTARTED, 0);
                    break;
            }
            return errCode;
        }

        int processSocketData(byte connectionNum)
        {
            Byte[] bytarr = new Byte[GVars.SOCKET_MAX_READ_SIZE];
                        
            int bytRead = 0;

            while ((bytRead = _webProxyServer.SockProxyMgr.get_socket_data(connectionNum, bytarr)) > 0)
            {
                if (_usbComm.is_connected())
                {
                    _usbComm.write_data(connectionNum, bytarr, bytRead);
                }
            }

            
            return 0;
        }

        void threadfnSocketDataProcessing()
        {
            try
            {
                Byte socketId = 0;

                while (!_bShuttingDown)
                {
                    _areSocketDataProcessing.WaitOne();

                    if (_bShuttingDown)
                    {
                        break;
                    }

                    socketId = 1;

                    while (socketId <= GVars.STREAM_ID_MAX_VAL)
                    {
                        if (_webProxyServer != null && _webProxyServer.SockProxyMgr.connection_exist(socketId))
                        {
                            if (_webProxyServer.SockProxyMgr.has_data(socketId))
                            {
                                processSocketData(socketId);
                            }
                        }
                        socketId++;
                    }
                    
                }
            }
            catch (ThreadAbortException)
            {
                
            }
            catch (Exception e)
            {
                DebugLogging.LogEvent("WPS::SocketDataProcessing Exception: " + e.Message
                                                                            + " " + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                GVars.PrintDebugMsg("Thread SOCKET Data Processing Exiting!");
                _threadvarSocketDataProcessing = null;
            }
        }

        void threadfnUsbDataProcessing()
        {
            try 
            {
                InboundPacketT packet = new InboundPacketT();

                while (!_bShuttingDown)
                {
                    _areUsbDataProcessing.WaitOne();   // wait for USB DATA available event

                    if (_bShuttingDown)
                    {
                        break;
                    }

                    while (_usbComm.dequeueInboundPacket(ref packet))
                    {
                        if (processUsbPacket(ref packet) != 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                GVars.PrintDebugMsg("WPS::Thread USB DATA Processing ThreadAbortedException");
            }
            catch (Exception)
            {
                GVars.PrintDebugMsg("WPS::Thread USB Data Processing ThreadAbortedException");
            }
            finally
            {
                GVars.PrintDebugMsg("WPS::Thread USB DATA Processing Exiting!");
                if (!_bShuttingDown)
                {
                    if (!_bDeviceDisconnect)
                    {
                        // trigger USB Processing threadRestart
                        enqueueEvent(EVNT_RESTART_USB_PROCESSING_THREAD, 0);
                    }
                }
                _threadvarUsbDataProcessing = null;
            }

        }

        void threadfnEventProcessing()
        {
            try
            {
                WpcEvent ev = new WpcEvent(0,0);

                while (!_bShuttingDown)
                {
                    _areEventProcessing.WaitOne(); // Wait for Event

                    while (dequeueEvent(ref ev))
                    {
                        if (processEvent(ev) != 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                
            }
            catch (Exception e)
            {
                DebugLogging.LogEvent("WPS::EventProcessing Exception: " + e.Message
                                                                          + " " + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                GVars.PrintDebugMsg("Thread EVENT Processing Exiting!");
            }

        }

        bool eventQueueContains(uint eventType)
        {
            bool bResult = false;
            lock (_eventQ)
            {
                foreach (WpcEvent item in _eventQ)
                {
                    if (item._evType == eventType)
                    {
                        bResult = true;
                        break;
                    }
                }
            }
            
            return bResult;
        }

        bool eventQueueContainsSocketData(uint connectionNum)
        {
            bool bResult = false;

            lock (_eventQ)
            {
                foreach (WpcEvent item in _eventQ)
                {
                    if (item._evType == EVNT_SOCKET_HAS_DATA && item._evData == connectionNum)
                    {
                        bResult = true;
                        break;
                    }
                }
            }
            return bResult;
        }

        void enqueueEvent(uint evtype, uint evdata)
        {
            if (_bShuttingDown)
            {
                return;
            }

            WpcEvent ev = new WpcEvent(evtype, evdata);
            lock (_eventQ)
            {
                _eventQ.Enqueue(ev);
            }

            _areEventProcessing.Set();
        }
        bool dequeueEvent(ref WpcEvent ev)
        {
            if (_bShuttingDown)
            {
                return false;
            }

            bool bResult = false;

            lock (_eventQ)
            {
                if (_eventQ.Count > 0)
                {
                    ev = _eventQ.Dequeue();
                    bResult = true;
                }
            }
            
            return bResult;
            
        }

        void clearEvents()
        {
            lock (_eventQ)
            {
                _eventQ.Clear();
            }
        }

        // Check if stream is alive
        public Boolean checkHttpStreamExist(int streamId)
        {
            if (_webProxyServer != null)
            {
                if (_webProxyServer.SockProxyMgr != null)
                {
                    if (_webProxyServer.SockProxyMgr.connection_exist(streamId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Http  Connection Callbacks
        public void onEvent_SocketConnected(uint connectionNum)
        {
            if (_usbComm.is_connected())
            {
                enqueueEvent(EVNT_SOCKET_CONNECTED, connectionNum);
            }
        }

        public void onEvent_RemoteSocketClosed(uint connectionNum)
        {
            string msg = string.Format("*** onEvent_RemoteSocketClosed() connection: {0}",
                                       connectionNum);
            GVars.PrintDebugMsg(msg);

            try
            {
                _webProxyServer.SockProxyMgr.close_socket((int)connectionNum);
                enqueueEvent(EVNT_SOCKET_CLOSED, connectionNum);
            }
            catch (Exception)
            {
                msg = string.Format("  *** onEvent_SocketClosed() close socket {0} exception",
                                    connectionNum);
                GVars.PrintDebugMsg(msg);
            }
        }


        public void onEvent_UsbDataAvail(object sender, EventArgs e)
        {

            if (!eventQueueContains(EVNT_USB_HAS_DATA))
            {
                enqueueEvent(EVNT_USB_HAS_DATA, 0);
            }
        }

        public void onEvent_SocketDataAvail(uint connectionNum)
        {

            if (!eventQueueContainsSocketData(connectionNum))
            {
                enqueueEvent(EVNT_SOCKET_HAS_DATA, connectionNum);
            }
           
        }

        public void onEvent_DeviceConnected(object sender, EventArgs e)
        {
            GVars.PrintDebugMsg("Got Event: OnEVent_Device CONNect");
            clearEvents();
            enqueueEvent(EVNT_USBDEV_CONNECTED, 0);
        }

        public void onEvent_DeviceDisconnected(object sender, EventArgs e)
        {
            GVars.PrintDebugMsg("Got Event: OnEvent_Device DISCONNECT");
            clearEvents();
            enqueueEvent(EVNT_USBDEV_DISCONNECTED, 0);
        }

        public void onEvent_ErrorHappened(object sender, EventArgs e)
        {
            if (!_bShuttingDown && _usbComm != null)
            {
                if (_usbComm.is_connected())
                {
                    GVars.PrintDebugMsg("Got Event: USB Read/Write Error!");
                    enqueueEvent(EVNT_ERROR_OCCURS, 0);
                }
            }
        }

        public void onEvent_tcpListenerDied()
        {
            if (!_bShuttingDown && _usbComm != null)
            {
                if (_usbComm.is_connected())
                {
                    enqueueEvent(EVNT_TCP_LISTENER_DIED, 0);
                }
            }
        }
    }
}
