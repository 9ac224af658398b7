/*
 * Exception carrying a worker failure kind, the worker's process id and a code string; the code
 * also becomes the exception message, and all three are exposed as read-only properties.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;

namespace GalvaRa.Shell.Win;

internal sealed class ProductionAsrWorkerException : Exception
{
    public ProductionAsrWorkerException(
        ProductionAsrWorkerFailure failure,
        int workerProcessId,
        string code)
        : base(code)
    {
        Failure = failure;
        WorkerProcessId = workerProcessId;
        Code = code;
    }

    internal ProductionAsrWorkerFailure Failure { get; }
    internal int WorkerProcessId { get; }
    internal string Code { get; }
}
