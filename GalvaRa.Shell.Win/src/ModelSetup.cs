using System;
using System.IO;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// First-run assistant that fetches the offline speech model.
/// </summary>
internal static class ModelSetup
{
    private static readonly string[] FetchableCodes =
    [
        "MODEL_OFFLINE_MISSING",
        "MODEL_OFFLINE_INVALID",
        "MODEL_CONFIGURED_MISSING",
        "MODEL_CONFIGURED_INVALID",
    ];

    /// <summary>The model is the one resource the opener can bring back on its own.</summary>
    internal static bool CanFetch(ProductionRuntimeConfiguration runtime)
    {
        // Pattern combinators bind tighter than &&, so both the status and the code must match.
        return runtime.Status is
            RuntimeConfigurationStatus.Missing or RuntimeConfigurationStatus.Invalid
            && FetchableCodes.Contains(runtime.Code, StringComparer.Ordinal);
    }

    /// <summary>
    /// Destination chosen by the local-first policy unless the user already has
    /// a configured (possibly external) model root, which is preserved.
    /// </summary>
    internal static string Target(AppPaths paths, string configuredRoot)
    {
        ComponentFile model = ProductComponents.Model;
        string root;
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            root = configuredRoot;
        }
        else
        {
            try
            {
                // Requests room for the unpacked and packed model plus 256 MiB (268,435,456 bytes)
                // of headroom.
                root = paths.SelectModelRoot(model.Size + model.PackedSize + (256L << 20)).Root;
            }
            catch (IOException)
            {
                // Policy failure: keep the local model root.
                root = paths.LocalModelRoot;
            }
        }
        // The root is created before resolving, so the target's parent directory exists.
        Directory.CreateDirectory(root);
        return AppPaths.ResolveSafeDescendant(root, model.RelativePath);
    }

    /// <summary>Runs the modal assistant on the calling (UI) thread.</summary>
    internal static bool Run(string target, Action<string, object?> log,
        SingleInstanceActivation? activation = null)
    {
        Program.EnsureWinForms();
        using var downloader = new ComponentDownloader();
        using var form = new ModelSetupForm(ProductComponents.Model, target, downloader, log);
        // While the activation latch is held, bring the form forward once it has
        // a real handle.
        using IDisposable? startupFocus = activation?.WhileStarting(() =>
        {
            // The latch callback may fire before the handle exists or after disposal, when
            // BeginInvoke would throw.
            if (form.IsHandleCreated && !form.IsDisposed)
            {
                form.BeginInvoke(form.BringForward);
            }
        });
        log("model_setup", new { phase = "shown" });
        // Blocks until closed. The using declarations then dispose the focus latch, the form and
        // the downloader in reverse order.
        form.ShowDialog();
        log("model_setup", new { phase = form.Completed ? "done" : "closed" });
        return form.Completed;
    }
}
