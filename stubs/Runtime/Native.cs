// Stand-in for the host runtime: the members of its native objects and strings. Every object is
// an unmanaged block of the struct's declared Size, reached only by pointer; members read and
// write at fixed offsets inside the block (the partial structs get no instance fields).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ATL;

/// <summary>
/// Native string helpers. A string is a block [int refcount][int length][UTF-16 chars][NUL];
/// a NativeHandle holds the block's address (0 = none, read as the empty string).
/// </summary>
internal static unsafe class Module1
{
    static readonly char* empty = (char*)Marshal.AllocHGlobal(2);

    static Module1() { *empty = '\0'; }

    internal static char* Empty { get { return empty; } }

    /// <summary>Copies source into target: refcount+1, and releases target's old string.</summary>
    public static void CopyHandle(NativeHandle* target, NativeHandle* source)
    {
        long s = *(long*)source;
        if (s != 0) Interlocked.Increment(ref *(int*)s);
        long old = *(long*)target;
        *(long*)target = s;
        Free(old);
    }

    /// <summary>Releases target: refcount-1, freed at 0.</summary>
    public static void ReleaseHandle(NativeHandle* target)
    {
        long old = *(long*)target;
        *(long*)target = 0;
        Free(old);
    }

    static void Free(long p)
    {
        if (p != 0 && Interlocked.Decrement(ref *(int*)p) == 0) Marshal.FreeHGlobal((IntPtr)p);
    }

    /// <summary>Makes a new native string (refcount 1) of s and puts it into target.</summary>
    internal static void Set(NativeHandle* target, string s)
    {
        s = s ?? "";
        byte* b = (byte*)Marshal.AllocHGlobal(8 + 2 * (s.Length + 1));
        *(int*)b = 1;
        *(int*)(b + 4) = s.Length;
        char* c = (char*)(b + 8);
        for (int i = 0; i < s.Length; i++) c[i] = s[i];
        c[s.Length] = '\0';
        long old = *(long*)target;
        *(long*)target = (long)b;
        Free(old);
    }

    internal static string Str(NativeHandle h) { return new string(h.Data); }

    internal static T* At<T>(void* block, int offset) where T : unmanaged { return (T*)((byte*)block + offset); }

    internal static NativeHandle* H(void* block, int offset) { return (NativeHandle*)((byte*)block + offset); }

    /// <summary>A zeroed block of size bytes whose handles at handleOffsets hold empty strings.</summary>
    internal static byte* Alloc(int size, int[] handleOffsets)
    {
        byte* b = (byte*)Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) b[i] = 0;
        foreach (int o in handleOffsets) Set(H(b, o), "");
        return b;
    }

    /// <summary>Releases the block's handles and frees it.</summary>
    internal static void FreeBlock(void* b, int[] handleOffsets)
    {
        foreach (int o in handleOffsets) ReleaseHandle(H(b, o));
        Marshal.FreeHGlobal((IntPtr)b);
    }
}

namespace ATL
{
    internal unsafe partial struct NativeHandle
    {
        /// <summary>The string's characters, NUL-terminated; never null.</summary>
        public char* Data { get { return handle == 0 ? Module1.Empty : (char*)(handle + 8); } }
    }
}

/// <summary>Project: name at 0.</summary>
internal unsafe partial struct CProjektRT
{
    internal const int oName = 0;
    internal static readonly int[] Handles = { oName };
    byte* B { get { fixed (CProjektRT* p = &this) return (byte*)p; } }
    internal NativeHandle Name { get { return *Module1.H(B, oName); } }
}

/// <summary>Runtime variable: id, static part, unit, current value (text), timestamp, status.</summary>
public unsafe partial struct CVariableRT
{
    internal const int oId = 0, oBase = 8, oUnit = 16, oValue = 24, oTime = 32, oStatus = 40;
    internal static readonly int[] Handles = { oUnit, oValue };
    byte* B { get { fixed (CVariableRT* p = &this) return (byte*)p; } }
    internal int AID { get { return *Module1.At<int>(B, oId); } }
    internal CVariableBase* m_pcVariable { get { return *(CVariableBase**)(B + oBase); } }
    internal NativeHandle GetUnitSymbol() { return *Module1.H(B, oUnit); }
    internal NativeHandle Value { get { return *Module1.H(B, oValue); } }
    internal long Timestamp { get { return *Module1.At<long>(B, oTime); } }
    internal long Status { get { return *Module1.At<long>(B, oStatus); } }
}

/// <summary>Static variable part: name, parameters, identification, range, type.</summary>
internal unsafe partial struct CVariableBase
{
    internal const int oName = 0, oPar = 8, oIdent = 16, oMin = 24, oMax = 32, oType = 40;
    internal static readonly int[] Handles = { oName, oIdent };
    byte* B { get { fixed (CVariableBase* p = &this) return (byte*)p; } }
    internal char* Get_Name() { return Module1.H(B, oName)->Data; }
    internal CVarPar* PointerPoi() { return *(CVarPar**)(B + oPar); }
    internal NativeHandle Identification { get { return *Module1.H(B, oIdent); } }
    internal double Minimum { get { return *Module1.At<double>(B, oMin); } }
    internal double Maximum { get { return *Module1.At<double>(B, oMax); } }
    /// <summary>1 int, 2 double, 3 bool, 4 string.</summary>
    internal int Type { get { return *Module1.At<int>(B, oType); } }
}

internal unsafe partial struct CVarPar
{
    internal const int oLabel = 0;
    internal static readonly int[] Handles = { oLabel };
    byte* B { get { fixed (CVarPar* p = &this) return (byte*)p; } }
    internal NativeHandle GetResourceLabel() { return *Module1.H(B, oLabel); }
}

