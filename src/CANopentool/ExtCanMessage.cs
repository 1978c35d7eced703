using System;

namespace CANopentool
{
    /// <summary>
    /// Extended CAN frame as used by the VCI driver: a 29-bit identifier and the same eight-byte data
    /// buffer as StdCanMessage, with length telling how many bytes are valid.
    /// </summary>
    public class ExtCanMessage
    {
        public UInt32 id;
        public Int16 length;
        public byte[] data;
        public bool rtr = false;

        public ExtCanMessage()
        {
            data = new byte[8];
        }
    }
}
