/*
 * Opens drivers on the same simulated net and checks that frames pass between them, that extended
 * frames reach only extended lines, and that a failed adapter init shows an error box. A handler
 * over either driver must read before Close and report RESULT_NOCAN after it. The "bus" collection
 * keeps these tests from running in parallel with the other bus tests.
 */
using CANopentool;
using Xunit;

namespace CANopenTool.Tests
{
    /// <summary>
    /// The drivers on the simulated bus, and the handler over each of them.
    /// </summary>
    [Collection("bus")]
    public class DriverTests
    {
        /// <summary>
        /// Payload bytes go to the start of the eight-byte data array, and length is their count,
        /// so a frame takes at most eight bytes.
        /// </summary>
        private static StdCanMessage Frame(short id, params byte[] data)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = id;
            msg.length = (short)data.Length;
            data.CopyTo(msg.data, 0);
            return msg;
        }

        [Fact]
        public void SimulatedFrameReachesTheOtherDriverOnTheNetButNotTheSender()
        {
            SimCanDriver sender = new SimCanDriver();
            SimCanDriver receiver = new SimCanDriver();
            Assert.True(sender.Init(125, 1));
            Assert.True(receiver.Init(125, 1));
            try
            {
                Assert.True(sender.SendMessage(Frame(0x123, 1, 2, 3)));

                StdCanMessage msg;
                Assert.True(receiver.GetMessage(out msg, 1000));
                Assert.Equal(0x123, msg.id);
                Assert.Equal(3, msg.length);
                // Bytes past the sent length arrive as zeros.
                Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, msg.data);
                Assert.False(msg.rtr);
                // The sender does not hear its own frame within 200 ms.
                Assert.False(sender.GetMessage(out msg, 200));
            }
            finally
            {
                sender.Close();
            }
        }

        [Fact]
        public void AdapterAndSimulatedBusHearEachOther()
        {
            VCIDriver adapter = new VCIDriver();
            SimCanDriver simulated = new SimCanDriver();
            Assert.True(adapter.Init(125, 1));
            Assert.True(simulated.Init(125, 1));
            try
            {
                StdCanMessage msg;
                Assert.True(adapter.SendMessage(Frame(0x181, 0xAA, 0xBB)));
                Assert.True(simulated.GetMessage(out msg, 1000));
                Assert.Equal(0x181, msg.id);
                Assert.Equal(new byte[] { 0xAA, 0xBB }, new[] { msg.data[0], msg.data[1] });

                Assert.True(simulated.SendMessage(Frame(0x201, 7)));
                // The adapter's read uses a zero timeout, so it is given to Bus.WaitFor as the
                // condition rather than tried once.
                Bus.WaitFor(() => adapter.GetMessage(out msg, 0), "the adapter's frame");
                Assert.Equal(0x201, msg.id);
                Assert.Equal(1, msg.length);
                Assert.Equal(7, msg.data[0]);
            }
            finally
            {
                adapter.Close();
                simulated.Close();
            }
        }

        [Fact]
        public void ExtendedFrameReachesAnExtendedLineOnly()
        {
            VCIDriver sender = new VCIDriver();
            VCIDriver extended = new VCIDriver();
            VCIDriver standard = new VCIDriver();
            Assert.True(sender.InitExtended(125, 1));
            Assert.True(extended.InitExtended(125, 1));
            Assert.True(standard.Init(125, 1));
            try
            {
                // A restarted line keeps its extended mode.
                extended.Reset();
                ExtCanMessage ext = new ExtCanMessage();
                // The 29-bit id 0x18FF1234 arrives on the extended line as a standard message
                // whose id is 0x1234, as checked below.
                ext.id = 0x18FF1234;
                ext.length = 2;
                ext.data[0] = 0x55;
                Assert.True(sender.SendMessageExt(ext));

                StdCanMessage msg = null;
                Bus.WaitFor(() => extended.GetMessage(out msg, 0), "the extended frame");
                Assert.Equal(0x1234, msg.id);
                Assert.Equal(0x55, msg.data[0]);
                // The standard-mode line on the same net receives nothing.
                Assert.False(standard.GetMessage(out msg, 0));
            }
            finally
            {
                sender.Close();
                extended.Close();
                standard.Close();
            }
        }

        [Fact]
        public void AdapterSocketThatIsMissingFailsAndShowsTheError()
        {
            VCIDriver adapter = new VCIDriver();

            // Net 3 has no adapter socket, so Init returns false instead of opening a line.
            Assert.False(adapter.Init(125, 3));

            // Closing the box returns its texts: the failed-init message, then the driver's own
            // report.
            string[] box = Bus.CloseErrorBox(null);
            Assert.Equal("Could not initialize CAN", box[0]);
            Assert.Equal("VCI3Driver FAILED CHANNEL CONTROL SECTION", box[1]);
        }

        [Theory]
        [InlineData("sim")]
        [InlineData("vci")]
        public void HandlerInitAndCloseOverEachDriver(string kind)
        {
            // Node 5 answers on net 2, so object 0x1000 can be read through either driver.
            CanOpenHandler handler = Bus.Open(kind == "sim" ? new SimCanDriver() : (CanDriverInterface)new VCIDriver(), 2);
            uint size = 0;
            string text;
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, handler.RequestData(0x1000, 0, 5, ref size, out text));

            handler.Close();

            // After Close the handler reports no line, and reads return RESULT_NOCAN rather than
            // waiting for a node.
            Assert.False(handler.IsInitialized());
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_NOCAN, handler.RequestData(0x1000, 0, 5, ref size, out text));
        }
    }
}
