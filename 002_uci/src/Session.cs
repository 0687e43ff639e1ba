/*
 * Wraps one native session handle: Open obtains it, the Write and Read overloads send command
 * strings with optional binary payloads, and Close releases it. Values become bytes through
 * BitConverter or the struct marshaler before writing. Bytes that are read are converted back only
 * when the native status is not negative. After a successful OpenRemote, IsExChagned routes every
 * later write and read through MakeRemoteString's wrapped form, so OpenRemote must come after Open
 * and before the commands meant for the remote address.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace uci
{
    [Serializable]
    public class Session
    {
        /// <summary>
        /// Counts only sessions built with is_count_instance true; changed with Interlocked, since the
        /// finalizer thread decrements it while other threads build sessions.
        /// </summary>
        static int _instanceCount = 0;
        
        /// <summary>
        /// Starts as the InvalidSession sentinel; Close resets it, and OpenRemote and Write refuse
        /// to run while it holds that value.
        /// </summary>
        uint _Session = UCIInterop.InvalidSession;

        public uint SessionID { get{ return _Session;} }

        public string Addr
        {
            get;set;
        }

        public bool IsOpened
        {
            get;
            set;
        }

        public bool IsExChagned//当前连接，是否存在端口交换
        {
            get;
            set;
        }

        bool _is_auto_release_instance = true;

        enum ERemoteType
        {
            OPEN, WRITE, READ
        }

        /// <summary>
        /// A counted session joins the shared count, and when the last counted session is finalized
        /// the native ExInstance is called. Sessions built with the default false never trigger it.
        /// </summary>
        public Session(bool is_count_instance = false)
        {
            _is_auto_release_instance = is_count_instance;
            if (_is_auto_release_instance)
            {
                Interlocked.Increment(ref _instanceCount);
            }
            IsExChagned = false;
        }

        /// <summary>
        /// Runs on the finalizer thread, so a session still open at that point is closed natively
        /// from there.
        /// </summary>
        ~Session()
        {
            Close();
            if (_is_auto_release_instance)
            {
                if (Interlocked.Decrement(ref _instanceCount) == 0)
                {
                    UCIInterop.ExInstance();
                }
            }
            IsExChagned = false;
        }

        /// <summary>
        /// Returns the native status; Addr is set only on success, and a failed open leaves
        /// IsOpened false. A handle that is still open is closed first.
        /// </summary>
        public int Open(string addr, uint timeout = 3000)
        {
            Close();
            // The handle comes back through the out parameter straight into _Session; only a
            // non-negative status marks it opened.
            int s = UCIInterop.Open(addr, out _Session, timeout);
            IsOpened = UCIInterop.UCISuccess(s);
            if (IsOpened)
            {
                Addr = addr;
            }
            return s;
        }

        /// <summary>
        /// Sends an open request for addr over the existing session; for example, addr "x" with
        /// 3000 ms becomes "&gt;&gt;open&lt;x&gt;[t:3000]". A non-negative result turns IsExChagned
        /// on so later writes and reads are wrapped, and a failure turns it off.
        /// </summary>
        public int OpenRemote(string addr, uint timeout = 3000)
        {
            if (_Session == UCIInterop.InvalidSession)
            {
                return (int)UciStatus.Invalid_Session;
            }
            WParams args=new WParams();
            args.CMDString = MakeRemoteString(addr, ERemoteType.OPEN, timeout);
            args.RetCount = 0;
            args.TimeOut = timeout;
            int ret = UCIInterop.Write(_Session, ref args, null, 0);
            IsExChagned = ret >= 0;
            return ret;
        }

        public void Close()
        {
            if (IsOpened && _Session != UCIInterop.InvalidSession)
            {
                UCIInterop.Close(_Session);
                _Session = UCIInterop.InvalidSession;
                IsOpened = false;
                IsExChagned = false;
            }
        }

        public string GetLastError()
        {
            return UCIInterop.GetLastError();
        }

        /// <summary>
        /// data must not be null, since its length is sent as the payload size.
        /// </summary>
        public int Write(string msg, byte[] data, uint timeout = 1000)
        {
            if (_Session == UCIInterop.InvalidSession)
            {
                return (int)UciStatus.Invalid_Session;
            }
            WParams args = new WParams();
            args.CMDString = MakeRemoteString(msg, ERemoteType.WRITE, timeout);
            args.RetCount = 0;
            args.TimeOut = timeout;
            return UCIInterop.Write(_Session, ref args, data, (uint)data.Length);
        }

        public  int Write(string msg,uint timeout=1000)
        {
			if (_Session == UCIInterop.InvalidSession)
            {
                return (int)UciStatus.Invalid_Session;
            }
            WParams args = new WParams();
            args.CMDString = MakeRemoteString(msg, ERemoteType.WRITE, timeout);
            args.RetCount = 0;
            args.TimeOut = timeout;
            return UCIInterop.Write(_Session, ref args, null, 0);
        }

        /// <summary>
        /// BitConverter uses the machine byte order, so on a little-endian host the short 1 goes
        /// out as bytes 01 00.
        /// </summary>
        public int Write(string msg, short v, uint timeout = 1000)
        {
            return Write(msg, BitConverter.GetBytes(v), timeout);
        }

        public int Write(string msg, double v, uint timeout = 1000)
        {
            return Write(msg, BitConverter.GetBytes(v), timeout);
        }

        public int Write(string msg, int v, uint timeout = 1000)
        {
            return Write(msg, BitConverter.GetBytes(v), timeout);
        }

        /// <summary>
        /// Sends the marshaled layout from Utility.StructToBytes, so the Pack setting and field
        /// order of T decide the bytes.
        /// </summary>
        public int Write<T>(string msg,T v,uint timeout=1000)
            where T:struct
        {
            return Write(msg, Utility.StructToBytes(v),timeout);
        }

        /// <summary>
        /// The buffer length is both the size given to the driver and, in remote mode, the len
        /// field: Read("X", out double) after OpenRemote sends
        /// "&gt;&gt;rmsg&lt;X&gt;[t:1000][len:8]".
        /// </summary>
        public int Read(string msg,byte[] data, uint timeout = 1000)
        {
            RParams args = new RParams();
            args.CMDString = MakeRemoteString(msg, ERemoteType.READ, timeout, data.Length);
            args.Data = IntPtr.Zero;
            args.DataSize = 0;
            args.RetCount = 0;
            args.TimeOut = timeout;

            return UCIInterop.Read(_Session, ref args, data,(uint)data.Length);
        }

        /// <summary>
        /// The buffer is sized by the marshaled size of a double, 8 bytes; on a failed read v stays
        /// 0 and the status is returned unchanged.
        /// </summary>
        public int Read(string msg, out double v, uint timeout = 1000)
        {
            v = 0;
            byte[] bv = new byte[Marshal.SizeOf(v)];
            int r=Read(msg, bv, timeout);
            if (UCIInterop.UCISuccess(r))
            {
                v = BitConverter.ToDouble(bv, 0);
            }
            return r;
        }

        public int Read(string msg, out int v, uint timeout = 1000)
        {
            v = 0;
            byte[] bv = new byte[Marshal.SizeOf(v)];
            int r = Read(msg, bv, timeout);
            if (UCIInterop.UCISuccess(r))
            {
                v = BitConverter.ToInt32(bv, 0);
            }
            return r;
        }

        public int Read(string msg, out short v, uint timeout = 1000)
        {
            v = 0;
            byte[] bv = new byte[Marshal.SizeOf(v)];
            int r = Read(msg, bv, timeout);
            if (UCIInterop.UCISuccess(r))
            {
                v = BitConverter.ToInt16(bv, 0);
            }
            return r;
        }

        /// <summary>
        /// Reads exactly the marshaled size of T, so BytesToStuct always gets enough bytes; obj
        /// stays default(T) on failure.
        /// </summary>
        public int Read<T>(string msg,out T obj,uint timeout=1000)
            where T:struct
        {
            int size = Marshal.SizeOf(typeof(T));
            obj = default(T);
            byte[] bytes = new byte[size];
            int r = Read(msg, bytes, timeout);
            if(Success(r))
            {
                obj = (T)Utility.BytesToStuct(bytes, typeof(T));
            }
            return r;
        }

        /// <summary>
        /// Passes msg as given, without MakeRemoteString, so remote wrapping does not apply to file
        /// transfers.
        /// </summary>
        public int WriteFromFile(string msg, string filePath, uint timeout)
        {
            return UCIInterop.WriteFromFileX(_Session, msg, filePath, timeout);
        }

        public int ReadToFile(ref RFileParams _info)
        {
            return UCIInterop.ReadToFile(_Session, ref _info);
        }

        /// <summary>
        /// Same rule as UCIInterop.UCIError: negative means failure, while zero and positive mean
        /// success.
        /// </summary>
        public static bool Error(int r)
        {
            return r < 0;
        }

        public static bool Success(int r)
        {
            return !Error(r);
        }

        /// <summary>
        /// OPEN is always wrapped. WRITE and READ are wrapped only while IsExChagned is true and
        /// otherwise pass msg through unchanged. dataLen appears only in the READ form.
        /// </summary>
        string MakeRemoteString(string msg, ERemoteType opt,uint timeout,int dataLen=0)
        {
            switch(opt)
            {
                case ERemoteType.OPEN:
                    return String.Format(">>open<{0}>[t:{1}]",msg,timeout);
                case ERemoteType.WRITE:
                    if (!IsExChagned)
                    {
                        return msg;
                    }
                    return String.Format(">>wmsg<{0}>[t:{1}]", msg, timeout);
                case ERemoteType.READ:
                    if(!IsExChagned)
                    {
                        return msg;
                    }
                    return String.Format(">>rmsg<{0}>[t:{1}][len:{2}]",msg,timeout,dataLen);
                default:
                    return msg;
            }
        }
    }
}
