// Stand-in for the IXXAT VCI3 library (Ixxat.Vci3) of the USB-CAN adapter, which cannot be had here.
// It lists one simulated adapter whose CAN sockets 0 and 1 are lines on the simulated nets CAN1 and
// CAN2 of the SimTecc stand-in, so a tool on the adapter and a tool on the simulated bus hear each
// other. Only the members that the tool's VCI driver calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using Maximatecc.SimTecc;

namespace Ixxat.Vci3
{
    /// <summary>
    /// Entry point of the library.
    /// </summary>
    public static class VciServer
    {
        public static IVciDeviceManager GetDeviceManager()
        {
            return new Adapter();
        }
    }

    public interface IVciDeviceManager
    {
        IVciDeviceList GetDeviceList();
    }

    public interface IVciDeviceList : IEnumerable
    {
    }

    public interface IVciDevice
    {
        Bal.IBalObject OpenBusAccessLayer();
    }

    /// <summary>
    /// The one simulated adapter: its own device manager, device list and device.
    /// </summary>
    internal class Adapter : IVciDeviceManager, IVciDeviceList, IVciDevice
    {
        public IVciDeviceList GetDeviceList()
        {
            return this;
        }

        public IEnumerator GetEnumerator()
        {
            return new IVciDevice[] { this }.GetEnumerator();
        }

        public Bal.IBalObject OpenBusAccessLayer()
        {
            return new Bal.BusAccessLayer();
        }
    }
}

namespace Ixxat.Vci3.Bal
{
    public interface IBalObject
    {
        object OpenSocket(byte portNo, Type socketType);
    }

    /// <summary>
    /// The adapter's bus access layer. The control and the channel of a socket are one object, so
    /// that the line that the control starts is the one that the channel carries frames on.
    /// </summary>
    internal class BusAccessLayer : IBalObject, IDisposable
    {
        private readonly Dictionary<byte, Can.CanSocket> sockets = new Dictionary<byte, Can.CanSocket>();

        /// <summary>
        /// Gives the control or channel of CAN socket 0 or 1, or null for a socket the adapter
        /// lacks.
        /// </summary>
        public object OpenSocket(byte portNo, Type socketType)
        {
            if (portNo > 1 || (socketType != typeof(Can.ICanControl) && socketType != typeof(Can.ICanChannel)))
                return null;

            if (!sockets.ContainsKey(portNo))
                sockets[portNo] = new Can.CanSocket("CAN" + (portNo + 1));
            return sockets[portNo];
        }

        public void Dispose()
        {
            foreach (Can.CanSocket socket in sockets.Values)
                socket.Dispose();
        }
    }
}

namespace Ixxat.Vci3.Bal.Can
{
    [Flags]
    public enum CanOperatingModes
    {
        Standard = 1,
        Extended = 2,
        ErrFrame = 4,
    }

    public enum CanFilter
    {
        Std,
        Ext,
    }

    /// <summary>
    /// Acceptance code: with the mask All it lets every identifier through.
    /// </summary>
    public enum CanAccCode : uint
    {
        All = 0,
    }

    /// <summary>
    /// Acceptance mask: the identifier bits that must equal the code; All compares none.
    /// </summary>
    public enum CanAccMask : uint
    {
        All = 0,
    }

    public enum CanMsgFrameType
    {
        Data,
    }

    /// <summary>
    /// Bit timing of a line, as two timing bytes. The simulated net carries frames whatever the
    /// timing, so the stand-in keeps none.
    /// </summary>
    public struct CanBitrate
    {
        public static readonly CanBitrate Cia10KBit = new CanBitrate();
        public static readonly CanBitrate Cia20KBit = new CanBitrate();
        public static readonly CanBitrate Cia50KBit = new CanBitrate();
        public static readonly CanBitrate _100KBit = new CanBitrate();
        public static readonly CanBitrate Cia125KBit = new CanBitrate();
        public static readonly CanBitrate Cia250KBit = new CanBitrate();
        public static readonly CanBitrate Cia500KBit = new CanBitrate();
        public static readonly CanBitrate Cia800KBit = new CanBitrate();
        public static readonly CanBitrate Cia1000KBit = new CanBitrate();

        public CanBitrate(byte btr0, byte btr1)
        {
        }
    }

    /// <summary>
    /// A CAN frame of the adapter, with up to eight data bytes reached through the indexer.
    /// </summary>
    public class CanMessage
    {
        private readonly byte[] data = new byte[8];

