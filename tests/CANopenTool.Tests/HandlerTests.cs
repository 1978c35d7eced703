/*
 * Opens a handler over a simulated driver on net 2 and runs it against nodes 5 and 127. The tests
 * cover NMT commands answered by heartbeats, writes read back in each size, a segmented read,
 * block download and upload, and emergencies after writes to 0x1001. They also check the
 * RESULT_NOCAN, RESULT_INVALID, RESULT_ABORT and RESULT_TIMEOUT outcomes. Read and Download wrap
 * calls the tests repeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CANopentool;
using Xunit;
using SENDRESULT = CANopentool.CanOpenHandler.SENDRESULT;

namespace CANopenTool.Tests
{
    /// <summary>
    /// The handler's jobs against the simulated nodes 5 and 127 on CAN2, over the simulated bus.
    /// </summary>
    [Collection("bus")]
    public class HandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test opens its own handler, and Dispose
        /// closes it afterwards.
        /// </summary>
        private readonly CanOpenHandler handler = Bus.Open(new SimCanDriver(), 2);

        public void Dispose()
        {
            handler.Close();
        }

        /// <summary>
        /// Checks the result, then cuts the text to the reported size; Math.Min keeps Substring in
        /// range when the text is shorter than that size.
        /// </summary>
        private string Read(uint index, uint subIndex, uint node, SENDRESULT expected, out uint size)
        {
            size = 0;
            string text;
            Assert.Equal(expected, handler.RequestData(index, subIndex, node, ref size, out text));
            return text.Substring(0, Math.Min(text.Length, (int)size));
        }

        /// <summary>
        /// Always writes subindex 0 of node 5; the supplier reads data[position++], so it relies on
        /// being called at most data.Length times.
        /// </summary>
        private SENDRESULT Download(uint index, byte[] data)
        {
            int position = 0;
            return handler.BlockTransfer(index, 0, 5, (uint)data.Length, () => data[position++], () => true);
        }

        [Fact]
        public void NmtCommandIsAnsweredByTheHeartbeatOfTheNodesItAddresses()
        {
            BlockingCollection<Tuple<int, int>> beats = new BlockingCollection<Tuple<int, int>>();
            handler.m_NmtState = (id, state) => beats.Add(Tuple.Create(id, state));

            // Command 1 to node 5 alone is answered by one heartbeat from node 5 with state 5.
            handler.SendNMTMessage(1, 5);
            Assert.True(beats.TryTake(out Tuple<int, int> beat, 2000));
            Assert.Equal(Tuple.Create(5, 5), beat);

            // Node 0 reaches both nodes; their heartbeats may come in either order, so they are
            // sorted by node before comparing, each with state 0x7F.
            handler.SendNMTMessage(0x80, 0);
            Bus.WaitFor(() => beats.Count == 2, "two heartbeats");
            Assert.Equal(new[] { Tuple.Create(5, 0x7F), Tuple.Create(127, 0x7F) }, beats.OrderBy(b => b.Item1));
        }

        [Fact]
        public void WrittenValuesReadBackInEachExpeditedSize()
        {
            foreach (uint size in new uint[] { 1, 2, 4 })
            {
                // The shift keeps the top size bytes: size 1 shifts by 24 to 0xA1, size 2 by 16 to
                // 0xA1B2, size 4 by 0 to 0xA1B2C3D4; size is also the subindex, so each value has
                // its own entry.
                uint value = 0xA1B2C3D4 >> (int)(32 - 8 * size);
                Assert.Equal(SENDRESULT.RESULT_OK, handler.WriteData(0x2000, size, 5, size, value));

                uint readSize = 0;
                string text;
                uint readValue;
                Assert.Equal(SENDRESULT.RESULT_OK, handler.RequestData(0x2000, size, 5, ref readSize, out text, out readValue));
                Assert.Equal(size, readSize);
                Assert.Equal(value, readValue);
                // The text form is lower-case hex with a 0x prefix.
                Assert.Equal("0x" + value.ToString("x"), text);
            }
        }

        [Fact]
        public void LongObjectIsReadSegmented()
        {
            uint size;
            // The 22-character name is longer than one frame's data, and the reported size matches
            // its length.
            Assert.Equal("Robot joint controller", Read(0x1008, 0, 5, SENDRESULT.RESULT_OK, out size));
            Assert.Equal(22u, size);
        }

        [Fact]
        public void FileDownloadedInBlocksReadsBack()
        {
            // Ten entries "segment 0;" to "segment 9;" of 10 bytes and twenty of 11 bytes make 320
            // bytes.
            byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 30).Select(i => "segment " + i + ";")));
            List<uint> progress = new List<uint>();
            handler.m_updateProgress = p => progress.Add(p);

            Assert.Equal(SENDRESULT.RESULT_OK, Download(0x2100, data));

            // The last progress report is 100 once the download completes.
            Assert.Equal(100u, progress.Last());
            uint size;
            Assert.Equal(Encoding.ASCII.GetString(data), Read(0x2100, 0, 5, SENDRESULT.RESULT_OK, out size));
        }

        [Fact]
        public void BlockUploadWritesTheObjectIntoTheOutputFile()
        {
            Assert.Equal(SENDRESULT.RESULT_OK, handler.BlockTransferUpload(0x1008, 0, 5, 0, null, null));

            // The uploaded object goes into the fixed output file, which is read back here.
            Assert.Equal("Robot joint controller", File.ReadAllText(Path.GetFullPath(@"c:\tmp.xml")));
        }

        [Fact]
        public void BlockUploadEndsWhenTheNodeEndsIt()
        {
            // Four bytes leave three unused in the last segment: an odd count in the end request.
            Stopwatch watch = Stopwatch.StartNew();

            Assert.Equal(SENDRESULT.RESULT_OK, handler.BlockTransferUpload(0x1000, 0, 5, 0, null, null));

            // Three seconds leaves room for the transfer but fails an upload that ends only on a
            // timer.
            Assert.True(watch.ElapsedMilliseconds < 3000, "the upload waited for its timer");
        }

        [Fact]
        public void EmergencyIsReportedWithNodeCodeAndRegister()
        {
            BlockingCollection<long[]> emergencies = new BlockingCollection<long[]>();
            handler.m_Emcy = (id, code, register, userdefined) => emergencies.Add(new long[] { id, code, register, userdefined });

            // Writing 1 to 0x1001 of node 5 brings an emergency with code 0x1000 and register
            // 0x01; writing 0 back brings one with code and register both zero.
            Assert.Equal(SENDRESULT.RESULT_OK, handler.WriteData(0x1001, 0, 5, 1, 0x01));
            Assert.True(emergencies.TryTake(out long[] emergency, 2000));
            Assert.Equal(new long[] { 5, 0x1000, 0x01, 0 }, emergency);

            Assert.Equal(SENDRESULT.RESULT_OK, handler.WriteData(0x1001, 0, 5, 1, 0));
            Assert.True(emergencies.TryTake(out emergency, 2000));
            Assert.Equal(new long[] { 5, 0x0000, 0, 0 }, emergency);
        }

        [Fact]
        public void EmergencyOfNode127IsReported()
        {
            BlockingCollection<long> nodes = new BlockingCollection<long>();
            handler.m_Emcy = (id, code, register, userdefined) => nodes.Add(id);

            // The same write to node 127 is reported with id 127.
            Assert.Equal(SENDRESULT.RESULT_OK, handler.WriteData(0x1001, 0, 127, 1, 0x04));

            Assert.True(nodes.TryTake(out long node, 2000));
            Assert.Equal(127, node);
        }

        [Fact]
        public void AdapterReachesTheNode()
        {
            // The test's simulated handler is closed first, so only the adapter's handler is open
            // on net 2.
            handler.Close();
            CanOpenHandler adapter = Bus.Open(new VCIDriver(), 2);
            try
            {
                Assert.Equal(SENDRESULT.RESULT_OK, adapter.WriteData(0x2001, 0, 5, 2, 0xBEEF));
                uint size = 0;
                string text;
                Assert.Equal(SENDRESULT.RESULT_OK, adapter.RequestData(0x2001, 0, 5, ref size, out text));
                Assert.Equal("0xbeef", text);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void EveryTransferNeedsAnInitializedCan()
        {
            // A handler that never ran Init returns RESULT_NOCAN for every transfer and starts
            // neither server nor load test.
            CanOpenHandler closed = new CanOpenHandler();
            uint size = 0;
            string text;

            Assert.Equal(SENDRESULT.RESULT_NOCAN, closed.WriteData(0x2000, 0, 5, 1, 1));
            Assert.Equal(SENDRESULT.RESULT_NOCAN, closed.RequestData(0x1000, 0, 5, ref size, out text));
            Assert.Equal(SENDRESULT.RESULT_NOCAN, closed.BlockTransfer(0x2000, 0, 5, 1, () => 0, () => true));
            Assert.Equal(SENDRESULT.RESULT_NOCAN, closed.BlockTransferUpload(0x1008, 0, 5, 0, null, null));
            Assert.False(closed.StartBlockTransferServer(5));
            Assert.False(closed.StartLoadTest(new List<uint> { 0x705 }, 1, 5, 0, 1));
        }

        [Fact]
        public void WriteOfThreeBytesIsInvalid()
        {
            // Size 3 is refused with RESULT_INVALID, unlike the sizes 1, 2 and 4 written above.
            Assert.Equal(SENDRESULT.RESULT_INVALID, handler.WriteData(0x2000, 0, 5, 3, 1));
        }

        [Fact]
        public void ReadOfAMissingObjectIsAborted()
        {
            uint size = 0;
            string text;
            // Node 5 has no object 0x3000, so the text holds the abort message instead of data.
            Assert.Equal(SENDRESULT.RESULT_ABORT, handler.RequestData(0x3000, 0, 5, ref size, out text));
            Assert.Equal("Error - SDO abort received", text);
        }

        [Fact]
        public void AbsentNodeTimesOut()
        {
            // No node 9 answers on the net, so the write ends in RESULT_TIMEOUT.
            Assert.Equal(SENDRESULT.RESULT_TIMEOUT, handler.WriteData(0x2000, 0, 9, 1, 1));
        }

        [Fact]
        public void BlockDownloadWhoseEndDoesNotMatchTheSizeIsAborted()
        {
            // With no data the end request still counts unused bytes of a last segment.
            Assert.Equal(SENDRESULT.RESULT_ABORT, Download(0x2100, new byte[0]));
        }
    }
}
