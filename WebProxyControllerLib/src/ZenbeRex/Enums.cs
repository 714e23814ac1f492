namespace ZenbeRex
{
    // Offsets and sizes of the 61-byte report laid out in UsbComm.write_data and write_msg.
    public enum WpConstsC
    {
        kUSBPacketSize = GVars.REPORT_LEN,
        kDataHeaderLen = 8,
        kMaxPacketDataLen = GVars.PACKET_DATA_MAX_LEN,
        kMaxDataLen = GVars.SOCKET_MAX_READ_SIZE,
        kFC_MarkerByte1 = 2,
        kFC_MarkerByte2 = 3,
        kFC_MsgType = 4,
        kFC_StreamId = 6,
        kFC_DataLen = 7
    }

    // Message types that carry stream data or acknowledge a report.
    public enum EMsgType
    {
        kMsgTypeWriteData = GVars.PACKET_TYPE_DATA,
        kMsgTypeAck = GVars.PACKET_TYPE_ACK,
        kMSPresp = 0x1C
    }

    // The results of HIDTimeClock.get_device_status.
    public enum EDeviceNotificationT
    {
        kDeviceConnected = 1,
        kDeviceCannotOpen = 2,
        kDeviceUnknown = 3,
        kDeviceNotConnected = 4
    }

    public enum EErrorTypeT
    {
        kErrorPacketInvalid = GVars.ERRCODE_VALIDATE_REPORT,
        kErrorGetPacketReport = GVars.ERRCODE_GET_REPORT,
        kErrorWritePacketReport = GVars.ERRCODE_WRITE_REPORT
    }
}
