/*
 * Declares native entry points in can.dll and simcan.dll for opening, closing, sending and
 * receiving CAN frames, handling remote frames and reading statistics, timestamps and properties.
 * Each open call returns an IntPtr handle, and every other call takes that handle as its first
 * argument. A handle from SimCanOpen belongs with SimCanSend, SimCanReceive and SimCanClose, which
 * form a parallel set in simcan.dll.
 */
using System;
using System.Runtime.InteropServices;


namespace CanConnection
{
    class CANAPI
    {
        /// <summary>
        /// The network name is marshalled as a UTF-16 wide string.
        /// </summary>
        [DllImport("can.dll", EntryPoint = "CanOpenEx")]
        public static extern IntPtr CanOpenEx([MarshalAs(UnmanagedType.LPWStr)] string pNetName);

        
      
        /// <summary>
        /// Same name marshalling as CanOpenEx, plus two version numbers passed to the native open.
        /// </summary>
        [DllImport("can.dll", EntryPoint = "CanOpenW")]
        public static extern IntPtr CanOpenW([MarshalAs(UnmanagedType.LPWStr)] string pNetName, UInt32 majorVersion, UInt32 minorVersion);

        /// <summary>
        /// A bool return with no MarshalAs is read as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("can.dll", EntryPoint="CanClose")]
        public static extern bool CanClose( IntPtr hInterface );

        /// <summary>
        /// The message is passed by ref, so native code reads the caller's struct in place.
        /// </summary>
        [DllImport("can.dll", EntryPoint="CanSend")]
        public static extern int CanSend(IntPtr hInterface, ref CanMsg pCanMsg, UInt32 dataLength, bool bRtr);

        [DllImport("can.dll", EntryPoint="CanSendEx")]
        public static extern int CanSendEx(IntPtr hInterface, ref CanMsg pCanMsg, UInt32 dataLength,  bool bRtr, UInt32 frameType);


        /// <summary>
        /// dataLength is by ref so the native side can write the received length back; IntPtr.Zero
        /// passes a null selection pointer.
        /// </summary>
        [DllImport("can.dll", EntryPoint = "CanReceive")]
        public static extern int CanReceive(IntPtr hInterface, ref CanMsg pCanMsg, ref UInt32 dataLength, IntPtr pCanMsgSel, UInt32 milliseconds);

        [DllImport("can.dll", EntryPoint = "CanReceiveEx")]
        public static extern int CanReceiveEx(IntPtr hInterface, ref CanMsg pCanMsg, ref UInt32 dataLength, IntPtr pCanMsgSel, UInt32 frameTypeSel, ref UInt32 pFrameType, UInt32 milliseconds);

        /// <summary>
        /// These declarations take the handle as the IntPtr that the open calls return.
        /// </summary>
        [DllImport("can.dll", EntryPoint = "CanEnableRemoteFrame")]
        public static extern int CanEnableRemoteFrame(IntPtr hInterface, UInt32 id);

        [DllImport("can.dll", EntryPoint="CanDisableRemoteFrame")]
        public static extern int CanDisableRemoteFrame(IntPtr hInterface, UInt32 id);

        /// <summary>
        /// Walks remote frames by index, writing the id and frame type into the ref arguments.
        /// </summary>
        [DllImport("can.dll", EntryPoint="CanEnumRemoteFrame")]
        public static extern UInt32 CanEnumRemoteFrame(IntPtr hInterface, UInt32 index, ref UInt32 pId, ref UInt32 pFrameType);

        [DllImport("can.dll", EntryPoint="CanGetStatistics")]
        public static extern int CanGetStatistics(IntPtr hInterface, ref CanStatistics pStatistics);

        [DllImport("can.dll", EntryPoint="CanGetLastTimeStamp")]
        public static extern int CanGetLastTimeStamp(IntPtr hInterface, ref ulong pTimeStamp);

       [DllImport("can.dll", EntryPoint="CanGetProperties")]
        public static extern int CanGetProperties(IntPtr hInterface, ref CanProperties pProperties);




        [DllImport("simcan.dll", EntryPoint = "SimCanSend")]
        public static extern int SimCanSend(IntPtr hInterface, ref CanMsg pCanMsg, UInt32 dataLength, bool bRtr);

        /// <summary>
        /// Takes the same argument list as CanReceiveEx, but calls into simcan.dll.
        /// </summary>
        [DllImport("simcan.dll", EntryPoint = "SimCanReceive")]
        public static extern int SimCanReceive(IntPtr hInterface, ref CanMsg pCanMsg, ref UInt32 dataLength, IntPtr pCanMsgSel, UInt32 frameTypeSel, ref UInt32 pFrameType, UInt32 milliseconds);

        /// <summary>
        /// Unlike the can.dll opens, this takes an int rather than a string name.
        /// </summary>
        [DllImport("simcan.dll",  EntryPoint="SimCanOpen")]
        public static extern IntPtr SimCanOpen(int pNetName);

        [DllImport("simcan.dll", EntryPoint = "SimCanClose")]
        public static extern bool SimCanClose(IntPtr hInterface);
   



}
}
