namespace CanConnection
{
    #region CanDefines

    /// <summary>
    /// Central place for defining Can properties.
    /// </summary>
    public struct CanProperties
    {
        /// <summary>
        /// To interface the various types of CAN
        /// </summary>
        private uint interfaceTypes;

        /// <summary>
        /// Frame types
        /// </summary>
        private uint frameTypes;
    }

    #endregion

    /// <summary>
    /// CAN message.
    /// </summary>
    public struct CanMsg
    {
        /// <summary>
        /// CAN ID
        /// </summary>
        public uint id;
        /// <summary>
        /// Payload byte 0
        /// </summary>
        public byte data0;
        /// <summary>
        /// Payload byte 1
        /// </summary>
        public byte data1;
        /// <summary>
        /// Payload byte 2
        /// </summary>
        public byte data2;
        /// <summary>
        /// Payload byte 3
        /// </summary>
        public byte data3;
        /// <summary>
        /// Payload byte 4
        /// </summary>
        public byte data4;
        /// <summary>
        /// Payload byte 5
        /// </summary>
        public byte data5;
        /// <summary>
        /// Payload byte 6
        /// </summary>
        public byte data6;
        /// <summary>
        /// Payload byte 7
        /// </summary>
        public byte data7;
    }

    

    /// <summary>
    /// Representation of a CAN Timestamp
    /// </summary>
    public struct CanTimeStamp
    {
        /// <summary>
        /// Low part
        /// </summary>
        private uint low;
        
        /// <summary>
        /// High Part
        /// </summary>
        private uint high;
    }

    /// <summary>
    /// CAN Statistic.
    /// </summary>
    public struct CanStatistics
    {
        /// <summary>
        /// Received message count
        /// </summary>
        public ulong rxMsgCntr;
        /// <summary>
        /// Received data count
        /// </summary>
        public ulong rxDataCntr;
        /// <summary>
        /// Send message count
        /// </summary>
        public ulong txMsgCntr;
        /// <summary>
        /// Send data count
        /// </summary>
        public ulong txDataCntr;
        /// <summary>
        /// HW overrun count
        /// </summary>
        public ulong hwOvrnCntr;
        /// <summary>
        /// Bus warning count
        /// </summary>
        public ulong busWarnCntr;
        /// <summary>
        /// Bus off count
        /// </summary>
        public ulong busOffCntr;
        /// <summary>
        /// APP overrun count
        /// </summary>
        public ulong appOvrnCntr;
        /// <summary>
        /// Rec Fifo Overrun count
        /// </summary>
        public ulong rxFifoOvrnCntr;
        /// <summary>
        /// Rec Fifo Max count
        /// </summary>
        public ulong rxFifoMax;
        /// <summary>
        /// Send fail count
        /// </summary>
        public ulong txFailCntr;
    }

    /// <summary>
    /// Callback function if a message has been received.
    /// </summary>
    /// <param name="id">CAN message ID.</param>
    /// <param name="msg">CAN message data.</param>
    /// <param name="timeStamp">Timestamp of the CAN message.</param>
    public delegate void FCallBack(string id, string msg, string timeStamp);
}
