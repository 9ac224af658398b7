// Hand-written stand-in for what the Microsoft.Windows.CsWin32 generator would emit for this project; plain DllImport declarations that make the real call.
#pragma warning disable CS0649 // interop structs are filled by native code, as in CsWin32 output
namespace Windows.Win32.Foundation
{
    internal readonly partial struct HWND : IEquatable<HWND>
    {
        internal readonly nint Value;
        internal HWND(nint value) => Value = value;
        public static implicit operator nint(HWND value) => value.Value;
        public static explicit operator HWND(nint value) => new(value);
        public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;
        public static bool operator !=(HWND left, HWND right) => !(left == right);
        public bool Equals(HWND other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is HWND other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>Win32 BOOL: a 32-bit int where any non-zero value is true.</summary>
    internal readonly partial struct BOOL
    {
        internal readonly int Value;
        internal BOOL(bool value) => Value = value ? 1 : 0;
        public static implicit operator bool(BOOL value) => value.Value != 0;
        public static implicit operator BOOL(bool value) => new(value);
    }

    internal readonly partial struct WPARAM
    {
        internal readonly nuint Value;
        internal WPARAM(nuint value) => Value = value;
        public static implicit operator WPARAM(nuint value) => new(value);
    }

    internal readonly partial struct LPARAM
    {
        /// <summary>
        /// CsWin32 gives LPARAM implicit conversions to and from nint, but this stub has only the
        /// constructor, so code built against it must write new LPARAM(x) and read Value.
        /// </summary>
        internal readonly nint Value;
        internal LPARAM(nint value) => Value = value;
    }

    internal readonly partial struct LRESULT : IEquatable<LRESULT>
    {
        internal readonly nint Value;
        internal LRESULT(nint value) => Value = value;
        public static bool operator ==(LRESULT left, LRESULT right) => left.Value == right.Value;
        public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);
        public bool Equals(LRESULT other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is LRESULT other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
    }

    internal readonly unsafe partial struct HLOCAL
    {
        internal readonly void* Value;
        internal HLOCAL(void* value) => Value = value;
        public static explicit operator HLOCAL(void* value) => new(value);
    }

    internal readonly unsafe partial struct PSECURITY_DESCRIPTOR
    {
        internal readonly void* Value;
        internal bool IsNull => Value == null;
    }

    internal partial struct RECT
    {
        internal int left;
        internal int top;
        internal int right;
        internal int bottom;
    }
}
