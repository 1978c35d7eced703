/*
 * Runs two handlers on simulated net 1 against each other: one serves block transfers or sends
 * load-test and SYNC frames while the other or a raw driver listens. Bus.Serve plays a node whose
 * answers come from fixed byte groups, driving block uploads and a segmented read to success,
 * timeout or abort. Further tests restart the adapter line on net 2, send an SDO abort to node 5,
 * and drive the ErrorOut boxes, closing each through Bus.CloseErrorBox.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CANopentool;
using ErrorOutNamespace;
using Xunit;
using SENDRESULT = CANopentool.CanOpenHandler.SENDRESULT;

namespace CANopenTool.Tests
{
    /// <summary>
    /// The jobs that two tools on CAN1 do with each other, transfers against a node on CAN1 that
    /// answers from a script, the error output, and the line's restart and SDO abort against node 5
    /// on CAN2.
    /// </summary>
    [Collection("bus")]
    public class ToolTests : IDisposable
    {
        /// <summary>
        /// Both handlers share net 1, so frames sent by one are seen by the other; Dispose closes
        /// both.
        /// </summary>
        private readonly CanOpenHandler tool = Bus.Open(new SimCanDriver(), 1);
        private readonly CanOpenHandler other = Bus.Open(new SimCanDriver(), 1);

        /// <summary>
        /// A node's answers to a block upload of 20 bytes: the initiate, with CRC offered and the
        /// size, then the block's three segments.
        /// </summary>
        private static readonly byte[] Uploaded = Encoding.ASCII.GetBytes("Gripper firmware 1.4");
        private static readonly byte[][] UploadInitiate = { new byte[] { 0xC6, 0x00, 0x20, 0x00, 20 } };
        /// <summary>
        /// Segment s starts with s + 1, with 0x80 added on the last, then takes bytes 7s to 7s + 6:
        /// first bytes 0x01, 0x02 and 0x83, and the third segment holds only the last 6 of the 20
        /// bytes.
        /// </summary>
        private static readonly byte[][] UploadSegments = Enumerable.Range(0, 3).Select(s => new[] { (byte)(s + 1 | (s == 2 ? 0x80 : 0)) }.Concat(Uploaded.Skip(7 * s).Take(7)).ToArray()).ToArray();

        public void Dispose()
        {
            tool.Close();
            other.Close();
        }

        [Fact]
        public void BlockServerAnswersAnotherToolsDownloadAndInitiate()
        {
            // The tool serves node 6, so the download and write that other sends to node 6 are
            // answered by the tool.
            Assert.True(tool.StartBlockTransferServer(6));
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            int position = 0;
            other.m_updateProgress = p => { };

            // The 100 bytes 0 to 99 go over in blocks before an eight-byte write to the same node.
            Assert.Equal(SENDRESULT.RESULT_OK, other.BlockTransfer(0x2000, 0, 6, (uint)data.Length, () => data[position++], () => true));
            Assert.Equal(SENDRESULT.RESULT_OK, other.WriteData(0x2000, 0, 6, 8, 0));

            tool.StopBlockTransferServer();
        }

        [Fact]
        public void LoadTestFramesAreSeenByTheOtherToolAndItsEndIsReported()
        {
            BlockingCollection<Tuple<int, int>> beats = new BlockingCollection<Tuple<int, int>>();
            other.m_NmtState = (id, state) => beats.Add(Tuple.Create(id, state));
            ManualResetEventSlim finished = new ManualResetEventSlim();
            tool.m_LoadTestFinished = finished.Set;

            // Other reads each frame on COB-ID 0x705 with one data byte as a heartbeat of node 5
            // with state 0; a count of 3 with 10 ms pauses sends three and then signals the end.
            Assert.True(tool.StartLoadTest(new List<uint> { 0x705 }, 3, 5, 10, 1));

            Assert.True(finished.Wait(5000));
            Bus.WaitFor(() => beats.Count == 3, "three frames");
            Assert.All(beats, beat => Assert.Equal(Tuple.Create(5, 0), beat));

            finished.Reset();
            // A count of 0 keeps sending until StopLoadTest, which also fires the finished
            // callback.
            Assert.True(tool.StartLoadTest(new List<uint> { 0x705 }, 0, 5, 10, 1));
            Bus.WaitFor(() => beats.Count > 6, "an endless load test");
            tool.StopLoadTest();
            Assert.True(finished.IsSet);
        }

        [Fact]
        public void SyncIsSentUntilStoppedWithZero()
        {
            SimCanDriver listener = new SimCanDriver();
            listener.Init(125, 1);
            StdCanMessage msg;

            tool.GenerateSync(300);
            tool.GenerateSync(300);
            // A SYNC frame has id 0x80 and no data.
            Bus.WaitFor(() => listener.GetMessage(out msg, 100) && msg.id == 0x80 && msg.length == 0, "a SYNC frame");
            // The second call only sets the interval: no second thread sends a frame of its own.
            Assert.False(listener.GetMessage(out msg, 150));
            // Interval 0 stops the frames; frames already queued are drained, then 400 ms, more
            // than the 300 ms interval, must pass without one.
            tool.GenerateSync(0);

            while (listener.GetMessage(out msg, 100))
            {
            }
            Assert.False(listener.GetMessage(out msg, 400));
        }

        [Fact]
        public void BlockUploadFromANodeThatOffersCrcIsWrittenAndItsEndAnswered()
        {
            // The third group answers the end; 1 << 2 sets a count of one there, the single unused
            // byte of the third segment (7 + 7 + 6 = 20).
            Task<List<byte[]>> node = Bus.Serve(UploadInitiate, UploadSegments, new[] { new byte[] { 0xC1 | 1 << 2 } });

            Assert.Equal(SENDRESULT.RESULT_OK, tool.BlockTransferUpload(0x2000, 0, 5, 0, null, null));

            Assert.Equal(Uploaded, File.ReadAllBytes(Path.GetFullPath(@"c:\tmp.xml")));
            // The last frame in the task's result must begin with 0xA1, the tool's answer to that
            // end.
            Assert.Equal(0xA1, node.Result.Last()[0]);
        }

        [Fact]
        public void BlockUploadWhoseEndRequestNeverComesTimesOut()
        {
            // Without the end group no end request arrives, so the upload reports RESULT_TIMEOUT.
            Bus.Serve(UploadInitiate, UploadSegments);

            Assert.Equal(SENDRESULT.RESULT_TIMEOUT, tool.BlockTransferUpload(0x2000, 0, 5, 0, null, null));
        }

        [Fact]
        public void SegmentedReadEndsAtTheNodesAbort()
        {
            // The first answer gives 10 in the place where UploadInitiate gives its size of 20;
            // one segment brings 7 bytes, and the node then aborts instead of sending the rest.
            Bus.Serve(new[] { new byte[] { 0x41, 0x00, 0x20, 0x00, 10 } }, new[] { new byte[] { 0x00, 1, 2, 3, 4, 5, 6, 7 } }, new[] { new byte[] { 0x80, 0x00, 0x20, 0x00, 0x00, 0x00, 0x04, 0x05 } });
            uint size = 0;
            string text;

            Assert.Equal(SENDRESULT.RESULT_ABORT, tool.RequestData(0x2000, 0, 5, ref size, out text));
            // The aborted read leaves the size at zero.
            Assert.Equal(0u, size);
        }

        [Fact]
        public void RestartedLineAndAbortedTransferLeaveTheNodeReachable()
        {
            tool.Close();
            other.Close();
            CanOpenHandler adapter = Bus.Open(new VCIDriver(), 2);
            try
            {
                // The node must still answer a read after the restart, the write and the abort
                // sent to it.
                adapter.RestartCAN();
                Assert.Equal(SENDRESULT.RESULT_OK, adapter.WriteData(0x2000, 0, 5, 8, 0));
                adapter.SendAbortMessage(5);

                uint size = 0;
                string text;
                Assert.Equal(SENDRESULT.RESULT_OK, adapter.RequestData(0x1000, 0, 5, ref size, out text));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ErrorOutputSelfTestShowsItsBoxesInTurn()
        {
            // The self test runs on its own task while this thread closes its boxes.
            Task test = Task.Run(() => ErrorOut.TestIt());
            // Starting with null gives the first CloseErrorBox call null, as in the driver tests,
            // and each later call the text of the box closed before it.
            List<string> shown = new List<string> { null };

            while (shown.Last() != "EndOfTest")
                shown.Add(Bus.CloseErrorBox(shown.Last())[0]);

            Assert.True(test.Wait(5000));
            Assert.Equal(new[] { "Error1\r\nMulti line", "Error2", "Error3", "EndOfTest" }, shown.Skip(1));
        }

        [Fact]
        public void ErrorReportedWhileTheLastBoxIsDisposedShowsABoxOfItsOwn()
        {
            ErrorOut.ReportError("Error1", null);
            ErrorReportForm first = null;
            // Polls the open forms until a visible ErrorReportForm shows.
            Bus.WaitFor(() => (first = Application.OpenForms.OfType<ErrorReportForm>().FirstOrDefault(f => f.Visible)) != null, "the first box");
            // The next error comes while the first box's thread ends and disposes its form.
            first.Disposed += (sender, e) =>
            {
                Task.Run(() => ErrorOut.ReportError("Error2", null));
                Thread.Sleep(500);
            };
            // Close runs on the form's own thread through Invoke.
            first.Invoke(new Action(first.Close));

            // Error2 must get a box of its own rather than be lost with the form being disposed.
            Assert.Equal("Error2", Bus.CloseErrorBox("Error1")[0]);
        }
    }
}
