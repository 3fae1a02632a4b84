/*
 * Opaque 48-byte value type reserving native-sized storage for interop.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 48), NativeCppClass]
internal struct _NETRESOURCEW
{
    /// <summary>
    /// Sole long field forces eight-byte alignment.
    /// </summary>
    private long alignment;
}
