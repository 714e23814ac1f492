/*
 * Moves proxy data to and from a device as fixed-size reports, using three worker threads that
 * start_up creates. A monitor thread polls the device status every 500 ms, reconnects or
 * disconnects, and raises events. A reader thread validates incoming reports, signals _areWaitAck
 * for acknowledgements and queues every other packet for dequeueInboundPacket, raising
 * eventUsbDataAvail. write_data and write_msg queue outbound reports, which a sender thread writes
 * one at a time, waiting for an acknowledgement after each successful write. shut_down sets
 * _bShuttingDown and then signals each wait handle so blocked threads can leave their loops.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WebProxyControllerLib;

namespace ZenbeRex
{
    public class UsbComm : HIDTimeClock
    {
        #region publicmembers
        // constants
        private const byte USB_MARKER_BYTE_1 = 0xED;
        private const byte USB_MARKER_BYTE_2 = 0xF3;
        // structures
        // transfer data packets. these are transferred directy via usb
        // usb packets will always transfer exactly 61 bytes (61d or 0x3D when in hex mode))
        public event EventHandler                        eventUsbDataAvail
        {
            // Each accessor locks the instance while changing the delegate, so handlers added or
            // removed at the same time from different threads are not lost.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _usbDataAvail += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _usbDataAvail -= value; }
        }
        public event EventHandler                        eventDeviceConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _deviceConnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _deviceConnected -= value; }
        }
        public event EventHandler                        eventDeviceDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _deviceDisconnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _deviceDisconnected -= value; }
        }
        public event EventHandler         eventErrorHappened
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _errorHappened += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _errorHappened -= value; }
        }
        #endregion
        #region privatemembers
        // Threads
        private Thread _threadvarDeviceMonitor = null;
        private Thread _threadvarGetUsbData = null;
        private Thread _threadvarSendQueuedPackets = null;
        // Throw events as soon as we have data from OutQ available
        private EventHandler                       _usbDataAvail;
        /// <summary>
        /// These fields are invoked directly on whichever worker thread detects the condition, so
        /// handlers run on the reader, monitor or sender thread, not on the subscriber's thread.
        /// </summary>
        private EventHandler                       _deviceConnected;
        private EventHandler                       _deviceDisconnected;
        private EventHandler                       _errorHappened;
        // Queues
        private Queue<InboundPacketT> _inboundPacketQ = new Queue<InboundPacketT>();
        private Object _lockInQ = new Object();
        /// <summary>
        /// Filled by write_data and write_msg through enqueueOutboundPacket and drained by the
        /// sender thread, always under _lockOutQ.
        /// </summary>
        private Queue<OutboundPacketT> _outboundPacketQ = new Queue<OutboundPacketT>();
        private Object _lockOutQ = new Object();
        // Variables
        private AutoResetEvent _areOutQueueHasPackets = new AutoResetEvent(false);
        /// <summary>
        /// Set by the reader when an acknowledgement arrives, and also by ErrorOccur, shut_down and
        /// the reset paths, which releases a sender waiting for an acknowledgement.
        /// </summary>
        private AutoResetEvent _areWaitAck = new AutoResetEvent(false);
        /// <summary>
        /// Makes each status check and its connect or disconnect run as one step.
        /// </summary>
        private Object _lockFixDevice = new Object();
        private bool _bShuttingDown = false;
        private WebProxyController _webproxyParent;
        #endregion
        #region public methods
        /// <summary>
        /// constructor: UsbComm
        /// </summary>
        public UsbComm(WebProxyController webproxy)
        {
            _webproxyParent = webproxy ;
        }

        /// <summary>
        /// method: start_up
        /// </summary>
        public void start_up()
        {
            // Clears queues and resets every signal, so threads created below start with no stale
            // packets or pending wakeups.
            _bShuttingDown = false;
            _inboundPacketQ.Clear();
            _outboundPacketQ.Clear();
            _mreDeviceReady.Reset();
            _areOutQueueHasPackets.Reset();
            _areWaitAck.Reset();
            
            // The result is not checked here; while the status reads cannot-open or unknown, the
            // monitor thread calls connect_device again on each poll.
            connect_device();

            _threadvarDeviceMonitor = new Thread(threadfnDeviceMonitor);
            _threadvarDeviceMonitor.Start();

            _threadvarGetUsbData = new Thread(threadfnGetUsbData);
            _threadvarGetUsbData.Start();

            _threadvarSendQueuedPackets = new Thread(threadfnSendQueuedPackets);
            _threadvarSendQueuedPackets.Start();
        }


        /// <summary>
        /// method: shut_down
        /// </summary>
        public void shut_down()
        {
            // The monitor is joined before disconnect_device, and its 2 s limit covers the 500 ms
            // sleep, so no status poll reconnects the device once shutdown starts.
            _bShuttingDown = true;
            if (_threadvarDeviceMonitor != null)
            {
                _threadvarDeviceMonitor?.Join(2000);
            }

            disconnect_device();

            if (_threadvarGetUsbData != null)
            {
                // The reader may be blocked on the device-ready signal; setting it lets the reader
                // wake, see the flag and break.
                _mreDeviceReady.Set();
                _threadvarGetUsbData?.Join(500);
            }

            if (_threadvarSendQueuedPackets != null)
            {
                // The sender can be blocked on any of three handles, so each is set before the
                // join.
                _mreDeviceReady.Set();
                _areOutQueueHasPackets.Set();
                _areWaitAck.Set();
                _threadvarSendQueuedPackets?.Join(500);
                _threadvarSendQueuedPackets = null;
            }
        }

        /// <summary>
        /// Method: systemInfo
        /// </summary>
        public void systemInfo()
        {
            if (_threadvarDeviceMonitor != null && _threadvarDeviceMonitor.IsAlive == true)
            {
                GVars.PrintDebugMsg("USBComm::Thread Device Monitor Running!");
            }
            else
            {
                GVars.PrintDebugMsg("USBComm::Thread Device Monitor NOT ALIVE !!");
            }

            if (_threadvarGetUsbData != null && _threadvarGetUsbData.IsAlive == true)
            {
                GVars.PrintDebugMsg("USBComm::Thread Get USB Data Running!");
            }
            else
            {
                GVars.PrintDebugMsg("USBComm::Thread Get USB Data NOT ALIVE !!");
            }

            if (_threadvarSendQueuedPackets != null && _threadvarSendQueuedPackets.IsAlive == true)
            {
                GVars.PrintDebugMsg("USBComm::Thread SEnd Queued Packets Running!");
            }
            else
            {
                GVars.PrintDebugMsg("USBComm::Thread SEND Queued Packets NOT ALIVE !!");
            }

            if (is_connected() == true)
            {
                GVars.PrintDebugMsg("USBComm:: CHAnnel CONNECTED!");
            }
            else
            {
                GVars.PrintDebugMsg("USBComm:: COMM Channel NOT Connected !!");
            }
        }

        /// <summary>
        /// method: on_device_disconnect
        /// </summary>
        public void on_device_disconnect()
        {
            // Drops queued packets in both directions and resets the signals, so the reader and
            // sender block until the device is ready again. The sender thread is aborted, and a
            // new one is created only by start_up.
            lock (_lockInQ) _inboundPacketQ.Clear();
            lock (_lockOutQ) _outboundPacketQ.Clear();
            _mreDeviceReady.Reset();
            _areOutQueueHasPackets.Reset();
            _areWaitAck.Reset();
            if (_threadvarSendQueuedPackets != null)
            {
                _threadvarSendQueuedPackets.Abort();
                _threadvarSendQueuedPackets = null;
            }
        }

        /// <summary>
        /// method: write_data
        /// </summary>
        public void write_data(byte streamId, byte[] data, int buflen)
        {
            // Splits buflen bytes into chunks of at most kMaxPacketDataLen, each in its own
            // report. For example, buflen of 2 × kMaxPacketDataLen + 5 gives three reports
            // carrying kMaxPacketDataLen, kMaxPacketDataLen and 5 bytes. A buflen of 0 queues
            // nothing.
            byte[] packet = new byte[(int)WpConstsC.kUSBPacketSize];
            int nOffset = 0;

            while (nOffset < buflen)
            {
                // re-init union
                System.Array.Clear(packet, 0, (int)WpConstsC.kUSBPacketSize);

                int nDataBytes = buflen - nOffset;
                if (nDataBytes > (int)WpConstsC.kMaxPacketDataLen)
                    nDataBytes = (int)WpConstsC.kMaxPacketDataLen;

                // 61 byte buffer format: (little endian)
                // [0]  = number (0x01)
                // [1]  = vendor req (0x38)
                // [2]  = marker byte 1 (0xED)
                // [3]  = marker byte 2 (0xF3)
                // [4]  = message type (eg: kMsgTypeWriteData)
                // [5]  = message type (has data) - reserve byte
                // [6]  = stream id
                // [7]  = data length (NOT includind the first 7 bytes)
                // [8]  = start of data 
                packet[0] = 0x01;
                packet[1] = 0x38;
                packet[(int)WpConstsC.kFC_MarkerByte1] = USB_MARKER_BYTE_1;
                packet[(int)WpConstsC.kFC_MarkerByte2] = USB_MARKER_BYTE_2;
                packet[(int)WpConstsC.kFC_MsgType] = (byte)EMsgType.kMsgTypeWriteData;
                packet[(int)WpConstsC.kFC_StreamId] = streamId;
                packet[(int)WpConstsC.kFC_DataLen] = (byte)nDataBytes;
                System.Buffer.BlockCopy(data, nOffset, packet, (int)WpConstsC.kDataHeaderLen, nDataBytes);

                nOffset += nDataBytes;
                enqueueOutboundPacket(packet);
            }
        }
        
        /// <summary>
        /// method: write_msg
        /// </summary>
        public void write_msg(byte msgType, byte streamId)
        {
            // Builds a header-only control report whose data length is 0; the new array leaves
            // every byte after the header at zero.
            byte[] packet = new byte[(int)WpConstsC.kUSBPacketSize];
            // 61 byte buffer format: (little endian)
            // [0]  = number (0x01)
            // [1]  = vendor request (0x38)
            // [2]  = marker byte 1 (0xED)
            // [3]  = marker byte 2 (0xF3)
            // [4]  = message type (eg: kMsgTypeWriteData)
            // [5]  = message type (has data) - reserved byte
            // [6]  = stream id
            // [7]  = data length (NOT includind the first 7 bytes)
            packet[0] = 0x01;
            packet[1] = 0x38;
            packet[(int)WpConstsC.kFC_MarkerByte1] = USB_MARKER_BYTE_1;
            packet[(int)WpConstsC.kFC_MarkerByte2] = USB_MARKER_BYTE_2;
            packet[(int)WpConstsC.kFC_MsgType] = msgType;
            packet[5] = 0;     // 0: msg does not have data; !0: msg has data
            packet[(int)WpConstsC.kFC_StreamId] = streamId;
            packet[(int)WpConstsC.kFC_DataLen] = 0;     // data len is 0
            enqueueOutboundPacket(packet);
        }

        #endregion public methods
        #region private methods

        /// <summary>
        /// method: fixDeviceStatus
        /// </summary>
        private void fixDeviceStatus()
        {
            // Returns at once during shutdown, so the monitor's last poll cannot reconnect the
            // device.
            if (_bShuttingDown == true)
            {
                return;
            }
            try
            {
                int ret;
                lock (this._lockFixDevice)
                {
                    ret = get_device_status();
                    switch (ret)
                    {
                        case (int)EDeviceNotificationT.kDeviceCannotOpen:
                        case (int)EDeviceNotificationT.kDeviceUnknown:
                            Console.WriteLine("device status: {0}", ret);
                            // The connected event is raised only when connect_device reports
                            // success; a failed attempt is retried on the next poll.
                            if (connect_device() == true)
                            {
                                if (_deviceConnected != null)
                                {
                                    _deviceConnected(this, EventArgs.Empty);
                                }
                            }
                            break;
                        case (int)EDeviceNotificationT.kDeviceNotConnected:
                            // Testing is_connected makes the disconnected event fire once per loss
                            // of the device, not on every 500 ms poll while it stays absent.
                            if (is_connected() == true)
                            { // it was connected before, disconnect normally
                                disconnect_device();
                                if (_deviceDisconnected != null)
                                {
                                    _deviceDisconnected(this, EventArgs.Empty);
                                }
                            }
                            break;
                        case (int)EDeviceNotificationT.kDeviceConnected:
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                GVars.PrintDebugMsg("fixdevicestatus() - thread abort exception");
            }
            catch (Exception )
            {
                GVars.PrintDebugMsg("fixdevicestatus() - unknown exception");
            } 
        }

        /// <summary>
        /// method: threadfnDeviceMonitor
        /// </summary>
        private void threadfnDeviceMonitor()
        {
            try {
                while (_bShuttingDown == false) {
                    // The sleep comes first, so the first status check happens 500 ms after
                    // start_up.
                    Thread.Sleep(500);
                    fixDeviceStatus();
                }
            } //try
            catch (ThreadAbortException) { /* swallow ThreadAbortException */ }
            finally
            {
                GVars.PrintDebugMsg("Thread Device Monitor Exiting");
                // Clearing the field lets shut_down skip the join when this thread has already
                // ended.
                _threadvarDeviceMonitor = null;
            }
        }

        /// <summary>
        /// method: threadfnGetUsbData
        /// </summary>
        private void threadfnGetUsbData()
        {
            InboundPacketT packet;
            int ret = 0;
            // One buffer is reused for every read; validatePacketReport copies the payload into a
            // new array, so queued packets do not share it.
            byte[] report = new byte[(int)WpConstsC.kUSBPacketSize];
            try
            {
                while (_bShuttingDown == false)
                {
                    // block if device not connected
                    _mreDeviceReady.WaitOne();
                    if (_bShuttingDown == true)
                    {
                        break;
                    }
                    ret = get_packet_report(report);
                    // A return of 0 means a report was read. Any other value reports an error and
                    // ends the reader loop.
                    if (ret == 0)
                    {
                        packet = new InboundPacketT();
                        // An invalid report is reported and skipped, and the loop goes on to read
                        // the next one.
                        if (validatePacketReport(report, ref packet) != 0)
                        {
                            ErrorOccur((int)EErrorTypeT.kErrorPacketInvalid, 
                                       "ErrorOccur: get_packet_report() return " + ret);
                            continue;
                        }

                        // Acknowledgements are not queued; they only release the sender waiting
                        // after its last write.
                        if (packet.packetType == (byte)EMsgType.kMsgTypeAck)
                        {
                            _areWaitAck.Set();
                        }
                        else
                        {
                            enqueueInboundPacket(ref packet);
                            if (_usbDataAvail != null)
                            {
                                _usbDataAvail(this, EventArgs.Empty);
                            }
                        }
                    }
                    else {
                        ErrorOccur((int)EErrorTypeT.kErrorGetPacketReport, 
                            "ErrorOccur: get_packet_report(11) return " + ret);
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // swallow exception
                GVars.PrintDebugMsg("UsbComm:: Thread Get Usb Data Aborted Exception");
            }
            catch (Exception )
            {
                ErrorOccur((int)EErrorTypeT.kErrorGetPacketReport, "ErrorOccur: threadfnGetUsbData exception");
            }
            finally {
                GVars.PrintDebugMsg(" Thread Get USB Data Exiting");
                _threadvarGetUsbData = null;
            }
        }

        /// <summary>
        /// method: threadfnSendQueuedPackets
        /// </summary>
        private void threadfnSendQueuedPackets()
        {
            try {
                OutboundPacketT packet = new OutboundPacketT();
                byte streamId;

                // The loop runs only while the device reports connected, so the thread ends when
                // is_connected is false, including at the moment start_up creates it.
                while (_bShuttingDown == false && is_connected() == true)
                {
                    // Waits first for device readiness and then for queued packets. shut_down sets
                    // both handles, so the flag check after them can break.
                    _mreDeviceReady.WaitOne();
                    _areOutQueueHasPackets.WaitOne();
                    if (_bShuttingDown == true)
                    {
                        break;
                    }

                    if (is_connected() == false)
                    {
                        break;
                    }

                    // Drains the whole queue on each wakeup. Count is read without the lock, but
                    // dequeueOutboundPacket checks it again under the lock, so a false result only
                    // repeats the test.
                    while (this._outboundPacketQ.Count > 0)
                    {
                        if (dequeueOutboundPacket(ref packet))
                        {
                            byte msgType = packet.report[(int)WpConstsC.kFC_MsgType];
                            // Data-bearing reports are written only while the parent still has
                            // their stream. Reports for a closed stream are dropped without a
                            // write or an acknowledgement wait.
                            if (msgType == (byte)EMsgType.kMsgTypeWriteData || 
                                msgType == (byte)EMsgType.kMSPresp)
                            {
                                streamId = packet.report[(int)WpConstsC.kFC_StreamId];
                                if ((_webproxyParent.checkHttpStreamExist(streamId)== true) &&
                                    (write_packet_report(packet.report) == 0))
                                {
                                    // Stop-and-wait: at most one written report awaits an
                                    // acknowledgement, so reports reach the device in queue order.
                                    _areWaitAck.WaitOne();
                                    // only send data when stream exists, and peer receives the ack
                                }
                                // do nothing if stream doesnot exist
                            }
                            else if (write_packet_report(packet.report) == 0)
                            {
                                _areWaitAck.WaitOne();
                            }                          
                        }
                    } 
                }
            }
            catch (ThreadAbortException)
            {
                //swallow exception
            }
            catch (ObjectDisposedException) { }
            catch (Exception )
            {
                ErrorOccur((int)EErrorTypeT.kErrorWritePacketReport, "ErrorOccur: write_packet_report(101)");
            }
            finally {
                GVars.PrintDebugMsg(" Thread Send Queued Packets Exiting");
                _threadvarSendQueuedPackets = null;
            }
        }
        /// <summary>
        /// method: enqueueOutboundPacket
        /// </summary>
        private void enqueueOutboundPacket(byte[] packetbuf)
        {
            // Copies the caller's bytes into a new packet, so callers may reuse their buffer. The
            // event is set inside the same lock in which dequeue resets it, so a reset after the
            // queue empties cannot cancel the signal for a packet queued later.
            OutboundPacketT obPacket;
            lock (this._lockOutQ)
            {
                obPacket = new OutboundPacketT();
                Buffer.BlockCopy(packetbuf, 0, obPacket.report, 0, packetbuf.Length);
                this._outboundPacketQ.Enqueue(obPacket);
                this._areOutQueueHasPackets.Set();
            }
        }

        /// <summary>
        /// method: dequeueOutboundPacket
        /// </summary>
        private bool dequeueOutboundPacket(ref OutboundPacketT packet)
        {
            // Returns false and leaves packet unchanged when the queue is empty. Taking the last
            // packet resets the queue signal, so the sender blocks until the next enqueue.
            bool ret = false;
            lock (this._lockOutQ)
            {
                if (this._outboundPacketQ.Count > 0)
                {
                    packet = this._outboundPacketQ.Dequeue();
                    if (this._outboundPacketQ.Count == 0)
                    {
                        this._areOutQueueHasPackets.Reset();
                    }
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// method: enqueueInboundPacket
        /// </summary>
        private void enqueueInboundPacket(ref InboundPacketT packet)
        {
            lock (this._lockInQ)
            {
                this._inboundPacketQ.Enqueue(packet);
            }
        }

        /// <summary>
        /// method: dequeueInboundPacket
        /// </summary>
        public bool dequeueInboundPacket(ref InboundPacketT packet)
        {
            // During shutdown this reports no packet even if some are still queued.
            if (_bShuttingDown == true)
                return false;

            bool ret = false;
            lock (this._lockInQ)
            {
                if (this._inboundPacketQ.Count > 0)
                {
                    packet = this._inboundPacketQ.Dequeue();
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// method: validatePacketReport
        /// </summary>
        private int validatePacketReport(byte[] report, ref InboundPacketT packet)
        {
            // Gives -1 when byte 1 or either marker byte does not match, and the caller discards
            // the packet. Only write-data packets receive a payload. A dataLen larger than the
            // bytes after the header also gives -1, so the copy never reads past the report.
            int ret = 0;
            // if vendor request or marker bytes not found, ignore packet, continue reading
            // should have a resynch mechanism to align data
            if (report[1] != 0x38 ||
                report[(int)WpConstsC.kFC_MarkerByte1] != USB_MARKER_BYTE_1 ||
                report[(int)WpConstsC.kFC_MarkerByte2] != USB_MARKER_BYTE_2)
            {
                ret = -1;
            }
            if (ret == 0) { 
                packet.packetType = report[(int)WpConstsC.kFC_MsgType];
                packet.streamId = report[(int)WpConstsC.kFC_StreamId];
                packet.dataLen = report[(int)WpConstsC.kFC_DataLen];
                if (packet.packetType == (byte)EMsgType.kMsgTypeWriteData)
                {
                    if (packet.dataLen > report.Length - (int)WpConstsC.kDataHeaderLen)
                    {
                        return -1;
                    }
                    packet.data = new byte[packet.dataLen];
                    Buffer.BlockCopy(report, (int)WpConstsC.kDataHeaderLen, packet.data, 0, packet.dataLen);
                }
            }
            return ret;
        }

        /// <summary>
        /// method: ErrorOccur
        /// </summary>
        private void ErrorOccur(int errCode, string errMsg)
        {
        	GVars.PrintDebugMsg(errMsg);
          // Set for every error kind before the switch, so a sender waiting for an acknowledgement
          // is released whatever the error was.
          _areWaitAck.Set();
          int ret;
          switch (errCode)
          {
            case (int)EErrorTypeT.kErrorPacketInvalid: // fix nothing
                if (_errorHappened != null) {
                    _errorHappened(this, EventArgs.Empty);
                }
                break;
            // A read error while the status reads not-connected is treated as a plain disconnect,
            // with no error event; the monitor's fixDeviceStatus then handles it. Any other status
            // raises eventErrorHappened.
            case (int)EErrorTypeT.kErrorGetPacketReport: // fix device
                // if the status is not not connected, we take it as a device disconnected
                // error in GetPacketReport, we do not care about other situation now
                ret = get_device_status();
                if (ret == (int)EDeviceNotificationT.kDeviceNotConnected)
                {
				    return ;
                }
                if (_errorHappened != null) {
                    _errorHappened(this, EventArgs.Empty);
                }
                break;
            // A write failure from the sender thread only raises the error event; the sender has
            // already left its loop through the catch.
            case (int)EErrorTypeT.kErrorWritePacketReport: // fix device nothing for now
                if (_errorHappened != null)  {
                    _errorHappened(this, EventArgs.Empty);
                 }
            	break;
          } //switch
        }

        #endregion private methods
    } // class UsbComm

} // namespace 
