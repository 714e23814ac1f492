/*
 * Finds the HID device whose vendor and product ids equal VID and PID by walking the HID
 * interfaces through SetupAPI, opens it for overlapped read/write, and exchanges fixed-size
 * reports with it. connect_device has to succeed first: it tears down any earlier connection,
 * opens the handle, sizes the input buffers, wraps the handle in an asynchronous FileStream, then
 * sets _isConnected and signals _mreDeviceReady. get_packet_report reads through that stream,
 * while write_packet_report sends through HidD_SetOutputReport on the same handle, and both do
 * nothing while not connected. disconnect_device, also reached through Dispose, closes the stream
 * and then the handle and resets the flag and the event so waiters block again. get_device_status
 * combines a fresh enumeration with the connection flag and an attribute check on the held handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace ZenbeRex
{
    /// <summary>
    /// The constructor is protected, so only derived classes can create instances and drive the
    /// connect, read and write methods.
    /// </summary>
    public class HIDTimeClock : IDisposable
    {
        #region Base Class private variables
        const ushort VID = 0x04D8; // 1240 decimal
        const ushort PID = 0xFDF1; // 64945 decimal
        /// <summary>
        /// Every read and write moves exactly this many bytes, so report buffers passed in must be
        /// at least this long. The value is also the FileStream buffer size.
        /// </summary>
        private const int ReportSize = 61;

        /// <summary>
        /// Filled from HidD_GetHidGuid by the constructor, and again by connect_device. Every
        /// GetDeviceHandle call, including the one inside get_device_status, enumerates with the
        /// value stored here.
        /// </summary>
        private Guid guidHID = Guid.Empty;
        /// <summary>
        /// Owns the open device handle. It is closed after mStream in disconnect_device.
        /// </summary>
        private SafeFileHandle mHandle;
        private FileStream mStream;

        /// <summary>
        /// Set only by a successful connect_device and cleared on a failed connect or a disconnect.
        /// The read and write methods refuse to work while it is false.
        /// </summary>
        protected bool _isConnected = false;
        /// <summary>
        /// Return codes of get_device_status.
        /// </summary>
        protected const int DEVICE_STATUS_PRESENT_CONNECTED = 1;
        protected const int DEVICE_STATUS_PRESENT_NOT_CONNECTED = 2;
        protected const int DEVICE_STATUS_PRESENT_HANDLE_INVALID = 3;
        protected const int DEVICE_STATUS_NOT_PRESENT = 4;

        /// <summary>
        /// Manual reset, so it stays signalled for the whole connection and every
        /// waitUntilDeviceReady call returns until a disconnect or a failed connect resets it.
        /// </summary>
        protected ManualResetEvent _mreDeviceReady = new ManualResetEvent(false);
        #endregion



        #region Base Class public methods
        

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Resources are released only when disposing is true. The false path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.disconnect_device();
                this._mreDeviceReady.Close();
            }
        }

        #endregion

        #region Base Class Helper Methods
        protected HIDTimeClock()
        {
            HIDImports.HidD_GetHidGuid(out guidHID);
        }
        #endregion

        /// <summary>
        /// Blocks with no timeout until connect_device succeeds. It returns at once if the device
        /// is already connected.
        /// </summary>
        public void waitUntilDeviceReady()
        {
            this._mreDeviceReady.WaitOne();
        }

        #region Base Class IO Methods

        /// <summary>
        /// Returns 0 on a full read and also when not connected, in which case report is untouched.
        /// It returns -1 on IOException and -2 on a short read. For example, reads of 40 bytes and
        /// then 0 give tempCount 40, which is not 61, so the result is -2. A first read of 0 bytes
        /// leaves tempCount at 0 and the result at 0.
        /// </summary>
        protected int get_packet_report(byte[] report)
        {
            if (!this._isConnected)
            {
                return 0;
            }
            else
            {
                int iResult = 0;
                int index = 0;

                try
                {
                    //synchronous read operation
                    int tempCount = 0;

                    int nNumberOfBytesRead;
                    // Keeps reading into the rest of the buffer until 61 bytes have arrived. index
                    // and tempCount always advance together.
                    while (tempCount < ReportSize)
                    {
                        nNumberOfBytesRead = this.mStream.Read(report, index, ReportSize - index);
                        // A zero-byte read means the stream has ended, so the loop stops with
                        // whatever has arrived.
                        if (nNumberOfBytesRead == 0)
                        {
                            break;
                        }
                        index += nNumberOfBytesRead;
                        tempCount += nNumberOfBytesRead;
                    }

                    // logically verify the data 
                    if (tempCount > 0 && tempCount != ReportSize)
                    {
                        iResult = -2;
                    }
                }
                catch (IOException)
                {
                    iResult = -1;
                }


                return iResult;
            }
        }

        /// <summary>
        /// Returns -1 if not connected, if the device refuses the report or if any exception is
        /// thrown, and 0 otherwise.
        /// </summary>
        protected int write_packet_report(byte[] report)
        {
            int result = 0;
            if (!this._isConnected)
            {
                return -1;
            }

            try
            {
                bool useSetReport_withpinvoke = true;

                if (useSetReport_withpinvoke)
                {
                    // Sends the first ReportSize bytes through the raw handle as an output report,
                    // bypassing mStream and its buffer.
                    if (!HIDImports.HidD_SetOutputReport(mHandle.DangerousGetHandle(), report, ReportSize))
                    {
                        result = -1;
                    }
                }
                else
                {
                    this.mStream.Write(report, 0, ReportSize);
                }

            }
            catch (NullReferenceException)
            {
                GVars.PrintDebugMsg("write_packet_report()::nullreferenceException");
                result = -1;
            }
            catch (Exception)
            {
                GVars.PrintDebugMsg("write_packet_report()::exception");
                result = -1;
            }
            return result;
        }
        #endregion

        #region Base Class Device Connection methods
        public bool is_connected()
        {
            return this._isConnected;
        }

        private void setNumInputBuffers()
        {
            // A version of 6.1 gives Major greater than 5, so 512 buffers; 5.1 passes the second
            // test, so also 512; 5.0 fails both tests, so 200.
            if ((System.Environment.OSVersion.Version.Major > 5) || ((System.Environment.OSVersion.Version.Major == 5) && (System.Environment.OSVersion.Version.Minor >= 1)))
            {
                HIDImports.HidD_SetNumInputBuffers(this.mHandle.DangerousGetHandle(), 512);
            }
            else
            {
                HIDImports.HidD_SetNumInputBuffers(this.mHandle.DangerousGetHandle(), 200);
            }
        }

        /// <summary>
        /// Returns true on success and false when no matching device exists. Only
        /// DeviceNotFoundException is caught, so other failures, such as the FileStream constructor
        /// throwing, propagate to the caller.
        /// </summary>
        protected bool connect_device()
        {
            // 1. If connected, Disconnect. Always
            this.disconnect_device();

            // 2. Connect. If no device found, then fail silently. ConnectMain keeps trying.
            HIDImports.HidD_GetHidGuid(out guidHID);
            GVars.PrintDebugMsg("CONNECTING to USB Device");

            try
            {
                // Throws DeviceNotFoundException when no interface matches, which jumps straight
                // to the catch with nothing opened.
                this.mHandle = this.GetDeviceHandle();

                // Set the number of input buffers (512 on Windows XP and later, 200 otherwise).
                this.setNumInputBuffers();
                // isAsync is true to match the Overlapped flag used when GetDeviceHandle opened
                // the handle.
                this.mStream = new System.IO.FileStream(mHandle, System.IO.FileAccess.ReadWrite, ReportSize, true);

                _isConnected = true;
                GVars.PrintDebugMsg("*** DEVICE CONNECTED");
                // Signalled only after the stream and the flag are in place, so threads released
                // from waitUntilDeviceReady find a usable connection.
                _mreDeviceReady.Set();
                return true;

            }
            catch (DeviceNotFoundException)
            {
                GVars.PrintDebugMsg("Device Not Found / Disconnected");
                this._isConnected = false;
                _mreDeviceReady.Reset();
                return false;
            }
            
        }


        /// <summary>
        /// Safe to call repeatedly because of the null checks. The finally block clears the fields,
        /// the flag and the event even if a Close throws, and any such exception is swallowed.
        /// </summary>
        protected void disconnect_device()
        {
            try
            {

                if (mStream != null)
                {
                    this.mStream.Close();
                    this.mStream = null;
                }
                if (mHandle != null)
                {
                    this.mHandle.Close();
                    this.mHandle = null;
                }
                _isConnected = false;
            }
            catch (Exception)
            {

            }
            finally
            {
                this.mStream = null;
                this.mHandle = null;
                this._isConnected = false;
                this._mreDeviceReady.Reset();
            }
        }
        #endregion


        #region Base Class Device Driver methods

        /*
         * Get the status of the device
         * 1: device present and HIDTimeClock class connected with a valid usb handle
         * 2: device present and HIDTimeClock class is not connected to device.
         * 3: device present and usb handle invalid
         * 4: device not present / disconnected
         */
        protected int get_device_status()
        {
            // Every branch below overwrites this initial value.
            int result = DEVICE_STATUS_PRESENT_CONNECTED;
            // 1. Get a device's handle
            if (IsDevicePresent())
            {
                // 2. check if TC class is connected and mHandle is valid

                if (this._isConnected == false)
                {
                    result = DEVICE_STATUS_PRESENT_NOT_CONNECTED;
                }
                else if (IsUSBHandleValid(this.mHandle) == false)
                {
                    result = DEVICE_STATUS_PRESENT_HANDLE_INVALID;
                }
                else
                {
                    result = DEVICE_STATUS_PRESENT_CONNECTED;
                }
            }
            else
            {
                result = DEVICE_STATUS_NOT_PRESENT;
            }

            return result;
        }

        /// <summary>
        /// Opens a separate handle only to prove the device is present and closes it at once,
        /// leaving mHandle untouched.
        /// </summary>
        private bool IsDevicePresent()
        {
            try
            {
                SafeFileHandle deviceHandle = GetDeviceHandle();
                deviceHandle.Close();
                return true;
            }
            catch (DeviceNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the HID interfaces by index. For each one it gets the detail data with two calls,
        /// the first with no buffer only to learn the required size in nSize. It then opens the
        /// device path and compares vendor and product ids, closing each handle that does not
        /// match. The first match is returned still open, and the caller owns it.
        /// </summary>
        private SafeFileHandle GetDeviceHandle()
        {
            // all local variables

            bool deviceFound = false;
            uint deviceIndex = 0;

            IntPtr handleDevInfoList = HIDImports.SetupDiGetClassDevs(ref this.guidHID, null, System.IntPtr.Zero, 16u);

            SafeFileHandle validFileHandle = null;

            try
            {
                // get device interface for hid
                HIDImports.SP_DEVICE_INTERFACE_DATA spDeviceInterfaceData = new HIDImports.SP_DEVICE_INTERFACE_DATA();
                spDeviceInterfaceData.cbSize = Marshal.SizeOf(spDeviceInterfaceData);

                // get detail struct
                while (HIDImports.SetupDiEnumDeviceInterfaces(handleDevInfoList, System.IntPtr.Zero, ref this.guidHID, deviceIndex, ref spDeviceInterfaceData))
                {
                    uint nSize = 0;
                    HIDImports.SetupDiGetDeviceInterfaceDetail(handleDevInfoList, ref spDeviceInterfaceData, System.IntPtr.Zero, 0, out nSize, System.IntPtr.Zero);
                    HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA spDeviceInterfaceDetailData = new HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA();
                    // SetupDiGetDeviceInterfaceDetail expects a different fixed-header size here
                    // for 64-bit and 32-bit processes, so the value is chosen by pointer size.
                    if (IntPtr.Size == 8)
                    {
                        spDeviceInterfaceDetailData.cbSize = 8u;
                    }
                    else
                    {
                        spDeviceInterfaceDetailData.cbSize = 5u;
                    }

                    // If this fails on any index, the whole search ends with
                    // DeviceNotFoundException instead of skipping to the next interface.
                    if (HIDImports.SetupDiGetDeviceInterfaceDetail(handleDevInfoList, ref spDeviceInterfaceData, ref spDeviceInterfaceDetailData, nSize, out nSize, System.IntPtr.Zero))
                    {
                        validFileHandle = HIDImports.CreateFile(spDeviceInterfaceDetailData.DevicePath,
                                                          System.IO.FileAccess.ReadWrite,
                                                          System.IO.FileShare.ReadWrite,
                                                          System.IntPtr.Zero,
                                                          System.IO.FileMode.Open,
                                                          HIDImports.EFileAttributes.Overlapped,
                                                          System.IntPtr.Zero);







                        HIDImports.HIDD_ATTRIBUTES myHIDAttributes = new HIDImports.HIDD_ATTRIBUTES();
                        myHIDAttributes.Size = Marshal.SizeOf(myHIDAttributes);

                        if (HIDImports.HidD_GetAttributes(validFileHandle.DangerousGetHandle(), ref myHIDAttributes))
                        {
                            if ((myHIDAttributes.VendorID == VID) && (myHIDAttributes.ProductID == PID))
                            {
                                // Leaving the loop here keeps this handle open so it can be
                                // returned.
                                deviceFound = true;
                                //break out of the loop
                                break;
                            }
                            else
                            {
                                validFileHandle.Close();
                            }
                        }
                        else
                        {
                            validFileHandle.Close();
                        }


                    }
                    else
                    {
                        GVars.PrintDebugMsg("SetupDiGetDeviceInterfaceDetail failed on index " + deviceIndex);
                        throw (new DeviceNotFoundException("SetuDiGetDeviceInterfaceDetail failed"));
                    }

                    // The loop ends when SetupDiEnumDeviceInterfaces returns false because no
                    // interfaces remain at this index.
                    deviceIndex = deviceIndex + 1;
                }

            }
            finally
            {
                // The device info list is destroyed on every path, including the throws inside the
                // loop.
                HIDImports.SetupDiDestroyDeviceInfoList(handleDevInfoList);
            }

            if (!deviceFound)
            {
                // Reached when the enumeration finishes without a match, including when there are
                // no HID interfaces at all.
                throw (new DeviceNotFoundException("Device not found."));
            }

            return validFileHandle;
        }

        /// <summary>
        /// Returns true only if the attribute query on the held handle succeeds and the ids still
        /// match. This is how get_device_status tells a present device apart from a stale
        /// connection.
        /// </summary>
        private bool IsUSBHandleValid(SafeFileHandle myFileHandle)
        {
            bool result = false;

            HIDImports.HIDD_ATTRIBUTES HIDAttributes = new HIDImports.HIDD_ATTRIBUTES();
            HIDAttributes.Size = Marshal.SizeOf(HIDAttributes);

            if (HIDImports.HidD_GetAttributes(myFileHandle.DangerousGetHandle(), ref HIDAttributes) && (HIDAttributes.VendorID == VID) && (HIDAttributes.ProductID == PID))
            {
                result = true;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Private signal between GetDeviceHandle and its callers, which turn it into a false
        /// result or a not-present status.
        /// </summary>
        private class DeviceNotFoundException : Exception
        {
            public DeviceNotFoundException()
            {
            }

            public DeviceNotFoundException(string message) : base(message)
            {
            }
        }

    }
}
