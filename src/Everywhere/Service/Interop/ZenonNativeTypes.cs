/*
 * Wraps raw native pointers in small structs so that they can be passed and stored as values. Each
 * struct holds one pointer, and copying a handle copies only that pointer. Nothing here frees what
 * the pointer points to.
 */
namespace Everywhere.Service.Interop
{
    /// <summary>
    /// A default instance holds a null pointer.
    /// </summary>
    internal struct VariableHandle
    {
        unsafe CVariableRT* ptr;

        public unsafe VariableHandle(CVariableRT* ptr)
        {
            this.ptr = ptr;
        }

        /// <summary>
        /// Implicit conversion back to the raw pointer, so a handle can be passed wherever the
        /// pointer is expected.
        /// </summary>
        unsafe public static implicit operator CVariableRT*(VariableHandle value)
        {
            return value.ptr;
        }

        unsafe public CVariableRT* MemberSelection
        {
            get
            {
                return ptr;
            }
        }
    }

    internal struct ConnectionHandle
    {
        unsafe CVerbindung* ptr;

        public unsafe ConnectionHandle(CVerbindung* ptr)
        {
            this.ptr = ptr;
        }

        unsafe public static implicit operator CVerbindung*(ConnectionHandle value)
        {
            return value.ptr;
        }

        unsafe public CVerbindung* MemberSelection
        {
            get
            {
                return ptr;
            }
        }
    }

    internal struct ProjectHandle
    {
        unsafe CProjektRT* ptr;

        public unsafe ProjectHandle(CProjektRT* ptr)
        {
            this.ptr = ptr;
        }

        unsafe public static implicit operator CProjektRT*(ProjectHandle value)
        {
            return value.ptr;
        }

        unsafe public CProjektRT* MemberSelection
        {
            get
            {
                return ptr;
            }
        }
    }

    /// <summary>
    /// Has no MemberSelection property; only the implicit conversion reads the pointer back.
    /// </summary>
    internal struct UnicodeStringHandle
    {
        unsafe ushort* ptr;

        public unsafe UnicodeStringHandle(ushort* ptr)
        {
            this.ptr = ptr;
        }

        unsafe public static implicit operator ushort*(UnicodeStringHandle value)
        {
            return value.ptr;
        }
    }

    /// <summary>
    /// Unlike the other handles it has no implicit conversion, so the pointer is read through
    /// MemberSelection.
    /// </summary>
    internal struct GroupClassListHandle
    {
        unsafe CGrpKlsListe* ptr;

        public unsafe GroupClassListHandle(CGrpKlsListe* ptr)
        {
            this.ptr = ptr;
        }

        unsafe public CGrpKlsListe* MemberSelection
        {
            get
            {
                return ptr;
            }
        }
    }
}
