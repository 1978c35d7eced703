using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CANopentool;
using ErrorOutNamespace;
using Maximatecc.SimTecc;
using Xunit;

namespace CANopenTool.Tests
{
    /// <summary>
    /// The simulated nodes 5 and 127 on CAN2, one process each, for every test. All tests are in one
    /// collection, so they run one after another and don't disturb each other on the simulated nets.
    /// </summary>
    public sealed class Nodes : IDisposable
    {
        private readonly Process[] processes;

        public Nodes()
        {
            processes = new[] { Start(5), Start(127) };
        }

        private static Process Start(int node)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} CAN2", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CanOpenNode.exe"), node));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            process.StandardOutput.ReadLine();
            return process;
        }

        public void Dispose()
        {
            foreach (Process process in processes)
                process.Kill();
        }
    }

    [CollectionDefinition("bus")]
    public class BusCollection : ICollectionFixture<Nodes>
    {
    }

    internal static class Bus
    {
        /// <summary>
        /// A handler initialized on the driver, as the start's init command makes it.
        /// </summary>
        public static CanOpenHandler Open(CanDriverInterface driver, uint net)
        {
            CanOpenHandler handler = new CanOpenHandler();
            Assert.True(handler.Init(driver, 125, net));
            return handler;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Plays node 5 on CAN1 from a script: the n-th request on 0x605 is answered on 0x585 with
        /// the frames of answers[n]. Gives the requests once none has come for a second.
        /// </summary>
        public static Task<List<byte[]>> Serve(params byte[][][] answers)
        {
            int handle = SimCan.CanOpen("CAN1");
            return Task.Run(() =>
            {
                List<byte[]> requests = new List<byte[]>();
                CanMsg msg = new CanMsg();
                uint length = 0;
                uint remote = 0;
                while (SimCan.CanReceive(handle, ref msg, ref length, null, FrameType.STANDARD_FRAME, ref remote, 1000) != 0)
                {
                    if (msg.id != 0x605)
                        continue;
                    requests.Add((byte[])msg.data.Clone());
                    foreach (byte[] data in requests.Count <= answers.Length ? answers[requests.Count - 1] : new byte[0][])
                    {
                        CanMsg answer = new CanMsg { id = 0x585 };
                        data.CopyTo(answer.data, 0);
                        SimCan.CanSend(handle, ref answer, 8, FrameType.STANDARD_FRAME);
                    }
                }
                return requests;
            });
        }

        /// <summary>
        /// Waits for an open error box other than the one whose brief info is shown, closes it and
        /// returns its brief and bulk info.
        /// </summary>
        public static string[] CloseErrorBox(string shown)
        {
            ErrorReportForm form = null;
            WaitFor(() => (form = Application.OpenForms.OfType<ErrorReportForm>().FirstOrDefault(f => f.Visible && f.BriefInfo != shown)) != null, "an error box");
            string[] info = { form.BriefInfo, form.BulkInfo };
            form.Invoke(new Action(form.Close));
            return info;
        }
    }
}
