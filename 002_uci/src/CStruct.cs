/*
 * Defines the value types and enums passed to and from the native uci.dll, plus the status codes
 * its calls return. Most structs use Pack=1, so marshaled fields follow one another with no
 * padding. Their field order and inline string sizes must therefore match the native side byte for
 * byte. Session and UCIInterop fill RParams, WParams and QParams to issue calls, and copy Node,
 * UValue and UCIMSG results back.
 */
using System;
using System.Runtime.InteropServices;

namespace uci
{
    /// <summary>
    /// With CharSet.Unicode each ByValTStr field is an inline run of UTF-16 units, 40 bytes for 20
    /// characters, and a longer string is cut so a terminating null still fits. The doubles then
    /// start at offsets 80 and 88, and Flags at 96.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet =CharSet.Unicode, Pack =1)]
    public struct DMFRM
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string MainDisp;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string AuxDisp;

        public double MainValue;
        public double AuxValue;

        public UInt64 Flags;
    }

    /// <summary>
    /// Every code except NoError is negative, so UCIError and Session.Error count them all as
    /// failures, and Session returns them cast to int. Each area counts up from its lowest code:
    /// resources from -1020, connection from -1041, device from -1060, command from -1080,
    /// arguments from -1100, data from -1120 and files from -1140.
    /// </summary>
    public enum UciStatus : long
    {
        NoError = 0,
        UCI_ERR = -1000l,

        //资源
        InitResourceError = -1020,//初始化资源
        Invalid_Session = -1019,                 
        Timeout         = -1018,      //发送了请求指令后超时，可能设备没响应，或者写指令后发送了读请求
        Failed          = -1017,      //有请求没有数据，一般是找不到相关设备\其它各种需要提示错误信息的
        Unsupported     = -1016,      //不支持
        Insufficient_Memory  = -1015, //内存不足
        Busy             = -1014,     //进程正忙
        COMExpection     = -1013,     //串口错误

        //连接
        Unknown = -1041,
        Connect_InvalidAddress  = -1040,
        Connect_NotBuild = -1039,
        Connect_Break    = -1038,
        Connect_Unsupported_COMType = -1037,

        //设备
        Device_NoFound   = -1060,       //找不到设备
        Device_Unsupported = -1059,     //不支持的设备
        Device_QueryFirst = -1058,       //先查询设备列表

        Query_LANNodesFailed = -1057,
        AddrValid_AfterQueryDeviceOper = -1056,  //检验通过查询函数获取的IP号是否有效，不要乱写IP地址来连接到设备

        UDisk_NotFound = -1055, //没有发现U盘
        Key_Locked = -1054,//密码错误，或锁机

        //指令
        CMD_InvalidFormat   = -1080,  //无效的指令格式
        CMD_OnlySupportSingle = -1079, //仅支持单通道查询
        CMD_OnlySupportSingleAttr = -1078, //仅仅指在命令需要单通道数据时，发生并且单属性模式
        CMD_Unsupported     = -1077,  //不支持这个指令，设备不支持
        CMD_SendFailed      = -1076,   //发送失败
        CMD_Invalid_ProtocolFormat = -1075,       //无效的协议格式
        CMD_WriteFileToFlash_Failed = -1074,      //写文件到FLASH失败
        CMD_NoFound_Valid_Reply_Data= -1073,//没有找到有效反馈数据
        CMD_Error_Message = -1072,          //设备反馈错误信息
        CMD_Invalid_Expression           = -1071,        //标识符无效

        //参数
        Args_Invalid        = -1100,          //参数无效
        Args_MemoryTooSmall = -1099,          //可提供的内存太小
        Args_FileNameTooLong= -1098,          //文件名称太长
        Args_DataLenNotMatch= -1097,          //内存太小，或者日期格式不

        //数据
        Data_Overflow          = -1120,     //溢出
        Data_OutRange          = -1119,        //数据超出可表示范围(A/D设计数据格式为12bit有符号数据)
        Data_NotReadEnoughLenth = -1118,      //返回数据不完整，没有读取到足够的数据长度
        Data_ECC_Failed         = -1117,   //ECC校验失败
        Data_Invalid            = -1116,     //无效的数据（主要指数据格式无效）
        Data_Zip_Error          = -1115,      //压缩错误
        Data_UnZip_Error        = -1114,    //解压缩错误

        Data_Transfer_Error     = -1113,        //数据传输错误
        Data_Transfer_Break     = -1112,        //用户打断数据传输

        //文件
        File_AccessDenied = -1140,//访问被拒绝,(读取U盘一般需要管理员权限)
        File_GenericException= -1139,// 未知的文件异常
        File_NotFound       = -1138,// 文件未找到
        File_BadPath        = -1137,// 无效的文件路径
        File_TooManyOpenFiles=-1136,// 打开的文件过多
        File_InvalidFile    = -1135,// 无效的文件名
        File_RemoveCurrentDir=-1134,// 无法移除当前文件夹
        File_DirectoryFull  = -1133,// 打开的文件夹目录太多
        File_BadSeek        = -1132,// 文件移动指针过界
        File_HardIO         = -1131,// 磁盘故障
        File_SharingViolation= -1130,// 共享冲突， 可能已被其他程序打开
        File_LockViolation  = -1129,//  锁定冲突
        File_DiskFull  = -1128,// 磁盘空间不足
        File_EndOfFile = -1127,// 文件结束
        File_SaveToDiskFailed = -1126,//保存到硬盘文件失败

    }

    public enum VSwitch : byte
    {
        OFF,
        ON
    }

	// LED状态
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct LEDStatus
	{
        /// <summary>
        /// Seventeen one-byte switches make a 17-byte struct; fields are marshaled by position, so
        /// reordering these names moves every later state to a different byte.
        /// </summary>
        public VSwitch Noise, //噪声LED状态
               UTILTY, STORGE, RAMP, PULSE, COUNTER, USER, DIGTAL, HARMONIC, DC, TRGGER, //有波形
               CH2, SWAPCH, ARB, CH1, SINE, SQUARE; //CH#， CH^，用户波形，波形类型
            
    };

    public enum USBChangeEvent
    {
        Removed, //拔出
        Attach,  //插入
    }

    /// <summary>
    /// The values are separate bits, so QParams.Type can hold both at once: 17 means LAN and USB.
    /// </summary>
    public enum QueryNodeType
    {
        LAN = 1,
        USB = 16,
    }

    public enum COMType
    {
        USB, LAN, COM
    }

    /// <summary>
    /// Marshals to 790 bytes: Type 4, Name 100, DevType 20, LAN 6, USB 4, UCIAddr 512, SN 100,
    /// Status 4 and IDN 40. QueryAllConnections steps through its node buffer by this size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct Node
    {
        public QueryNodeType    Type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
		public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string DevType;
        public LANDescriptor LAN;
        public USBDescriptor USB;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string UCIAddr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
		public string SN;
		public int Status;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
		public string IDN;
    }

    /// <summary>
    /// Has no layout attribute and is not passed to native code here; UnitRefresh builds it from a
    /// native UValue.
    /// </summary>
    public struct PhyValue
    {
        public double Value;
        public uci.Model.unit.Scale Unit;
    }

    /// <summary>
    /// Stored in one byte; besides channels 0 and 1 it has 100 for both channels and 255 for none,
    /// and all of these fit the one-byte CH slot of ARBFileParam.
    /// </summary>
    public enum SGCHNo : byte
    {
        /// <summary>
        /// Single channel Number 0
        /// </summary>
        CH1 = 0,
        /// <summary>
        /// Single channel Number 1
        /// </summary>
        CH2 = 1,
        /// <summary>
        /// Almost as two same single channels
        /// </summary>
        CHALL = 100,
        /// <summary>
        ///  None channel
        /// </summary>
        CHNONE = 255,
    }

    public enum ARBWriteMode : byte {
        Carrier,
        ModWave,
        Disk
    }

    /// <summary>
    /// Data and ARB share the same two bytes, so a channel and a write mode can travel as one
    /// UInt16. On a little-endian machine CH is the low byte and Mode the high byte: CH2 (1) with
    /// Disk (2) reads as Data 0x0201, which is 513.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 2)]
    public struct FileParams
    {
        [FieldOffset(0)]
        public UInt16 Data;
        [FieldOffset(0)]
        public ARBFileParam ARB;
    }

    /// <summary>
    /// A double and an Int64 exactly fill the declared 16 bytes; UnitRefresh casts Unit to
    /// Model.unit.Scale.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, Size = 16)]
    public struct UValue
    {
        public double Value;
        public Int64 Unit;
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1, Size =2)]
    public struct ARBFileParam
    {
        [FieldOffset(0)]
        public SGCHNo CH;
        [FieldOffset(1)]
        public ARBWriteMode Mode;
    }

    /// <summary>
    /// Fields and Addr overlay the same four bytes, so an address can be seen as four octets or as
    /// one int; on a little-endian machine f1 is the low byte of Addr.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
    public struct u_IPAddr
    {
        [FieldOffset(0)]
        u_Field Fields;
        [FieldOffset(0)]
        int Addr;   
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct u_Field
    {
        public Byte f1, f2, f3, f4;  // network byte order
    };

    public enum EUCIMSG
    {
        CONNECT_CLOSED = 1, /// \param arg0 断开原因\n \param arg1 无
        FILE_TRANSFER = 2,  /// \param arg0 已完成文件字节数\n \param arg1 文件大小
        DEVICE_NOTIFY = 3, /// \param arg0 USB设备事件ID，如果按设备类型划分，需要再次检查USB设备类型\n \param arg1 无
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USBDescriptor
    {
        public ushort PID, VID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LANDescriptor
    {
        public u_IPAddr IP;
        public ushort Port;
    }

    /// <summary>
    /// The command may carry extra input through Data/DataSize (e.g. QParams); the driver sets
    /// RetCount.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct RParams
    {
        /// <summary>
        /// Unlike the ByValTStr fields, a string field here marshals as a pointer to a UTF-16 copy,
        /// not inline; the parameter structs below treat CMDString and FilePath the same way.
        /// </summary>
        public string CMDString;
        /// <summary>
        /// The struct is passed by ref, so the count the driver writes comes back to the caller;
        /// QueryAllConnections reads the number of nodes from it.
        /// </summary>
        public uint RetCount;
        public uint TimeOut;
        public IntPtr Data;
        public uint DataSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WParams
    {
        public string CMDString;
        public uint RetCount;
        public uint TimeOut;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct CommandParams
    {
        public string CMDString;
        public uint TimeOut;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct WFileParams
    {
        public string CMDString;
        public string FilePath;
        public uint TimeOut;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct RFileParams
    {
        public string CMDString;
        public string FilePath;
        public uint TimeOut;
    }

    /// <summary>
    /// Type holds QueryNodeType values as flags; PVIDs points to PVIDCount values made by
    /// UCIInterop.CvtPVID, and an empty list matches every node of those types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct QParams
    {
        /// <summary>
        /// With Pack=1 this marshals to 12 bytes in a 32-bit process and 16 in a 64-bit one: the
        /// enum and the count take 4 bytes each, followed by the pointer.
        /// </summary>
        public QueryNodeType Type;
        public int PVIDCount;
        public IntPtr PVIDs;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct COMPort
    {
        public int Port;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string FriendlyName;
    }

    /// <summary>
    /// Msg is an int-sized enum followed by two 64-bit arguments, 20 bytes in all with Pack=1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UCIMSG
    {
        public EUCIMSG Msg;
        public long Arg0;
        public long Arg1;
    }
}