        public uint TimeStamp { get; set; }
        public uint Identifier { get; set; }
        public CanMsgFrameType FrameType { get; set; }
        public bool SelfReceptionRequest { get; set; }
        public bool ExtendedFrameFormat { get; set; }
        public byte DataLength { get; set; }
        public bool RemoteTransmissionRequest { get; set; }

        public byte this[int index]
        {
            get { return data[index]; }
            set { data[index] = value; }
        }
    }

    public interface ICanControl
    {
        void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate);
        void SetAccFilter(CanFilter select, uint code, uint mask);
        void StartLine();
        void StopLine();
        void ResetLine();
    }

    public interface ICanChannel
    {
        void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive);
        void Activate();
        void Deactivate();
        ICanMessageReader GetMessageReader();
        ICanMessageWriter GetMessageWriter();
    }

    public interface ICanMessageReader
    {
        bool ReadMessage(out CanMessage message);
    }

    public interface ICanMessageWriter
    {
        bool SendMessage(CanMessage message);
    }

    /// <summary>
    /// One CAN socket of the adapter: its control, channel, reader and writer. Frames flow only
    /// while the channel is active and the line started; then the socket holds a handle on its
    /// simulated net.
    /// </summary>
    internal class CanSocket : ICanControl, ICanChannel, ICanMessageReader, ICanMessageWriter, IDisposable
    {
        private readonly string net;
        private CanOperatingModes mode = CanOperatingModes.Standard;
        private uint[] codes = new uint[2];
        private uint[] masks = new uint[2];
        private bool active = false;
        private bool started = false;
        private int handle = 0;

        public CanSocket(string net)
        {
            this.net = net;
        }

        public void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate)
        {
            mode = operatingMode;
        }

        public void SetAccFilter(CanFilter select, uint code, uint mask)
        {
            codes[(int)select] = code;
            masks[(int)select] = mask;
        }

        public void StartLine()
        {
            started = true;
            Update();
        }

        public void StopLine()
        {
            started = false;
            Update();
        }

        public void ResetLine()
        {
            StopLine();
        }

        public void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive)
        {
        }

        public void Activate()
        {
            active = true;
            Update();
        }

        public void Deactivate()
        {
            active = false;
            Update();
        }

        public ICanMessageReader GetMessageReader()
        {
            return this;
        }

        public ICanMessageWriter GetMessageWriter()
        {
            return this;
        }

        /// <summary>
        /// Hands out a frame that arrived, without waiting. Extended frames reach a line in
        /// extended mode, standard frames one in standard mode, if the acceptance filter passes them.
        /// </summary>
        public bool ReadMessage(out CanMessage message)
        {
            message = new CanMessage();
            bool extended = (mode & CanOperatingModes.Extended) != 0;
            CanMsg frame = new CanMsg();
            uint length = 0;
            uint remote = 0;
            if (handle == 0 || SimCan.CanReceive(handle, ref frame, ref length, null, extended ? FrameType.EXTENDED_FRAME : FrameType.STANDARD_FRAME, ref remote, 0) == 0)
                return false;

            int filter = extended ? (int)CanFilter.Ext : (int)CanFilter.Std;
            if ((frame.id & masks[filter]) != (codes[filter] & masks[filter]))
                return false;

            message.Identifier = frame.id;
            message.FrameType = CanMsgFrameType.Data;
            message.ExtendedFrameFormat = extended;
            message.RemoteTransmissionRequest = remote != 0;
            message.DataLength = (byte)length;
            for (int i = 0; i < 8; i++)
                message[i] = frame.data[i];
            return true;
        }

        /// <summary>
        /// Sends the frame as a standard or extended one, as its flag says. False while the line
        /// does not carry frames.
        /// </summary>
        public bool SendMessage(CanMessage message)
        {
            CanMsg frame = new CanMsg();
            frame.id = message.Identifier;
            frame.rmr = message.RemoteTransmissionRequest;
            for (int i = 0; i < 8; i++)
                frame.data[i] = message[i];
            return SimCan.CanSend(handle, ref frame, message.DataLength, message.ExtendedFrameFormat ? FrameType.EXTENDED_FRAME : FrameType.STANDARD_FRAME) != 0;
        }

        public void Dispose()
        {
            active = false;
            Update();
        }

        private void Update()
        {
            if (active && started && handle == 0)
            {
                handle = SimCan.CanOpen(net);
            }
            else if (!(active && started) && handle != 0)
            {
                SimCan.CanClose(handle);
                handle = 0;
            }
        }
    }
}
