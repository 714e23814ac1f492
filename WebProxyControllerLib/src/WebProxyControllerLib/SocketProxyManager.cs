/*
 * Keeps up to eight client sockets in numbered slots 1 to 8, wraps each one in a SocketProxy and
 * returns its slot number as the connection id. setup_socket takes a free slot and
 * start_socket_proxy starts its wrapper. get_socket_data and send_socket_data then move data by
 * that id until close_socket frees the slot. A manual-reset wait handle tracks whether any slot is
 * free, so wait_connection_slot_avail blocks callers while all eight are in use. Most changes to
 * the table happen under one shared lock.
 */
using System.Threading;
using System.Net.Sockets;

using ZenbeRex;

namespace WebProxyControllerLib
{
    public class SocketProxyManager
    {
        private const int MAX_CONNECTIONS = 8;
        /// <summary>
        /// Guards the slot table and the count. C# locks are reentrant, so the nested locks taken
        /// in checkAvailConnection and nextConnectionNumber do not deadlock when setup_socket or
        /// close_socket already holds this lock.
        /// </summary>
        private object _ThreadLock = new object();
        /// <summary>
        /// Signaled while a slot is free and reset once all slots are taken. It starts signaled,
        /// and because it is manual-reset, every waiting thread wakes together.
        /// </summary>
        private EventWaitHandle _objSocketOpenWaitHandle;

        /// <summary>
        /// Index 0 is never filled, because slot number 0 means that no slot was found, so the
        /// array has MAX_CONNECTIONS+1 elements.
        /// </summary>
        private SocketProxy[] _slSocketProxies = new SocketProxy[MAX_CONNECTIONS+1];
        int _socketProxyCount;
        bool _bShuttingDown;
        /// <summary>
        /// Slot most recently passed to close_socket. The next search starts just after it, so a
        /// freed number is not handed out again at once.
        /// </summary>
        uint _lastClosedConnection;

        public int numConnectionsInUse()
        {
            return _socketProxyCount;
        }

        public SocketProxyManager ()
        {
            _objSocketOpenWaitHandle = new EventWaitHandle(true, EventResetMode.ManualReset);
        }

        public void start_up()
        {
            _bShuttingDown = false;
            _objSocketOpenWaitHandle.Set();
        }

        public void shut_down()
        {
            // Set before closing so that close_sock_connections takes close_socket's shutdown
            // branch for every slot.
            _bShuttingDown = true;

            this.close_sock_connections();

            _slSocketProxies = null;
        }

        public uint setup_socket(Socket SocketToSetup)
        {
            uint nextConnection = 0;

            lock (_ThreadLock)
            {
                // Returns 0 when all slots are full. The socket is then not wrapped and 0 goes
                // back to the caller.
                nextConnection = this.nextConnectionNumber();
                if (nextConnection > 0)
                {
                    SocketProxy newConnection = new SocketProxy(SocketToSetup, nextConnection);

                    _slSocketProxies[nextConnection] = newConnection;

                    _socketProxyCount++;
                    // Resets the wait handle when this connection took the last free slot.
                    checkAvailConnection();
                    GVars.PrintDebugMsg("New Socket Connection: " + nextConnection.ToString());
                }
            }

            return nextConnection;
        }

        public void systemInfo()
        {
            string msg = string.Format("ProxyMgr:: Socket Proxy Count: {0}", _socketProxyCount);
            GVars.PrintDebugMsg(msg);

            for (int i = 1; i <= MAX_CONNECTIONS; ++i)
            {
                if (_slSocketProxies[i] != null)
                 msg = string.Format("ProxyMgr:: Connection: {0} is USED", i);
                else
                    msg = string.Format("ProxyMgr:: Connection: {0} is Available", i);

                GVars.PrintDebugMsg(msg);
            }
        }
        // Closes all connections
        public void close_sock_connections()
        {
            for (int i = 1; i <= MAX_CONNECTIONS; ++i)
            {
                this.close_socket(i);
            }

            // The count is set to zero after all eight slots have been cleared.
            _socketProxyCount = 0;
        }

