/*
 * Holds one inbound packet: type, stream id, length and payload.
 */
namespace ZenbeRex
{
    public struct InboundPacketT
    {
        public byte packetType;
        public byte streamId;
        public byte dataLen;
        public byte[] data;
    }

}
