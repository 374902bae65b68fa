/*
 * Declares three opaque 8-byte structs named after the standard library's generic, iostream and
 * system error categories, each with one private long that sets its alignment.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct _Generic_error_category
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct _Iostream_error_category
	{
		private long _data;
	}

	[StructLayout(LayoutKind.Sequential, Size=8)]
	[NativeCppClass]
	internal struct _System_error_category
	{
		private long _data;
	}
}