/// <summary>Equipment models and groups share this prefix: id (guid) at 0, name at 8.</summary>
internal unsafe partial struct CSystemModelGroupList
{
    internal const int oId = 0, oName = 8;
    internal static readonly int[] Handles = { oId, oName };
    internal static NativeHandle MKS(CSystemModelGroupList* p) { return *Module1.H(p, oId); }
    internal static NativeHandle GetName(CSystemModelGroupList* p) { return *Module1.H(p, oName); }
}

internal unsafe partial struct CSystemModel { }

internal unsafe partial struct CSystemModelGroup { }

/// <summary>Alarm group or alarm class.</summary>
internal unsafe partial struct CGruppe
{
    internal const int oNumber = 0, oName = 8, oDescription = 16;
    internal static readonly int[] Handles = { oName, oDescription };
    byte* B { get { fixed (CGruppe* p = &this) return (byte*)p; } }
    internal int Number { get { return *Module1.At<int>(B, oNumber); } }
    internal NativeHandle Name { get { return *Module1.H(B, oName); } }
    internal NativeHandle Description { get { return *Module1.H(B, oDescription); } }
}

/// <summary>Alarm entry; times in ms since the Unix epoch (UTC), 0 = not yet.</summary>
internal unsafe partial struct CAlarm
{
    internal const int oId = 0, oVariableId = 4, oAlarmStatus = 8, oReceived = 16, oCleared = 24,
        oAcknowledged = 32, oValue = 40, oVariableStatus = 48, oGroup = 56, oClass = 60,
        oReactivateTime = 64, oReactivateNumber = 72, oCookie = 76, oReactivateStatus = 80,
        oDeleted = 88, oText = 96, oUser = 104, oComment = 112, oComputer = 120;
    internal static readonly int[] Handles = { oText, oUser, oComment, oComputer };
    byte* B { get { fixed (CAlarm* p = &this) return (byte*)p; } }
    internal int Id { get { return *Module1.At<int>(B, oId); } }
    internal long AlarmStatus { get { return *Module1.At<long>(B, oAlarmStatus); } }
    internal long TimeReceived { get { return *Module1.At<long>(B, oReceived); } }
    internal long TimeCleared { get { return *Module1.At<long>(B, oCleared); } }
    internal long TimeAcknowledged { get { return *Module1.At<long>(B, oAcknowledged); } }
    internal int VariableId { get { return *Module1.At<int>(B, oVariableId); } }
    internal double Value { get { return *Module1.At<double>(B, oValue); } }
    internal long VariableStatus { get { return *Module1.At<long>(B, oVariableStatus); } }
    internal int AlarmGroup { get { return *Module1.At<int>(B, oGroup); } }
    internal int AlarmClass { get { return *Module1.At<int>(B, oClass); } }
    internal long ReactivateTime { get { return *Module1.At<long>(B, oReactivateTime); } }
    internal int ReactivateNumber { get { return *Module1.At<int>(B, oReactivateNumber); } }
    internal long ReactivateStatus { get { return *Module1.At<long>(B, oReactivateStatus); } }
    internal bool Deleted { get { return *Module1.At<byte>(B, oDeleted) != 0; } }
    internal int Cookie { get { return *Module1.At<int>(B, oCookie); } }
    internal NativeHandle Text { get { return *Module1.H(B, oText); } }
    internal NativeHandle UserId { get { return *Module1.H(B, oUser); } }
    internal NativeHandle Comment { get { return *Module1.H(B, oComment); } }
    internal NativeHandle ComputerName { get { return *Module1.H(B, oComputer); } }
}

/// <summary>Event (chronological event list entry).</summary>
internal unsafe partial struct CEintrag
{
    internal const int oId = 0, oVariableId = 4, oReceived = 8, oValue = 16, oVariableStatus = 24,
        oGroup = 32, oClass = 36, oText = 40, oUser = 48, oComment = 56, oComputer = 64, oCookie = 72;
    internal static readonly int[] Handles = { oText, oUser, oComment, oComputer };
    byte* B { get { fixed (CEintrag* p = &this) return (byte*)p; } }
    internal int Id { get { return *Module1.At<int>(B, oId); } }
    internal long TimeReceived { get { return *Module1.At<long>(B, oReceived); } }
    internal int VariableId { get { return *Module1.At<int>(B, oVariableId); } }
    internal double Value { get { return *Module1.At<double>(B, oValue); } }
    internal long VariableStatus { get { return *Module1.At<long>(B, oVariableStatus); } }
    internal int AlarmGroup { get { return *Module1.At<int>(B, oGroup); } }
    internal int AlarmClass { get { return *Module1.At<int>(B, oClass); } }
    internal int Cookie { get { return *Module1.At<int>(B, oCookie); } }
    internal NativeHandle Text { get { return *Module1.H(B, oText); } }
    internal NativeHandle UserId { get { return *Module1.H(B, oUser); } }
    internal NativeHandle Comment { get { return *Module1.H(B, oComment); } }
    internal NativeHandle ComputerName { get { return *Module1.H(B, oComputer); } }
}

/// <summary>Connection: the callback parameter (a GCHandle IntPtr) at 0.</summary>
internal unsafe partial struct CVerbindung
{
    internal const int oParam = 0;
    internal static readonly int[] Handles = { };
    byte* B { get { fixed (CVerbindung* p = &this) return (byte*)p; } }
    internal IntPtr CallbackParam { get { return *Module1.At<IntPtr>(B, oParam); } }
}
