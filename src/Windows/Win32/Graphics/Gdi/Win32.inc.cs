namespace Windows.Win32.Graphics.Gdi
{
    [System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal readonly struct HGDIOBJ : System.IEquatable<HGDIOBJ>
    {
        internal unsafe HGDIOBJ(void* value)
        {
            this.Value = value;
        }

        internal unsafe HGDIOBJ(nint value)
            : this((void*)value)
        {
        }

        internal readonly unsafe void* Value;

        internal static HGDIOBJ Null => default;

        internal unsafe bool IsNull => Value == default;

        public static unsafe implicit operator void*(HGDIOBJ value) => value.Value;

        public static unsafe explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);

        public static unsafe bool operator ==(HGDIOBJ left, HGDIOBJ right) => left.Value == right.Value;

        public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

        public unsafe bool Equals(HGDIOBJ other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HGDIOBJ other && Equals(other);

        public override unsafe int GetHashCode() => unchecked((int)(nint)(Value));

        public override unsafe string ToString() => $"0x{(nuint)Value:x}";

        public static unsafe implicit operator nint(HGDIOBJ value) => (nint)value.Value;

        public static unsafe explicit operator HGDIOBJ(nint value) => new HGDIOBJ((void*)value);

        public static unsafe explicit operator HGDIOBJ(nuint value) => new HGDIOBJ((void*)value);
    }
}
namespace Windows.Win32.Foundation
{
    [System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal readonly struct BOOL : System.IEquatable<BOOL>
    {
        internal BOOL(int value)
        {
            this.Value = value;
        }

        internal readonly int Value;

        public static implicit operator int(BOOL value) => value.Value;

        public static explicit operator BOOL(int value) => new BOOL(value);

        public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

        public static bool operator !=(BOOL left, BOOL right) => !(left == right);

        public bool Equals(BOOL other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is BOOL other && Equals(other);

        public override int GetHashCode() => Value;

        public override string ToString() => $"0x{Value:x}";

        internal BOOL(bool value)
        {
            this.Value = value ? 1 : 0;
        }

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);
    }
}
namespace Windows.Win32.Foundation
{
    [System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal readonly struct HANDLE : System.IEquatable<HANDLE>
    {
        internal unsafe HANDLE(void* value)
        {
            this.Value = value;
        }

        internal unsafe HANDLE(nint value)
            : this((void*)value)
        {
        }

        internal readonly unsafe void* Value;

        internal static HANDLE Null => default;

        internal unsafe bool IsNull => Value == default;

        public static unsafe implicit operator void*(HANDLE value) => value.Value;

        public static unsafe explicit operator HANDLE(void* value) => new HANDLE(value);

        public static unsafe bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        public unsafe bool Equals(HANDLE other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

        public override unsafe int GetHashCode() => unchecked((int)(nint)(Value));

        public override unsafe string ToString() => $"0x{(nuint)Value:x}";

        public static unsafe implicit operator nint(HANDLE value) => (nint)value.Value;

        public static unsafe explicit operator HANDLE(nint value) => new HANDLE((void*)value);

        public static unsafe explicit operator HANDLE(nuint value) => new HANDLE((void*)value);
    }
}
namespace Windows.Win32.Foundation
{
    [System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal readonly struct HWND : System.IEquatable<HWND>
    {
        internal unsafe HWND(void* value)
        {
            this.Value = value;
        }

        internal unsafe HWND(nint value)
            : this((void*)value)
        {
        }

        internal readonly unsafe void* Value;

        internal static HWND Null => default;

        internal unsafe bool IsNull => Value == default;

        public static unsafe implicit operator void*(HWND value) => value.Value;

        public static unsafe explicit operator HWND(void* value) => new HWND(value);

        public static unsafe bool operator ==(HWND left, HWND right) => left.Value == right.Value;

        public static bool operator !=(HWND left, HWND right) => !(left == right);

        public unsafe bool Equals(HWND other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HWND other && Equals(other);

        public override unsafe int GetHashCode() => unchecked((int)(nint)(Value));

        public override unsafe string ToString() => $"0x{(nuint)Value:x}";

        public static unsafe implicit operator nint(HWND value) => (nint)value.Value;

        public static unsafe explicit operator HWND(nint value) => new HWND((void*)value);

        public static unsafe explicit operator HWND(nuint value) => new HWND((void*)value);

        public static unsafe implicit operator HANDLE(HWND value) => new HANDLE(value.Value);
    }
}
namespace Windows.Win32.Foundation
{
    [System.Diagnostics.DebuggerDisplayAttribute("{DebuggerDisplay}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal readonly unsafe struct PCWSTR : System.IEquatable<PCWSTR>
    {
        internal PCWSTR(char* value)
        {
            this.Value = value;
        }

        internal readonly char* Value;

        public static explicit operator char*(PCWSTR value) => value.Value;

        public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

        public bool Equals(PCWSTR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

        public override int GetHashCode() => unchecked((int)(nint)(Value));

        internal int Length
        {
            get
            {
                if (Value == null)
                    return 0;
                for (char* p = Value; ; p++)
                    if (*p == (char)0)
                        return checked((int)(p - Value));
            }
        }

        public override string? ToString() => Value != null ? new string(Value) : null;

        internal System.ReadOnlySpan<char> AsSpan() => Value == default ? default : new System.ReadOnlySpan<char>(Value, this.Length);

        private string? DebuggerDisplay => ToString();
    }
}
