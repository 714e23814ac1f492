using System;
using System.Threading;
using System.Collections;
using System.Net.Sockets;
using ZenbeRex;


namespace WebProxyControllerLib
{
	/// <summary>
	/// Reads data from a client socket and queues it for the proxy.
	/// </summary>
	internal class SocketProxy
	{
		#region variables

		private UInt32 _connectionNum;
		private Socket _objSocket;
		
		private Thread          _threadvarSocketReader;
		private Queue		    _queSocketOutData_unsafe;
		private Queue		    _queSocketOutData;  // Synchronized wraps _queSocketOutData_unsafe
		#endregion

		#region constructors and destructors

		// Constructor
		public SocketProxy(Socket NewSocket, UInt32 connectionNumber)
		{
			_objSocket       = NewSocket;
			_connectionNum   = connectionNumber;
			_queSocketOutData_unsafe = new Queue();
			_queSocketOutData        =  Queue.Synchronized(_queSocketOutData_unsafe);
		}

        #endregion
        #region public methods
		// start_up
        public void start_up()
        {
            _threadvarSocketReader = new Thread(threadfnSocketReader);  // read data from socket
            _threadvarSocketReader.Name = "SocketHandler" + _connectionNum.ToString("00000");
            _threadvarSocketReader.Start();
        }

		// shut_down
		public void shut_down()
		{
            // Taken once: close_sock_connections may shut a proxy down while close_socket does.
            Socket objSocket = Interlocked.Exchange(ref _objSocket, null);
            if (objSocket != null)
            {
                try
                {
                    objSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException) { } // the remote side has already gone
                objSocket.Close();
            }
			
            if (_threadvarSocketReader != null)
            {
                _threadvarSocketReader?.Join(400);
                _threadvarSocketReader = null;
            }
            
			_queSocketOutData.Clear();
		}

        //send_data
		public int send_data(byte[] bytOutBuffer)
		{
			// The Socket knows how many bytes it sends out.
			// IF bytes all did NOT get sent, then there should be an exception thrown
            try {
                return(_objSocket.Send(bytOutBuffer));
            }
            catch (SocketException )
            { 
                WpcEventNotifier.notifyEvent_remoteSocketClosed(this._connectionNum);
                return 0;
            } 
            catch (ObjectDisposedException )
            { //return a nil equivalent
                WpcEventNotifier.notifyEvent_remoteSocketClosed(this._connectionNum);                
                return 0; 
            } 			
		}
        //has_data
		public bool has_data()
		{
			return( _queSocketOutData.Count > 0 );
		}

        //get_data
        public int get_data(byte[] outbuf)
        {
            int outCount = 0 ;

            while (_queSocketOutData.Count > 0)
            {
                byte[] tmpBuf = (byte[])_queSocketOutData.Dequeue();
                if (tmpBuf.Length > 0)
                {
                    System.Buffer.BlockCopy(tmpBuf, 0, outbuf, outCount, tmpBuf.Length);
                    outCount += tmpBuf.Length;
                    if (outbuf.Length < (outCount + (int)WpConstsC.kMaxDataLen))
                    {
                        break;
                    }
                }
            }
            return outCount;
        }
        #endregion
		#region threads

		protected void threadfnSocketReader()
		{
			try
			{
                _objSocket.ReceiveBufferSize = (int)WpConstsC.kMaxDataLen;
				int iRx;

				while (true)
				{
					byte[] cbuf = new byte[(int)WpConstsC.kMaxDataLen];
					iRx = _objSocket.Receive(cbuf);
					if(iRx <= 0)
						break;
					if (iRx != cbuf.Length)
					{
						byte[] outbuf = new byte[iRx];
						Buffer.BlockCopy(cbuf, 0, outbuf, 0, iRx);
						_queSocketOutData.Enqueue(outbuf);
					}
					else
					{
						_queSocketOutData.Enqueue(cbuf);
					}
				    WpcEventNotifier.notifyEvent_SocketDataAvail(this._connectionNum);
                }
				
				string s = String.Format("SocketReader:: connection:{0} numbytes read is: {1}", _connectionNum, iRx);		
				GVars.PrintDebugMsg(s);

			}  // try
			// End of the line here, close out the Thread and it's loop.  Actually, the thread would close anyway.
			catch (SocketException)	// means client has disconnected from us
			{
				string s = String.Format("SocketReader Exception : Socket Closed, conn: {0}",  _connectionNum);
				GVars.PrintDebugMsg( s );		
			}
			catch (ObjectDisposedException)
			{ // Happens when throughput is heavy and userA click stop service or globally stop
                string s = String.Format("SocketReader ObjectDisposedException, conn: {0}", _connectionNum);
                GVars.PrintDebugMsg(s);
			}
			catch (ThreadAbortException)
			{
				string s = String.Format("SocketReader ThreadAbortException, conn: {0}",  _connectionNum);
				GVars.PrintDebugMsg( s );		
			}
			catch (Exception)
			{
				string s = String.Format("SocketReader Unknown Exception, conn: {0}",  _connectionNum);
				GVars.PrintDebugMsg( s );		
			}
			finally
			{
                WpcEventNotifier.notifyEvent_remoteSocketClosed(this._connectionNum);
			}

		}  // socketReader
	#endregion

	} // class SocketProxy:

} // namespace WebProxyControllerLib
