/*
 * Declares managed copies of Win32 structures and flag enums for bitmaps, security attributes,
 * synthetic keyboard and mouse input, global memory allocation, named pipes, file creation and
 * user-object queries, so native calls can take and return them directly. The structs keep
 * sequential field order so that their layout matches the native definitions, and INPUT's union
 * uses explicit offsets. Several flag enums contain zero-valued or repeated members, so HasFlag
 * checks and ToString output can be misleading.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Gdi
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct BITMAP
    {
        internal int bmType;
        internal int bmWidth;
        internal int bmHeight;
        /// <summary>
        /// bmWidthBytes is the byte length of one scan line, which GDI pads to an even count, so
        /// rows must be stepped by this value and not by width times bytes per pixel.
        /// </summary>
        internal int bmWidthBytes;
        internal ushort bmPlanes;
        internal ushort bmBitsPixel;
        internal unsafe void* bmBits;
    }
}

namespace Windows.Win32.Security
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Win32 reads nLength to identify the structure, so it must be set to the structure's byte
        /// size before the struct is passed in.
        /// </summary>
        internal uint nLength;
        internal unsafe void* lpSecurityDescriptor;
        internal BOOL bInheritHandle;
    }
}

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [global::System.Flags]
    internal enum KEYBD_EVENT_FLAGS : uint
    {
        /// <summary>
        /// With KEYEVENTF_UNICODE, wScan carries a UTF-16 code unit and wVk is zero;
        /// KEYEVENTF_KEYUP marks a release, so each keystroke needs a down event and an up event.
        /// </summary>
        KEYEVENTF_EXTENDEDKEY = 1,
        KEYEVENTF_KEYUP = 2,
        KEYEVENTF_UNICODE = 4,
        KEYEVENTF_SCANCODE = 8,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [global::System.Flags]
    internal enum MOUSE_EVENT_FLAGS : uint
    {
        MOUSEEVENTF_MOVE = 1,
        MOUSEEVENTF_LEFTDOWN = 2,
        MOUSEEVENTF_LEFTUP = 4,
        MOUSEEVENTF_RIGHTDOWN = 8,
        MOUSEEVENTF_RIGHTUP = 16,
        MOUSEEVENTF_MIDDLEDOWN = 32,
        MOUSEEVENTF_MIDDLEUP = 64,
        MOUSEEVENTF_XDOWN = 128,
        MOUSEEVENTF_XUP = 256,
        /// <summary>
        /// For the wheel flags, mouseData holds a signed rotation in multiples of 120, stored as
        /// two's complement, so one notch toward the user is unchecked((uint)-120).
        /// </summary>
        MOUSEEVENTF_WHEEL = 2048,
        MOUSEEVENTF_HWHEEL = 4096,
        MOUSEEVENTF_MOVE_NOCOALESCE = 8192,
        MOUSEEVENTF_VIRTUALDESK = 16384,
        /// <summary>
        /// With MOUSEEVENTF_ABSOLUTE, dx and dy are normalised to 0..65535 across the primary
        /// screen, or across the whole virtual desktop if MOUSEEVENTF_VIRTUALDESK is also set;
        /// without it they are relative motion.
        /// </summary>
        MOUSEEVENTF_ABSOLUTE = 32768,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal enum INPUT_TYPE : uint
    {
        INPUT_MOUSE = 0,
        INPUT_KEYBOARD = 1,
        INPUT_HARDWARE = 2,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct HARDWAREINPUT
    {
        internal uint uMsg;
        internal ushort wParamL;
        internal ushort wParamH;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct INPUT
    {
        internal INPUT_TYPE type;
        internal _Anonymous_e__Union Anonymous;

        /// <summary>
        /// All three members sit at offset zero, so writing one overwrites the others; type tells
        /// native code which member to read.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal MOUSEINPUT mi;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal KEYBDINPUT ki;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal HARDWAREINPUT hi;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct KEYBDINPUT
    {
        internal VIRTUAL_KEY wVk;
        internal ushort wScan;
        internal KEYBD_EVENT_FLAGS dwFlags;
        internal uint time;
        internal nuint dwExtraInfo;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal struct MOUSEINPUT
    {
        internal int dx;
        internal int dy;
        internal uint mouseData;
        internal MOUSE_EVENT_FLAGS dwFlags;
        internal uint time;
        internal nuint dwExtraInfo;
    }
}

namespace Windows.Win32.System.Memory
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [global::System.Flags]
    internal enum GLOBAL_ALLOC_FLAGS : uint
    {
        GMEM_FIXED = 0,
        GMEM_MOVEABLE = 2,
        GMEM_ZEROINIT = 64,
        /// <summary>
        /// GPTR is GMEM_FIXED | GMEM_ZEROINIT, and because GMEM_FIXED is zero it equals
        /// GMEM_ZEROINIT; GHND is GMEM_MOVEABLE | GMEM_ZEROINIT, 2 + 64 = 66.
        /// </summary>
        GPTR = 64,
        GHND = 66,
    }
}

namespace Windows.Win32.System.Pipes
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [global::System.Flags]
    internal enum NAMED_PIPE_MODE : uint
    {
        /// <summary>
        /// Each option is a single bit whose default is zero, so HasFlag on any zero-valued member,
        /// such as PIPE_WAIT, is true for every value.
        /// </summary>
        PIPE_WAIT = 0,
        PIPE_NOWAIT = 1,
        PIPE_READMODE_BYTE = 0,
        PIPE_READMODE_MESSAGE = 2,
        PIPE_CLIENT_END = 0,
        PIPE_SERVER_END = 1,
        PIPE_TYPE_BYTE = 0,
        PIPE_TYPE_MESSAGE = 4,
        PIPE_ACCEPT_REMOTE_CLIENTS = 0,
        PIPE_REJECT_REMOTE_CLIENTS = 8,
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    [global::System.Flags]
    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        /// <summary>
        /// Some values collide: EA and RECALL_ON_OPEN share 262144, and PINNED, FIRST_PIPE_INSTANCE
        /// and SECURITY_EFFECTIVE_ONLY share 524288, so the meaning of a bit depends on which
        /// parameter receives it.
        /// </summary>
        FILE_ATTRIBUTE_READONLY = 1,
        FILE_ATTRIBUTE_HIDDEN = 2,
        FILE_ATTRIBUTE_SYSTEM = 4,
        FILE_ATTRIBUTE_DIRECTORY = 16,
        FILE_ATTRIBUTE_ARCHIVE = 32,
        FILE_ATTRIBUTE_DEVICE = 64,
        FILE_ATTRIBUTE_NORMAL = 128,
        FILE_ATTRIBUTE_TEMPORARY = 256,
        FILE_ATTRIBUTE_SPARSE_FILE = 512,
        FILE_ATTRIBUTE_REPARSE_POINT = 1024,
        FILE_ATTRIBUTE_COMPRESSED = 2048,
        FILE_ATTRIBUTE_OFFLINE = 4096,
        FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 8192,
        FILE_ATTRIBUTE_ENCRYPTED = 16384,
        FILE_ATTRIBUTE_INTEGRITY_STREAM = 32768,
        FILE_ATTRIBUTE_VIRTUAL = 65536,
        FILE_ATTRIBUTE_NO_SCRUB_DATA = 131072,
        FILE_ATTRIBUTE_EA = 262144,
        FILE_ATTRIBUTE_PINNED = 524288,
        FILE_ATTRIBUTE_UNPINNED = 1048576,
        FILE_ATTRIBUTE_RECALL_ON_OPEN = 262144,
        FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 4194304,
        FILE_FLAG_WRITE_THROUGH = 2147483648,
        FILE_FLAG_OVERLAPPED = 1073741824,
        FILE_FLAG_NO_BUFFERING = 536870912,
        FILE_FLAG_RANDOM_ACCESS = 268435456,
        FILE_FLAG_SEQUENTIAL_SCAN = 134217728,
        FILE_FLAG_DELETE_ON_CLOSE = 67108864,
        FILE_FLAG_BACKUP_SEMANTICS = 33554432,
        FILE_FLAG_POSIX_SEMANTICS = 16777216,
        FILE_FLAG_SESSION_AWARE = 8388608,
        FILE_FLAG_OPEN_REPARSE_POINT = 2097152,
        FILE_FLAG_OPEN_NO_RECALL = 1048576,
        FILE_FLAG_FIRST_PIPE_INSTANCE = 524288,
        /// <summary>
        /// PIPE_ACCESS_DUPLEX is INBOUND | OUTBOUND, 1 | 2 = 3.
        /// </summary>
        PIPE_ACCESS_DUPLEX = 3,
        PIPE_ACCESS_INBOUND = 1,
        PIPE_ACCESS_OUTBOUND = 2,
        SECURITY_ANONYMOUS = 0,
        /// <summary>
        /// The impersonation level is a two-bit field at bit 16 (anonymous 0 up to delegation 3, so
        /// 196608 is 3 &lt;&lt; 16), and its values are assigned, not combined.
        /// </summary>
        SECURITY_IDENTIFICATION = 65536,
        SECURITY_IMPERSONATION = 131072,
        SECURITY_DELEGATION = 196608,
        SECURITY_CONTEXT_TRACKING = 262144,
        SECURITY_EFFECTIVE_ONLY = 524288,
        SECURITY_SQOS_PRESENT = 1048576,
        SECURITY_VALID_SQOS_FLAGS = 2031616,
    }
}

namespace Windows.Win32.System.StationsAndDesktops
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal enum USER_OBJECT_INFORMATION_INDEX
    {
        UOI_FLAGS = 1,
        UOI_NAME = 2,
        UOI_TYPE = 3,
        UOI_USER_SID = 4,
        UOI_HEAPSIZE = 5,
        UOI_IO = 6,
    }
}
