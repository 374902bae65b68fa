/*
 * Declares fixed-size opaque value types that give managed code a name, a byte size and an
 * alignment for each native C++ class or Windows structure it handles. Each struct holds a single
 * private long or int field plus an explicit StructLayout Size. The Size sets how many bytes the
 * struct occupies, and the field type sets its alignment, so nothing of the contents can be read
 * from C#. The interop interfaces take several of these types, such as CAlarm, CGruppe and
 * CVariableRT, as raw pointers. NativeCppClass marks each type as unmanaged, and UnsafeValueType
 * flags the types that carry a buffer which might overflow.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;

/// <summary>
/// Size=30 reserves 30 bytes, but the long field covers only the first 8, so the other 22 bytes
/// have no managed name and are reachable only through pointers; the long also gives 8-byte
/// alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=30)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block30
{
	/// <summary>
	/// The field is private and no member reads it, so its only job is to set alignment; the
	/// declared Size, not the field, fixes the length.
	/// </summary>
	private long _data;
}

/// <summary>
/// 32 bytes is a whole multiple of the 8-byte alignment, unlike the odd sizes 30, 33 and 37 around
/// it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=32)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block32
{
	private long _data;
}

/// <summary>
/// Of these 33 bytes, 8 lie under the long and 25 past it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=33)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block33
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=34)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block34
{
	private long _data;
}

/// <summary>
/// Block36 and Record36 both span 36 bytes, but this one aligns to 8 through its long while
/// Record36 aligns to 4 through its int.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=36)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block36
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=37)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block37
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=38)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block38
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=41)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block41
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=50)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block50
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=42)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block42
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=49)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block49
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=51)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block51
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=55)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block55
{
	private long _data;
}

/// <summary>
/// Block98 and Block104 are the largest of the numbered blocks; Block104 matches CLogRec in size
/// but is a separate type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=98)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block98
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=104)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block104
{
	private long _data;
}

/// <summary>
/// The int field gives 4-byte alignment; of the 20 bytes, 4 lie under the field and 16 beyond it,
/// and unlike the Block types there is no UnsafeValueType flag.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=20)]
[NativeCppClass]
internal struct Record20
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=28)]
[NativeCppClass]
internal struct Record28
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=36)]
[NativeCppClass]
internal struct Record36
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=44)]
[NativeCppClass]
internal struct Record44
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=52)]
[NativeCppClass]
internal struct Record52
{
	private int _data;
}

/// <summary>
/// Record12 is the smallest of the Record types: 4 bytes under the int and 8 after it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=12)]
[NativeCppClass]
internal struct Record12
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=92)]
[NativeCppClass]
internal struct Record92
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=100)]
[NativeCppClass]
internal struct Record100
{
	private int _data;
}

/// <summary>
/// A 264-byte block whose contents are opaque to managed code, aligned to 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=264)]
[UnsafeValueType]
[NativeCppClass]
internal struct AFX_MODULE_STATE
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=640)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CAlarm
{
	/// <summary>
	/// Because the struct is partial, every part of it shares this 640-byte layout;
	/// IAlarmContainer.Add receives it only as a CAlarm pointer.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=824)]
[UnsafeValueType]
[NativeCppClass]
internal struct CArchDat
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=200)]
[NativeCppClass]
internal struct CArchivDaten
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=48)]
[NativeCppClass]
internal struct CArchivRecord
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=112)]
[NativeCppClass]
internal struct CArchive
{
	private long _data;
}

/// <summary>
/// Handle40 is a 40-byte, 8-aligned block of its own, the same size as _RTL_CRITICAL_SECTION but
/// not interchangeable with it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=40)]
[NativeCppClass]
internal struct Handle40
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=520)]
[UnsafeValueType]
[NativeCppClass]
internal struct CComplexType
{
	private long _data;
}

/// <summary>
/// Slot56A and Slot56B have the same size and alignment but are separate types, so a pointer to one
/// converts to the other only by an explicit cast.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct Slot56A
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct Slot56B
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=208)]
[NativeCppClass]
internal struct Block208
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=224)]
[NativeCppClass]
internal struct CD_VbaMapStringToOb
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=656)]
[UnsafeValueType]
[NativeCppClass]
internal struct CDlgAlarm
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=384)]
[UnsafeValueType]
[NativeCppClass]
internal struct CDlgAllg
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=16)]
[NativeCppClass]
internal struct CDumpContext
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=600)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CEintrag
{
	/// <summary>
	/// 600 bytes; IEventContainer.Add takes this struct by pointer together with a cookie.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=752)]
[UnsafeValueType]
[NativeCppClass]
internal struct CFilter
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=560)]
[UnsafeValueType]
[NativeCppClass]
internal struct CGrpKlsListe
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=344)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CGruppe
{
	/// <summary>
	/// 344 bytes; IAlarmGroupClassContainer.Add takes a CGruppe pointer together with a string of
	/// group guids.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=200)]
[NativeCppClass]
internal struct CKnlDat
{
	private long _data;
}

/// <summary>
/// A 56-byte outer type with its own nested 24-byte CNode; ListHeader.CNode, ChainHeader.CNode and
/// CObList.CNode share name and size yet are three distinct types.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct ListHeader
{
	private long _data;

	/// <summary>
	/// Refer to the node as ListHeader.CNode, since each outer struct has its own CNode type.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size=24)]
	[NativeCppClass]
	internal struct CNode
	{
		private long _data;
	}
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct Block56
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct ChainHeader
{
	private long _data;

	[StructLayout(LayoutKind.Sequential, Size=24)]
	[NativeCppClass]
	internal struct CNode
	{
		private long _data;
	}
}

[StructLayout(LayoutKind.Sequential, Size=32)]
[NativeCppClass]
internal struct CLogField
{
	private long _data;
}

/// <summary>
/// 104 bytes; IAuditTrailContainer.Add receives records of this type as CLogRec pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=104)]
[NativeCppClass]
internal struct CLogRec
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=136)]
[UnsafeValueType]
[NativeCppClass]
internal struct CLogSink
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct CObList
{
	private long _data;

	[StructLayout(LayoutKind.Sequential, Size=24)]
	[NativeCppClass]
	internal struct CNode
	{
		private long _data;
	}
}

/// <summary>
/// 8 bytes, one long, the width of a pointer on 64-bit Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct CObject
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=1656)]
[UnsafeValueType]
[NativeCppClass]
internal struct CProjekt
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct CProjektListe
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=2464)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CProjektRT
{
	/// <summary>
	/// At 2464 bytes this is the largest struct here; stack copies of it fall under the
	/// UnsafeValueType flag.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=320)]
[UnsafeValueType]
[NativeCppClass]
internal struct CProjektType
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=32)]
[NativeCppClass]
internal struct CProjektVariable
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=888)]
[UnsafeValueType]
[NativeCppClass]
internal struct CRTArchiv
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=72)]
[NativeCppClass]
internal struct CRemovedAlarmCache
{
	private long _data;

	/// <summary>
	/// Declared public, but nested in an internal struct, so it is no more visible than
	/// CRemovedAlarmCache; CLSCompliant(false) marks it as outside the CLS rules.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size=24)]
	[CLSCompliant(false)]
	[NativeCppClass]
	public struct CAlarmRemoved
	{
		private long _data;
	}
}

[StructLayout(LayoutKind.Sequential, Size=48)]
[NativeCppClass]
internal struct CRuntimeClass
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct CStringList
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=368)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CSystemModel
{
	/// <summary>
	/// 368 bytes; IEquipmentModelContainer.AddModel takes a CSystemModel pointer and returns a
	/// group node.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=392)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CSystemModelGroup
{
	/// <summary>
	/// 392 bytes; IEquipmentModelContainer.AddGroup takes a pointer to this together with model and
	/// parent nodes.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct CSystemModelGroupLinkList
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=200)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CSystemModelGroupList
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=64)]
[NativeCppClass]
internal struct CSystemModelList
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=520)]
[UnsafeValueType]
[NativeCppClass]
internal struct CSystemModelManager
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=856)]
[UnsafeValueType]
[NativeCppClass]
internal struct CUserListe
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=152)]
[NativeCppClass]
internal struct Block152
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=464)]
[NativeCppClass]
internal partial struct CVarPar
{
	/// <summary>
	/// 464 bytes, but unlike most of the larger structs it carries no UnsafeValueType flag.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=1712)]
[UnsafeValueType]
[NativeCppClass]
internal struct CVarVerw
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=1232)]
[UnsafeValueType]
[NativeCppClass]
internal partial struct CVariableBase
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=1520)]
[UnsafeValueType]
[NativeCppClass]
public partial struct CVariableRT
{
	/// <summary>
	/// Unlike its neighbours this struct is public, so other assemblies can name CVariableRT;
	/// IVariableContainer.Add takes it by pointer.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=192)]
[NativeCppClass]
internal partial struct CVerbindung
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=256)]
[NativeCppClass]
internal struct CVerbindungList
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=72)]
[NativeCppClass]
internal struct CWertDat
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=1832)]
[UnsafeValueType]
[NativeCppClass]
internal struct CZenon
{
	private long _data;
}

/// <summary>
/// 4 bytes with an int: in the Windows headers a window handle is declared as a pointer to this
/// one-int struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=4)]
[NativeCppClass]
internal struct HWND__
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct ISourceControl
{
	private long _data;
}

/// <summary>
/// Eight bytes hold one 64-bit pointer, which is what a COM object begins with: its vtable pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct IUnknown
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=56)]
[NativeCppClass]
internal struct Wrapper56
{
	private long _data;
}

/// <summary>
/// 16 bytes, room for the two 64-bit pointers of the Win32 exception-pointers structure.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
	private long _data;
}

/// <summary>
/// A Win32 FILETIME is two 32-bit halves, so an int field gives 4-byte alignment over the 8 bytes
/// instead of a long.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct _FILETIME
{
	private int _data;
}

/// <summary>
/// 16 bytes, the size of a GUID; _GUID and __s_GUID share this layout yet are different types.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=16)]
[UnsafeValueType]
[NativeCppClass]
internal struct _GUID
{
	private int _data;
}

/// <summary>
/// 40 bytes, the size of a Win32 critical section on 64-bit Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=40)]
[NativeCppClass]
internal struct _RTL_CRITICAL_SECTION
{
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size=16)]
[UnsafeValueType]
[NativeCppClass]
internal struct __s_GUID
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=32)]
[NativeCppClass]
internal struct _com_error
{
	private long _data;
}

/// <summary>
/// The RTTI and throw-info structs use an int field, so they align to 4 bytes instead of 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=36)]
[UnsafeValueType]
[NativeCppClass]
internal struct _s__RTTIBaseClassDescriptor2
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=20)]
[NativeCppClass]
internal struct _s__RTTIClassHierarchyDescriptor
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=36)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=28)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size=8)]
[NativeCppClass]
internal struct Token8
{
	private long _data;
}

namespace ATL
{
	/// <summary>
	/// An 8-byte block inside the ATL namespace, with 8-byte alignment.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct IAtlStringMgr
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=72)]
	[NativeCppClass]
	internal struct CAtlComModule
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=16)]
	[NativeCppClass]
	internal struct _ATL_OBJMAP_CACHE
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=64)]
	[NativeCppClass]
	internal struct _ATL_OBJMAP_ENTRY110
	{
		private long _data;
	}

	/// <summary>
	/// 8 bytes, enough for one 64-bit time value.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct CTime
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct Handle8
	{
		private long _data;
	}
}

namespace CrtImplementationDetails
{
	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct LanguageSupport
	{
		private long _data;
	}
}

/// <summary>
/// 24 bytes, the size of a VARIANT on 64-bit Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=24)]
[NativeCppClass]
internal struct tagVARIANT
{
	private long _data;
}
