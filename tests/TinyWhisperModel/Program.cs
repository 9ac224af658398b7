// Writes a tiny random-weight ggml Whisper model (see TinyWhisperModel.cs).
// Usage: dotnet run --project tests/TinyWhisperModel -- <output path>
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project tests/TinyWhisperModel -- <output path>");
    return 2;
}

var path = Path.GetFullPath(args[0]);
var dir = Path.GetDirectoryName(path);
if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
TinyWhisperModel.Write(path);
Console.WriteLine(path);
return 0;
