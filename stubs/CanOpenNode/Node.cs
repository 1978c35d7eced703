// Stand-in for a device: one CANopen node (CiA 301) on a simulated net of the SimTecc stand-in,
// answering the tool as a controller on the robot's bus would. It does what the tool's jobs need of
// a node: NMT with heartbeats, an SDO server (expedited download, expedited and segmented upload,
// block download and block upload) over an object dictionary held in memory, and an emergency frame
// when the error register is written. It runs until stopped:
//     mono CanOpenNode.exe <node id> [CAN1|CAN2]
using System;
using System.Collections.Generic;
using System.Text;
using Maximatecc.SimTecc;

namespace CanOpenNode
{
    /// <summary>
    /// The node, on one thread: each frame for it is answered as it arrives.
    /// </summary>
    internal static class Node
    {
        private enum Transfer
        {
            None,
            Upload,
            BlockDownload,
            BlockDownloadEnd,
            BlockUpload,
        }

        /// <summary>
        /// Segments per block that the node takes in a block download.
        /// </summary>
        private const byte BlockSize = 16;

        /// <summary>
        /// The object dictionary, keyed by index &lt;&lt; 8 | subindex.
        /// </summary>
        private static readonly Dictionary<uint, byte[]> objects = new Dictionary<uint, byte[]>
        {
            { 0x100000, new byte[] { 0x92, 0x01, 0x02, 0x00 } },
            { 0x100100, new byte[] { 0x00 } },
            { 0x100800, Encoding.ASCII.GetBytes("Robot joint controller") },
        };

        private static int handle;
        private static uint node;
        private static byte state = 0x7F;

        // The SDO transfer in progress and the object it is on.
        private static Transfer transfer = Transfer.None;
        private static uint key;
        private static byte[] sending;
        private static int position;
        private static int blockStart;
        private static int clientBlockSize;
        private static List<byte> received;
        private static uint size;
        private static bool crc;
        private static int expected;

        private static void Main(string[] args)
        {
            node = uint.Parse(args[0]);
            SimCan.CanInit();
            handle = SimCan.CanOpen(args.Length > 1 ? args[1] : "CAN1");
            Console.WriteLine("node {0} on {1}", node, args.Length > 1 ? args[1] : "CAN1");
            Send(0x700 + node, 0x00);

            CanMsg msg = new CanMsg();
            uint length = 0;
            uint remote = 0;
            while (true)
            {
                if (SimCan.CanReceive(handle, ref msg, ref length, null, FrameType.STANDARD_FRAME, ref remote, 1000) == 0)
                    continue;
                if (msg.id == 0 && (msg.data[1] == node || msg.data[1] == 0))
                    Nmt(msg.data[0]);
                else if (msg.id == 0x600 + node)
                    Sdo(msg.data);
            }
        }

        /// <summary>
        /// Start, stop, pre-operational and the two resets, each answered by a heartbeat (boot-up
        /// for the resets).
        /// </summary>
        private static void Nmt(byte command)
        {
            switch (command)
            {
                case 0x01:
                    state = 0x05;
                    break;
                case 0x02:
                    state = 0x04;
                    break;
                case 0x80:
                    state = 0x7F;
                    break;
                case 0x81:
                case 0x82:
                    Send(0x700 + node, 0x00);
                    state = 0x7F;
                    return;
                default:
                    return;
            }
            Send(0x700 + node, state);
        }

        private static void Sdo(byte[] d)
        {
            byte command = d[0];
            if (command == 0x80)
            {
                transfer = Transfer.None;
                return;
            }

            switch (transfer)
            {
                case Transfer.BlockDownload:
                    BlockSegment(d);
                    return;
                case Transfer.BlockDownloadEnd:
                    if ((command & 0xE3) == 0xC1)
                    {
                        BlockDownloadEnd(d);
                        return;
                    }
                    break;
                case Transfer.Upload:
                    if ((command & 0xEF) == 0x60)
                    {
                        UploadSegment(command & 0x10);
                        return;
                    }
                    break;
                case Transfer.BlockUpload:
                    if (command == 0xA3)
                    {
                        SendBlock();
                        return;
                    }
                    if (command == 0xA2)
                    {
                        position = blockStart + 7 * d[1];
                        clientBlockSize = d[2];
                        if (position < sending.Length)
                            SendBlock();
                        else
                            BlockUploadEnd();
                        return;
                    }
                    if (command == 0xA1)
                    {
                        transfer = Transfer.None;
                        return;
                    }
                    break;
            }

            transfer = Transfer.None;
            key = (uint)(d[1] | d[2] << 8) << 8 | d[3];
            byte[] value;
            if ((command & 0xE2) == 0x22)
            {
                // Expedited download: bit 0 says that bits 2 and 3 count the unused bytes.
                value = new byte[(command & 0x01) != 0 ? 4 - ((command >> 2) & 3) : 4];
                Array.Copy(d, 4, value, 0, value.Length);
                objects[key] = value;
                Reply(0x60, d[1], d[2], d[3]);
                if (key == 0x100100)
                    Send(0x80 + node, 0x00, (byte)(value[0] == 0 ? 0x00 : 0x10), value[0], 0, 0, 0, 0, 0);
            }
            else if ((command & 0xF9) == 0xC0)
            {
                // Block download initiate; bit 2 offers CRC, bit 1 says that bytes 4 to 7 hold the size.
                crc = (command & 0x04) != 0;
                size = BitConverter.ToUInt32(d, 4);
                received = new List<byte>();
                expected = 1;
                transfer = (command & 0x02) != 0 && size == 0 ? Transfer.BlockDownloadEnd : Transfer.BlockDownload;
                Reply((byte)(crc ? 0xA4 : 0xA0), d[1], d[2], d[3], BlockSize);
            }
            else if (command != 0x40 && (command & 0xE3) != 0xA0)
            {
                Abort(0x05040001);
            }
            else if (!objects.TryGetValue(key, out value))
            {
                Abort(0x06020000);
            }
            else if (command == 0xA0 || command == 0xA4)
            {
                // Block upload initiate: answered with the size; the blocks follow the client's start.
                sending = value;
                position = 0;
                clientBlockSize = d[4];
                transfer = Transfer.BlockUpload;
                Reply(0xC2, d[1], d[2], d[3], (byte)value.Length, (byte)(value.Length >> 8), (byte)(value.Length >> 16), (byte)(value.Length >> 24));
            }
            else if (value.Length <= 4)
            {
                byte[] reply = { (byte)(0x43 | (4 - value.Length) << 2), d[1], d[2], d[3], 0, 0, 0, 0 };
                Array.Copy(value, 0, reply, 4, value.Length);
                Reply(reply);
            }
            else
            {
                sending = value;
                position = 0;
                transfer = Transfer.Upload;
                Reply(0x41, d[1], d[2], d[3], (byte)value.Length, (byte)(value.Length >> 8), (byte)(value.Length >> 16), (byte)(value.Length >> 24));
            }
        }

