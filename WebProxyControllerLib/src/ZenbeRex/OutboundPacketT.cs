using System;

namespace ZenbeRex
{
    public class OutboundPacketT
    {
        public Byte[] report = new Byte[GVars.REPORT_LEN];
    }
}
