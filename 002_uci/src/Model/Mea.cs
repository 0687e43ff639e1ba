using System.Runtime.InteropServices;

namespace uci.Model.mea
{
    /// <summary>
    /// One 8-byte record of the "mea:all?;" reply; the 400-byte reply holds 50 of them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MeaValue
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool IsExist;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsValid;
        public float Value;
        public uci.Model.unit.Unit Unit;
    }

    /// <summary>
    /// Value j names slot j of the "mea:all?;" reply.
    /// </summary>
    public enum MeaParam
    {
        Max, Min, PkPk, Mean, Rms, Period, Freq
    }
}
