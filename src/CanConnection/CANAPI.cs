/*
 * Declares P/Invoke entry points into two native libraries, can.dll and simcan.dll, along with the
 * structures passed to them. The open functions return an IntPtr interface handle, which is then
 * passed to the send, receive and close calls of the same library. The simcan.dll functions cover
 * the same open, close, send and receive set as can.dll. CanMsg carries one frame across these
 * calls, and FrequencyFloat gives byte-level access to a 32-bit float.
 */
using System;
using System.Runtime.InteropServices;

namespace CanConnection
{
    /// <summary>
    /// This class loads the functions from the CAN DLL
    /// </summary>
	class CANAPI
	{
        #region VCI2

        #region CAN

        #region Opening/Closing

        /// <summary>
        /// The network name is marshalled as a UTF-16 string because of the LPWStr attribute.
        /// </summary>
        [DllImport("can.dll")]
        public static extern IntPtr CanOpenEx([MarshalAs(UnmanagedType.LPWStr)] string pNetName);

        [DllImport("can.dll")]
        public static extern IntPtr CanOpenW([MarshalAs(UnmanagedType.LPWStr)] string pNetName, uint majorVersion, uint minorVersion);

        /// <summary>
        /// With no MarshalAs attribute, a bool return is marshalled as the 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("can.dll")]
        public static extern bool CanClose(IntPtr hInterface);

        #endregion

        #region Sending/Receiving
      
        /// <summary>
        /// CanMsg is passed by reference, and dataLength tells how many of data0 to data7 belong to
        /// the frame.
        /// </summary>
        [DllImport("can.dll")]
        public static extern int CanSend(IntPtr hInterface, ref CanMsg pCanMsg, uint dataLength, bool bRtr);

        [DllImport("can.dll")]
        public static extern int CanSendEx(IntPtr hInterface, ref CanMsg pCanMsg, uint dataLength, bool bRtr, uint frameType);

        /// <summary>
        /// pCanMsg and dataLength are ref parameters, so the native call can write the received
        /// frame and its length back into the caller's variables.
        /// </summary>
        [DllImport("can.dll")]
        public static extern int CanReceive(IntPtr hInterface, ref CanMsg pCanMsg, ref uint dataLength, IntPtr pCanMsgSel, uint milliseconds);

        [DllImport("can.dll")]
        public static extern int CanReceiveEx(IntPtr hInterface, ref CanMsg pCanMsg, ref uint dataLength, IntPtr pCanMsgSel, uint frameTypeSel, ref uint pFrameType, uint milliseconds);

        #endregion

        #region Optionals

        [DllImport("can.dll")]
        public static extern int CanEnableRemoteFrame(int hInterface, uint id);

        [DllImport("can.dll")]
        public static extern int CanDisableRemoteFrame(int hInterface, uint id);

        [DllImport("can.dll")]
        public static extern uint CanEnumRemoteFrame(int hInterface, uint index, ref uint pId, ref uint pFrameType);

        [DllImport("can.dll")]
        public static extern int CanGetStatistics(int hInterface, ref CanStatistics pStatistics);

        /// <summary>
        /// The timestamp comes back as a 64-bit value through the ref parameter.
        /// </summary>
        [DllImport("can.dll")]
        public static extern int CanGetLastTimeStamp(IntPtr hInterface, ref ulong pTimeStamp);

        [DllImport("can.dll")]
        public static extern int CanGetProperties(int hInterface, ref CanProperties pProperties);

        #endregion

        #endregion
        #region SIMCAN

        #region Sending/Receiving
        /// <summary>
        /// Same parameter shape as CanSend, taking a handle returned by SimCanOpen.
        /// </summary>
        [DllImport("simcan.dll")]
        public static extern int SimCanSend(IntPtr hInterface, ref CanMsg pCanMsg, uint dataLength, bool bRtr);

        [DllImport("simcan.dll")]
        public static extern int SimCanReceive(IntPtr hInterface, ref CanMsg pCanMsg, ref uint dataLength, IntPtr pCanMsgSel, uint frameTypeSel, ref uint pFrameType, uint milliseconds);
        #endregion

        #region Opening/Closing

        [DllImport("simcan.dll")]
        public static extern IntPtr SimCanOpen(int pNetName); 

        [DllImport("simcan.dll")]
        public static extern bool SimCanClose(IntPtr hInterface);

        #endregion
        #endregion
        #endregion

    }

    /// <summary>
    /// This struct describes a single CAN message frame.
    /// </summary>
    public struct CanMsg
    {
        /// <summary>
        /// Eight separate byte fields rather than an array keep the struct blittable, with a fixed
        /// size of 12 bytes: a 4-byte id plus 8 data bytes.
        /// </summary>
        public uint id;
        public byte data0;
        public byte data1;
        public byte data2;
        public byte data3;
        public byte data4;
        public byte data5;
        public byte data6;
        public byte data7;
    }

    #region CanOptionsStructs

    public struct CanStatistics
    {
        /// <summary>
        /// Eleven 64-bit counters filled through CanGetStatistics; their order must match the
        /// native structure, because P/Invoke maps them by position.
        /// </summary>
        public ulong rxMsgCntr;
        public ulong rxDataCntr;
        public ulong txMsgCntr;
        public ulong txDataCntr;
        public ulong hwOvrnCntr;
        public ulong busWarnCntr;
        public ulong busOffCntr;
        public ulong appOvrnCntr;
        public ulong rxFifoOvrnCntr;
        public ulong rxFifoMax;
        public ulong txFailCntr;
    }

    public struct CanTimeStamp
    {
        private uint low;
        private uint high;
    }

    public struct CanProperties
    {
        private uint interfaceTypes;
        private uint frameTypes;
    }

    #endregion

    /// <summary>
    /// Callback signature that carries a frame's id, content and timestamp as text.
    /// </summary>
    public delegate void FCallBack(string id, string msg, string timeStamp);

}

/// <summary>
/// Gives access to the single bytes of a float value.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct FrequencyFloat
{
    /// <summary>
    /// Byte1 to Byte4 overlay the four bytes of f in memory order. On a little-endian machine, 1.0f
    /// (0x3F800000) reads Byte1=0x00, Byte2=0x00, Byte3=0x80, Byte4=0x3F.
    /// </summary>
    [FieldOffset(0)]
    public byte Byte1;
    [FieldOffset(1)]
    public byte Byte2;
    [FieldOffset(2)]
    public byte Byte3;
    [FieldOffset(3)]
    public byte Byte4;
    /// <summary>
    /// Writing f and reading the bytes, or the reverse, converts between a float and its raw bytes
    /// without arithmetic.
    /// </summary>
    [FieldOffset(0)]
    public float f;
}
