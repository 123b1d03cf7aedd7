/*
 * Defines fixed binary layouts that interop marshalling maps byte for byte onto event records,
 * plus enums that give meaning to their code fields. Every struct uses Pack = 1, so fields sit
 * back to back with no alignment padding, and each offset is a running sum of the field sizes
 * before it. A UcPacket is a UcPacketHeader followed by a UcPacketPayload, and the payload ends
 * with an inline UcEventInfo. The four NBIoT event enums use identical names and values from 0 to
 * 0xC.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveTia.IO.Packet
{

    [StructLayout(LayoutKind.Sequential, Size = 12, Pack = 1)]
    public struct UcPacket
    {
        public UcPacketHeader header;
        public UcPacketPayload payload;
    }
    /// <summary>
    /// The header takes 12 bytes, which matches its declared Size: Length takes 2, MessageId takes
    /// 2 and TimeStamp takes 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12, Pack = 1)]
    public struct UcPacketHeader
    {
        //整个message的长度
        public ushort Length;
        public ushort MessageId;
        //unix时间戳
        public Int64 TimeStamp;
    }
    /// <summary>
    /// The payload takes 48 bytes. The first three single bytes sit at offsets 0 to 2, BeginTime at
    /// 3, EndTime at 11, IsSuccess at 19, Mcc at 20, MSIN at 24, EventCode at 28, TaskId at 30,
    /// ThreadId at 32, and the 14-byte EventInfo at 34.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UcPacketPayload
    {
        public byte SubId;
        public byte EventType;
        public byte Version;
        public Int64 BeginTime;
        public Int64 EndTime;
        public byte IsSuccess;
        public uint Mcc;
        public uint MSIN;
        public ushort EventCode;
 
        public ushort TaskId;
        public ushort ThreadId;
        public UcEventInfo EventInfo;
    }
    /// <summary>
    /// Takes 14 bytes: three 4-byte counters followed by the 2-byte ExtMsgLen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UcEventInfo
    {
        public UInt32 Speed;
        public UInt32 Delay;
        public UInt32 DataSize;
        public ushort ExtMsgLen;
       
    }
    public enum NBIoTUDPUploadEvent : int
    {
        Default = 0, 
        TestStart = 0x1,
        Connect = 0x2,
        ConnectSuccess= 0x3,
        ConnectFailure = 0x4,
        LoginSuccess = 0x5,
        LoginFailure = 0x6,
        Firstmsg = 0x7,
        Lastmsg = 0x8,
        Drop = 0x9,
        Disconnect = 0xA,
        TestEnd = 0xB,
        AppFrame = 0xC,
    }

    public enum NBIoTUDPDownloadEvent : int
    {
        Default = 0,
        TestStart = 0x1,
        Connect = 0x2,
        ConnectSuccess = 0x3,
        ConnectFailure = 0x4,
        LoginSuccess = 0x5,
        LoginFailure = 0x6,
        Firstmsg = 0x7,
        Lastmsg = 0x8,
        Drop = 0x9,
        Disconnect = 0xA,
        TestEnd = 0xB,
        AppFrame = 0xC,
    }

    public enum NBIoTTCPUploadEvent : int
    {
        Default = 0,
        TestStart = 0x1,
        Connect = 0x2,
        ConnectSuccess = 0x3,
        ConnectFailure = 0x4,
        LoginSuccess = 0x5,
        LoginFailure = 0x6,
        Firstmsg = 0x7,
        Lastmsg = 0x8,
        Drop = 0x9,
        Disconnect = 0xA,
        TestEnd = 0xB,
        AppFrame = 0xC,
    }

    public enum NBIoTTCPDownloadEvent : int
    {
        Default = 0,
        TestStart = 0x1,
        Connect = 0x2,
        ConnectSuccess = 0x3,
        ConnectFailure = 0x4,
        LoginSuccess = 0x5,
        LoginFailure = 0x6,
        Firstmsg = 0x7,
        Lastmsg = 0x8,
        Drop = 0x9,
        Disconnect = 0xA,
        TestEnd = 0xB,
        AppFrame = 0xC,
    }

    //EventInfo
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CuLableFrame
    {
      
        /// <summary>
        /// The whole frame is this single 2-byte field.
        /// </summary>
        public UInt16 LableCode;
    }

    //EventInfo
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CuEventFrame
    {

        //事件代码
        public UInt16 EventCode;
        //事件信息
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] EventInfo;
    }

    public enum EcpRecordType : int
    {
        DongleInfo = 0x1
    };

    public enum EcpDeviceType : byte
    {
        PC = 0x1,
        APP = 0x2
    };
    /// <summary>
    /// ECP加密狗日志信息
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EcpDongleInfo
    {
        /// <summary>
        /// The record marshals to 617 bytes: 8 for LogTime, 1 for DeviceType, 96 for the three
        /// 32-byte arrays and 512 for FileName.
        /// </summary>
        public Int64 LogTime;
        /// <summary>
        /// Takes one byte in the layout because EcpDeviceType is declared with a byte base type.
        /// </summary>
        public EcpDeviceType DeviceType;

        /// <summary>
        /// 软件版本号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] SoftVer;

        /// <summary>
        /// 加密狗KeyId
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] KeyId;

        /// <summary>
        /// 加密狗物理地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhyAddr;

        /// <summary>
        /// 最新Dll文件名
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] FileName;
    }
}
