/*
 * Reads developer ASR switches from the five WISPER_DEV_ASR_ environment variables and turns them
 * into an AsrDevConfig for replay. TryRead is the only entry point: it returns true with no config
 * when nothing is set, and false with exit code 8 on elevation or a bad value. With forceAlfabe,
 * the alfabe_zorla experiment is set up first and then merged into any parsed switches.
 */
using System.Linq;
using GalvaRa.Core;
using System.Text.Json;

namespace GalvaRa.Shell.Win;

/// <summary>Developer ASR switches for replay, read from the environment:
///   WISPER_DEV_ASR_TRACE / _SKIP / _PARAMS (JSON) / _CONST (JSON) / _EXP.
/// Unset variables add nothing. An elevated process or an invalid value is refused with exit code 8.</summary>
internal sealed class ReplayDevConfig
{
    internal const string VariablePrefix = "WISPER_DEV_ASR_";
    internal const int RefusedExitCode = 8;

    private ReplayDevConfig(AsrDevConfig config)
    {
        Config = config;
        // WorkerConfig is computed once here from the worker part, so it always matches Config.
        WorkerConfig = config.WorkerPart().Canonical();
    }

    internal AsrDevConfig Config { get; }
    internal string WorkerConfig { get; }

    /// <summary>
    /// Order matters: raw[0] to raw[4] go to FromSwitches positionally as trace, skip, params,
    /// const and exp.
    /// </summary>
    private static readonly string[] Names = { "TRACE", "SKIP", "PARAMS", "CONST", "EXP" };

    /// <param name="replayMode">Loop-guard experiments are accepted only in "live" mode.</param>
    /// <param name="forceAlfabe">Adds the alfabe_zorla experiment to whatever the switches carry.</param>
    internal static bool TryRead(out ReplayDevConfig? config, out int exitCode,
        System.Action<string>? say = null, string replayMode = "both", bool forceAlfabe = false)
    {
        say ??= System.Console.WriteLine;
        config = null;
        exitCode = 0;
        // Set before the environment checks, so the forced config survives the early return when
        // no variable is set.
        if (forceAlfabe)
            config = new ReplayDevConfig(AsrDevConfig.FromSwitches("1", null, null, null, "alfabe_zorla"));
        if (Names.All(name => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(VariablePrefix + name))))
            return true;
        if (Names.Any(name => DeveloperSwitches.BlockedByElevation(VariablePrefix + name)))
        {
            say("REPLAY_DEV_BLOCKED_ELEVATED");
            exitCode = RefusedExitCode;
            return false;
        }
        var raw = Names.Select(name => DeveloperSwitches.Variable(VariablePrefix + name)).ToArray();
        // Checks the values returned by DeveloperSwitches.Variable; when all are null, nothing is
        // parsed and any forced config stands.
        if (raw.All(value => value is null)) return true;
        try
        {
            var parsed = AsrDevConfig.FromSwitches(raw[0], raw[1], raw[2], raw[3], raw[4]);
            if (forceAlfabe) parsed = AddAlfabe(parsed);
            if (parsed.IsEmpty) return true;
            // Any mode other than "live", including the default "both", refuses these experiments
            // with key EXP:name and reason mode.
            if (parsed.Experiment("loopguard") && replayMode != "live")
                throw new AsrDevConfigException("EXP:loopguard", "mode");
            foreach (var nedensellik in new[] { "loopv2-t", "loopv2-bos", "loopv2-ilk" })
                if (parsed.Experiment(nedensellik) && replayMode != "live")
                    throw new AsrDevConfigException("EXP:" + nedensellik, "mode");
            config = new ReplayDevConfig(parsed);
            return true;
        }
        catch (AsrDevConfigException ex)
        {
            say("REPLAY_DEV_INVALID:" + ex.Key + ":" + ex.Reason);
            exitCode = RefusedExitCode;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the config with trace forced to "1"; Distinct keeps alfabe_zorla once if it is
    /// already present.
    /// </summary>
    private static AsrDevConfig AddAlfabe(AsrDevConfig parsed) =>
        AsrDevConfig.FromSwitches("1", string.Join(',', parsed.Skips),
            JsonSerializer.Serialize(parsed.Params), JsonSerializer.Serialize(parsed.Consts),
            string.Join(',', parsed.Experiments.Append("alfabe_zorla").Distinct()));
}
