// Stand-in for BepInEx's log sources.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public static class Logger
{
    // Every line ever logged, so tests and the host can read what was said.
    public static List<string> Lines { get; } = new();

    public static ManualLogSource CreateLogSource(string name) => new(name);

    internal static void Write(string level, string source, object data)
    {
        var line = $"[{level}:{source}] {data}";
        lock (Lines)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

public class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Logger.Write("Info", sourceName, data);
    public void LogWarning(object data) => Logger.Write("Warning", sourceName, data);
    public void LogError(object data) => Logger.Write("Error", sourceName, data);
}
