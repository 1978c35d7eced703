using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CANopentool;
using ErrorOutNamespace;
using Xunit;
using SENDRESULT = CANopentool.CanOpenHandler.SENDRESULT;

namespace CANopenTool.Tests
{
    /// <summary>
    /// The jobs that two tools on CAN1 do with each other, the error output's self-test, and the
    /// line's restart and SDO abort against node 5 on CAN2.
    /// </summary>
    [Collection("bus")]
    public class ToolTests : IDisposable
    {
        private readonly CanOpenHandler tool = Bus.Open(new SimCanDriver(), 1);
        private readonly CanOpenHandler other = Bus.Open(new SimCanDriver(), 1);

        public void Dispose()
        {
            tool.Close();
            other.Close();
        }

        [Fact]
        public void BlockServerAnswersAnotherToolsDownloadAndInitiate()
        {
            Assert.True(tool.StartBlockTransferServer(6));
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            int position = 0;
            other.m_updateProgress = p => { };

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

            Assert.True(tool.StartLoadTest(new List<uint> { 0x705 }, 3, 5, 10, 1));

            Assert.True(finished.Wait(5000));
            Bus.WaitFor(() => beats.Count == 3, "three frames");
            Assert.All(beats, beat => Assert.Equal(Tuple.Create(5, 0), beat));

            finished.Reset();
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

            tool.GenerateSync(20);
            Bus.WaitFor(() => listener.GetMessage(out msg, 100) && msg.id == 0x80 && msg.length == 0, "a SYNC frame");
            tool.GenerateSync(0);

            while (listener.GetMessage(out msg, 100))
            {
            }
            Assert.False(listener.GetMessage(out msg, 300));
        }

        [Fact]
        public void RestartedLineAndAbortedTransferLeaveTheNodeReachable()
        {
            tool.Close();
            other.Close();
            CanOpenHandler adapter = Bus.Open(new VCIDriver(), 2);
            try
            {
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
            Task test = Task.Run(() => ErrorOut.TestIt());
            List<string> shown = new List<string> { null };

            while (shown.Last() != "EndOfTest")
                shown.Add(Bus.CloseErrorBox(shown.Last())[0]);

            Assert.True(test.Wait(5000));
            Assert.Equal(new[] { "Error1\r\nMulti line", "Error2", "Error3", "EndOfTest" }, shown.Skip(1));
        }
    }
}
