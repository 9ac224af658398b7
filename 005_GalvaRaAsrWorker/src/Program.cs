using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;

namespace GalvaRa.AsrWorker;

/// <summary>
/// The code is also used as the exception message.
/// </summary>
internal sealed class ProductWorkerManagedException(string code) : Exception(code)
{
    internal string Code { get; } = code;
}
