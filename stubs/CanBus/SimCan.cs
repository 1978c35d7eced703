// Stand-in for the SimTecc CAN simulator (Maximatecc.SimTecc), which cannot be had here. It is a
// simulated CAN bus: every frame sent on a net ("CAN1", "CAN2") reaches every other handle open on
// that net, in this process or in another one on this machine, never the sender itself. Each net is
// one UDP port on the loopback network; a frame is one broadcast datagram tagged with its sender.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Maximatecc.SimTecc
{
    /// <summary>
    /// Frame type that a send gives and a receive asks for: 11-bit or 29-bit identifier.
    /// </summary>
    public enum FrameType
    {
        STANDARD_FRAME = 0,
        EXTENDED_FRAME = 1,
    }

    /// <summary>
    /// A CAN frame: identifier, remote flag and an eight-byte data buffer.
    /// </summary>
    public class CanMsg
    {
        public uint id;
        public bool rmr;
        public byte[] data = new byte[8];
    }

    /// <summary>
    /// The simulated bus. Handles start at 1; 0 is never a handle.
    /// </summary>
    public static class SimCan
    {
        /// <summary>
        /// CAN1 is on port BasePort + 1, CAN2 on BasePort + 2.
        /// </summary>
        private const int BasePort = 47100;

        private static readonly IPAddress Broadcast = IPAddress.Parse("127.255.255.255");
        private static readonly Dictionary<int, Line> lines = new Dictionary<int, Line>();
        private static int lastHandle = 0;

        /// <summary>
        /// The stand-in needs no set-up; a net is joined by CanOpen.
        /// </summary>
        public static void CanInit()
        {
        }

        /// <summary>
        /// Joins the net "CAN1" or "CAN2" and returns the handle, or 0 for any other name.
        /// </summary>
        public static int CanOpen(string netName)
        {
            int port = netName == "CAN1" ? BasePort + 1 : netName == "CAN2" ? BasePort + 2 : 0;
            if (port == 0)
                return 0;

            lock (lines)
            {
                Line line = new Line(++lastHandle, port);
                lines.Add(line.Handle, line);
                return line.Handle;
            }
        }

        /// <summary>
        /// Sends length bytes of msg as a frame of the given type. Returns nonzero when the frame
        /// went out, 0 for a handle that is not open.
        /// </summary>
        public static int CanSend(int handle, ref CanMsg msg, uint length, FrameType frameType)
        {
            Line line = Find(handle);
            if (line == null)
                return 0;

            byte[] datagram = new byte[23];
            BitConverter.GetBytes(line.Tag).CopyTo(datagram, 0);
            BitConverter.GetBytes(msg.id).CopyTo(datagram, 8);
            datagram[12] = (byte)frameType;
            datagram[13] = (byte)(msg.rmr ? 1 : 0);
            datagram[14] = (byte)Math.Min(length, 8);
            Array.Copy(msg.data, 0, datagram, 15, 8);
            line.Socket.SendTo(datagram, new IPEndPoint(Broadcast, line.Port));
            return 1;
        }

        /// <summary>
        /// Waits up to milliseconds for a frame of the asked type (and of the selector's identifier,
        /// where one is given) and copies it into msg. Frames of another type are dropped. Returns 0
        /// when nothing came.
        /// </summary>
        public static int CanReceive(int handle, ref CanMsg msg, ref uint length, CanMsg selector, FrameType frameType, ref uint isRemoteFrame, uint milliseconds)
        {
            Line line = Find(handle);
            if (line == null)
                return 0;

            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (line.Received)
            {
                while (true)
                {
                    while (line.Received.Count > 0)
                    {
                        byte[] datagram = line.Received.Dequeue();
                        uint id = BitConverter.ToUInt32(datagram, 8);
                        if (datagram[12] != (byte)frameType || (selector != null && selector.id != id))
                            continue;

                        msg.id = id;
                        Array.Copy(datagram, 15, msg.data, 0, 8);
                        msg.rmr = datagram[13] != 0;
                        length = datagram[14];
                        isRemoteFrame = datagram[13];
                        return 1;
                    }

                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !line.Open)
                        return 0;
                    Monitor.Wait(line.Received, left);
                }
            }
        }

        /// <summary>
        /// Closes every handle that this process has open.
        /// </summary>
        public static void CanShutDown()
        {
            lock (lines)
            {
                foreach (Line line in lines.Values)
                    line.Close();
                lines.Clear();
            }
        }

        /// <summary>
        /// Closes one handle.
        /// </summary>
        internal static void CanClose(int handle)
        {
            lock (lines)
            {
                Line line;
                if (lines.TryGetValue(handle, out line))
                {
                    line.Close();
                    lines.Remove(handle);
                }
            }
        }

        private static Line Find(int handle)
        {
            lock (lines)
            {
                Line line;
                return lines.TryGetValue(handle, out line) ? line : null;
            }
        }

        /// <summary>
        /// One open handle: a socket on the net's port and a thread that queues what arrives from
        /// the other handles.
        /// </summary>
        private class Line
        {
            public readonly int Handle;
            public readonly int Port;
            public readonly long Tag;
            public readonly Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            public readonly Queue<byte[]> Received = new Queue<byte[]>();
            public volatile bool Open = true;

            public Line(int handle, int port)
            {
                Handle = handle;
                Port = port;
                Tag = ((long)System.Diagnostics.Process.GetCurrentProcess().Id << 32) | (uint)handle;
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                Socket.EnableBroadcast = true;
                Socket.Bind(new IPEndPoint(IPAddress.Any, port));
                Thread thread = new Thread(Listen);
                thread.IsBackground = true;
                thread.Start();
            }

            private void Listen()
            {
                byte[] buffer = new byte[64];
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    while (Open)
                    {
                        int count = Socket.ReceiveFrom(buffer, ref from);
                        if (count != 23 || BitConverter.ToInt64(buffer, 0) == Tag)
                            continue;

                        byte[] datagram = new byte[23];
                        Array.Copy(buffer, datagram, 23);
                        lock (Received)
                        {
                            Received.Enqueue(datagram);
                            Monitor.PulseAll(Received);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            public void Close()
            {
                Open = false;
                Socket.Close();
                lock (Received)
                    Monitor.PulseAll(Received);
            }
        }
    }
}
