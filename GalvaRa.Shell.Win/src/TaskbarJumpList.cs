/*
 * Publishes the taskbar button's user tasks as shell links. Each link starts this executable with
 * a command argument. TryPublish rebuilds the whole list on every call from the current sounds
 * setting and the update flag, which is how ShowUpdate adds or removes its task. Each link is a
 * ShellLink COM object titled through its property store. The links are gathered into an object
 * collection and committed in one BeginList/CommitList session. COM, cast and not-supported
 * failures turn into a false result.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The taskbar button's right-click tasks. Each task starts this executable again with arguments
/// the second start hands to the running tray (SingleInstanceActivation) or applies itself (sounds).
/// Publishing is best effort: a shell without jump lists simply shows none.
/// </summary>
internal static class TaskbarJumpList
{
    /// <summary>
    /// Only ShowUpdate sets this, and the change shows up on the next publish.
    /// </summary>
    private static bool _update;

    /// <summary>Adds or removes the install-update task.</summary>
    internal static void ShowUpdate(bool ready)
    {
        _update = ready;
        // With no process path the flag is still stored, but nothing is republished until a later
        // TryPublish; the boolean result is ignored here.
        if (Environment.ProcessPath is { } path) TryPublish(path);
    }

    internal static bool TryPublish(string executable)
    {
        // Page requests are offset from PageBase, and the sum must fit in a byte for the cast, so
        // each request gets its own command byte above the base.
        var page = (int request) => Arguments((byte)(SingleInstanceActivation.PageBase + request));
        // List order is menu order. The sounds entry offers the opposite of
        // DictationSounds.Enabled as read at this moment, so its label only changes when the list
        // is published again.
        var tasks = new List<(string Title, string Arguments)>
        {
            ("Dikte et", Arguments(SingleInstanceActivation.Dictate)),
            ("Önceki dikteler", page((int)DesktopRequest.Recent)),
            ("Kelimelerim", page((int)DesktopRequest.Terms)),
            ("Ayarlar", page((int)DesktopRequest.Settings)),
            DictationSounds.Enabled
                ? ("Sesleri kapat", DictationSounds.OffArgument)
                : ("Sesleri aç", DictationSounds.OnArgument),
        };
        if (_update) tasks.Add(("Güncellemeyi kur ve yeniden başlat", Arguments(SingleInstanceActivation.InstallUpdate)));
        tasks.Add(("Çık", Arguments(SingleInstanceActivation.Exit)));
        try
        {
            var list = (ICustomDestinationList)new DestinationList();
            var objectArray = typeof(IObjectArray).GUID;
            // The session must be open before AddUserTasks and CommitList; the slot count and
            // removed items it returns are not used.
            list.BeginList(out _, ref objectArray, out _);
            try
            {
                var collection = (IObjectCollection)new EnumerableObjectCollection();
                foreach (var (title, arguments) in tasks) collection.AddObject(Link(executable, title, arguments));
                list.AddUserTasks(collection);
                list.CommitList();
                return true;
            }
            catch
            {
                // An open session is aborted before the exception moves on, so a partly built list
                // is never committed.
                list.AbortList();
                throw;
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or NotSupportedException)
        {
            // Only these three exception types become false; any other exception still reaches the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// For command 7 the result is TaskArgument, a space and "7".
    /// </summary>
    private static string Arguments(byte command) => SingleInstanceActivation.TaskArgument + " " + command;

    /// <summary>
    /// Target and icon (index 0) are the executable itself, and the title goes in as a
    /// property-store value rather than through SetDescription.
    /// </summary>
    private static IShellLinkW Link(string executable, string title, string arguments)
    {
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(executable);
        link.SetArguments(arguments);
        link.SetIconLocation(executable, 0);
        var key = new PropertyKey(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), 2); // PKEY_Title
        var value = new PropVariant { Type = 31, Pointer = Marshal.StringToCoTaskMemUni(title) }; // VT_LPWSTR
        try
        {
            var store = (IPropertyStore)link;
            store.SetValue(ref key, ref value);
            store.Commit();
        }
        finally
        {
            // The buffer came from StringToCoTaskMemUni, so it is freed with the matching call
            // even when SetValue or Commit throws.
            Marshal.FreeCoTaskMem(value.Pointer);
        }
        return link;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyKey(Guid format, uint id)
    {
        public Guid Format = format;
        public uint Id = id;
    }

    /// <summary>
    /// Type and the three reserved words fill eight bytes. Pointer holds the string, and Rest makes
    /// the struct as large as the native PROPVARIANT on both 32-bit and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariant
    {
        public ushort Type;
        public ushort Reserved1, Reserved2, Reserved3;
        public nint Pointer;
        public nint Rest;
    }

    /// <summary>
    /// Coclass stub: new creates the COM object for this CLSID, and casting it to an interface
    /// queries for that interface.
    /// </summary>
    [ComImport, Guid("77f10cf0-3db5-4966-b520-b7c54fd35ed6"), ClassInterface(ClassInterfaceType.None)]
    private class DestinationList
    {
    }

    [ComImport, Guid("2d3468c1-36a7-43b6-ac24-d3f02fd9607a"), ClassInterface(ClassInterfaceType.None)]
    private class EnumerableObjectCollection
    {
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
    private class ShellLink
    {
    }

    /// <summary>
    /// COM calls by vtable slot, so every method is declared in native order whether it is used or
    /// not; removing or reordering one would call the wrong method.
    /// </summary>
    [ComImport, Guid("6332debf-87b5-4670-90c0-5e57b408a49e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICustomDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string id);
        void BeginList(out uint minSlots, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, IObjectArray items);
        void AppendKnownCategory(int category);
        void AddUserTasks(IObjectArray tasks);
        void CommitList();
        void GetRemovedDestinations(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string? id);
        void AbortList();
    }

    [ComImport, Guid("92CA9DCD-5622-4bba-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);
    }

    [ComImport, Guid("5632b1a4-e38a-400a-928a-d4cd63230295"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectCollection : IObjectArray
    {
        /// <summary>
        /// ComImport interfaces do not inherit base slots, so the IObjectArray methods are
        /// redeclared with new to keep AddObject in its native slot.
        /// </summary>
        new void GetCount(out uint count);
        new void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);
        void AddObject([MarshalAs(UnmanagedType.Interface)] object item);
        void AddFromArray(IObjectArray items);
        void RemoveObjectAt(uint index);
        void Clear();
    }

    /// <summary>
    /// Methods are declared up to SetPath, the last one used; the earlier ones only keep the slots
    /// aligned.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, nint findData, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(ref PropertyKey key, out PropVariant value);
        void SetValue(ref PropertyKey key, ref PropVariant value);
        void Commit();
    }
}
