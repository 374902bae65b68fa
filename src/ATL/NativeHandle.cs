/*
 * Holds one 8-byte native handle in sequential layout; copying and releasing it are handed to
 * Module1's CopyHandle and ReleaseHandle.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace ATL
{
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=8)]
internal unsafe partial struct NativeHandle
{
#pragma warning disable 0169
    /// <summary>
    /// Only storage of the struct; no managed code reads it.
    /// </summary>
    private long handle;
#pragma warning restore 0169
    [SpecialName]
    public static void Copy(NativeHandle* target, NativeHandle* source)
    {
        Module1.CopyHandle(target, source);
    }

    [SpecialName]
    public static void Release(NativeHandle* target)
    {
        Module1.ReleaseHandle(target);
    }

}

}
