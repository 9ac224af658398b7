using System.IO.Pipes;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Readonly record struct: compares by Name and Bits; Bits may be null.
/// </summary>
internal readonly record struct ConsoleModeSeen(string Name, uint? Bits);
