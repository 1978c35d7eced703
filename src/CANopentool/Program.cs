/*
 * Reads commands one per line from standard input, splits each into words and hands them to Run,
 * which parses the numbers with Number and calls the matching method on one CanOpenHandler shared
 * by all commands. The heartbeat, emergency, load-test and progress callbacks are set before the
 * first command, so their reports are printed between command results. Bad arguments print the
 * usage line and the loop goes on, and the handler is closed once input ends or "quit" is read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CANopentool
{
    /// <summary>
    /// Start of the tool. Its main window is not part of the source, so commands typed one a line on
    /// standard input stand for its menu items and run on one CanOpenHandler.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed for an unknown command, a missing word or a number that does not parse; the
        /// words are listed in the order Run reads them.
        /// </summary>
        private const string Usage = "usage: init sim|vci <baud> <net> | close | nmt <command> <node> | write <index> <sub> <node> <size> <value> | read <index> <sub> <node> | download <index> <sub> <node> <file> | upload <index> <sub> <node> <size> | server <node>|stop | load <node> <count> <pause ms> <data size> <cob-id>... | load stop | sync <ms> | restart | abort <node> | errortest | quit";

        /// <summary>
        /// The file that CanOpenHandler.BlockTransferUpload writes.
        /// </summary>
        private const string UploadFile = @"c:\tmp.xml";

        [STAThread]
        private static void Main()
        {
            CanOpenHandler handler = new CanOpenHandler();
            handler.m_NmtState = (id, state) => Console.WriteLine("heartbeat: node {0} state 0x{1:X2}", id, state);
            handler.m_Emcy = (id, code, register, userdefined) => Console.WriteLine("emcy: node {0} code 0x{1:X4} register 0x{2:X2} user-defined 0x{3:X8}", id, code, register, userdefined);
            handler.m_LoadTestFinished = () => Console.WriteLine("load test finished");
            handler.m_updateProgress = progress => Console.WriteLine("progress: {0}%", progress);

            string line;
            // Ends at end of input, where ReadLine returns null, or at a line that reads "quit"
            // once surrounding white space is trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Runs of spaces and tabs count as one separator, so a blank line gives no words
                // and is skipped without the usage line.
                string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0 && !Run(handler, words))
                        Console.WriteLine(Usage);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine(Usage);
                }
                catch (IOException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            handler.Close();
        }

        /// <summary>
        /// Runs one command; false when there is no such command.
        /// </summary>
        private static bool Run(CanOpenHandler handler, string[] words)
        {
            uint size = 0;
            string text;
            // Only these three are refused here; the transfer, server and load commands report a
            // missing line through their own results instead.
            if (!handler.IsInitialized() && (words[0] == "sync" || words[0] == "restart" || words[0] == "abort"))
            {
                Console.WriteLine("{0}: CAN is not initialized", words[0]);
                return true;
            }

            switch (words[0])
            {
                case "init":
                    // Any kind other than sim or vci gives null and so the usage line.
                    CanDriverInterface driver = words[1] == "sim" ? new SimCanDriver() : words[1] == "vci" ? (CanDriverInterface)new VCIDriver() : null;
                    if (driver == null)
                        return false;
                    int baudRate = (int)Number(words[2]);
                    uint net = Number(words[3]);
                    // Closing first lets a second init replace a line already open; "init sim 125
                    // 2" opens the simulated driver with baud 125 on net 2, as the tests do.
                    handler.Close();
                    Console.WriteLine("init: {0}", handler.Init(driver, baudRate, net) ? "ok" : "failed");
                    return true;
                case "close":
                    handler.Close();
                    Console.WriteLine("closed");
                    return true;
                case "nmt":
                    // The command comes before the node: "nmt 1 5" sends command 1 to node 5, and
                    // the tests show command 0x80 to node 0 reaching every node.
                    handler.SendNMTMessage(Number(words[1]), Number(words[2]));
                    return true;
                case "write":
                    // Words are index, subindex, node, size and value; the tests show sizes 1, 2
                    // and 4 accepted and 3 refused with RESULT_INVALID.
                    Console.WriteLine("write: {0}", handler.WriteData(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]), Number(words[5])));
                    return true;
                case "read":
                    uint value;
                    CanOpenHandler.SENDRESULT result = handler.RequestData(Number(words[1]), Number(words[2]), Number(words[3]), ref size, out text, out value);
                    // The text is printed rather than the numeric value, for example "0xbeef" for
                    // a two-byte value.
                    Console.WriteLine("read: {0} size {1} data {2}", result, size, text);
                    return true;
                case "download":
                    byte[] data = File.ReadAllBytes(words[4]);
                    int position = 0;
                    // The whole file is read first; the supplier gives one byte per call and 0
                    // past the end, and the second delegate always returns true.
                    Console.WriteLine("download: {0}", handler.BlockTransfer(Number(words[1]), Number(words[2]), Number(words[3]), (uint)data.Length, () => position < data.Length ? data[position++] : (byte)0, () => true));
                    return true;
                case "upload":
                    result = handler.BlockTransferUpload(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]), null, null);
                    // The handler writes the uploaded data to UploadFile, whose full path is
                    // printed after the result.
                    Console.WriteLine("upload: {0} file {1}", result, Path.GetFullPath(UploadFile));
                    return true;
                case "server":
                    if (words[1] == "stop")
                        handler.StopBlockTransferServer();
                    else
                        Console.WriteLine("server: {0}", handler.StartBlockTransferServer(Number(words[1])) ? "started" : "CAN is not initialized");
                    return true;
                case "load":
                    if (words[1] == "stop")
                    {
                        handler.StopLoadTest();
                        return true;
                    }
                    List<uint> cobids = new List<uint>();
                    for (int i = 5; i < words.Length; i++)
                        cobids.Add(Number(words[i]));
                    if (cobids.Count == 0)
                        return false;
                    // Words are reordered: "load 5 3 10 1 0x705" calls StartLoadTest([0x705], 3,
                    // 5, 10, 1), the count before the node; the tests show that a count of 0 runs
                    // until "load stop".
                    Console.WriteLine("load: {0}", handler.StartLoadTest(cobids, Number(words[2]), Number(words[1]), Number(words[3]), Number(words[4])) ? "started" : "CAN is not initialized");
                    return true;
                case "sync":
                    // The tests show that an interval of 0 stops the SYNC frames.
                    handler.GenerateSync((int)Number(words[1]));
                    return true;
                case "restart":
                    handler.RestartCAN();
                    return true;
                case "abort":
                    handler.SendAbortMessage(Number(words[1]));
                    return true;
                case "errortest":
                    ErrorOutNamespace.ErrorOut.TestIt();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A decimal or 0x hex number.
        /// </summary>
        private static uint Number(string word)
        {
            // The 0x prefix matches in either case, so "0x1A" and "0X1a" both give 26, as does
            // "26"; negative or too large values and stray characters throw.
            return word.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(word.Substring(2), 16) : uint.Parse(word);
        }
    }
}