        /// <summary>
        /// One segment of a segmented upload, with the toggle bit of the request; the last one is
        /// marked and counts its unused bytes.
        /// </summary>
        private static void UploadSegment(int toggle)
        {
            int count = Math.Min(7, sending.Length - position);
            bool last = position + count >= sending.Length;
            byte[] reply = new byte[8];
            reply[0] = (byte)(toggle | (7 - count) << 1 | (last ? 1 : 0));
            Array.Copy(sending, position, reply, 1, count);
            position += count;
            Reply(reply);
            if (last)
                transfer = Transfer.None;
        }

        /// <summary>
        /// Takes a block download segment. Segments out of sequence are ignored; the last segment of
        /// a block, or of the transfer, is acknowledged with the last one taken in sequence.
        /// </summary>
        private static void BlockSegment(byte[] d)
        {
            int sequence = d[0] & 0x7F;
            bool last = (d[0] & 0x80) != 0;
            bool inSequence = sequence == expected;
            if (inSequence)
            {
                for (int i = 1; i <= 7; i++)
                    received.Add(d[i]);
                expected++;
            }
            if (last || sequence == BlockSize)
            {
                Reply(0xA2, (byte)(expected - 1), BlockSize);
                if (last && inSequence)
                    transfer = Transfer.BlockDownloadEnd;
                expected = 1;
            }
        }

        /// <summary>
        /// Checks the end request: the unused bytes of the last segment against the announced size,
        /// and the CRC where it was agreed. The data then becomes the object's value.
        /// </summary>
        private static void BlockDownloadEnd(byte[] d)
        {
            int length = received.Count - ((d[0] >> 2) & 7);
            if (length < 0 || length != size)
            {
                Abort(0x06070010);
                return;
            }
            byte[] value = received.GetRange(0, length).ToArray();
            if (crc && Crc(value) != (d[1] | d[2] << 8))
            {
                Abort(0x05040004);
                return;
            }
            objects[key] = value;
            transfer = Transfer.None;
            Reply(0xA1);
        }

        /// <summary>
        /// Sends a block of up to the client's block size from the position; the segment that holds
        /// the last byte is marked.
        /// </summary>
        private static void SendBlock()
        {
            blockStart = position;
            for (int sequence = 1; sequence <= clientBlockSize && position < sending.Length; sequence++)
            {
                int count = Math.Min(7, sending.Length - position);
                byte[] segment = new byte[8];
                segment[0] = (byte)(sequence | (position + count >= sending.Length ? 0x80 : 0));
                Array.Copy(sending, position, segment, 1, count);
                position += count;
                Reply(segment);
            }
        }

        /// <summary>
        /// The end request of a block upload: the unused bytes of the last segment and the CRC. The
        /// client's end response 0xA1 ends the transfer.
        /// </summary>
        private static void BlockUploadEnd()
        {
            int unused = 6 - (sending.Length - 1) % 7;
            ushort check = Crc(sending);
            Reply((byte)(0xC1 | unused << 2), (byte)check, (byte)(check >> 8));
        }

        private static void Abort(uint code)
        {
            transfer = Transfer.None;
            Reply(0x80, (byte)(key >> 8), (byte)(key >> 16), (byte)key, (byte)code, (byte)(code >> 8), (byte)(code >> 16), (byte)(code >> 24));
        }

        /// <summary>
        /// CRC-16 CCITT (polynomial 0x1021) with start value 0, as CiA 301 takes for block transfers.
        /// </summary>
        private static ushort Crc(byte[] data)
        {
            int value = 0;
            foreach (byte b in data)
            {
                value ^= b << 8;
                for (int i = 0; i < 8; i++)
                    value = (value & 0x8000) != 0 ? (value << 1) ^ 0x1021 : value << 1;
            }
            return (ushort)value;
        }

        /// <summary>
        /// An SDO answer, always eight bytes.
        /// </summary>
        private static void Reply(params byte[] data)
        {
            Array.Resize(ref data, 8);
            Send(0x580 + node, data);
        }

        private static void Send(uint id, params byte[] data)
        {
            CanMsg msg = new CanMsg();
            msg.id = id;
            Array.Copy(data, msg.data, data.Length);
            SimCan.CanSend(handle, ref msg, (uint)data.Length, FrameType.STANDARD_FRAME);
        }
    }
}
