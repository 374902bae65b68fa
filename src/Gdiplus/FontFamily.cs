/*
 * Gives the Gdiplus FontFamily type an opaque 16-byte, 8-byte-aligned layout with no readable
 * members.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;

namespace Gdiplus
{
	[StructLayout(LayoutKind.Sequential, Size=16)]
	[NativeCppClass]
	internal struct FontFamily
	{
		private long _data;
	}
}
