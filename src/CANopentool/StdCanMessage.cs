/*
 * Holds one standard CAN frame: identifier, length, payload bytes and remote-request flag.
 */
using System;

namespace CANopentool
{
    public class StdCanMessage
    {
        public Int16 id;
        public Int16 length;
        public byte[] data;
        public bool rtr = false;

        public StdCanMessage()
        { 
            data = new byte[8];
        }
    }
}
