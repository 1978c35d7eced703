/*
 * Adapts the CanDriverInterface calls to the simulator's SimCan API. The constructor initializes
 * SimCan, Init opens a named channel and keeps its handle in mHInterface, and SendMessage and
 * GetMessage copy eight data bytes between StdCanMessage and CanMsg through that handle. Close
 * shuts SimCan down as a whole.
 */
using Maximatecc.SimTecc;

namespace CANopentool
{
    public class SimCanDriver : CanDriverInterface
    {
        private int mHInterface = 0;

        public SimCanDriver()
        {
            SimCan.CanInit();
        }

        public bool Init(int baudrate, uint net)
        {
            // Net 1 opens "CAN1" and net 2 opens "CAN2"; any other value leaves mHInterface at 0,
            // and the method still returns true.
            if (net == 1)
                mHInterface = SimCan.CanOpen("CAN1");

            if (net == 2)
                mHInterface = SimCan.CanOpen("CAN2");

            return true;
        }

        public bool Close()
        {
            SimCan.CanShutDown();
            return true;
        }

        public bool SendMessage(StdCanMessage msg)
        {
            CanMsg canMsg = new CanMsg();
            canMsg.id = (uint)msg.id;

            // All eight bytes are copied whatever msg.length is; the length goes separately to
            // CanSend, where a nonzero result counts as success.
            canMsg.data[0] = msg.data[0];
            canMsg.data[1] = msg.data[1];
            canMsg.data[2] = msg.data[2];
            canMsg.data[3] = msg.data[3];
            canMsg.data[4] = msg.data[4];
            canMsg.data[5] = msg.data[5];
            canMsg.data[6] = msg.data[6];
            canMsg.data[7] = msg.data[7];

            canMsg.rmr = msg.rtr;

            return SimCan.CanSend(mHInterface, ref canMsg, (uint)msg.length, 0) != 0;
        }

        public bool GetMessage(out StdCanMessage msg, uint timeout)
        {
            CanMsg canMsg = new CanMsg();
            msg = new StdCanMessage();
            uint PayloadLength = 0;
            uint IsRemoteFrame = 0;
            // Only standard frames are requested; a ret of 0 gives false and leaves msg as a fresh
            // StdCanMessage.
            int ret = SimCan.CanReceive(mHInterface, ref canMsg, ref PayloadLength, null, FrameType.STANDARD_FRAME,
                                        ref IsRemoteFrame, timeout);

            if (ret == 0)
                return false;

            msg.id = (short)canMsg.id;
            msg.length = (short)PayloadLength;
            msg.data[0] = canMsg.data[0];
            msg.data[1] = canMsg.data[1];
            msg.data[2] = canMsg.data[2];
            msg.data[3] = canMsg.data[3];
            msg.data[4] = canMsg.data[4];
            msg.data[5] = canMsg.data[5];
            msg.data[6] = canMsg.data[6];
            msg.data[7] = canMsg.data[7];
            msg.rtr = IsRemoteFrame != 0;

            return true;
        }

        public void Reset()
        {

        }
    }
}
