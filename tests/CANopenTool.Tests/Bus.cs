using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CANopentool;
using ErrorOutNamespace;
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
