/*
 * Times one inference call with an injectable clock. It returns whether the call completed, the
 * elapsed seconds and, for a handled failure, the exception's short type name.
 */
namespace GalvaRa.Core;

using System;
using System.Diagnostics;

internal sealed record StartupInferenceProbeResult(
    bool Succeeded,
    double Seconds,
    string? FailureType);

internal sealed class StopwatchStartupProbeClock : IStartupProbeClock
{
    public long GetTimestamp() => Stopwatch.GetTimestamp();

    public double GetElapsedSeconds(long startTimestamp, long endTimestamp) =>
        Stopwatch.GetElapsedTime(startTimestamp, endTimestamp).TotalSeconds;
}

internal static class StartupInferenceProbeRunner
{
    public static StartupInferenceProbeResult Run(Action inference, IStartupProbeClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(inference);
        clock ??= new StopwatchStartupProbeClock();

        var start = clock.GetTimestamp();
        long end = 0;
        var succeeded = false;
        string? failureType = null;

        try
        {
            inference();
            succeeded = true;
        }
        catch (Exception failure) when (!CoreCriticalExceptionPolicy.IsCritical(failure))
        {
            // Only the type name is kept, for example "InvalidOperationException", and the message
            // and stack are discarded.
            failureType = failure.GetType().Name;
        }
        finally
        {
            // Reading the end time in finally gives a timestamp for both success and a handled
            // failure. Critical exceptions are not caught, so they propagate and no result is
            // built.
            end = clock.GetTimestamp();
        }

        var seconds = clock.GetElapsedSeconds(start, end);
        return new StartupInferenceProbeResult(succeeded, seconds, failureType);
    }
}
