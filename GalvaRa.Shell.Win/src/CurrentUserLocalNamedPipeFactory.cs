/*
 * Creates an asynchronous named-pipe server stream that only the current Windows user can open and
 * that refuses remote clients. Arguments are validated first, then an SDDL string is turned into a
 * native security descriptor and passed to CreateNamedPipe. The raw handle is handed to a
 * NamedPipeServerStream so that exactly one owner closes it. The security descriptor is freed in
 * the finally block whether creation succeeds or throws.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Pipes;

namespace GalvaRa.Shell.Win;

internal static class CurrentUserLocalNamedPipeFactory
{
    private const uint SecurityDescriptorRevision = 1;

    public static unsafe NamedPipeServerStream Create(string pipeName, int inputBufferSize, int outputBufferSize,
        bool firstInstance = true, int maximumInstances = 1)
    {
        // The name is appended after the \\.\pipe\ prefix, so it must be non-blank, at most 200
        // characters and contain no backslash.
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Length > 200 || pipeName.Contains('\\'))
            throw new ArgumentException("EDITOR_PIPE_NAME_INVALID", nameof(pipeName));
        if (inputBufferSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(inputBufferSize));
        if (outputBufferSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputBufferSize));
        // Accepted instance counts range from 1 to 16.
        if (maximumInstances is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(maximumInstances));

        // Only the current user is granted access to the pipe.
        var sid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("EDITOR_PIPE_USER_SID_MISSING");
        // In the SDDL, "P" protects the DACL from inherited entries, leaving a single allow entry
        // with generic-all rights for this SID.
        if (!PInvoke.ConvertStringSecurityDescriptorToSecurityDescriptor(
                "D:P(A;;GA;;;" + sid.Value + ")",
                SecurityDescriptorRevision,
                out var securityDescriptor))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "EDITOR_PIPE_SDDL_INVALID");

        try
        {
            var attributes = new SECURITY_ATTRIBUTES
            {
                nLength = checked((uint)sizeof(SECURITY_ATTRIBUTES)),
                lpSecurityDescriptor = securityDescriptor.Value,
                // Do not advertise this connection capability to descendants of Karınca.
                bInheritHandle = false
            };
            // CreateNamedPipe reads this argument as an open mode: the read-only and hidden
            // attribute bits share values with the inbound and outbound access bits, giving duplex
            // access. The overlapped flag matches the asynchronous stream created below.
            var fileFlags = FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_READONLY
                | Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_HIDDEN
                | Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_OVERLAPPED;
            // For a pipe, this attribute bit is read as the first-instance flag, so creation fails
            // if a pipe with this name already exists.
            if (firstInstance)
                fileFlags |= Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_PINNED;
            // All other mode bits are zero, meaning byte-type, byte-read, blocking pipe mode.
            var pipeMode = NAMED_PIPE_MODE.PIPE_REJECT_REMOTE_CLIENTS;
            // CreateNamedPipe takes the output buffer size before the input size, hence the order
            // of the two size arguments.
            using var safeHandle = checked(PInvoke.CreateNamedPipe(
                @"\\.\pipe\" + pipeName,
                fileFlags,
                pipeMode,
                (uint)maximumInstances,
                (uint)outputBufferSize,
                (uint)inputBufferSize,
                0,
                attributes));
            if (safeHandle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "EDITOR_PIPE_CREATE_FAILED");

            // Transfer ownership into .NET exactly once after CreateNamedPipe succeeds.
            var duplicate = new SafePipeHandle(safeHandle.DangerousGetHandle(), true);
            safeHandle.SetHandleAsInvalid();
            try
            {
                return new NamedPipeServerStream(
                    PipeDirection.InOut,
                    true,
                    false,
                    duplicate);
            }
            catch
            {
                // If the stream constructor throws, the handle is closed here instead of leaking.
                duplicate.Dispose();
                throw;
            }
        }
        finally
        {
            // The descriptor memory from the SDDL conversion is released with LocalFree; the pipe
            // does not need it after creation.
            if (!securityDescriptor.IsNull)
                PInvoke.LocalFree((HLOCAL)securityDescriptor.Value);
        }
    }
}
