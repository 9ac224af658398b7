using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalvaRa.Shell.Win;

/// <summary>Schtasks.exe'yi çağırmadan, COM üzerinden tek sefer yönetici görevi kurar.</summary>
internal static class ElevatedTask
{
    internal const string FolderName = "KarincaAI";
    /// <summary>
    /// Task Scheduler create-or-update flag: registering replaces any existing task with the same
    /// name, so stale or disabled tasks are overwritten rather than rejected.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    /// <summary>
    /// With an interactive-token logon, the task runs only in the session of a user who is logged
    /// on, and no stored password is needed.
    /// </summary>
    private const int LogonInteractiveToken = 3;
    private const int RunLevelHighest = 1;
    private const int ActionExec = 0;
    private const int InstancesParallel = 0;
    private const int NormalPriority = 4;

    internal static string TaskName(string sid) => "Yonetici-" + sid;
    /// <summary>
    /// This SDDL grants full access to built-in administrators and SYSTEM, and read, execute and
    /// delete rights to the given user SID.
    /// </summary>
    internal static string SecurityDescriptor(string sid) => "D:(A;;FA;;;BA)(A;;FA;;;SY)(A;;GRGXSD;;;" + sid + ")";

    private static string? CurrentSid() => WindowsIdentity.GetCurrent().User?.Value;