        public void close_socket(int connectionNum)
        {
            if (connectionNum > MAX_CONNECTIONS)
                return;

            // Recorded even when the slot is already empty, and it steers where
            // nextConnectionNumber starts its next search.
            _lastClosedConnection = (uint)connectionNum;

            // During shutdown the slot is cleared the same way, but without taking _ThreadLock.
            if (_bShuttingDown)
            {
                if (_slSocketProxies[connectionNum] != null)
                {
                    _slSocketProxies[connectionNum].shut_down();
                    _slSocketProxies[connectionNum] = null;
                    _socketProxyCount--;
                    checkAvailConnection();
                }
                return;
            }


            // Clear the SocketProxy entry
            lock (_ThreadLock)
            {
                if (_slSocketProxies[connectionNum] != null)
                {
                    _slSocketProxies[connectionNum].shut_down();
                    _slSocketProxies[connectionNum] = null;
                    _socketProxyCount--;

                    // Freeing a slot drops the count below the limit, so the handle is signaled
                    // and threads in wait_connection_slot_avail are released.
                    checkAvailConnection();

                }
            }
        }


        public bool start_socket_proxy(uint connectionNum)
        {
            lock (_ThreadLock)
            {
                if (_slSocketProxies[connectionNum] == null)
                {
                    string msg = string.Format("  sockproxymgr:: cannot find connectionNum: " + connectionNum.ToString());
                    GVars.PrintDebugMsg(msg);
                    return false;
                }

                _slSocketProxies[connectionNum].start_up();
            }
            return true;
        }
        //**************************************************************
        // Called before talking to a device
        // If there is no connection slot to use, 
        //   it will block UNTIL a connection breaks
        //**************************************************************
        public void wait_connection_slot_avail()
        {
            // The count is checked again after each wake-up, because several released threads can
            // compete for one freed slot. WaitOne returns at once while the handle is signaled.
            while (_socketProxyCount >= MAX_CONNECTIONS)
                _objSocketOpenWaitHandle.WaitOne();
        }

        //**************************************************************
        // Returns true if the connectionNum exists
        //**************************************************************
        public bool connection_exist(int connectionNum)
        {
            if (_slSocketProxies[connectionNum] == null)
                return false;

            return true;
        }

        //**************************************************************
        // Returns true if the given connectionNum already has data
        //**************************************************************
        public bool has_data(int connectionNum)
        {
            return _slSocketProxies[connectionNum].has_data();
        }

        //**************************************************************
        // Returns the number of data bytes
        //**************************************************************
        public int get_socket_data(byte connectionNum, byte[] outbuf)
        {
            int cnt = 0;

            lock (_ThreadLock)
            {
                // get_data fills outbuf, and its return value is passed back as the byte count.
                cnt = _slSocketProxies[connectionNum].get_data(outbuf);
            }

            return cnt;
        }

        //**************************************************************
        // Returns true if the data was successfully sent to client
        //**************************************************************
        public bool send_socket_data(byte connectionNum, byte[] data)
        {
            lock (_ThreadLock)
            {
                // A missing slot gives false without sending anything. True only means that
                // send_data was called.
                if (!connection_exist(connectionNum))
                    return false;

                _slSocketProxies[connectionNum].send_data(data);

                return true;
            }
        }

        //**************************************************************
        // Checks if there is an available connection. 
        // If not it sets the context wait
        //**************************************************************
        private void checkAvailConnection()
        {
            lock (_ThreadLock)
            {
                // Wait for a open connection to any device
                if (_socketProxyCount >= MAX_CONNECTIONS)
                {
                    _objSocketOpenWaitHandle.Reset();
                }
                else
                {
                    _objSocketOpenWaitHandle.Set();
                }

            }
        }

        private uint nextConnectionNumber()
        {
            lock (_ThreadLock)
            {
                uint nextConnection = 0;

                uint startNumber = 1;

                if (_socketProxyCount < MAX_CONNECTIONS)
                {
                    // With no recorded close, the search starts at slot 1.
                    if (_lastClosedConnection > 0)
                    {
                        // Example: if slot 3 closed last, slots 4 to 8 are searched first and then
                        // 1 to 3. If slot 8 closed last, 8+1=9 is past the limit and the search
                        // wraps to 1.
                        startNumber = _lastClosedConnection + 1;
                        if (startNumber > MAX_CONNECTIONS)
                            startNumber = 1;
                    }

                    for (uint i = startNumber; i <= MAX_CONNECTIONS; i++)
                    {
                        if (_slSocketProxies[i] == null)
                        {
                            nextConnection = i;
                            break;
                        }
                    }

                    // No free slot after the starting point, so the slots before it are searched.
                    if (nextConnection == 0)
                    {
                        for (uint i = 1; i < startNumber; i++)
                        {
                            if (_slSocketProxies[i] == null)
                            {
                                nextConnection = i;
                                break;
                            }
                        }
                    }

                }

                // 0 when the table is full or no empty slot was found.
                return nextConnection;
            }
        }
    }
}
