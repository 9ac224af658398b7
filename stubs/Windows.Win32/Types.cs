// Hand-written stand-in for what the Microsoft.Windows.CsWin32 generator would emit for this project; plain DllImport declarations that make the real call.
#pragma warning disable CS0649 // interop structs are filled by native code, as in CsWin32 output
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    internal partial struct GUITHREADINFO
    {
        internal uint cbSize;
        internal uint flags;
        internal HWND hwndActive;
        internal HWND hwndFocus;
        internal HWND hwndCapture;
        internal HWND hwndMenuOwner;
        internal HWND hwndMoveSize;
        internal HWND hwndCaret;
        internal RECT rcCaret;
    }

    internal enum WINDOW_LONG_PTR_INDEX
    {
        GWL_EXSTYLE = -20,
    }

    [Flags]
    internal enum SEND_MESSAGE_TIMEOUT_FLAGS : uint
    {
        SMTO_ABORTIFHUNG = 0x0002,
    }
}

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    internal enum VIRTUAL_KEY : ushort
    {
        VK_SHIFT = 0x10,
        VK_CONTROL = 0x11,
        VK_INSERT = 0x2D,
        VK_V = 0x56,
        VK_LWIN = 0x5B,
        VK_RWIN = 0x5C,
        VK_LSHIFT = 0xA0,
        VK_RSHIFT = 0xA1,
        VK_LCONTROL = 0xA2,
        VK_RCONTROL = 0xA3,
        VK_LMENU = 0xA4,
        VK_RMENU = 0xA5,
    }
}

// ConsoleDrain.cs imports these CsWin32 namespaces without using any member; declaring them keeps the usings valid.
namespace Windows.Win32.System.Diagnostics.ToolHelp { }
namespace Windows.Win32.System.LibraryLoader { }
namespace Windows.Win32.System.ProcessStatus { }
namespace Windows.Win32.System.Threading { }
