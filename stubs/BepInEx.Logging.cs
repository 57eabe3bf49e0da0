// Stand-in for the BepInEx loader's log (BepInEx.Logging): each line goes to the console as
// "[Level: Source] message".
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    void Write(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
}
