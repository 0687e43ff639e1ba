/*
 * Declares the entry points of the native uci.dll and a few managed helpers around them. Nearly
 * every call uses StdCall with UTF-16 strings and returns an int status that is negative on
 * failure; alg_UnZipBMP alone is declared Cdecl. QueryAllConnections shows the full marshaling
 * path. It copies a QParams filter into unmanaged memory and attaches it to an RParams carrying
 * the node query command. It then lets the driver fill a node buffer and copies RetCount nodes
 * back into the caller's array.
 */
using System;
using System.Runtime.InteropServices;
using uci.Model;

namespace uci
{
    public class UCIInterop
    {        
        /// <summary>
        /// Sentinel handle meaning no session; Session starts with it and returns to it on Close.
        /// </summary>
        public static readonly uint InvalidSession = 0xffffffff;
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int uciNotify(ref UCIMSG _msg);

        [DllImport("uci.dll", EntryPoint = "uci_Open", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int Open(string _name, out uint _session, uint _timeOut);

        //query
        [DllImport("uci.dll", EntryPoint = "uci_Query", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private extern static int Query(ref RParams _params, IntPtr _data, uint _cnt);

        /// <summary>
        /// [In, Out] copies the node array to the native side and back again, and _node_count tells
        /// the driver how many entries it may fill.
        /// </summary>
        [DllImport("uci.dll", EntryPoint = "uci_QueryNodesX", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int QueryNodesX(string _msg,
            [In, Out] Node[] _nodes, int _node_count, uint _timeout);

        [DllImport("uci.dll", EntryPoint = "uci_QueryCOMPort", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int QueryCOMPort([In, Out] COMPort[] _nodes, int _node_count);

        //io op
        [DllImport("uci.dll", EntryPoint = "uci_Write", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int Write(uint _session, ref WParams _params, byte[] _data, uint _len);

        [DllImport("uci.dll", EntryPoint = "uci_WriteX", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int WriteX(uint _session, string _msg, uint _timeout, byte[] _data, uint _len);

        [DllImport("uci.dll", EntryPoint = "uci_SendCommand", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int SendCommand(uint _session, ref CommandParams _params);

        [DllImport("uci.dll", EntryPoint = "uci_Read", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public extern static int Read(uint _session, ref RParams _info, byte[] _data, uint _dataLen);

        [DllImport("uci.dll", EntryPoint = "uci_ReadX", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int ReadX(uint _session, string _msg, uint _timeout,
            byte[] _data, uint _dataLen);

        [DllImport("uci.dll", EntryPoint = "uci_Close", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int Close(uint _session);

        //advance io
        [DllImport("uci.dll", EntryPoint = "uci_WriteFromFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int WriteFromFile(uint _session, ref WFileParams _info);

        [DllImport("uci.dll", EntryPoint = "uci_WriteFromFileX", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int WriteFromFileX(uint _session, string _msg, string _filePath, uint _timeout);

        [DllImport("uci.dll", EntryPoint = "uci_ReadToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int ReadToFile(uint _session, ref RFileParams _info);

        [DllImport("uci.dll", EntryPoint = "uci_SetAttribute", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static int SetAttribute(uint _sesn, string _msg, byte[] _obj, uint _objSize);

        /// <summary>
        /// The caller must keep the passed delegate referenced for as long as notifications can
        /// arrive, since the native function pointer does not keep it alive.
        /// </summary>
        [DllImport("uci.dll", EntryPoint = "uci_SetNotify", CallingConvention = CallingConvention.StdCall)]
        extern public static int SetNotify(Delegate _notify);

        //misc
        [DllImport("uci.dll", EntryPoint = "uci_GetLastError", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern private static IntPtr LastError();

        [DllImport("uci.dll", EntryPoint = "uci_UnitFindTypeName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern private static IntPtr FindUnitTypeName(char _code);

        [DllImport("uci.dll", EntryPoint = "uci_UnitRefresh", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern private static UValue _UnitRefresh(double _value, char _unit_code, double _scale);

        [DllImport("uci.dll", EntryPoint = "uci_UnitConvertTo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static double UnitConvertTo(double _cur_value, int _cur_unit, int _des_unit, double _scale);

        [DllImport("uci.dll", EntryPoint = "uci_ExInstance", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        extern public static void ExInstance();

        /// <summary>
        /// 错误信息字符串
        /// </summary>
        public static string GetLastError()
        {
           // Copies the native UTF-16 text into a managed string; a zero pointer yields null.
           return Marshal.PtrToStringUni(LastError());
        }

        /// <summary>
        /// The Scale value is sent as a single UTF-16 code unit, and the 64-bit unit in the
        /// returned UValue is cast back to Scale.
        /// </summary>
        public static PhyValue UnitRefresh(double _value, Model.unit.Scale _unit_code, double _scale) {          
            var vv = _UnitRefresh(_value, (char)_unit_code, _scale);
            PhyValue py = new PhyValue();
            py.Value = vv.Value;
            py.Unit = (uci.Model.unit.Scale)vv.Unit;
            return py;
        }

        /// <summary>
        /// 获取模型单位字符串
        /// </summary>
        public static string GetUnitTypeName(char _code)
        {
            return Marshal.PtrToStringUni(FindUnitTypeName(_code));
        }

        /// <summary>
        /// Shift binds tighter than OR, so pid fills the upper 16 bits and vid the lower: pid
        /// 0x1234 with vid 0x5678 gives 0x12345678. A pid of 0x8000 or more sets the sign bit and
        /// yields a negative int.
        /// </summary>
        public static int CvtPVID(ushort pid,ushort vid)
        {
            return pid << 16 | vid;
        }

        /// <summary>
        /// Only negative values are failures; a positive return still counts as success.
        /// </summary>
        public static bool UCIError(int r)
        {
            return r < 0;
        }

        public static bool UCISuccess(int r)
        {
            return !UCIError(r);
        }

        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="_src">压缩内存;每个元素，前三个字节为像素，最后一个字节为位置;内存大小8xn+12</param>
        /// <param name="_src_size">源内存大小</param>
        /// <param name="_dst">解压到像素点内存空间</param>
        /// <param name="_dst_size">目标像素内存大小,建议62368字节</param>
        /// <returns>负数错误,0成功</returns>
        [DllImport("uci.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static int alg_UnCompressPixels(uint[] _src, uint _src_size, uint[] _dst, uint _dst_size);

        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="_src">压缩内存;8xn+12</param>
        /// <param name="_src_size">源内存大小</param>
        /// <param name="_dst">解压到像素点内存空间</param>
        /// <param name="_dst_size">目标像素内存大小,建议62368字节</param>
        /// <returns>负数错误,0成功</returns>
        [DllImport("uci.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static int alg_UnCompressPixels_Bytes(byte[] _src, uint _src_size, byte[] _dst, uint _dst_size);

        [DllImport("uci.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static int alg_UnCompressPixels_25(byte[] _src, uint _srcLen, byte[] _des, uint _desLen);


        /// <summary>
        /// These values, like those of E_UNZIP_STATUS, lie outside the UciStatus range of -1140 to
        /// -1000, so they are checked against their own enum.
        /// </summary>
        public enum UnZipError
        {
            UNZIP_ARGS_INVALID = -100,
            UNZIP_DES_MEMORY_NOT_ENOUGH = -99,
        }

        /// <summary>
        /// 解压缩1000A波形
        /// </summary>
        /// <param name="_src">压缩内存</param>
        /// <param name="_srcLen">压缩内存长度</param>
        /// <param name="_des">解压后数据内存,单个为2字节数据</param>
        /// <param name="_width">xy波形点数</param>
        /// <param name="_height">xy-z波形点数</param>
        [DllImport("uci.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static int alg_UnCompressPixels_1000A(byte[] _src, uint _srcLen, byte[] _des, int _width,int _height);


        /// <summary>
        /// 解压屏幕数据
        /// </summary>
        /// <param name="_src">解压缩后的内存指针</param>
        /// <param name="_srcLen">压缩内存大小</param>
        /// <param name="_des">屏幕内存指针</param>
        /// <param name="_desLen">屏幕内存长度</param>
        /// <returns>小于0错误 0成功 大于0源数据无</returns>
        [DllImport("uci.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int alg_UnZipBMP(byte[] _src, uint _srcLen, byte[] _des, uint _desLen);

        public enum E_UNZIP_STATUS
        {
            INVALID_ARGS = -10,
            OUT_OF_MEMORY = -9,
            INVALID_WND = -8,
            ZIP_FILE_FORMAT_ERROR = -7,
            UNZIP_DATA_ERROR = -6,
        };

        /// <summary>
        /// n must hold at least one element because the node size is taken from n[0]. The output
        /// buffer is n.Length times that size, for example 7900 bytes for ten 790-byte nodes.
        /// </summary>
        public static int QueryAllConnections(ref QParams param, Node[] n, ref uint readCnt, int timeOut = 5000)
        {
            if(n == null || n.Length ==0)
            {
                return (int)UciStatus.Args_Invalid;
            }
            int ret = 0;
            try
            {
                // The filter is boxed and copied into unmanaged memory for the driver to read
                // through op.Data; the PVIDs pointer inside is copied as an address only.
                Pointer p_param = new Pointer(param, true);
                RParams op = new RParams();
                op.CMDString = "[nodes?];";
                op.TimeOut = (uint)timeOut;
                op.RetCount = 0;
                op.DataSize = (uint)p_param.Size;
                op.Data = p_param.Ptr;
                int size_node = Marshal.SizeOf(n[0]);
                Pointer p_retNode = new Pointer(size_node * n.Length);
                // Query sees only the buffer's byte size, not an element count; the number of
                // nodes written comes back in op.RetCount.
                ret = Query(ref op, p_retNode.Ptr, (uint)p_retNode.Size);
                if (UCIError(ret))
                    return ret;

                if (ret >= 0)
                {
                    readCnt = op.RetCount;
                    IntPtr ptrNode = p_retNode.Ptr;
                    // Stops at the smaller of RetCount and the array length, so a count above
                    // n.Length copies only n.Length nodes, while readCnt still holds the reported
                    // count.
                    for (int i = 0; i < readCnt && i < n.Length; i++)
                    {
                        n[i]  = (Node)Marshal.PtrToStructure(ptrNode, typeof(Node));
                        ptrNode = IntPtr.Add(ptrNode, size_node);
                    }
                }
                // Both blocks are freed by their finalizers, so they must live until here.
                GC.KeepAlive(p_param);
                GC.KeepAlive(p_retNode);
            }
            catch (Exception)
            {
                ret = (int)UciStatus.UCI_ERR;
            }
            
            // An exception gives UCI_ERR; readCnt may then be left unchanged.
            return ret;
        }
    }
}
