// Hand-written stand-in for what the Microsoft.Windows.CsWin32 generator would emit for this project; plain DllImport declarations that make the real call.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Pipes;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern HWND GetForegroundWindow();

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern uint GetWindowThreadProcessId(HWND hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "GetClassNameW", SetLastError = true)]
        internal static extern unsafe int GetClassName(HWND hWnd, char* lpClassName, int nMaxCount);

        internal static unsafe int GetClassName(HWND hWnd, Span<char> lpClassName)
        {
            fixed (char* buffer = lpClassName)
            {
                return GetClassName(hWnd, buffer, lpClassName.Length);
            }
        }

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern BOOL IsWindowVisible(HWND hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern BOOL IsWindow(HWND hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern BOOL SetForegroundWindow(HWND hWnd);

        [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "GetWindowLongW", SetLastError = true)]
        internal static extern int GetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern uint GetDpiForWindow(HWND hwnd);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern BOOL GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe uint SendInput(uint cInputs, INPUT* pInputs, int cbSize);

        internal static unsafe uint SendInput(ReadOnlySpan<INPUT> pInputs, int cbSize)
        {
            fixed (INPUT* inputs = pInputs)
            {
                return SendInput((uint)pInputs.Length, inputs, cbSize);
            }
        }

        [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
        internal static extern LRESULT SendMessageTimeout(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam,
            SEND_MESSAGE_TIMEOUT_FLAGS fuFlags, uint uTimeout, out nuint lpdwResult);

        [DllImport("advapi32.dll", ExactSpelling = true, EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern unsafe BOOL ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor,
            uint StringSDRevision, out PSECURITY_DESCRIPTOR SecurityDescriptor, uint* SecurityDescriptorSize);

        internal static unsafe BOOL ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor,
            uint StringSDRevision, out PSECURITY_DESCRIPTOR SecurityDescriptor)
            => ConvertStringSecurityDescriptorToSecurityDescriptor(StringSecurityDescriptor, StringSDRevision,
                out SecurityDescriptor, null);

        [DllImport("kernel32.dll", ExactSpelling = true, EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode,
            SetLastError = true)]
        internal static extern unsafe SafeFileHandle CreateNamedPipe(string lpName, FILE_FLAGS_AND_ATTRIBUTES dwOpenMode,
            NAMED_PIPE_MODE dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut,
            SECURITY_ATTRIBUTES* lpSecurityAttributes);

        internal static unsafe SafeFileHandle CreateNamedPipe(string lpName, FILE_FLAGS_AND_ATTRIBUTES dwOpenMode,
            NAMED_PIPE_MODE dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut,
            SECURITY_ATTRIBUTES? lpSecurityAttributes)
        {
            var attributes = lpSecurityAttributes.GetValueOrDefault();
            return CreateNamedPipe(lpName, dwOpenMode, dwPipeMode, nMaxInstances, nOutBufferSize, nInBufferSize,
                nDefaultTimeOut, lpSecurityAttributes.HasValue ? &attributes : null);
        }

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern HLOCAL LocalFree(HLOCAL hMem);
    }
}