    /// <summary>
    /// Returns true only when this user's task exists, is enabled and targets the same executable,
    /// and Run returns an object; every other outcome returns false.
    /// </summary>
    internal static bool TryStart(string executable, IReadOnlyList<string> args)
    {
        string? sid = CurrentSid();
        // All arguments are joined into the single $(Arg0) parameter, so an argument containing a
        // quote or space could not be passed through intact.
        if (sid is null || args.Any(arg => arg.Contains('"') || arg.Contains(' ')))
        {
            return false;
        }

        try
        {
            dynamic service = Connect();
            dynamic? task = Find(service, sid);
            if (task is null || !(bool)task.Enabled)
            {
                return false;
            }

            // Yol eşleşmezse aynı ada sahte bir görev çalıştırılmaz.
            if (!SamePath((string)task.Definition.Actions.Item(1).Path, executable))
            {
                return false;
            }

            // The joined string fills $(Arg0); for example, args ["--a", "--b"] become the one
            // parameter "--a --b".
            return task.Run(string.Join(' ', args)) is not null;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// An enabled task that already points at this executable is left untouched; otherwise a new
    /// definition replaces whatever is registered under the SID-based name.
    /// </summary>
    internal static ElevatedTaskResult EnsureRegistered(string executable)
    {
        string? sid = CurrentSid();
        if (sid is null)
        {
            return ElevatedTaskResult.Failed;
        }

        try
        {
            dynamic service = Connect();
            dynamic? existing = Find(service, sid);
            // Item(1) is used because Task Scheduler COM collections are one-based.
            if (existing is not null && (bool)existing.Enabled && SamePath((string)existing.Definition.Actions.Item(1).Path, executable))
            {
                return ElevatedTaskResult.AlreadyCurrent;
            }

            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Author = "KarıncaAI";
            definition.RegistrationInfo.Description = "KarıncaAI'yi yönetici izniyle açar (Ayarlar > Yönetici pencerelerinde de çalış). Yalnız program açılırken çalışır.";
            definition.Principal.UserId = sid;
            definition.Principal.LogonType = LogonInteractiveToken;
            definition.Principal.RunLevel = RunLevelHighest;

            dynamic settings = definition.Settings;
            settings.Enabled = true;
            settings.AllowDemandStart = true;
            settings.DisallowStartIfOnBatteries = false;
            settings.StopIfGoingOnBatteries = false;
            // "PT0S" is an ISO 8601 zero duration, which Task Scheduler treats as no execution
            // time limit.
            settings.ExecutionTimeLimit = "PT0S";
            // Parallel instances let a new start proceed while an earlier elevated copy is still
            // running.
            settings.MultipleInstances = InstancesParallel;
            settings.Priority = NormalPriority;
            settings.StartWhenAvailable = false;
            settings.IdleSettings.StopOnIdleEnd = false;

            dynamic action = definition.Actions.Create(ActionExec);
            action.Path = executable;
            action.Arguments = "$(Arg0)";
            // GetDirectoryName returns null for a root path, so the application base directory is
            // used instead.
            action.WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory;

            // With create: true, FolderFor either returns a folder or throws, which justifies the
            // null-forgiving operator.
            dynamic folder = FolderFor(service, create: true)!;
            folder.RegisterTaskDefinition(
                TaskName(sid),
                definition,
                TaskCreateOrUpdate,
                null,
                null,
                LogonInteractiveToken,
                SecurityDescriptor(sid));

            return ElevatedTaskResult.Registered;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return ElevatedTaskResult.Failed;
        }
    }

    /// <summary>
    /// Returns Missing when either the folder or this user's task is absent, and Deleted after the
    /// task is removed.
    /// </summary>
    internal static ElevatedTaskResult TryDelete()
    {
        string? sid = CurrentSid();
        if (sid is null)
        {
            return ElevatedTaskResult.Failed;
        }

        try
        {
            dynamic service = Connect();
            dynamic? folder = FolderFor(service, create: false);
            if (folder is null || Find(service, sid) is null)
            {
                return ElevatedTaskResult.Missing;
            }

            // Yalnız oturum açan kullanıcının kendi KarıncaAI görevi silinir.
            folder.DeleteTask(TaskName(sid), 0);
            try
            {
                // Boşalan klasörü de temizle; dolu klasörse kendi görevleri korunur.
                service.GetFolder("\\").DeleteFolder(FolderName, 0);
            }
            catch (Exception ex) when (IsOrdinary(ex))
            {
            }

            return ElevatedTaskResult.Deleted;
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return ElevatedTaskResult.Failed;
        }
    }

    /// <summary>
    /// Surrounding quotes are trimmed and both paths are normalized before a case-insensitive
    /// comparison, so "\"C:\\App\\k.exe\"" matches "c:\\app\\k.exe". If GetFullPath throws
    /// ArgumentException, the callers' catch filters handle it.
    /// </summary>
    internal static bool SamePath(string? registered, string executable) =>
        registered is not null
        && string.Equals(Path.GetFullPath(registered.Trim('"')), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);

    internal static bool IsValidDescriptor(string sddl)
    {
        try
        {
            // Only a parse failure, which surfaces as ArgumentException, yields false; any other
            // exception propagates.
            _ = new RawSecurityDescriptor(sddl);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static dynamic Connect()
    {
        // Late-bound activation by ProgID; passing true makes an unavailable class throw instead
        // of returning null.
        dynamic connect = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
        connect.Connect();
        return connect;
    }

    private static dynamic? FolderFor(dynamic service, bool create)
    {
        try
        {
            // This path must stay in step with FolderName, because creation uses the constant
            // while lookup uses this literal.
            return service.GetFolder("\\KarincaAI");
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            // GetFolder throws when the folder is absent; the catch then either creates the folder
            // or reports null.
            return create ? service.GetFolder("\\").CreateFolder(FolderName) : null;
        }
    }

    private static object? Find(dynamic service, string sid)
    {
        dynamic? folder = FolderFor(service, create: false);
        if (folder is null)
        {
            return null;
        }

        try
        {
            // GetTask throws for an unknown name, and that is turned into null, so callers can
            // test for absence without handling exceptions.
            return folder.GetTask(TaskName(sid));
        }
        catch (Exception ex) when (IsOrdinary(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Exceptions from COM, dynamic binding, paths and access checks become failure results in
    /// callers, while any other exception type propagates.
    /// </summary>
    private static bool IsOrdinary(Exception exception) =>
        exception is COMException or UnauthorizedAccessException or InvalidCastException or ArgumentException
            or FileNotFoundException or IOException or NotSupportedException or InvalidComObjectException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or TypeLoadException;
}
