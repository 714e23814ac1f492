using System;
using System.Text;

namespace ZenbeRex
{
    public static class GVars
    {
        public const int RC_SUCCESS = 0;
        public const int RC_ERROR = -1;
        public const int ERRCODE_VALIDATE_REPORT = -121;
        public const int ERRCODE_GET_REPORT      = -122;
        public const int ERRCODE_WRITE_REPORT       = -123;

        public const Int32  SOCKET_MAX_READ_SIZE = 1024;

        public const Byte REPORT_LEN = 61;                          // Must be 61 to comply with windows hid

        public const Byte PACKET_LEN = 56;                          // 1 (cmd) + 1 (len) + 1 (stream ID) + 50 (data)+ 3 (padding
        public const Byte PACKET_DATA_MAX_LEN = 50;                 // Maximum Number of data

        public const Byte STREAM_ID_MAX_VAL = 8;              // Maximum concurrent connections

       
        // Application --> Host
        public const Byte PACKET_TYPE_OPEN_STREAM = 0xA5;           // STREAM_OPEN
        public const Byte PACKET_TYPE_CLOSE_STREAM = 0x55;          // STREAM_CLOSE
        public const Byte PACKET_TYPE_RESTART = 0x2B;               // RESTART

        // Host  <==> Application
        public const Byte PACKET_TYPE_DATA = 0x1A;                  // STREAM_DATA
        public const Byte PACKET_TYPE_ACK = 0x8D;       // For Reliable UDP purposes

        public delegate void GuiPrint(String msg);

        public static GuiPrint _guiPrintHandler = null;
        public static void PrintDebugMsg(string msg)
        {
            if (_guiPrintHandler != null)
            {
                _guiPrintHandler(msg);
            }
        }

        public static void PrintByteArrayAsString(Byte[] bytarr)
        {
            string data = System.Text.Encoding.Default.GetString(bytarr);
            Console.WriteLine("[{0}]", data);
        }

        public static void PrintByteArray2(Byte[] bytarr, int len)
        {
            if (len == bytarr.Length)
            {
                 string data = System.Text.Encoding.Default.GetString(bytarr);
                 Console.WriteLine("[{0}]", data);
            } else
            {
                Byte[] arrConv = new Byte[len];
                Buffer.BlockCopy(bytarr, 0, arrConv, 0, len);

                string data = System.Text.Encoding.Default.GetString(arrConv);
                Console.WriteLine("[{0}]", data);
            }
           
        }

        public static void DebugByteArray(string header, Byte[] bytarr, int len)
        {
            if (len == bytarr.Length)
            {
                string data = System.Text.Encoding.Default.GetString(bytarr);
                string msg = string.Format("{0} [{1}]", header, data);
                if (_guiPrintHandler != null)
                {
                    _guiPrintHandler(msg);
                }
            } else
            {
                Byte[] arrConv = new Byte[len];
                Buffer.BlockCopy(bytarr, 0, arrConv, 0, len);

                string data = System.Text.Encoding.Default.GetString(arrConv);
                string msg = string.Format("{0} [{1}]", header, data);
                if (_guiPrintHandler != null)
                {
                    _guiPrintHandler(msg);
                }
            }
        }
    }
}
