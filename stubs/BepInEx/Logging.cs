// Stand-in for BepInEx logging: a named source that prints its lines to standard output.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    // Shared by every source, since a worker thread logs too and lines must not interleave.
    private static readonly object gate = new();
    private readonly string sourceName;

    public ManualLogSource(string sourceName) => this.sourceName = sourceName;

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        lock (gate) Console.Out.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
