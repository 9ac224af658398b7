/*
 * After a failed construction, disposes the processor and then the factory, each only if present.
 * Exceptions thrown by disposal are collected instead of replacing the original failure. The
 * primary exception is returned alone when cleanup succeeds, otherwise an AggregateException with
 * the primary exception first.
 */
namespace GalvaRa.Core;

using System;
using System.Collections.Generic;

internal static class WhisperConstructionFailureCleanup
{
    public static Exception Clean(Exception primary, IAsyncDisposable? processor, IDisposable? factory)
    {
        ArgumentNullException.ThrowIfNull(primary);

        var failures = new List<Exception> { primary };
        if (processor is not null)
        {
            try { processor.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception cleanup) { failures.Add(cleanup); }
        }
        if (factory is not null)
        {
            try { factory.Dispose(); }
            catch (Exception cleanup) { failures.Add(cleanup); }
        }

        return failures.Count == 1 ? primary : new AggregateException(failures);
    }
}
