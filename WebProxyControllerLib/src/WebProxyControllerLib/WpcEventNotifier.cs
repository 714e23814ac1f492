using System;

namespace WebProxyControllerLib
{
    public static class WpcEventNotifier
    {
        public static void set_wpc(WebProxyController controller)
        {
            _wpc = controller;
            _bNotifySocketClosed = true;
        }

        public static void unset_wpc()
        {
            _wpc = null;
            _bNotifySocketClosed = false;
        }

        public static void setNotifySocketClosed(Boolean bNotify)
        {
            _bNotifySocketClosed = bNotify;
        }

        public static void notifyEvent_socketConnected(uint connectionNum)
        {
            if (_wpc != null)
            {
                _wpc.onEvent_SocketConnected(connectionNum);
            }
        }
        public static void notifyEvent_remoteSocketClosed(uint connectionNum)
        {
            if (_wpc != null && _bNotifySocketClosed)
            {
                _wpc.onEvent_RemoteSocketClosed(connectionNum);
            }
        }
        public static void notifyEvent_SocketDataAvail(uint connectionNum)
        {
            if (_wpc != null)
            {
                _wpc.onEvent_SocketDataAvail(connectionNum);
            }
        }
        public static void notifyEvent_tcpListenerDied()
        {
            if (_wpc != null)
            {
                _wpc.onEvent_tcpListenerDied();
            }
        }

        private static WebProxyController _wpc = null;
        private static Boolean _bNotifySocketClosed = true;
    }
}
