using System.Runtime.InteropServices;

namespace uci.Model.unit
{
    /// <summary>
    /// SI prefix of a value, one step per factor of the base; None prints no prefix.
    /// </summary>
    public enum Scale
    {
        p = -4, n, u, m, None, K, M, G
    }

    /// <summary>
    /// Type is the code that UCIInterop.GetUnitTypeName names; Scale holds a Scale value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Unit
    {
        public byte Type;
        public sbyte Scale;
    }
}
